/*
 * Runs a background polling loop that downloads a user's new images from cloud storage into local
 * folders and reports progress through events. StartMonitoring starts one task, and each cycle
 * refreshes the ID token, obtains temporary credentials, lists new object keys per device, and
 * passes them to the download routine. That routine saves each object under folders built from its
 * capture time and sortation rules. The methods share instance state instead of passing it:
 * refreshIdToken and getCredentials must set idToken and credentials before any storage call,
 * downloadData holds the last upload hour and the content IDs already fetched, and downloadOption
 * is re-read each cycle. Most steps return a DiProcessingResult, and the loop's finally block
 * turns the last one into a state change or a message. A null cancellationTokenSource means no
 * loop is running; StopMonitoring cancels and waits, and the task disposes and clears the source
 * itself when it ends.
 */
using Peltavia.Communication;
using Peltavia.Constants;
using Peltavia.Properties;
using Peltavia.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static Peltavia.Constants.DateTimeExtensions;

namespace Peltavia.Model
{
    /// <summary>
    /// ダウンロード管理クラス
    /// </summary>
    public class DiDownloadProcessor: IDisposable
    {
        // 画像ダウンロードの成功とみなすステータス
        // 基本仕様変更点：初期値の0のときの挙動追加
        // 新着がないとき、初期値の0が入ってくるため、DownloadZeroの成功扱いを消してはいけない
        private HashSet<DiApplicationConstants.DiProcessingResult> downloadSuccessStatus = new HashSet<DiApplicationConstants.DiProcessingResult>() {
            DiApplicationConstants.DiProcessingResult.Success,
            DiApplicationConstants.DiProcessingResult.DownloadZero,
        };

        #region メンバ変数

        /// <summary>
        /// ダウンロードタスク
        /// </summary>
        private Task downloadTask = null;

        /// <summary>
        /// タスク停止用トークンソース
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;

        /// <summary>
        /// サーバ通信の窓口
        /// </summary>
        private DiServerRequest serverRequest = null;

        /// <summary>
        /// 認証Wベブサービスから取得したIDトークン
        /// </summary>
        private string idToken = null;

        /// <summary>
        /// 認証Wベブサービスから取得したユーザートークン
        /// </summary>
        private DiAwsCredentials credentials = null;

        /// <summary>
        /// ダウンロードオプション
        /// </summary>
        private DiDownloadOption downloadOption = null;

        /// <summary>
        /// UserId、DownloadDataのペアオブジェクト
        /// </summary>
        private KeyValuePair<string, DiDownloadData> downloadData;

        /// <summary>
        /// 新バージョン警告を見送る場合、falseに設定
        /// </summary>
        private bool notifyUserOfUpdate = true;

        /// <summary>
        /// ダウンロードリトライ回数（AWS FileSizeの取得に失敗した場合のみ）
        /// </summary>
        private static readonly int downloadRetryLimit = 3;

        /// <summary>
        /// CaptureTimeの取得回数
        /// </summary>
        private static readonly int getCaptureTimeRetryLimit = 3;

        /// <summary>
        /// 拡張オリジナルリトライ回数
        /// </summary>
        private static readonly int getExpandOriginalRetryLimit = 5;

        /// <summary>
        /// 画像ファイル確認リトライ回数
        /// </summary>
        private static readonly int reconfirmNewImageRetryCount = 3;

        #region アプリケーション設定値を使用するための変数

        /// <summary>
        /// ポーリング待ち時間：正常時
        /// </summary>
        private int pollingNormalWaitTime = defaultPollingNormalWaitTime * 1000;

        /// <summary>
        /// ポーリング待ち時間：Errorステートの時
        /// </summary>
        private int pollingErrorWaitTime = defaultPollingErrorWaitTime * 1000;

        /// <summary>
        /// ダウンロード：ファイルサイズ取得リトライの待ち時間
        /// </summary>
        private int imageRetryWaitTime = defaultImageRetryWaitTime * 1000;

        /// <summary>
        /// Capture_Time取得リトライの待ち時間
        /// </summary>
        private int getCaptureTimeRetryWaitTime = defaultExifRetryWaitTime * 1000;

        /// <summary>
        /// DefaultPollingNormalWaitTime
        /// </summary>
        private static readonly int defaultPollingNormalWaitTime = 1800;

        /// <summary>
        /// DefaultPollingErrorWaitTime
        /// </summary>
        private static readonly int defaultPollingErrorWaitTime = 1800;

        /// <summary>
        /// DefaultImageRetryWaitTime
        /// </summary>
        private static readonly int defaultImageRetryWaitTime = 60;

        /// <summary>
        /// DefaultExifRetryWaitTime
        /// </summary>
        private static readonly int defaultExifRetryWaitTime = 5;

        #endregion

        /// <summary>
        /// 認証情報保持期間(sec)
        /// </summary>
        private static readonly int timeToKeepCredentials = 600;
        
        // DownloadStorageName30days
        public string DownloadStorageName30Days = "30days";

        // expand_original
        private int expandImageRetryWaitTime = defaultExpandImageRetryWaitTime * 1000;

        // 拡張オリジナルリトライ待機時間
        private static readonly int defaultExpandImageRetryWaitTime = 60;

        //creating_sub_folders
        public bool createSubFolderIsChecked = true;

        // download metadata
        public bool downloadMetadataIsChecked = true;
        #endregion

        #region イベント定義
        /// <summary>
        /// ステート変更通知イベント
        /// </summary>
        public event StatusEventHandler RequestChangeState;

        /// <summary>
        /// メッセージ通知イベント
        /// </summary>
        public event MessageEventHandler NotifyMessage;

        /// <summary>
        /// ログイン関連入力可能を設定する。
        /// </summary>
        public event EnableEventHandler SetEnableLogin;
        #endregion

        #region メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DiDownloadProcessor()
        {
            // This one request object serves refreshIdToken, getCredentials and every storage
            // call; the monitoring task creates a second one only for the token-code exchange.
            this.serverRequest = new DiServerRequest();
            
            // ポーリング待ち時間：正常時
            if (Settings.Default.PollingNormalWaitTime != defaultPollingNormalWaitTime && Settings.Default.PollingNormalWaitTime >= 0)
            {
                // Settings are in seconds and are stored in milliseconds for WaitOne and
                // Thread.Sleep. For example, a setting of 300 becomes 300000 ms. A negative
                // setting keeps the default from the field initializer, and 0 is accepted and
                // means no wait.
                this.pollingNormalWaitTime = Settings.Default.PollingNormalWaitTime * 1000;
            }

            // ポーリング待ち時間：Errorステートの時
            if (Settings.Default.PollingErrorWaitTime != defaultPollingErrorWaitTime && Settings.Default.PollingErrorWaitTime >= 0)
            {
                // This is the same seconds-to-milliseconds override, and it applies to the wait
                // used after a cycle ends with an error result.
                this.pollingErrorWaitTime = Settings.Default.PollingErrorWaitTime * 1000;
            }

            // ダウンロード：ファイルサイズ取得リトライの待ち時間
            if (Settings.Default.ImageRetryWaitTime != defaultImageRetryWaitTime && Settings.Default.ImageRetryWaitTime >= 0)
            {
                // This value sets the pause before each confirmation pass that follows a
                // successful first download pass.
                this.imageRetryWaitTime = Settings.Default.ImageRetryWaitTime * 1000;
            }

            // Capture_Time取得リトライの待ち時間
            if (Settings.Default.ExifRetryWaitTime != defaultExifRetryWaitTime && Settings.Default.ExifRetryWaitTime >= 0)
            {
                // This value is the wait before each retry of the capture-time and EXIF lookups,
                // and it is shared by all three lookup methods.
                this.getCaptureTimeRetryWaitTime = Settings.Default.ExifRetryWaitTime * 1000;
            }

            // 拡張オリジナル -> expand_originalリトライ待ち時間
            if (Settings.Default.ExpandImageRetryWaitTime != defaultExpandImageRetryWaitTime && Settings.Default.ExpandImageRetryWaitTime >= 0)
            {
                // This value is used with Thread.Sleep between expand-original lookups, so
                // cancellation does not interrupt it.
                this.expandImageRetryWaitTime = Settings.Default.ExpandImageRetryWaitTime * 1000;
            }
        }

        /// <summary>
        /// フォルダ監視処理を開始する。
        /// </summary>
        public void StartMonitoring(bool isUserTrigger = false)
        {
            // フォーカス時トリガー開始は無視
            if (isUserTrigger)
            {
                // A user trigger cancels any running loop and blocks until that task has ended.
                // The task nulls the source as it exits, so a fresh source and a new task follow,
                // and the first cycle runs at once.
                StopMonitoring(); //フォーカス復帰時にキャンセルしてからダウンロードする。
            }
            else if (this.cancellationTokenSource != null)
            {
                // A non-null source marks a loop that is already running, so an automatic trigger
                // during that time does nothing.
                return;
            }

            // The task reads this field rather than a captured copy, so each cancellation check
            // sees whichever source is current and stops once it has been cleared.
            this.cancellationTokenSource = new CancellationTokenSource();

            // ダウンロードメソッドを開始する。
            this.downloadTask = Task.Run(() =>
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.DownloadThreadStart);
                
                // Each cycle waits this long at its end. An error result in the finally block
                // switches it to the error interval.
                int pollingWaitTime = this.pollingNormalWaitTime;
                DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success;
                // This flag is true only for the first cycle of a user-triggered run, because the
                // finally block clears it. It decides whether a DownloadZero result is shown to
                // the user.
                bool fForceUpdate = isUserTrigger;
                
                DiServerRequest diServerRequest = new DiServerRequest();

                // Without a stored token code, the code verifier is exchanged for one first.
                // Success and ErrOffline keep their value, and any other result becomes
                // ErrValidation. Any non-Success result cancels the source, so the first check in
                // the loop breaks, the finally block reports that result, and the task ends.
                if (string.IsNullOrEmpty(DiLinkageUtility.LoadTokenCode())) {
                    result = diServerRequest.getTokenCode(DiLinkageUtility.LoadCodeVerifier());
                    switch (result)
                    {
                        case DiApplicationConstants.DiProcessingResult.Success:
                            break;
                        case DiApplicationConstants.DiProcessingResult.ErrOffline:
                            break;
                        default:
                            result = DiApplicationConstants.DiProcessingResult.ErrValidation;
                            break;
                    }
                    if (result != DiApplicationConstants.DiProcessingResult.Success)
                    {
                        cancellationTokenSource?.Cancel();
                    }
                }

                do
                {
                    // Login inputs are disabled while a cycle runs. They are re-enabled only when
                    // the cycle reaches the wait at its end.
                    this.SetEnableLogin?.Invoke(this, new EnableEventArgs(false));
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.StartMonitoring);
                    try
                    {
                        // A break inside the try still runs the finally block, so the result held
                        // at that moment is reported even when the cycle is stopped.
                        if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        // The options are read fresh each cycle. The two check flags are copied
                        // into fields that tryDownloadNewImage and createLogMessage read later.
                        this.downloadOption = DiModelFacade.Instance.CurrentDownloadOption();
                        createSubFolderIsChecked = downloadOption.CreateSubFolderIsChecked;
                        downloadMetadataIsChecked = downloadOption.DownloadMetadataIsChecked;

                        // ErrOffline does not cancel: the cycle skips downloading, the finally
                        // block reports it and switches to the error wait, and the next cycle
                        // tries again. Any other failure becomes ErrValidation and cancels, so the
                        // break below ends the loop once the finally block has reported it.
                        result = this.refreshIdToken();
                        switch (result)
                        {
                            case DiApplicationConstants.DiProcessingResult.Success:
                                break;
                            case DiApplicationConstants.DiProcessingResult.ErrOffline:
                                break;
                            default:
                                result = DiApplicationConstants.DiProcessingResult.ErrValidation;
                                this.cancellationTokenSource?.Cancel();
                                break;
                        }

                        if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        if (result == DiApplicationConstants.DiProcessingResult.Success)
                        {
                            // The user ID is parsed from the refreshed ID token. An empty ID gives
                            // ErrLinkInvalid, which skips downloading and is reported without
                            // cancelling, so polling goes on.
                            var userId = DiIdVerificationUtility.ParseUserUUID(this.idToken);
                            if (!string.IsNullOrEmpty(userId))
                            {
                                // Each cycle reloads the stored download data for this user. Its
                                // LastDateTime and ContentIds decide which objects count as new,
                                // and downloadObject updates them.
                                this.downloadData = new KeyValuePair<string, DiDownloadData>(userId, DiModelFacade.Instance.GetDownloadData(userId));

                                // A failure to get credentials skips downloading and is reported
                                // by the finally block. A cancelled or cleared source breaks out
                                // at once.
                                result = this.getCredentials();
                                if (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsCancellationRequested)
                                {
                                    // The empty statement only lets the cycle continue; all the
                                    // work is in the else branch.
                                    ;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                result = DiApplicationConstants.DiProcessingResult.ErrLinkInvalid;
                            }
                        }

                        if (result == DiApplicationConstants.DiProcessingResult.Success)
                        {
                            // This is the first pass. A DownloadZero or error result here skips
                            // the confirmation passes and goes straight to the finally block.
                            result = this.tryDownloadNewImage();
                            // 設定情報更新
                            downloadOption = DiModelFacade.Instance.CurrentDownloadOption();
                            // After a successful pass, more passes follow to catch uploads that
                            // arrive meanwhile. Each one waits imageRetryWaitTime on the token
                            // handle, which cancellation wakes early. A Success result resets the
                            // zero counter, DownloadZero raises it, and any other result ends the
                            // passes with that result.
                            if (result == DiApplicationConstants.DiProcessingResult.Success)
                            {
                                // 再確認のためにさらにリトライする。

                                int retryCount = 0;
                                int downloadZeroCount = 0;
                                {
                                    // The passes stop after three DownloadZero results in a row.
                                    // For example, results Zero, Success, Zero, Zero, Zero give
                                    // retryCount 5 and downloadZeroCount 3, and the loop exits
                                    // with DownloadZero.
                                    do
                                    {
                                        if (this.cancellationTokenSource != null)
                                        {
                                            this.cancellationTokenSource.Token.WaitHandle?.WaitOne(this.imageRetryWaitTime);
                                        }

                                        if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                                        {
                                            // This break keeps the last pass result, often
                                            // Success, which the finally block then reports as
                                            // Standby.
                                            break;
                                        }

                                        retryCount += 1;
                                     DiLogUtility.WriteLog(DiLogUtility.LogCategory.RetryCheckImage, string.Format("RetryCount={0}", retryCount));
                                        result = tryDownloadNewImage();
                                        if (result == DiApplicationConstants.DiProcessingResult.Success)
                                        {
                                            downloadZeroCount = 0;
                                        }
                                        else if (result == DiApplicationConstants.DiProcessingResult.DownloadZero)
                                        {
                                            downloadZeroCount += 1;
                                        }
                                        else
                                        {
                                            // An error from a confirmation pass is kept as the
                                            // cycle result, so the finally block reports it and
                                            // switches to the error wait.
                                            break;
                                        }
                                    } while (downloadZeroCount < reconfirmNewImageRetryCount);
                                    // N回DownloadZeroになったとき、画像は新規着信なしであると判断する
                                    if ((downloadZeroCount == reconfirmNewImageRetryCount) && (result == DiApplicationConstants.DiProcessingResult.DownloadZero))
                                    {
                                        // Three zero passes in a row turn the cycle result into
                                        // DownloadComplete, which is always reported as a message.
                                        result = DiApplicationConstants.DiProcessingResult.DownloadComplete;
                                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.DownloadComplete);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the steps above, including storage, file and drive
                        // errors, becomes ErrCommunication. It is reported and the loop keeps
                        // polling.
                        result = DiApplicationConstants.DiProcessingResult.ErrCommunication;
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString());
                    }
                    finally
                    {
                        // state更新
                        if (DiApplicationConstants.DiProcessingResult.Success == result)
                        {
                            // Success can only reach this point when a cycle was stopped early,
                            // because a finished confirmation run ends as DownloadComplete or an
                            // error.
                            RequestChangeState?.Invoke(this, new StateEventArgs(DiApplicationConstants.DiApplicationStatus.Standby));
                        }
                        else if (result == DiApplicationConstants.DiProcessingResult.DownloadComplete)
                        {
                            NotifyMessage?.Invoke(this, new MessageEventArgs(result, fForceUpdate));
                        }
                        else if (result == DiApplicationConstants.DiProcessingResult.DownloadZero)
                        {
                            // DownloadZero from a first pass is silent unless this is the first
                            // cycle after a user trigger.
                            if (fForceUpdate)
                            {
                                NotifyMessage?.Invoke(this, new MessageEventArgs(result, fForceUpdate));
                            }
                        }
                        else
                        {
                            // Every other result, including ErrOffline and the validation errors,
                            // is shown to the user and switches this task to the error wait.
                            NotifyMessage?.Invoke(this, new MessageEventArgs(result, fForceUpdate));
                            pollingWaitTime = this.pollingErrorWaitTime;
                        }

                        fForceUpdate = false;
                    }

                    // Cancel sets the token's wait handle, so StopMonitoring ends this wait at
                    // once instead of waiting out the full interval.
                    if (this.cancellationTokenSource != null)
                    {
                        this.SetEnableLogin?.Invoke(this, new EnableEventArgs(true));
                        this.cancellationTokenSource.Token.WaitHandle?.WaitOne(pollingWaitTime);
                    }
                }
                while (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsCancellationRequested);

                // タスクの終了
                if (this.cancellationTokenSource != null)
                {
                    // The task disposes and clears its own source when it ends. This is what lets
                    // a later automatic StartMonitoring start a new loop, since a non-null source
                    // counts as running.
                    this.cancellationTokenSource.Dispose();
                    this.cancellationTokenSource = null;
                }

                // The end-of-thread log records the file version and the assembly's last write
                // time.
                var date = GetBuildDate();
                var verInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                var info = $"Version: {new Version(verInfo.FileVersion)}\nBuild Date: {date.ToString("yyy-MMM-dd HH:mm:ss")}";
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.DownloadThreadEnd, info);
            });
        }

        /// <summary>
        /// フォルダ監視処理を中止する。
        /// </summary>
        public void StopMonitoring()
        {
            // Cancel wakes any wait in the loop, and Wait then blocks the caller until the task
            // has run its cleanup. Both calls do nothing when no loop has been started.
            this.cancellationTokenSource?.Cancel();
            this.downloadTask?.Wait();
        }
        /// <summary>
        /// クレデンシャルをクリアする
        /// </summary>
        public void ClearCredentials()
        {
            // The credentials become an empty object rather than null, and idToken is cleared. The
            // next cycle fills both again through refreshIdToken and getCredentials.
            this.credentials = new DiAwsCredentials();
            this.idToken = null;
        }

        /// <summary>
        /// 作成日時を取得する。
        /// </summary>
        /// <returns></returns>
        public static DateTime GetBuildDate()
        {
            // The build date is the last write time of the executing assembly file, in local time.
            return (new FileInfo(Assembly.GetExecutingAssembly().Location)).LastWriteTime;
        }

        /// <summary>
        /// アンマネージリソースの明示的な解放、通常の処理。
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) also suppresses the finalizer, so cleanup runs only once through this
            // path.
            this.Dispose(true);
        }

        /// <summary>
        /// アンマネージリソースの明示的な解放です。
        /// </summary>
        /// <param name="disposing">マネージド リソースとアンマネージ リソースを解放する場合は true。アンマネージ リソースだけを解放する場合は false。</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }

            // マネージリソースの解放処理

            if (null != this.cancellationTokenSource)
            {
                // This disposes the token source if the task has not already disposed and cleared
                // it.
                this.cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// デストラクタ。
        /// </summary>
        ~DiDownloadProcessor()
        {
            // The finalizer passes false, so it skips SuppressFinalize and only disposes the token
            // source.
            this.Dispose(false);
        }

        #region 内部メソッド
        /// <summary>
        /// IDトークンを取得する。
        /// </summary>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult refreshIdToken()
        {
            // The stored ID token is read, sent for refresh, then read again. If another writer
            // changed the stored token during the call, the refresh repeats with the newer one, so
            // the value saved is based on the latest token.
            DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success;
            // The out argument below writes the refreshed token straight into this field, even
            // when the call fails.
            this.idToken = null;

            Tuple<string, bool> id;
            Tuple<string, bool> idAfterRefresh;
            do
            {
                id = DiModelFacade.Instance.CurrentIdToken();

                // Any failure returns at once with the server's result. The token is not saved,
                // and the caller maps the result.
                result = this.serverRequest.RefreshIdToken(id.Item1, out this.idToken);
                if (result != DiApplicationConstants.DiProcessingResult.Success)
                {
                    return result;
                }

                // The loop repeats until the token read before the call equals the one read after
                // it.
                idAfterRefresh = DiModelFacade.Instance.CurrentIdToken();
            } while (!id.Item1.Equals(idAfterRefresh.Item1));

            // 最新のidTokenだった場合のみ保存成功
            if (!DiModelFacade.Instance.TryUpdateIdToken(this.idToken))
            {
                // If the facade refuses to store the token, the result becomes ErrLinkInvalid even
                // though the refresh succeeded. The monitoring loop then treats it as a validation
                // failure and stops.
                result = DiApplicationConstants.DiProcessingResult.ErrLinkInvalid;
            }

            return result;
        }

        /// <summary>
        /// 認証による
        /// </summary>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult getCredentials()
        {
            // Credentials are nulled first, so after a failed call they stay null. Callers only go
            // on to storage calls after a Success result.
            this.credentials = null;
            DiServerRequest.AssumeRoleWithWebIdentityResponse result;
            // The temporary credentials are requested with the current idToken, so refreshIdToken
            // has to run first.
            DiApplicationConstants.DiProcessingResult resultCode = this.serverRequest.GetAwsTemporaryCredentials(this.idToken, out result);

            if (resultCode == DiApplicationConstants.DiProcessingResult.Success)
            {
                this.credentials = new DiAwsCredentials();
                this.credentials.SessionToken = result.Result.TemporarySecurityCredentials.SessionToken;
                this.credentials.SecretAccessKey = result.Result.TemporarySecurityCredentials.SecretAccessKey;
                // Expiration is stored as an interval since 1970. This lets tryDownloadNewImage
                // compare it with the current time plus timeToKeepCredentials in the same unit.
                this.credentials.Expiration = result.Result.TemporarySecurityCredentials.Expiration.ToIntervalSince1970();
                this.credentials.AccessKeyId = result.Result.TemporarySecurityCredentials.AccessKeyId;
            }

            return resultCode;
        }

        /// <summary>
        /// プロセッサ群
        /// </summary>
        private string createLogMessage(long startTime, long endTime, int successCount)
        {
            // This method builds the body for the download-completion log by hand: group and
            // stream names from settings, a timestamp in milliseconds, and a message that is
            // itself a JSON object written as an escaped string.
            var uuid = DiIdVerificationUtility.ParseUserUUID(idToken);
            var version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            long timestampLong = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var informationString = "";
            
            //log > information, この機能でダウンロードした場合，「expand」でログを出力する
            if (downloadMetadataIsChecked)
                informationString = "expand";
            else
                informationString = "original";
            
            // Information is expand when the metadata option is on and original otherwise, and it
            // reflects the flag copied at the start of the cycle.
            var logGroupName = Peltavia.Properties.EnvSettings.Default.awsLogGroupName;
            var logStreamName = Peltavia.Properties.EnvSettings.Default.awsLogStreamName30Days;

            // Doubled braces are literal braces for string.Format, and each \\\" in the source
            // yields \" in the output. For example, UUID u1, start 1000, end 2000 and two files
            // give a message field with "UUID":"u1","StartDate":1000,"EndDate":2000 and
            // "DownloadSuccess":2, each inner quote escaped.
            return string.Format("{{\"logGroupName\": \"{0}\",\"logStreamName\": \"{1}\",\"logEvents\": [{{\"timestamp\": {2},\"message\": \"{{\\\"UUID\\\":\\\"{3}\\\",\\\"Version\\\":\\\"{4}\\\",\\\"StartDate\\\":{5},\\\"EndDate\\\":{6},\\\"DownloadSuccess\\\":{7},\\\"OS\\\":\\\"Windows\\\",\\\"Information\\\":\\\"{8}\\\"}}\"}}]}}",
                logGroupName, logStreamName, timestampLong, uuid, version, startTime, endTime, successCount, informationString);
        }

        /// <summary>
        /// 画像をダウンロードする。
        /// </summary>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult tryDownloadNewImage()
        {
            // List<KeyValuePair<key, size>>: ダウンロード候補画像リスト
            List<KeyValuePair<string, long>> newObjects = null;
            // The count is per file written, so an object saved under two sortation folders adds
            // 2.
            int successCount = 0;
            Dictionary<string, long> objects;
            // Objects map keys to sizes. The excluded extensions come from the same server call
            // that returns the excluded device list.
            var result = this.getNewImageKeys(out objects, out List<string> excludedExtensions);
            // Sorting by the upload hour taken from each key processes the oldest hour first. That
            // keeps LastDateTime moving forward when downloadObject resets ContentIds on each new
            // hour. Keys without the expected shape give an empty string and sort first.
            newObjects = objects.OrderBy(x => this.extractUploadTimeFromKey(x.Key)).ToList();

            // A stop during listing returns the listing result without downloading anything.
            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
            {
                return result;
            }

            if (result == DiApplicationConstants.DiProcessingResult.Success)
            {
                if ((null != newObjects) && newObjects.Any())
                {
                    // The Receiving state is raised once, before the first object, and only when
                    // there is something to download.
                    RequestChangeState?.Invoke(this, new StateEventArgs(DiApplicationConstants.DiApplicationStatus.Receiving));

                    long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    long endTime;

                    foreach (var pair in newObjects)
                    {
                        string objectKey = pair.Key;
                        long objectSize = pair.Value;

                        // オリジナルダウンロードオプション追加によって処理を追加

                        // File extension filtering for expand check
                        if (downloadMetadataIsChecked)
                        {
                            // With the metadata option on, the upper-cased extension without its
                            // dot, such as MP4 from clip.mp4, is looked up in the server's list.
                            // List.Contains is case-sensitive, so only upper-case entries match.
                            // Listed types skip the expand lookup and download the original.
                            string fileExtension = Path.GetExtension(objectKey).TrimStart('.').ToUpper();
                            if (excludedExtensions.Contains(fileExtension))
                            {
                                DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetContentLength, 
                                    $"Skipping expand check for video file: {objectKey}");
                            }
                            else
                            {
                                // The expand key replaces the images/original path part. The loop
                                // runs for i from 0 through getExpandOriginalRetryLimit, which is
                                // six attempts, and sleeps after each WarningHttpNotFound. With
                                // the 60 s default that adds up to 360 s for one object.
                                string expandOriginalKey = objectKey.Replace("images/original", "images/expand_original");
                                for (int i = 0; i <= getExpandOriginalRetryLimit; ++i)
                                {
                                    result = this.serverRequest.GetAwsS3ContentLength(this.credentials, expandOriginalKey, out long expandOriginalSize);

                                    if (result == DiApplicationConstants.DiProcessingResult.Success)
                                    {
                                        // From here on, the expand key and its size replace the
                                        // original ones for the space check, the EXIF lookup, the
                                        // size check and the download.
                                        objectKey = expandOriginalKey;
                                        objectSize = expandOriginalSize;

                                        var contentId = Path.GetFileNameWithoutExtension(expandOriginalKey);
                                        var message = $"ContentId={contentId}\nFileSize={expandOriginalSize}";

                                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetContentLength, message);
                                        break;
                                    }
                                    else if (result == DiApplicationConstants.DiProcessingResult.WarningHttpNotFound)
                                    {
                                        var logMessage = "Waiting for retry... Not Found Expand Original Path: " + expandOriginalKey;
                                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetContentLength, logMessage, false);
                                        Thread.Sleep(this.expandImageRetryWaitTime);
                                    }
                                    else
                                    {
                                        // Any result other than Success or WarningHttpNotFound
                                        // ends the attempts at once.
                                        break;
                                    }
                                }
                                // オリジナルダウンロードオプションは，拡張データが見つからない場合，異常終了とする
                                if ((DiApplicationConstants.DiProcessingResult.Success != result) && (DiApplicationConstants.DiProcessingResult.WarningHttpNotFound != result))
                                {
                                    // If every attempt was WarningHttpNotFound, the original key
                                    // and size go on to download. Any other failure ends the whole
                                    // batch with ErrDownload.
                                    result = DiApplicationConstants.DiProcessingResult.ErrDownload;
                                    break;
                                }
                            }
                        }

                        // The download option is checked again for each object, and a failed check
                        // ends the batch with ErrDownload.
                        if (DiApplicationConstants.DiProcessingResult.Success != downloadOption.VerifyDownloadOption())
                        {
                            result = DiApplicationConstants.DiProcessingResult.ErrDownload;
                            break;
                        }

                        // The space check uses the size of the object actually being downloaded
                        // and is made once per object, not once per destination folder.
                        if (!this.enoughFreeSpace(objectSize))
                        {
                            result = DiApplicationConstants.DiProcessingResult.ErrDiskFull;
                            break;
                        }

                        // The expand EXIF is tried first and the ordinary EXIF second. Each one
                        // may retry with waits, and if both return null the upload hour is used as
                        // the capture time.
                        DiServerRequest.ObjectExifData exifData = this.getExpandExifData(objectKey);
                        if (exifData == null)
                        {
                            exifData = this.getExifData(objectKey);
                        }

                        // ダウンロードフォルダ作成
                        DateTime captureTime = this.getCaptureTimeOrUploadTime(objectKey, exifData);
                        // A single empty rule makes Path.Combine add nothing, so the file goes
                        // straight under the parent folder. Matched rules replace it with one
                        // folder per rule, but only when subfolders are enabled and EXIF data
                        // exists.
                        var sortationRuleList = new List<string> { "" };
                        if (createSubFolderIsChecked && exifData != null)
                        {
                            if (exifData.sortation != null)
                            {
                                if (exifData.sortation.matchedRules?.Count > 0)
                                {
                                    sortationRuleList = exifData.sortation.matchedRules;
                                }
                            }
                        }
                        // The call returns one folder per rule. A failure, including a folder that
                        // resolves outside the parent, ends the batch with that result.
                        result = this.createDownloadFolder(captureTime, sortationRuleList, out List<string> downloadFolderList);

                        if (result != DiApplicationConstants.DiProcessingResult.Success)
                        {
                            break;
                        }

                        if (null == this.cancellationTokenSource)
                        {
                            break;
                        }

                        if (this.cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        // The flag carries a break from the per-folder loop out to the per-object
                        // loop, so any failure or stop ends the whole batch.
                        bool abortFlag = false;
                        foreach (var downloadFolder in downloadFolderList)
                        {
                            // Each destination folder gets its own full download of the same key.
                            result = this.downloadObject(new KeyValuePair<string, long>(objectKey, objectSize), downloadFolder, captureTime);
                            if (result != DiApplicationConstants.DiProcessingResult.Success)
                            {
                                abortFlag = true;
                                break;
                            }
                            successCount += 1;
                            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                            {
                                abortFlag = true;
                                break;
                            }

                            #region クレデンシャル更新

                            // 認証情報の保持可能期間を過ぎているとき、再度更新しておく。
                            if (this.credentials.Expiration < DateTime.Now.AddSeconds(timeToKeepCredentials).ToIntervalSince1970())
                            {
                                // When credentials expire less than timeToKeepCredentials (600 s)
                                // from now, the ID token and credentials are renewed between
                                // files. For example, an expiration 500 s away triggers renewal. A
                                // failure here ends the batch with that result.
                                result = this.refreshIdToken();
                                if (result != DiApplicationConstants.DiProcessingResult.Success)
                                {
                                    abortFlag = true;
                                    break;
                                }

                                result = this.getCredentials();
                                if (result != DiApplicationConstants.DiProcessingResult.Success)
                                {
                                    abortFlag = true;
                                    break;
                                }
                            }

                            // 取得中止
                            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                            {
                                abortFlag = true;
                                break;
                            }

                            #endregion
                        }

                        if (abortFlag)
                        {
                            break;
                        }
                    }

                    // The end time is taken even when the batch was cut short, so it covers only
                    // the files actually attempted.
                    endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // DB更新：ダウンロードデバイスIDリスト等
                    // 何もダウンロードしてない場合は、ログを出力しない。
                    if (successCount != 0)
                    {
                        // The completion API call and the log upload happen only when at least one
                        // file was written, even if the batch then failed. Their results are
                        // ignored and do not change the returned result.
                        serverRequest.NotifyDownloadCompletionApi(idToken);
                        var logMessage = createLogMessage(startTime, endTime, successCount);
                        serverRequest.NotifyDownloadCompletionLogs(credentials, logMessage);
                    }

                }
                else
                {
                    // A successful listing with no new keys gives DownloadZero, which the
                    // monitoring loop counts toward the three zero passes.
                    result = DiApplicationConstants.DiProcessingResult.DownloadZero;
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.NoDownloadTarget);
                }

            }

            // A finished batch returns the last step's result, normally Success. An aborted batch
            // returns the result that stopped it.
            return result;
        }

        /// <summary>
        /// 新着着信のKeyを取得する。
        /// </summary>
        /// <param name="keys">新着着信のKeyリスト</param>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult getNewImageKeys(out Dictionary<string, long> keys, out List<string> excludedExtensions)
        {
            // Device folders for the user are listed first, then excluded devices are removed, and
            // then each device's objects since LastDateTime are collected. Keys whose content ID
            // was already downloaded are dropped.
            DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success;
            keys = new Dictionary<string, long>();
            excludedExtensions = new List<string>();

            var deviceIdList = new List<string>();
            // The device list is looked up under the user ID held in downloadData, so the
            // monitoring loop must load downloadData first.
            result = this.serverRequest.GetAwsS3DeviceIdList(this.credentials, this.downloadData.Key, out deviceIdList);
            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
            {
                return result;
            }

            if (result == DiApplicationConstants.DiProcessingResult.Success)
            {
                // Exclusions, the latest version and the excluded extensions are fetched only when
                // devices exist. With no devices the extension list stays empty.
                if (deviceIdList.Any())
                {
                    // ダウンロード除外リストの取得(認証SWC経由)
                    List<string> excludeIdList;
                    Version latestVersion = new Version();
                    // This result overwrites the listing result. If it fails, the per-device loop
                    // below is skipped and the failure is returned.
                    result = this.serverRequest.GetExcludeDeviceIdList(this.credentials, out excludeIdList, out latestVersion, out excludedExtensions);
                    if (excludeIdList.Any())
                    {
                        // ダウンロード対象から除外フォルダを取り除く
                        deviceIdList = deviceIdList
                            .Where(x =>
                            {
                                // Devices are matched by their last path segment after removing a
                                // trailing slash, so an entry ending dev01/ is compared as dev01.
                                return !excludeIdList.Contains(Path.GetFileName(x.TrimEnd('/')));
                            })?
                            .ToList();
                    }

                    // The version check runs only once per processor instance, because the flag is
                    // cleared whether or not a newer version was found.
                    if (notifyUserOfUpdate == true)
                    {
                        Version currentVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                        if (currentVersion.CompareTo(latestVersion) < 0)
                        {
                            NotifyMessage?.Invoke(this, new MessageEventArgs(DiApplicationConstants.DiProcessingResult.MsgNewVersionReleased, false));
                        }

                        notifyUserOfUpdate = false;
                    }
                }
            }

            if (result == DiApplicationConstants.DiProcessingResult.Success)
            {
                foreach (string deviceId in deviceIdList)
                {
                    var contents = new List<DiServerRequest.BucketResult.Content>();
                    // Each device is listed from the stored LastDateTime. An error stops the
                    // listing and is returned, keeping the keys gathered so far.
                    result = this.serverRequest.GetAwsS3ImageList(this.credentials, deviceId, this.downloadData.Value.LastDateTime, out contents);
                    if (result != DiApplicationConstants.DiProcessingResult.Success)
                    {
                        break;
                    }

                    foreach (var content in contents)
                    {
                        long size;

                        // Entries ending in a slash, entries with a size that cannot be parsed,
                        // and empty objects are skipped.
                        if (!content.Key.EndsWith("/") && long.TryParse(content.Size, out size) && size > 0)
                        {
                            // ContentIdに変換してから、重複チェック
                            string contentId = Path.GetFileNameWithoutExtension(content.Key);
                            // The content ID is the file name without its extension. ContentIds
                            // holds the IDs already downloaded within the current LastDateTime
                            // hour, which is how objects re-listed from that hour are skipped.
                            if (!this.downloadData.Value.ContentIds.Contains(contentId))
                            {
                                // Dictionary.Add throws on a key that is already present. Such an
                                // exception reaches the monitoring loop's catch and is reported as
                                // ErrCommunication.
                                keys.Add(content.Key, size);
                            }
                        }
                    }

                    // A stop after any device leaves result at Success with partial keys.
                    // tryDownloadNewImage then checks the source again and returns before
                    // downloading.
                    if (null == this.cancellationTokenSource)
                    {
                        break;
                    }

                    if (this.cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 指定されたオブジェクトのダウンロードを行う。
        /// </summary>
        /// <param name="objectData">オブジェクトデータ</param>
        /// <param name="downloadFolder">ダウンロード先</param>
        /// <param name="captureTime"></param>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult downloadObject(KeyValuePair<string, long> objectData, string downloadFolder, DateTime captureTime)
        {
            // Each loop pass downloads once. The loop repeats only when the written file was
            // unusable and retries remain. A successful file then updates and saves the download
            // data.
            DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success;

            bool downloadSuccess = false;
            bool retryFlag = false;

            // The counter rises after every pass. Retries are allowed while it is below
            // downloadRetryLimit (3), so at most four passes run, with counts 0 to 3, and they
            // follow each other without a wait.
            int downloadRetryCount = 0;
            do
            {
                if (null == this.cancellationTokenSource)
                {
                    break;
                }

                if (this.cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                if (retryFlag)
                {
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.RetryDownloadFile, $"RetryCount={downloadRetryCount}");
                }

                retryFlag = false;

                // The target name is the capture date in local time in yyyy-MM-dd form plus the
                // key's extension. The actual name written comes back through outfileName.
                var dateStr = captureTime.ToLocalTime().ToString("yyyy-MM-dd") + Path.GetExtension(objectData.Key);
                var fileName = Path.Combine(downloadFolder, dateStr);
                var outfileName = "";

                // The token source is passed along with the credentials, which must be the ones
                // set by getCredentials.
                result = this.serverRequest.GetAwsS3Object(this.credentials, objectData.Key, fileName, this.cancellationTokenSource, out outfileName);
                if ((result == DiApplicationConstants.DiProcessingResult.Success) || (result == DiApplicationConstants.DiProcessingResult.WarningFilenameFailed))
                {
                    
                    // The size is read from the file that was actually written, so outfileName
                    // must point to an existing file for both accepted results.
                    var fileInfo = new FileInfo(outfileName);
                    long actualFileSize = fileInfo.Length;
                    
                    // A file counts as received only if the request succeeded and the written size
                    // equals the size listed for the key. When the expand original was found, that
                    // is the expand size. A size mismatch or WarningFilenameFailed deletes the
                    // file and retries. Once the retries are used up, a file of the listed size
                    // is kept under the default name, and a file of another size is deleted and
                    // the download fails.
                    if ((result == DiApplicationConstants.DiProcessingResult.Success) && (actualFileSize == objectData.Value))
                    {
                        // Creation and last-write times are set to the capture time, converted to
                        // UTC.
                        File.SetCreationTimeUtc(outfileName, captureTime.ToUniversalTime());
                        File.SetLastWriteTimeUtc(outfileName, captureTime.ToUniversalTime());
                        var contentId = Path.GetFileNameWithoutExtension(objectData.Key);
                        var message = string.Format("ContentId={0}\nFilePath={1}\nFileSize={2}", contentId, outfileName, actualFileSize);
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Download, message);
                        downloadSuccess = true;
                    }
                    else if (downloadRetryCount < downloadRetryLimit)
                    {
                        var contentId = Path.GetFileNameWithoutExtension(objectData.Key);
                        var message = string.Format("ContentId={0}\nReferenceFileSize={1}\nFileSize={2}", contentId, objectData.Value, actualFileSize);
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Download, message, false);
                        retryFlag = true;
                        if (!string.IsNullOrEmpty(outfileName))
                        {
                            // The bad file is removed before the next pass, which then asks for
                            // the same target name again.
                            File.Delete(outfileName);
                        }
                    }
                    else if (actualFileSize == objectData.Value)
                    {
                        File.SetCreationTimeUtc(outfileName, captureTime.ToUniversalTime());
                        File.SetLastWriteTimeUtc(outfileName, captureTime.ToUniversalTime());
                        var contentId = Path.GetFileNameWithoutExtension(objectData.Key);
                        var message = string.Format("ContentId={0}\nFilePath={1}\nFileSize={2}", contentId, outfileName, actualFileSize);
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Download, message);
                        downloadSuccess = true;
                    }
                    else
                    {
                        // On the last pass, a size that still differs deletes the file and gives
                        // ErrDownload, which ends the caller's batch.
                        File.Delete(outfileName);
                        result = DiApplicationConstants.DiProcessingResult.ErrDownload;
                    }
                }
                else if (result == DiApplicationConstants.DiProcessingResult.WarningHttpNotFound)
                {
                    // A missing object is turned into Success so the batch goes on.
                    // downloadSuccess stays false, so the download data is not updated, and
                    // retryFlag stays false, so the loop ends.
                    result = DiApplicationConstants.DiProcessingResult.Success;

                    // ダウンロード対象のファイルが見つからない場合はスキップする。
                    var contentId = Path.GetFileNameWithoutExtension(objectData.Key);
                    var message = "ContentId=" + contentId + " : Skip download because file not found.";
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.SkipDownloadFile, message);
                }

                ++downloadRetryCount;
            } while (retryFlag);

            if (downloadSuccess)
            {
                // After a good download, the upload hour from the key becomes the new
                // LastDateTime. For example, moving from hour A to hour B clears ContentIds, so
                // the list only holds IDs from hour B. The content ID is then added, and the data
                // is saved through the facade.
                var uploadTime = this.extractUploadTimeFromKey(objectData.Key);

                // DownloadDataの内容を更新して保存する。
                if (!uploadTime.Equals(this.downloadData.Value.LastDateTime))
                {
                    this.downloadData.Value.LastDateTime = uploadTime;
                    this.downloadData.Value.ContentIds.Clear();
                }

                this.downloadData.Value.ContentIds.Add(Path.GetFileNameWithoutExtension(objectData.Key));

                // A failed save is only logged. The file stays on disk and the result is still
                // Success.
                if (!DiModelFacade.Instance.TryUpdateDownloadData(this.downloadData))
                {
                    var message = "DownloadData update failed";
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, message);
                }

                result = DiApplicationConstants.DiProcessingResult.Success;
            }

            return result;
        }

        /// <summary>
        /// ダウンロードフォルダを作成する。
        /// </summary>
        /// <param name="captureTime">capture_time</param>
        /// <param name="sortationRuleList">sortation.matchedRules</param>
        /// <param name="downloadFolderList">ダウンロードフォルダ</param>
        /// <returns>
        /// 処理結果
        /// </returns>
        private DiApplicationConstants.DiProcessingResult createDownloadFolder(DateTime captureTime, List<string> sortationRuleList, out List<string> downloadFolderList)
        {
            // One folder is built per sortation rule from the parent folder, the rule and the
            // child pattern applied to the local capture time. The first failure stops the loop,
            // and the partial list is returned with ErrDownload.
            DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success;
            downloadFolderList = new List<string>();

            foreach(string sortationRule in sortationRuleList) {
                // downloadOption.ParentFolder : download_folder
                // sortationRule : matchedRules of sortation JSON Node
                // sortationRule == "" : 不分類
                // captureTime + archive_setting, child folder
                string dailyFolder = Path.Combine(downloadOption.ParentFolder, sortationRule, downloadOption.ChildForler.ToFolderPath(captureTime.ToLocalTime().ToInvariantCulture()));
                // A rule containing parent-directory segments can resolve outside the parent
                // folder. Such a path is rejected before any directory is created.
                if (!this.isInsideFolder(downloadOption.ParentFolder, dailyFolder))
                {
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, "Download folder is outside the parent folder: " + dailyFolder);
                    result = DiApplicationConstants.DiProcessingResult.ErrDownload;
                    break;
                }
                if (!Directory.Exists(dailyFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(dailyFolder);
                    }
                    // download_folderがローカルディスクになければの例外処理が必要
                    catch (Exception ex)
                    {
                        // Creation errors, such as a missing drive or denied access, are logged
                        // and give ErrDownload. Folders already created for earlier rules remain.
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString());
                        result = DiApplicationConstants.DiProcessingResult.ErrDownload;
                        break;
                    }
                }
                // Folders that already exist are added without being created again.
                downloadFolderList.Add(dailyFolder);
            }

            return result;
        }

        /// <summary>
        /// EXIF DATA : デバイスにmediaIdで撮影日時の問い合わせ
        /// </summary>
        private DiServerRequest.ObjectExifData getExifData(string objectKey)
        {
            // 結果初期値
            DiServerRequest.ObjectExifData data;
            // The first lookup's data is returned whatever the result. Retries only run when the
            // failure is not WarningCaptureTimeNotIncluded and the upload is recent.
            DiApplicationConstants.DiProcessingResult result = this.serverRequest.GetAwsS3ExifData(this.credentials, objectKey, out data);

            // 撮影時刻取得失敗時
            if (result != DiApplicationConstants.DiProcessingResult.Success)
            {
                // エラー比較用にExif処理開始時刻を取得
                DateTime.TryParseExact(this.extractUploadTimeFromKey(objectKey), "yyyyMMdd/HH", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var downloadTime);

                // 撮影時刻未取得のWarningの場合はスキップ
                if (result != DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                {
                    // 仕様により、アップロードから90分以内のExif情報のみリトライ
                    var referenceTime = DateTime.Now.AddMinutes(-30);
                    // downloadTime is the upload hour read as UTC and returned in local time. For
                    // example, with an upload hour of 10:00 and a current time of 11:20, the
                    // reference is 10:50 and the gap of 50 min is under 1 h, so retries run; at
                    // 11:40 the gap is 70 min and they are skipped. A key without an hour parses
                    // to DateTime.MinValue, so retries are skipped.
                    if (referenceTime.Subtract(downloadTime) < TimeSpan.FromHours(1))
                    {
                        for (int i = 0; i < getCaptureTimeRetryLimit; ++i)
                        {
                            if (null != this.cancellationTokenSource)
                            {
                                // Each retry first waits on the token handle, so cancellation cuts
                                // the wait short and the check below then ends the retries.
                                this.cancellationTokenSource?.Token.WaitHandle?.WaitOne(getCaptureTimeRetryWaitTime);
                            }

                            // 取得中止
                            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            DiLogUtility.WriteLog(DiLogUtility.LogCategory.RetryCheckExif, $"RetryCount={i + 1}");
                            // Up to getCaptureTimeRetryLimit (3) more lookups run. They stop at
                            // Success, or at WarningCaptureTimeNotIncluded since retrying cannot
                            // add a capture time.
                            result = this.serverRequest.GetAwsS3ExifData(this.credentials, objectKey, out data);
                            if (result == DiApplicationConstants.DiProcessingResult.Success)
                            {
                                break;
                            }
                            else if (result == DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // The data may come from a failed attempt. tryDownloadNewImage treats null as missing
            // and falls back to the next source.
            return data;
        }

        /// <summary>
        /// This follows the same first-call, recency check and retry pattern as getExifData, but
        /// queries the expand EXIF. tryDownloadNewImage calls it first and uses getExifData only
        /// when this returns null.
        /// </summary>
        private DiServerRequest.ObjectExifData getExpandExifData(string objectKey)
        {
            // 結果初期値
            DiServerRequest.ObjectExifData data;
            // The object key passed in may already be the expand key, if the expand lookup in
            // tryDownloadNewImage succeeded.
            DiApplicationConstants.DiProcessingResult result = this.serverRequest.GetAwsS3ExpandExifData(this.credentials, objectKey, out data);

            // 撮影時刻取得失敗時
            if (result != DiApplicationConstants.DiProcessingResult.Success)
            {
                // エラー比較用にExif処理開始時刻を取得
                DateTime.TryParseExact(this.extractUploadTimeFromKey(objectKey), "yyyyMMdd/HH", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var downloadTime);

                // 撮影時刻未取得のWarningの場合はスキップ
                if (result != DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                {
                    // 仕様により、アップロードから90分以内のExif情報のみリトライ
                    var referenceTime = DateTime.Now.AddMinutes(-30);
                    // The same window applies: retries run only while the current time minus 30
                    // min is less than 1 h after the upload hour.
                    if (referenceTime.Subtract(downloadTime) < TimeSpan.FromHours(1))
                    {
                        for (int i = 0; i < getCaptureTimeRetryLimit; ++i)
                        {
                            if (null != this.cancellationTokenSource)
                            {
                                this.cancellationTokenSource?.Token.WaitHandle?.WaitOne(getCaptureTimeRetryWaitTime);
                            }

                            // 取得中止
                            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            DiLogUtility.WriteLog(DiLogUtility.LogCategory.RetryCheckExif, $"RetryCount={i + 1}");
                            result = this.serverRequest.GetAwsS3ExpandExifData(this.credentials, objectKey, out data);
                            if (result == DiApplicationConstants.DiProcessingResult.Success)
                            {
                                break;
                            }
                            else if (result == DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // The returned data is either the last retry's data or the first call's data.
            return data;
        }
        /// <summary>
        /// 撮影時刻を取得する。取得できない場合はアップロード時刻を返す。
        /// </summary>
        /// <param name="objectKey"></param>
        /// <returns></returns>
        private DateTime getCaptureTimeOrUploadTime(string objectKey)
        {
            // 結果初期値
            DateTime captureTime;
            // This overload gets the capture time directly from the server with the same retry
            // rules. It falls back to the upload hour only when the time is still unset after the
            // retries.
            DiApplicationConstants.DiProcessingResult result = this.serverRequest.GetAwsS3ObjectCaptureTime(this.credentials, objectKey, out captureTime);

            // 撮影時刻取得失敗時
            if (result != DiApplicationConstants.DiProcessingResult.Success)
            {
                // エラー比較用にExif処理開始時刻を取得
                DateTime.TryParseExact(this.extractUploadTimeFromKey(objectKey), "yyyyMMdd/HH", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var downloadTime);

                // 撮影時刻未取得のWarningの場合はスキップ
                if (result != DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                {
                    // 仕様により、アップロードから90分以内のExif情報のみリトライ
                    var referenceTime = DateTime.Now.AddMinutes(-30);
                    // This is the same window as the EXIF lookups: the upload hour must lie within
                    // the last 90 min for retries to run.
                    if (referenceTime.Subtract(downloadTime) < TimeSpan.FromHours(1))
                    {
                        for (int i = 0; i < getCaptureTimeRetryLimit; ++i)
                        {
                            if(null != this.cancellationTokenSource )
                            {
                                this.cancellationTokenSource?.Token.WaitHandle?.WaitOne(getCaptureTimeRetryWaitTime);
                            }

                            // 取得中止
                            if (null == this.cancellationTokenSource || this.cancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            DiLogUtility.WriteLog(DiLogUtility.LogCategory.RetryCheckExif, $"RetryCount={i + 1}");
                            result = this.serverRequest.GetAwsS3ObjectCaptureTime(this.credentials, objectKey, out captureTime);
                            if (result == DiApplicationConstants.DiProcessingResult.Success)
                            {
                                break;
                            }
                            else if (result == DiApplicationConstants.DiProcessingResult.WarningCaptureTimeNotIncluded)
                            {
                                break;
                            }
                        }
                    }
                }

                // A capture time still at its default counts as missing. If the key has no hour
                // either, downloadTime is DateTime.MinValue, which equals the default.
                if (default(DateTime) == captureTime)
                {
                    captureTime = downloadTime;
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.UseUploadDatetime);
                }
            }

            return captureTime;
        }
        /// <summary>
        /// This overload is the one tryDownloadNewImage uses. It works only from EXIF data already
        /// fetched and makes no server call.
        /// </summary>
        private DateTime getCaptureTimeOrUploadTime(string objectKey, DiServerRequest.ObjectExifData exifData)
        {
            DateTime captureTime;
            // AdjustToUniversal returns a parsed value that carries an offset as UTC. Null EXIF
            // data or text that cannot be parsed falls back to the upload hour.
            if (exifData == null || !DateTime.TryParse(exifData.captureTime, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out captureTime))
            {
                // TryParseExact with AssumeUniversal returns the upload hour in local time. If the
                // key has no usable hour, it yields DateTime.MinValue.
                DateTime.TryParseExact(this.extractUploadTimeFromKey(objectKey), "yyyyMMdd/HH", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out captureTime);
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.UseUploadDatetime);
            }
            else
            {
                // The local standard offset is subtracted from the parsed time; for example, a
                // +09:00 zone subtracts 32400 seconds. BaseUtcOffset ignores daylight saving, so
                // the shift is the same all year.
                captureTime = captureTime.AddSeconds(-TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
            }
            
            return captureTime;
        }

        /// <summary>
        /// ダウンロードフォルダの空き容量が十分かどうかを確認する。
        /// </summary>
        /// <param name="fileSize">ファイルサイズ</param>
        /// <returns>
        /// 十分の場合：true
        /// 不足の場合：false
        /// </returns>
        private bool enoughFreeSpace(long fileSize)
        {
            // ダウンロードパスの空き容量を確認する。
            var downloadDrive = new DriveInfo(Path.GetPathRoot(this.downloadOption.ParentFolder));

            // ローカルの空き容量の残量チェック
            if (downloadDrive.AvailableFreeSpace > DiApplicationConstants.FreeSpaceThreshold + fileSize)
            {
                // Free space must be strictly greater than FreeSpaceThreshold plus the file size.
                // A DriveInfo that cannot be built from the parent folder's root throws, and that
                // exception reaches the monitoring loop's catch.
                return true; // 十分であるとき：true
            }
            return false; // 不足するとき：false
        }

        private bool isInsideFolder(string baseFolder, string path)
        {
            try
            {
                // Both paths are made absolute, stripped of trailing separators and given exactly
                // one. This way C:\Photos2 does not count as inside C:\Photos, while the parent
                // itself does. An empty base resolves to the current directory.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The comparison ignores case, following Windows path rules.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path error, such as invalid characters, counts as outside, so
                // createDownloadFolder rejects that folder.
                return false;
            }
        }

        private string extractUploadTimeFromKey(string key)
        {
            string dateTime = string.Empty;

            var splitData = key?.Split(new char[] { '/' });
            // Only keys with exactly seven slash-separated parts yield a value. Any other shape,
            // or a null key, returns an empty string, which sorts first and does not parse as a
            // time.
            if ((null != splitData) && (splitData.Length == 7))
            {
                // The fifth and sixth parts are joined as day/hour, the form the parsers read with
                // the pattern yyyyMMdd/HH. For a key shaped s0/s1/s2/s3/D/H/name, the result is
                // D/H.
                dateTime = splitData[4] + "/" + splitData[5];
            }

            return dateTime;
        }
        #endregion
        #endregion
    }
}
