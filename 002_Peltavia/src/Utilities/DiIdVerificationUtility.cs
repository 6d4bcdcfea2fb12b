/*
 * Validates an ID token in JWT form and reads its subject. ValidateJWT splits the token into
 * header, payload and signature segments, which are kept in static fields, and then checks three
 * things in order: the header algorithm, the payload claims against a client id fetched from the
 * server, and an RS256 signature against public keys downloaded on a background task.
 * ParseUserUUID reads the payload left by the most recent split, so it depends on ValidateJWT
 * running first. All token state is held in static fields shared by every call.
 */
using Peltavia.Communication;
using Peltavia.Constants;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static Peltavia.Communication.DiServerRequest;

namespace Peltavia.Utilities
{
  public static class DiIdVerificationUtility
  {
    /// <summary>
    /// checkPublicKey subtracts 1000 from this budget after each one-second sleep and gives up once
    /// it drops below zero. Starting from 30000, the 31st sleep takes it to -1000, so the wait
    /// lasts about 31 seconds at most.
    /// </summary>
    private static readonly int TIME_LIMIT_PUBLIC_KEY_GET = 30000; // ms ※30000ms=30秒
    /// <summary>
    /// Allows iat to be up to this many seconds ahead of the local clock. With now=1000, iat=4600
    /// passes because 4600-3600 is not greater than 1000, while iat=4601 fails.
    /// </summary>
    private static readonly int TIME_CHECK_MARGIN = 3600;          // 秒、ヘッダのiat確認で遅延を許容する秒数
    /// <summary>
    /// The claims are held as strings. validatePayload converts exp and iat with int.Parse, which
    /// throws on non-integer or out-of-range text; its catch turns that into a rejection.
    /// </summary>
    [DataContract]
    public class PayloadData
    {
      [DataMember]
      public string sub { get; set; }
      [DataMember]
      public string iss { get; set; }
      [DataMember]
      public string aud { get; set; }
      [DataMember]
      public string exp { get; set; }
      [DataMember]
      public string iat { get; set; }
      [DataMember]
      public string nonce { get; set; }
    }
    /// <summary>
    /// alg must be exactly "RS256". kid selects which downloaded key is used to check the
    /// signature.
    /// </summary>
    [DataContract]
    public class HeaderData
    {
      [DataMember]
      public string alg { get; set; }
      [DataMember]
      public string kid { get; set; }
    }

    /// <summary>
    /// Once a fetch succeeds, the value is cached for all later calls. While it is still null, the
    /// aud comparison in validatePayload fails, because string.Equals(null) returns false.
    /// </summary>
    private static string clientId;
    /// <summary>
    /// splitIdToken sets all three segments together, or sets all three to empty strings when the
    /// token does not have three parts.
    /// </summary>
    private static string idTokenHeader;
    private static string idTokenPayload;
    private static string idTokenSignature;
    /// <summary>
    /// Runs GetPublicKeys on a thread-pool task. IsCompleted becomes true only after that call
    /// returns, so if the call throws, checkPublicKey waits out its whole timeout.
    /// </summary>
    internal class GetJWKSTask
    {
      private List<KeyItem> jsonKeys;
      public bool IsCompleted { get; private set; } = false;
      public List<KeyItem> JsonKeys
      {
        get
        {
          // Returns a new list on each read, or null if no keys were stored.
          return jsonKeys == null ? null : new List<KeyItem>(jsonKeys);
        }
      }
      public void doInBackground()
      {
        _ = Task.Run(() => {

          var serverRequest = new DiServerRequest();
          serverRequest.GetPublicKeys(out jsonKeys);

          IsCompleted = true;
        });
      }
    }

    /// <summary>
    /// The checks run in the order header, payload, signature and stop at the first failure. A null
    /// or empty token returns false before any static state changes.
    /// </summary>
    public static bool ValidateJWT(string idToken, string requestNonce = null)
    {
      if (string.IsNullOrEmpty(idToken))
      {
        return false;
      }
      // The client id has to be set before validatePayload, which compares it with the aud claim.
      initializeClientId();
      splitIdToken(idToken);

      var result = validateHeader();
      if (!result)
      {
        return result;
      }

      result = validatePayload(requestNonce);
      if (!result)
      {
        return result;
      }

      result = validateSignature();
      if (!result)
      {
        return result;
      }

      return true;
    }

    /// <summary>
    /// The idToken argument is not read. The sub claim comes from idTokenPayload as stored by the
    /// last split.
    /// </summary>
    public static string ParseUserUUID(string idToken)
    {
      string userUUID = null;
      try
      {
        if (!string.IsNullOrEmpty(idTokenPayload))
        {
          PayloadData idTokenPayloadData = DiJsonUtility.Deserialize<PayloadData>(Encoding.UTF8.GetString(fromBase64Url(idTokenPayload)));
          if (idTokenPayloadData != null)
          {
            userUUID = idTokenPayloadData.sub;
          }
        }
        else
        {
          return null;
        }
      }
      // if invalid idToken, Deserialize() may caused Exception, so need try-catch.
      catch(Exception ex)
      {
        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
        return null;
      }

      return userUUID;
    }

    /// <summary>
    /// Written only by getHeaderKeyID, which stores the kid taken from the current header.
    /// </summary>
    static string headerKeyID = "";
    /// <summary>
    /// Fetches only while no id is cached, so a failed fetch is tried again on the next validation.
    /// </summary>
    private static void initializeClientId()
    {
      if (string.IsNullOrEmpty(clientId))
      {
        var serverRequest = new DiServerRequest();
        var diClientIdResult = serverRequest.GetDiClientId(out string cidValue);
        if (diClientIdResult == DiApplicationConstants.DiProcessingResult.Success)
        {
          clientId = cidValue;
        }
      }
    }

    private static void splitIdToken(string idToken)
    {
      // 3分割
      char[] arSeparator = { '.' };
      // A limit of 3 puts any extra dots into the third part: "a.b.c.d" gives a signature of
      // "c.d", which then fails base64 decoding. "a.b" gives two parts, so all three segments
      // become empty.
      string[] jwtElemArray = idToken.Split(arSeparator, 3);
      if (jwtElemArray.Length == 3)
      {
        idTokenHeader = jwtElemArray[0];
        idTokenPayload = jwtElemArray[1];
        idTokenSignature = jwtElemArray[2];
      }
      else
      {
        idTokenHeader = string.Empty;
        idTokenPayload = string.Empty;
        idTokenSignature = string.Empty;
      }
    }

    /// <summary>
    /// Set only by a header that passes validateHeader and never cleared afterwards.
    /// validateSignature checks only that it is not empty.
    /// </summary>
    private static string signatureFormat;
    /// <summary>
    /// Decodes the header as base64url and then as JSON, and accepts only the exact, case-sensitive
    /// alg "RS256". Any decoding or parsing exception returns false.
    /// </summary>
    private static bool validateHeader()
    {
      var bRes = false;
      try
      {
        if (!string.IsNullOrEmpty(idTokenHeader))
        {
          var header = DiJsonUtility.Deserialize<HeaderData>(Encoding.UTF8.GetString(fromBase64Url(idTokenHeader)));
          var alg = header?.alg;
          if ( (alg != null) && alg.Equals("RS256"))
          {
            signatureFormat = "SHA256withRSA";
            bRes = true;
          }
        }
      }
      catch
      {
        bRes = false;
      }

      return bRes;
    }

    /// <summary>
    /// Checks the claims in this order: iss, aud, presence of exp and iat, expiry, iat skew, and
    /// finally the nonce. Each failure returns false, and any exception is logged and also returns
    /// false.
    /// </summary>
    private static bool validatePayload(string requestNonce)
    {
      try
      {
        if (!string.IsNullOrEmpty(idTokenPayload))
        {
          var payload = DiJsonUtility.Deserialize<PayloadData>(Encoding.UTF8.GetString(fromBase64Url(idTokenPayload)));
          if (payload != null)
          {
            // iss must match the configured token endpoint exactly.
            if (payload.iss == null || !payload.iss.Equals(DiApplicationConstants.IdTokenEndpoint))
            {
              return false;
            }
            if (payload.aud == null || !payload.aud.Equals(clientId))
            {
              return false;
            }
            if (payload.exp == null || payload.iat == null)
            {
              return false;
            }
          }
          // If deserialization returned null, the claim checks above were skipped, so payload.exp
          // throws here and the catch rejects the token.
          var now_linux = DateTimeExtensions.ToIntervalSince1970(DateTime.Now);
          var exp_linux = int.Parse(payload.exp);
          var iat_linux = int.Parse(payload.iat);
          // There is no leeway on expiry. A token whose exp equals now still passes; exp = now - 1
          // fails.
          if (exp_linux < now_linux)
          {
            // Converts the Unix time to a local date only for the log message.
            var localTimeEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime convYYYYMMDD;
            convYYYYMMDD = localTimeEpoch.AddSeconds(exp_linux);
            convYYYYMMDD = convYYYYMMDD.ToLocalTime();
            var convTimeToString = convYYYYMMDD.ToString();
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "exp time error.\nnow(local) : " + DateTime.Now.ToString() + "\nexp(local) : " + convTimeToString, false);
            return false;
          }
          if (iat_linux - TIME_CHECK_MARGIN > now_linux)
          {
            var localTimeEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime convYYYYMMDD;
            convYYYYMMDD = localTimeEpoch.AddSeconds(iat_linux);
            convYYYYMMDD = convYYYYMMDD.ToLocalTime();
            var convTimeToString = convYYYYMMDD.ToString();
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "iat time error.\nnow(local) : " + DateTime.Now.ToString() + "\niat(local) : " + convTimeToString, false);
            return false;
          }
          // The nonce is compared only when the caller supplies one. In that case, a missing nonce
          // claim fails.
          if (requestNonce != null && (payload.nonce == null || !payload.nonce.Equals(requestNonce)))
          {
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "nonce mismatching.", false);
            return false;
          }
        }
        else
        {
          DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "payload is Null or Empty.", false);
          return false;
        }
      }
      catch(Exception ex)
      {
        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
        return false;
      }

      return true;
    }

    /// <summary>
    /// The signed input is the ASCII bytes of "header.payload". The method hashes them with SHA-256
    /// and verifies the PKCS#1 v1.5 signature using each downloaded key whose kid matches the
    /// header's kid.
    /// </summary>
    private static bool validateSignature()
    {
      var jwksKeysTask = new GetJWKSTask();
      // The download starts first so that it overlaps with the local decoding steps below.
      jwksKeysTask.doInBackground();

      // Header and Payload Segments
      var convertData = idTokenHeader + "." + idTokenPayload;

      // 1) Convert JWT string to byte[]
      byte[] fromToken = null;
      try
      {
        fromToken = ASCIIEncoding.ASCII.GetBytes(convertData);
      }
      catch (Exception ex)
      {
        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
        return false;
      }

      // 2) Get Token Signature form JWT string
      byte[] fromTokenSignature = null;
      try
      {
        // A signature that is not valid base64url throws here and is rejected.
        fromTokenSignature = fromBase64Url(idTokenSignature);
      }
      catch (Exception ex)
      {
        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
        return false;
      }

      // 3) Get public keys
      var verify_success = false;
      // Blocks the calling thread until the keys arrive or the wait times out.
      var bGetPublicKeys = checkPublicKey(jwksKeysTask);
      if (bGetPublicKeys)
      {
        var bKeyIDfound = false;
        var keyItems = jwksKeysTask.JsonKeys;
        // A matching key that fails verification does not end the loop, so a later key with the
        // same kid can still succeed. An exception on any key, such as a null kid, returns false
        // immediately.
        foreach (var item in keyItems)
        {
          try
          {
            if (item.kid.Equals(getHeaderKeyID()))
            {
              bKeyIDfound = true;
              // Breaking here leaves verify_success false, so the token is rejected.
              if( String.IsNullOrEmpty(signatureFormat))
              {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "※※※ signatureFormat is null or empty.", false);
                break;
              }

              // 4) Validate Signature (RS256)
              var rsaModulus = item.n;
              var rsaExponent = item.e;
              // 5) Create RSAParameters Object
              // 5-1) Create RSACryptoServiceProvider
              var myRSA = new RSACryptoServiceProvider();

              // 5-2) Set RSAParameters Object
              RSAParameters myParam = new RSAParameters();
              // n and e are base64url strings, and their decoded big-endian bytes fill
              // RSAParameters directly.
              myParam.Modulus = fromBase64Url(rsaModulus);
              myParam.Exponent = fromBase64Url(rsaExponent);

              // 5-3) Import RSA to RSAParameters Object
              myRSA.ImportParameters(myParam);

              var alg = "SHA256";
              var sha256 = SHA256Managed.Create();

              // 6) Create Hash from Converted JWT string by SHA256
              var fHash = sha256.ComputeHash(fromToken);
              sha256.Clear();
              sha256.Dispose();

              var deformatter = new RSAPKCS1SignatureDeformatter(myRSA);

              deformatter.SetHashAlgorithm(alg);

              // 7) Validate Signature(RSA<-SHA256)
              if (fromTokenSignature != null)
              {
                verify_success = deformatter.VerifySignature(fHash, fromTokenSignature);
                if (verify_success)
                {
                  myRSA.Dispose();
                  break;
                }
                else
                {
                  DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "System.Security.Cryptography.RSA PKCS#1 VerifySignature failed.", false);
                }
              }
              // This runs only when verification did not succeed; on success the provider is
              // released before the break.
              myRSA.Clear();
              myRSA.Dispose();
              myRSA = null;
            }
          }
          catch (Exception ex)
          {
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
            return false;
          }
        }
        // No key matched the header's kid. When one did match, the result is whatever the last
        // verification set.
        if( ! bKeyIDfound )
        {
          return false;
        }
      }
      else
      {
        return false;
      }

      return verify_success;
    }

    /// <summary>
    /// Restores padding to a multiple of four and maps '-' and '_' back to '+' and '/'. For
    /// example, 6 characters give 6%4=2, so "==" is appended to make 8. A length with remainder 1
    /// gets "===", which Convert rejects with an exception.
    /// </summary>
    private static byte[] fromBase64Url(string base64Url)
    {
      string padded = base64Url.Length % 4 == 0
          ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
      string base64 = padded.Replace("_", "/")
                            .Replace("-", "+");
      return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Returns an empty string when the header is empty, cannot be decoded, or has no kid. A null
    /// deserialization result throws on .kid and also ends in the empty string.
    /// </summary>
    private static string getHeaderKeyID()
    {
      string kid;
      try
      {
        if (!string.IsNullOrEmpty(idTokenHeader))
        {
          kid = DiJsonUtility.Deserialize<HeaderData>(Encoding.UTF8.GetString(fromBase64Url(idTokenHeader))).kid;
        }
        else
        {
          return string.Empty;
        }
      }
      catch (Exception ex)
      {
        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
        return string.Empty;
      }

      if (kid == null)
      {
        return string.Empty;
      }
      headerKeyID = kid;

      return headerKeyID;
    }

    /// <summary>
    /// 公開鍵取得処理待ち合わせ
    /// </summary>
    /// <param name="task">公開鍵取得処理タスクオブジェクト</param>
    /// <returns>true:タスク実行成功、false:タスク実行失敗</returns>
    private static bool checkPublicKey(GetJWKSTask task)
    {
      // IsCompleted is checked before each sleep, so a task that has already finished returns
      // without waiting. A finished task with null keys returns false.
      var timeout = TIME_LIMIT_PUBLIC_KEY_GET;
      while (true)
      {
        if (task.IsCompleted)
        {
          if (task.JsonKeys != null)
          {
            return true;
          }
          else
          {
            return false;
          }
        }
        try
        {
          System.Threading.Thread.Sleep(1000);
          timeout -= 1000;
          if (timeout < 0)
          {
            return false;
          }
        }
        catch (Exception ex)
        {
          DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
          return false;
        }
      }
    }
  }
}
