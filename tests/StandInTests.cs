using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Peltavia.Communication;
using Peltavia.Constants;
using Peltavia.Model;
using Peltavia.Utilities;

using Xunit;

namespace Peltavia.Tests
{
    /// <summary>
    /// Log in and download through Peltavia's own classes against the service stand-in in stubs/,
    /// which test.sh starts with the user PELTAVIA_TEST_USER and the storage folder
    /// PELTAVIA_TEST_STORAGE.
    /// </summary>
    public class StandInTests
    {
        private static readonly string user = Environment.GetEnvironmentVariable("PELTAVIA_TEST_USER");
        private static readonly string storage = Environment.GetEnvironmentVariable("PELTAVIA_TEST_STORAGE");

        /// <summary>
        /// A static constructor runs before the class is first used, so the callback is in place
        /// before any test's first HTTPS request; the lambda ignores the errors argument.
        /// </summary>
        static StandInTests()
        {
            // The stand-in's certificate is self-signed; this process accepts it.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        [Fact]
        public void LogInValidatesTheIssuedTokenWithItsNonce()
        {
            var nonce = signIn(out var token);

            Assert.True(DiIdVerificationUtility.ValidateJWT(token, nonce));
            Assert.Equal(user, DiIdVerificationUtility.ParseUserUUID(token));
            // A nonce other than the one the token was issued for must make validation fail.
            Assert.False(DiIdVerificationUtility.ValidateJWT(token, DiLinkageUtility.CreateNonce()));

            // The token is header.payload.signature; only the payload is altered and the original
            // signature is kept, so it no longer matches. For user "abc123" the payload names
            // "Xbc123".
            var parts = token.Split('.');
            var payload = Encoding.UTF8.GetString(fromBase64Url(parts[1])).Replace(user, "X" + user.Substring(1));
            var tampered = parts[0] + "." + toBase64Url(Encoding.UTF8.GetBytes(payload)) + "." + parts[2];
            Assert.False(DiIdVerificationUtility.ValidateJWT(tampered, nonce));
        }

        [Fact]
        public void TokenCodeIsObtainedAndRotatedByTheRefresh()
        {
            // The nonce is not needed here, only the saved token and the code verifier signIn
            // stored.
            signIn(out var token);
            var request = new DiServerRequest();

            // Exchanging the stored code verifier must replace the "not-yet" placeholder that
            // signIn saved as the token code.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.getTokenCode(DiLinkageUtility.LoadCodeVerifier()));
            var tokenCode = DiLinkageUtility.LoadTokenCode();
            Assert.NotEqual("not-yet", tokenCode);

            // A refresh returns a new token, valid without a nonce, and rotates the stored token
            // code.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.RefreshIdToken(token, out var refreshed));
            Assert.NotEqual(token, refreshed);
            Assert.True(DiIdVerificationUtility.ValidateJWT(refreshed, null));
            Assert.NotEqual(tokenCode, DiLinkageUtility.LoadTokenCode());

            // Putting back the already used token code makes the next refresh come back as
            // ErrLinkInvalid.
            DiLinkageUtility.SaveTokenCode(tokenCode);
            Assert.Equal(DiApplicationConstants.DiProcessingResult.ErrLinkInvalid, request.RefreshIdToken(refreshed, out _));

            // A reply that carries another nonce than the one sent is refused, and neither its
            // token nor its token code is kept.
            var settings = (ApplicationSettingsBase)typeof(DiApplicationConstants).Assembly.GetType("Peltavia.Properties.EnvSettings").GetProperty("Default").GetValue(null);
            // Binding to port 0 lets the system choose a free port; the listener is stopped so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var endpoint = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(endpoint);
                server.Start();
                // Answers exactly one request, with a token and token code whose nonce is
                // "another".
                var reply = Task.Run(() =>
                {
                    var context = server.GetContext();
                    var body = Encoding.UTF8.GetBytes("{\"idToken\":\"a.b.c\",\"nonce\":\"another\",\"tokenCode\":\"unverified\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                // Only the in-memory setting changes; Reload in the finally block restores the
                // stored endpoint for later tests.
                settings["refreshIdEndpoint"] = endpoint;
                try
                {
                    // On ErrValidation the out token is the one passed in, and the stored token
                    // code stays as it was.
                    Assert.Equal(DiApplicationConstants.DiProcessingResult.ErrValidation, request.RefreshIdToken(refreshed, out var unverified));
                    Assert.Equal(refreshed, unverified);
                    Assert.Equal(tokenCode, DiLinkageUtility.LoadTokenCode());
                }
                finally
                {
                    settings.Reload();
                }

                // Waiting lets any exception thrown while answering reach the test before the
                // listener is disposed.
                reply.Wait();
            }
        }

        [Fact]
        public void StorageIsReadWithTemporaryCredentials()
        {
            signIn(out var token);
            var request = new DiServerRequest();
            // The STS answer's expiration is converted with ToIntervalSince1970 before going into
            // the program's own credential type.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsTemporaryCredentials(token, out var response));
            var sts = response.Result.TemporarySecurityCredentials;
            var credentials = new DiAwsCredentials { AccessKeyId = sts.AccessKeyId, SecretAccessKey = sts.SecretAccessKey, SessionToken = sts.SessionToken, Expiration = sts.Expiration.ToIntervalSince1970() };

            var devices = "images/original/" + user + "/";
            var hour = devices + "dev-a/20240102/07/";
            // c0 lies an hour before the hour queried later and c3 an hour after; dev-b and dev-c
            // are other devices.
            put(devices + "dev-a/20240102/06/c0.jpg", "old");
            put(hour + "c1.jpg", "original");
            put(hour + "c2.jpg", "second");
            put(devices + "dev-a/20240102/08/c3.jpg", "third");
            put(devices + "dev-b/20240102/07/c4.jpg", "b");
            put(devices + "dev-c/20240102/07/c5.jpg", "c");
            // The expanded image, both EXIF records and the .meta display name all belong to c1
            // only, so c2 serves as the missing case.
            put(hour.Replace("images/original", "images/expand_original") + "c1.jpg", "expanded");
            put(hour.Replace("images/original", "metadata/exif") + "c1.json", "{\"captureTime\":\"2024-01-02T03:04:05Z\"}");
            put(hour.Replace("images/original", "metadata/expand_exif") + "c1.json", "{\"captureTime\":\"2024-01-02T03:04:06Z\",\"sortation\":{\"matchedRules\":[\"Family\",\"Trips\"]}}");
            // The shared settings file lists dev-c as excluded, a minimum version and an excluded
            // extension.
            put("conf/settings.json", "{\"applicationAliasIds\":[\"dev-c\"],\"diLatestVersionWin\":\"1.2.0.0\",\"excludedExtensions\":[\"MP4\"]}");
            put(".meta/" + hour + "c1.jpg", "Holiday photo.jpg");

            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3DeviceIdList(credentials, user, out var deviceIds));
            // Device ids come back as full prefixes ending in "/", and dev-c is still listed;
            // exclusion is reported separately.
            Assert.Equal(new[] { "dev-a/", "dev-b/", "dev-c/" }.Select(x => devices + x), deviceIds);

            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetExcludeDeviceIdList(credentials, out var excluded, out var latest, out var extensions));
            Assert.Equal(new[] { "dev-c" }, excluded);
            Assert.Equal(new Version(1, 2, 0, 0), latest);
            Assert.Equal(new[] { "MP4" }, extensions);

            // Starting at "20240102/07" yields c1 and c2 from that hour and c3 from hour 08, but
            // not c0 from hour 06.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3ImageList(credentials, devices + "dev-a/", "20240102/07", out var images));
            Assert.Equal(new[] { hour + "c1.jpg", hour + "c2.jpg", devices + "dev-a/20240102/08/c3.jpg" }, images.Select(x => x.Key));
            // Size is a string; "original" is 8 bytes.
            Assert.Equal("8", images[0].Size);

            var expandKey = hour.Replace("images/original", "images/expand_original") + "c1.jpg";
            // "expanded" is 8 bytes; c2 has no expanded object, which gives WarningHttpNotFound
            // rather than an error.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3ContentLength(credentials, expandKey, out var length));
            Assert.Equal(8, length);
            Assert.Equal(DiApplicationConstants.DiProcessingResult.WarningHttpNotFound, request.GetAwsS3ContentLength(credentials, expandKey.Replace("c1", "c2"), out _));

            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3ExifData(credentials, hour + "c1.jpg", out var exif));
            Assert.Equal("2024-01-02T03:04:05Z", exif.captureTime);
            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3ExpandExifData(credentials, hour + "c1.jpg", out var expandExif));
            Assert.Equal(new[] { "Family", "Trips" }, expandExif.sortation.matchedRules);

            // A fresh folder per run so earlier downloads cannot cause name clashes.
            var folder = Path.Combine(Path.GetTempPath(), "peltavia-download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var defaultPath = Path.Combine(folder, "2024-01-02.jpg");
            using (var cancellation = new CancellationTokenSource())
            {
                // The .meta display name replaces the date-based default file name.
                Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3Object(credentials, hour + "c1.jpg", defaultPath, cancellation, out var first));
                Assert.Equal(Path.Combine(folder, "Holiday photo.jpg"), first);
                Assert.Equal("original", File.ReadAllText(first));
                // A second download of the same key gets "_1" appended instead of overwriting the
                // first file.
                Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.GetAwsS3Object(credentials, hour + "c1.jpg", defaultPath, cancellation, out var second));
                Assert.Equal(Path.Combine(folder, "Holiday photo_1.jpg"), second);
            }

            // A file whose size never matches the listed one is neither kept nor recorded.
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            // These private fields are set by hand because downloadObject reads them.
            var processor = new DiDownloadProcessor();
            typeof(DiDownloadProcessor).GetField("credentials", instance).SetValue(processor, credentials);
            typeof(DiDownloadProcessor).GetField("cancellationTokenSource", instance).SetValue(processor, new CancellationTokenSource());
            typeof(DiDownloadProcessor).GetField("downloadData", instance).SetValue(processor, new KeyValuePair<string, DiDownloadData>(user, DiDownloadData.GetDefault()));
            var truncated = Directory.CreateDirectory(Path.Combine(folder, "truncated")).FullName;
            var download = typeof(DiDownloadProcessor).GetMethod("downloadObject", instance);
            // The listed size of 100 can never match c2's 6 bytes ("second"), so the download ends
            // as ErrDownload.
            Assert.Equal(DiApplicationConstants.DiProcessingResult.ErrDownload, download.Invoke(processor, new object[] { new KeyValuePair<string, long>(hour + "c2.jpg", 100), truncated, new DateTime(2024, 1, 2) }));
            Assert.Empty(Directory.GetFiles(truncated));
            Assert.DoesNotContain("c2", DiModelFacade.Instance.GetDownloadData(user).ContentIds);

            // A wrong secret key gives ErrServer, distinct from the not-found warning above.
            credentials.SecretAccessKey = "wrong" + credentials.SecretAccessKey;
            Assert.Equal(DiApplicationConstants.DiProcessingResult.ErrServer, request.GetAwsS3ContentLength(credentials, expandKey, out _));

            Assert.Equal(DiApplicationConstants.DiProcessingResult.Success, request.NotifyDownloadCompletionApi(token));
        }

        /// <summary>
        /// Logs in as the program does, the stand-in acting as the browser's sign-in page; saves
        /// the token, loads it into the model as a start does, and keeps the model's own download
        /// from running (its token code is set aside first, and it is stopped at once).
        /// </summary>
        private static string signIn(out string token)
        {
            // SetupLinkage returns the nonce and stores the code verifier that the challenge below
            // is derived from.
            DiLinkageUtility.DeletePairingInfo();
            var nonce = DiLinkageUtility.SetupLinkage();
            string challenge;
            // S256 challenge per RFC 7636: base64url of the SHA-256 of the verifier's ASCII bytes.
            using (var sha256 = SHA256.Create())
            {
                challenge = toBase64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(DiLinkageUtility.LoadCodeVerifier())));
            }

            // The result code is ignored; only the client id is used.
            new DiServerRequest().GetDiClientId(out var clientId);
            var authorize = (HttpWebRequest)WebRequest.Create(DiApplicationConstants.IdTokenEndpoint + "/authorize?client_id=" + clientId +
                "&redirect_uri=peltavia://signin&nonce=" + nonce + "&code_challenge=" + challenge + "&code_challenge_method=S256");
            authorize.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)authorize.GetResponse())
            {
                // Assumes idToken is the only query parameter: "?idToken=h.p.s" yields "h.p.s".
                token = new Uri(response.Headers["Location"]).Query.Substring("?idToken=".Length);
            }

            // The placeholder is what the refresh test expects getTokenCode to replace.
            DiLinkageUtility.SaveTokenCode("not-yet");
            DiLinkageUtility.SaveLinkageSetting(token);
            // Initialize loads the saved token as a start would; StopDownload follows at once so
            // the model's own download does not run during the test.
            DiModelFacade.Instance.Initialize();
            DiModelFacade.Instance.StopDownload();
            return nonce;
        }

        private static void put(string key, string content)
        {
            // Keys use "/", which Path.Combine accepts; missing folders are created and an
            // existing file is overwritten.
            var path = Path.Combine(storage, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static string toBase64Url(byte[] data)
        {
            // Base64url without padding: "ab+/==" becomes "ab-_".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] fromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a length of 6 gets 2 "=", a length of 8 gets none.
            return Convert.FromBase64String(base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '='));
        }
    }
}
