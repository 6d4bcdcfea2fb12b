/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, going through a UTF-8
 * byte buffer in both directions; member selection follows that serializer's rules, such as
 * DataMember on contract types.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Peltavia.Utilities
{
    /// <summary>
    /// JSON の変換（DataContractJsonSerializer）。
    /// </summary>
    public static class DiJsonUtility
    {
        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// 空や JSON でない文字列（エラー応答の XML など）は default(T) を返す。
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception)
            {
                // Every exception, not only format errors, ends here, so null for classes or a
                // zero value for structs is the caller's only sign of unusable input.
                return default(T);
            }
        }
    }
}
