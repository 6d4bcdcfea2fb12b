/*
 * Converts a date to whole seconds since the Unix epoch, to an invariant eight-digit date string,
 * and from such a string to the relative subfolder path of a save layout.
 */
namespace Peltavia.Constants
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// 日時と保存先サブフォルダの変換。
    /// </summary>
    public static class DateTimeExtensions
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// 1970-01-01 UTC からの経過秒数（UTC に換算して切り捨て）。
        /// </summary>
        public static long ToIntervalSince1970(this DateTime dateTime)
        {
            // A DateTime of unspecified kind is treated as local time by ToUniversalTime; the cast
            // drops the fraction, so 1.9 seconds after the epoch gives 1.
            return (long)(dateTime.ToUniversalTime() - epoch).TotalSeconds;
        }

        /// <summary>
        /// インバリアントカルチャ（グレゴリオ暦）の "yyyyMMdd"。
        /// </summary>
        public static string ToInvariantCulture(this DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "yyyyMMdd" から保存先サブフォルダを作る。例: yyyy_MM_yyyyMMdd は 2024\01\20240102。
        /// </summary>
        public static string ToFolderPath(this DiApplicationConstants.DiSaveSubfolderType subfolderType, string yyyyMMdd)
        {
            // Both substrings are taken before the switch, so every type, None included, needs at
            // least six characters or Substring throws; for "12345678", yyyy is "1234" and mm is
            // "56".
            var yyyy = yyyyMMdd.Substring(0, 4);
            var mm = yyyyMMdd.Substring(4, 2);
            switch (subfolderType)
            {
                case DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd:
                    return yyyyMMdd;
                case DiApplicationConstants.DiSaveSubfolderType.yyyy_MM:
                    return Path.Combine(yyyy, mm);
                case DiApplicationConstants.DiSaveSubfolderType.yyyy_yyyyMMdd:
                    return Path.Combine(yyyy, yyyyMMdd);
                case DiApplicationConstants.DiSaveSubfolderType.yyyy_MM_yyyyMMdd:
                    return Path.Combine(yyyy, mm, yyyyMMdd);
                // None and any value outside the enum give an empty relative path.
                default:
                    return string.Empty;
            }
        }
    }
}
