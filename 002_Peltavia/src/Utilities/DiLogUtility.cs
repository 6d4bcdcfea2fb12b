/*
 * Appends tab-separated lines to one log file per session. Initialize opens a file named for that
 * day's date, WriteLog adds lines only while IsWriteLog is set, and Terminate closes the file. All
 * three take one lock, so lines from different threads never interleave. Calls before Initialize
 * or after Terminate are dropped silently.
 */
using System;
using System.IO;
using System.Text;

namespace Peltavia.Utilities
{
    /// <summary>
    /// 操作ログ。Initialize から Terminate までの間だけ日ごとのファイルに書く。
    /// </summary>
    public static class DiLogUtility
    {
        private static readonly object lockObject = new object();

        private static StreamWriter writer;

        /// <summary>
        /// ログの分類。
        /// </summary>
        public enum LogCategory
        {
            Start,
            End,
            Error,
            GetSelnevelId,
            RefreshSelnevelId,
            GetClientId,
            GetPublicKey,
            GetTemporaryCredentials,
            StartMonitoring,
            DownloadThreadStart,
            DownloadThreadEnd,
            GetDeviceList,
            GetExcludeDeviceList,
            GetImageList,
            GetContentLength,
            GetExif,
            RetryCheckExif,
            RetryCheckImage,
            UseUploadDatetime,
            NoDownloadTarget,
            Download,
            RetryDownloadFile,
            SkipDownloadFile,
            DownloadComplete,
            Complete,
            LoadGetImageInfo,
            SaveGetImageInfo,
        }

        /// <summary>
        /// ログを書いているかどうか。
        /// </summary>
        public static bool IsWriteLog { get; private set; }

        /// <summary>
        /// ログフォルダ。参照時に作成する。
        /// </summary>
        public static string LogFolder
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELNEVEL INC", "Peltavia", "Log");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// 当日のログファイルを開き、書き込みを開始する。
        /// </summary>
        public static void Initialize()
        {
            lock (lockObject)
            {
                // A second Initialize keeps the open writer, so the file chosen at the first call
                // stays in use even after the date changes.
                if (writer == null)
                {
                    var path = Path.Combine(LogFolder, DateTime.Now.ToString("yyyyMMdd") + ".log");
                    // Append mode keeps earlier entries from the same day; AutoFlush writes each
                    // line out at once, so a line is not held in a buffer if the process ends
                    // abruptly.
                    writer = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
                }

                IsWriteLog = true;
            }
        }

        /// <summary>
        /// 1行追記する（時刻、分類、成否、メッセージ）。
        /// </summary>
        public static void WriteLog(LogCategory category, string message = "", bool isSuccess = true)
        {
            lock (lockObject)
            {
                if (!IsWriteLog)
                {
                    return;
                }

                // CR is removed and LF becomes a space, so an exception with its stack trace stays
                // one line; each line holds the time with milliseconds, the category name, OK or
                // NG, and then the text.
                var text = (message ?? string.Empty).Replace("\r", string.Empty).Replace('\n', ' ');
                writer.WriteLine(string.Join("\t", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), category, isSuccess ? "OK" : "NG", text));
            }
        }

        /// <summary>
        /// 書き込みを終了し、ファイルを閉じる。
        /// </summary>
        public static void Terminate()
        {
            lock (lockObject)
            {
                IsWriteLog = false;
                // After Terminate, a later Initialize opens a file again, named for the date at
                // that time.
                writer?.Dispose();
                writer = null;
            }
        }
    }
}
