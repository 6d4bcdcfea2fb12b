/*
 * Reads an object of type T from XML text with XmlSerializer, never throwing to the caller.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Peltavia.Utilities
{
    /// <summary>
    /// XML の変換（XmlSerializer）。
    /// </summary>
    public static class DiXmlUtility
    {
        /// <summary>
        /// 変換できない文字列は default(T) を返す。
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return default(T);
            }

            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Any failure ends here, including a root element that does not match T, so null
                // for a class means no usable data.
                return default(T);
            }
        }
    }
}
