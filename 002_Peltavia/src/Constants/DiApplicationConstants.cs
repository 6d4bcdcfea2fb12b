/*
 * Holds the values the whole application shares: enums for results, status and save layout, path
 * and disk-space limits, endpoint addresses, and folder and file paths under the user profile and
 * temp folder. ExecutingVersionInfo and ProhibitedFolders are computed once, when the class is
 * first used. The properties recompute their value on each read. The result enum also selects user
 * text: the two lookup methods build a resource key from a prefix and the member name.
 */
namespace Peltavia.Constants
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Peltavia.Properties;

    /// <summary>
    /// アプリケーション共通の定数。
    /// </summary>
    public static class DiApplicationConstants
    {
        /// <summary>
        /// 処理結果。
        /// </summary>
        public enum DiProcessingResult
        {
            /// <summary>
            /// Member names are part of the resource keys, MSG_ or TOOL_TIP_ plus the name, so
            /// renaming a member without renaming its resource entries makes both lookups return
            /// empty text.
            /// </summary>
            None,
            Success,
            DownloadZero,
            DownloadComplete,
            InitialAccessComplete,
            MsgNewVersionReleased,
            ErrUnlink,
            ErrValidation,
            ErrOffline,
            ErrLinkInvalid,
            ErrRetry,
            ErrServer,
            ErrCommunication,
            ErrCeritificate,
            ErrDiskFull,
            ErrDownload,
            ErrUnexpected,
            ErrHelpNotFound,
            TransFolderNotSupport,
            TransFolderNotAccess,
            TransFolderTooLong,
            WarningHttpNotFound,
            WarningCaptureTimeNotIncluded,
            WarningFilenameFailed,
        }

        /// <summary>
        /// アプリケーションの状態。
        /// </summary>
        public enum DiApplicationStatus
        {
            None,
            Standby,
            Receiving,
            Error,
            Unlink,
        }

        /// <summary>
        /// 保存先のサブフォルダ構成。名前はダウンロード設定XMLにそのまま保存される。
        /// </summary>
        public enum DiSaveSubfolderType
        {
            /// <summary>
            /// DateTimeExtensions.ToFolderPath turns each member into a relative path; for
            /// "12345678", yyyy_MM_yyyyMMdd gives 1234\56\12345678 and yyyy_MM gives 1234\56, while
            /// None gives an empty path.
            /// </summary>
            yyyyMMdd,
            yyyy_MM,
            yyyy_yyyyMMdd,
            yyyy_MM_yyyyMMdd,
            None,
        }

        /// <summary>
        /// Peltavia.exe のバージョン情報。
        /// </summary>
        public static readonly FileVersionInfo ExecutingVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// カスタムURLスキーム名。サインインのリンクはこのスキームで本アプリに戻る。
        /// </summary>
        public static readonly string AppUrlSchemeName = "peltavia";

        /// <summary>
        /// ファイルパスの最大文字数。
        /// </summary>
        public static readonly int MaxFilePathLength = 259;

        /// <summary>
        /// 保存先フォルダパスの最大文字数（MAX_PATH から 8.3 形式のファイル名分を除いた長さ）。
        /// </summary>
        public static readonly int MaxFolderPathLength = 248;

        /// <summary>
        /// ダウンロード後にも残す空き容量（バイト）。
        /// </summary>
        public static readonly long FreeSpaceThreshold = 100L * 1024 * 1024;

        /// <summary>
        /// ファイル名に使用できない文字の置換文字。
        /// </summary>
        public static readonly char ReplacedChar = '_';

        /// <summary>
        /// 保存先に指定できないフォルダ。取得できないフォルダ（空文字列）はすべてのパスの先頭に一致するため除く。
        /// </summary>
        public static readonly ReadOnlyCollection<string> ProhibitedFolders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        }.Where(x => !string.IsNullOrEmpty(x)).ToList().AsReadOnly();

        /// <summary>
        /// メジャー.マイナー バージョン（例: "1.0"）。
        /// </summary>
        public static string MajorMinorVersion => ExecutingVersionInfo.FileMajorPart + "." + ExecutingVersionInfo.FileMinorPart;

        /// <summary>
        /// IDトークンの発行者（iss）。/.well-known/openid-configuration の基点でもある。
        /// </summary>
        public static string IdTokenEndpoint => EnvSettings.Default.idTokenEndpoint;

        /// <summary>
        /// Each endpoint property reads EnvSettings.Default on every access, so nothing is cached
        /// in this class.
        /// </summary>
        public static string GetClientIdEndpoint => EnvSettings.Default.getClientIdEndpoint;

        public static string GetTokenCodeEndpoint => EnvSettings.Default.getTokenCodeEndpoint;

        public static string RefreshIdEndpoint => EnvSettings.Default.refreshIdEndpoint;

        public static string NoticeCompletionEndpoint => EnvSettings.Default.noticeCompletionEndpoint;

        public static string AwsStsEndpoint => EnvSettings.Default.awsStsEndpoint;

        /// <summary>
        /// S3 のホスト名（[:ポート]）。https:// を付けて接続し、Host ヘッダとして署名する。
        /// </summary>
        public static string AwsS3Endpoint => EnvSettings.Default.awsS3Endpoint;

        /// <summary>
        /// ダウンロード設定・取得済み情報の保存フォルダ。
        /// </summary>
        public static string DownloadDataOutputFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELNEVEL INC", "Peltavia");

        /// <summary>
        /// Both data files sit in DownloadDataOutputFolder under the roaming application data
        /// folder; unlike TemporaryDirectory, neither path creates that folder.
        /// </summary>
        public static string DownloadSettingFilePath => Path.Combine(DownloadDataOutputFolder, "DownloadSetting.xml");

        public static string DownloadDataFilePath => Path.Combine(DownloadDataOutputFolder, "DownloadData");

        /// <summary>
        /// ダウンロード中の一時フォルダ。参照時に作成する（終了時に削除される）。
        /// </summary>
        public static string TemporaryDirectory
        {
            // Every read calls Directory.CreateDirectory, which does nothing when the folder
            // exists but throws when it cannot be created, so merely reading this property can
            // raise an IO or access exception.
            get
            {
                var path = Path.Combine(Path.GetTempPath(), "Peltavia");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// 実行ファイルと同じフォルダにあるヘルプファイル。
        /// </summary>
        public static string HelpFilePath => Path.Combine(Path.GetDirectoryName(ExecutingVersionInfo.FileName), "Help.html");

        /// <summary>
        /// 処理結果の通知文言。
        /// </summary>
        public static string ToMessageString(DiProcessingResult result)
        {
            // For example ErrOffline looks up MSG_ErrOffline; a null Resources.Culture means the
            // current UI culture, and a key that is absent gives an empty string, not null.
            return Resources.ResourceManager.GetString("MSG_" + result, Resources.Culture) ?? string.Empty;
        }

        /// <summary>
        /// エラー時のツールチップ文言（63文字以内）。エラー以外は空文字列。
        /// </summary>
        public static string ToErrorTooltipString(DiProcessingResult result)
        {
            // Same lookup with the TOOL_TIP_ prefix, so ErrDiskFull reads TOOL_TIP_ErrDiskFull;
            // the 63-character limit is not checked here and depends on the resource text.
            return Resources.ResourceManager.GetString("TOOL_TIP_" + result, Resources.Culture) ?? string.Empty;
        }
    }
}
