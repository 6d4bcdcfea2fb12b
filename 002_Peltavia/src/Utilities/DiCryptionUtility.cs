/*
 * Wraps Windows DPAPI for strings. The text becomes UTF-8 bytes, goes through ProtectedData with
 * current-user scope and no extra entropy, and is then encoded as Base64; Decrypt reverses these
 * steps, and only the same Windows user can undo them. Both methods log any exception, including
 * one from null input, and return an empty string, so callers cannot tell a failed Decrypt from a
 * decrypted empty value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Peltavia.Utilities
{
    /// <summary>
    /// 現在のユーザーの DPAPI による暗号化（Base64 文字列）。
    /// </summary>
    public static class DiCryptionUtility
    {
        /// <summary>
        /// 失敗した場合は空文字列を返す。
        /// </summary>
        public static string Encrypt(string plainText)
        {
            try
            {
                var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(data);
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
                return string.Empty;
            }
        }

        /// <summary>
        /// 失敗した場合は空文字列を返す。
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
                return string.Empty;
            }
        }
    }
}
