/*
 * Keeps the account pairing data in one file under the roaming application data folder, as JSON
 * from DiJsonUtility encrypted per user by DiCryptionUtility. Every read decrypts the whole file
 * into a PairingInfo, and every save is a read, change and write of that object under one lock, so
 * saving one field keeps the others. SetupLinkage stores a fresh verifier, opens the authorize
 * page with its S256 challenge and a nonce, and returns the nonce to the caller; CloseLinkage
 * later clears only the ID token.
 */
using Peltavia.Communication;
using Peltavia.Constants;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Peltavia.Utilities
{
    /// <summary>
    /// アカウント連携（ペアリング情報：IDトークン、トークンコード、PKCE の code_verifier）の管理。
    /// ペアリング情報は DPAPI で暗号化した JSON で保存する（アンインストール時の削除対象）。
    /// </summary>
    public static class DiLinkageUtility
    {
        /// <summary>
        /// Shared by load, update and DeletePairingInfo; update calls load while holding it, which
        /// works because a C# lock can be re-entered by the same thread.
        /// </summary>
        private static readonly object lockObject = new object();

        private static string PairingInfoPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELNEVEL INC", "Peltavia Shared", "PairingInfo", "PairingInfo");

        public static bool SaveLinkageSetting(string idToken)
        {
            return update(info => info.idToken = idToken);
        }

        public static string LoadLinkageSetting()
        {
            // A missing file, or one that cannot be decrypted or parsed, loads as a blank
            // PairingInfo, so each loader returns an empty string instead of failing.
            return load().idToken ?? string.Empty;
        }

        public static bool SaveTokenCode(string tokenCode)
        {
            return update(info => info.tokenCode = tokenCode);
        }

        public static string LoadTokenCode()
        {
            return load().tokenCode ?? string.Empty;
        }

        public static string LoadCodeVerifier()
        {
            return load().codeVerifier ?? string.Empty;
        }

        public static void DeletePairingInfo()
        {
            lock (lockObject)
            {
                if (File.Exists(PairingInfoPath))
                {
                    File.Delete(PairingInfoPath);
                }
            }
        }

        /// <summary>
        /// URL にそのまま使えるランダムな文字列。
        /// </summary>
        public static string CreateNonce()
        {
            // 32 random bytes give 44 Base64 characters with one '=' pad, which toBase64Url trims
            // to 43 URL-safe characters.
            var data = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(data);
            }

            return toBase64Url(data);
        }

        /// <summary>
        /// code_verifier を作って保存し、既定のブラウザでサインインページを開く。
        /// サインイン後、ページは peltavia://signin?idToken=... で本アプリに戻る。
        /// </summary>
        /// <returns>IDトークンの検証に使う nonce</returns>
        public static string SetupLinkage()
        {
            var nonce = CreateNonce();
            var codeVerifier = CreateNonce();
            // The verifier is stored before the browser opens, so LoadCodeVerifier can read it
            // back when the sign-in returns.
            update(info => info.codeVerifier = codeVerifier);

            new DiServerRequest().GetDiClientId(out string clientId);
            string codeChallenge;
            using (var sha256 = SHA256.Create())
            {
                // PKCE S256: the challenge is the Base64URL form of the SHA-256 hash of the
                // verifier's ASCII bytes, so the server can later check the verifier it receives
                // against it.
                codeChallenge = toBase64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }

            // Nonce and challenge are added unescaped because Base64URL output holds only letters,
            // digits, '-' and '_'; a null client id becomes an empty client_id.
            var url = DiApplicationConstants.IdTokenEndpoint + "/authorize" +
                "?client_id=" + Uri.EscapeDataString(clientId ?? string.Empty) +
                "&redirect_uri=" + Uri.EscapeDataString(DiApplicationConstants.AppUrlSchemeName + "://signin") +
                "&nonce=" + nonce +
                "&code_challenge=" + codeChallenge +
                "&code_challenge_method=S256";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
            }

            return nonce;
        }

        /// <summary>
        /// 保存しているIDトークンを破棄する。
        /// </summary>
        /// <returns>保存されていたIDトークンを破棄した場合 true</returns>
        public static bool CloseLinkage()
        {
            // Short-circuits: with no stored token it returns false without writing; otherwise the
            // result tells whether writing the empty token succeeded.
            return !string.IsNullOrEmpty(LoadLinkageSetting()) && SaveLinkageSetting(string.Empty);
        }

        private static PairingInfo load()
        {
            lock (lockObject)
            {
                PairingInfo info = null;
                if (File.Exists(PairingInfoPath))
                {
                    info = DiJsonUtility.Deserialize<PairingInfo>(DiCryptionUtility.Decrypt(File.ReadAllText(PairingInfoPath)));
                }

                return info ?? new PairingInfo();
            }
        }

        private static bool update(Action<PairingInfo> change)
        {
            lock (lockObject)
            {
                var info = load();
                change(info);
                var encrypted = DiCryptionUtility.Encrypt(DiJsonUtility.Serialize(info));
                // Encrypt reports failure with an empty string; in that case nothing is written
                // and the previous file stays unchanged.
                if (string.IsNullOrWhiteSpace(encrypted))
                {
                    return false;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PairingInfoPath));
                    File.WriteAllText(PairingInfoPath, encrypted);
                    return true;
                }
                catch (Exception exception)
                {
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
                    return false;
                }
            }
        }

        private static string toBase64Url(byte[] data)
        {
            // Base64URL without padding: for example the bytes FB FF give "+/8=" in Base64 and
            // "-_8" here.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// ペアリング情報。
        /// </summary>
        [DataContract]
        internal class PairingInfo
        {
            /// <summary>
            /// These property names are the JSON keys in the saved file; after renaming one, an
            /// existing file loads that field as null.
            /// </summary>
            [DataMember]
            public string idToken { get; set; }

            [DataMember]
            public string tokenCode { get; set; }

            [DataMember]
            public string codeVerifier { get; set; }
        }
    }
}
