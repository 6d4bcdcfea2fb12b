/*
 * Runs a single-instance tray application. A named mutex tells whether this process is the first
 * one. A later process forwards its first argument through the IPC sender and exits. The first
 * process migrates settings, optionally starts logging, registers a per-user URL scheme that
 * points at its own executable, and then runs the WPF app. At startup the idToken is read from the
 * URL argument and handed to the notify icon, and forwarded messages update the token through
 * DiModelFacade. If the configuration file is corrupt, the user may confirm deleting it, after
 * which the app restarts with a marker argument that reaches the notify icon.
 */
namespace Peltavia
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Web;
    using System.Windows;

    using Microsoft.Win32;

    using Peltavia.Communication;
    using Peltavia.Constants;
    using Peltavia.Model;
    using Peltavia.Properties;
    using Peltavia.Utilities;
    using Peltavia.View;

    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application, IDisposable
    {
        /// <summary>
        /// Passed as the second argument when restarting after the settings file was deleted;
        /// OnStartup compares e.Args[1] with it to tell the notify icon that settings were
        /// recreated.
        /// </summary>
        private static string restartPropertyString = "setDownloadFolder";

        /// <summary>
        /// Full path of the running executable, used both as the restart target and as the command
        /// registered for the URL scheme.
        /// </summary>
        private static readonly string appPath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Created in OnStartup; OnExit and Dispose both check it for null, since it does not exist
        /// if startup never ran.
        /// </summary>
        private DiNotifyIcon notifyIcon;

        /// <summary>
        /// Set once the exit cleanup has run: at log off or shut down both OnSessionEnding and the
        /// shutdown that follows it call OnExit.
        /// </summary>
        private bool exited;

        /// <summary>
        /// プログラムのエントリポイントです。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew;
            // With initiallyOwned true, only the process that creates the mutex owns it and later
            // releases it in the finally block; every later process gets createdNew false.
            var mutex = new Mutex(true, Peltavia.Properties.Resources.APP_SHORT_NAME, out createdNew);
            // The same flag is passed to the IPC sender, which is disposed on both the
            // second-instance path and the first-instance path.
            var ipcSender = new DiIpcMessageSender<string>(createdNew);

            if (!createdNew)
            {
                // Only the first argument is forwarded, and the running instance extracts the
                // token from it in messageReceived; with no arguments the second process just
                // exits.
                if (args != null && args.Length > 0)
                {
                    ipcSender.SendMessage(args[0]);
                }

                ipcSender.Dispose();
                // Close without ReleaseMutex, because this process never owned the mutex.
                mutex.Close();
                return;
            }

            var deleteConfigFile = false;
            App app = null;
            try
            {
                // アセンブリからバージョン取得
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // 前回バージョンと異なる場合、マイグレーション処理
                if (Settings.Default.AssemblyVersion != currentVersion.ToString())
                {
                    // Upgrade brings over the previous version's settings; storing and saving the
                    // current version makes the migration run once per version change.
                    Settings.Default.Upgrade();
                    Settings.Default.AssemblyVersion = currentVersion.ToString();
                    Settings.Default.Save();
                }

                // Reading Settings.Default can throw ConfigurationException when the config file
                // is corrupt, which the first catch below handles.
                if (Settings.Default.OutputLog)
                {
                    DiLogUtility.Initialize();
                }

                // Declared outside the try so the finally block can force the exit cleanup after a
                // restart.
                app = new App();

                // カスタムURLスキームの登録
                if (registCustomUrlScheme())
                {
                // プロセス間通信受信
                ipcSender.MessageReceived += messageReceived;

                // Reached only when registCustomUrlScheme returned true; if registration failed,
                // Main goes straight to cleanup and the process ends without any UI.
                app.InitializeComponent();
                app.Run();
                }
            }
            catch (ConfigurationException exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
                // The file name may be on the exception itself or on an inner
                // ConfigurationErrorsException; if both are empty, deleteConfigurationFile returns
                // false and no restart happens.
                var filePath = exception.Filename;
                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = (exception.InnerException as ConfigurationErrorsException)?.Filename;
                }

                deleteConfigFile = deleteConfigurationFile(filePath);
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
            }
            finally
            {
                // Unsubscribe before disposing the sender, then release the owned mutex before
                // closing it so the restarted process can become the first instance.
                ipcSender.MessageReceived -= messageReceived;
                ipcSender.Dispose();
                mutex.ReleaseMutex();
                mutex.Close();

                // 削除した場合アプリを再起動する
                if (deleteConfigFile)
                {
                    // "empty" takes the place of the URL argument; new Uri("empty") throws for a
                    // relative string, so the restarted instance gets an empty idToken and sees
                    // the marker in Args[1].
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = appPath,
                        UseShellExecute = true,
                        Arguments = "empty " + restartPropertyString,
                    };
                    Process.Start(processInfo);

                    // 強制終了
                    if (app != null)
                    {
                        // Runs the exit cleanup directly; the exited flag keeps a later OnExit
                        // from repeating it.
                        app.OnExit(null);
                    }
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// The notify icon is disposed on both the explicit and the finalizer path, while
        /// SuppressFinalize is called only on the explicit path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }

            if (this.notifyIcon != null)
            {
            this.notifyIcon.Dispose();
            }
        }

        ~App()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// アプリケーション起動処理。
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // すべてのウィンドウが閉じられたとき、アプリケーションを終了する
            this.ShutdownMode = ShutdownMode.OnLastWindowClose;

            // 表示しないメインウィンドウ：ダイアログを閉じてもアプリケーションは終了しない
            this.MainWindow = new MainWindow();

            // ロック/ロック解除を捕捉
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(this.onSessionSwitch);

            // Windows UA
            var asemblyInformation = DiApplicationConstants.ExecutingVersionInfo;
            var windowsVersion = Environment.OSVersion.Version;
            string userAgent = string.Format("UserAgent=Peltavia/{0}(SELNEVEL;WIN_OS/{1})", asemblyInformation.FileVersion, windowsVersion);
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.Start, userAgent, true);

            // 通知アイコン
            this.notifyIcon = new DiNotifyIcon();

            // Token取得
            var idToken = string.Empty;
            // The first argument is the URL passed by the scheme handler; a missing or non-URL
            // argument leaves the token empty.
            if (e.Args.Length > 0)
            {
                idToken = substringIdToken(e.Args[0]);
            }

            var restartCreatedFile = false;
            if (e.Args.Length > 1)
            {
                restartCreatedFile = e.Args[1].Equals(restartPropertyString);
            }

            // The token and the restart flag are handed to the notify icon together.
            this.notifyIcon.Initialize(idToken, restartCreatedFile);
        }

        /// <summary>
        /// アプリケーション終了処理。
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // OnSessionEnding, the crash path in Main and normal shutdown can all reach here, so
            // the cleanup below runs only once.
            if (this.exited)
            {
                return;
            }

            this.exited = true;

            // 終了処理を呼び出し
            this.notifyIcon?.UnInitialize();

            // The end entry is written before Terminate closes the log.
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.End, string.Empty, true);
            DiLogUtility.Terminate();

            // temporaryフォルダ削除
            Directory.Delete(DiApplicationConstants.TemporaryDirectory, true);

            // ロック/ロック解除捕捉イベントから除外
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(this.onSessionSwitch);
        }

        /// <summary>
        /// ログオフ・シャットダウン処理。
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);

            this.OnExit(null);
        }

        /// <summary>
        /// ロック/ロック解除通知。
        /// </summary>
        private void onSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Lock stops downloads and unlock restarts them with false; any other switch reason is
            // ignored.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                // ロック時、処理停止
                DiModelFacade.Instance.StopDownload();
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                // アンロック時、処理再開
                DiModelFacade.Instance.StartDownload(false);
            }
        }

        /// <summary>
        /// プロセス間通信受信処理。
        /// </summary>
        private static void messageReceived(object sender, DiIpcMessageSender<string>.MessageEventArgs<string> e)
        {
            try
            {
                // Runs in the first instance when a later launch forwards its argument; exceptions
                // are logged instead of escaping the handler.
                var idToken = substringIdToken(e.Message);
                // The log entry is written only when the facade reports that the token was
                // accepted.
                if (DiModelFacade.Instance.TryUpdateIdToken(idToken, true))
                {
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.GetSelnevelId, "", true);
                }
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
            }
        }

        /// <summary>
        /// 引数からトークンを切り出します。
        /// </summary>
        private static string substringIdToken(string startupArg)
        {
            var value = string.Empty;
            try
            {
                var uri = new Uri(startupArg);
                if (uri != null)
                {
                    value = HttpUtility.ParseQueryString(uri.Query)?.Get("idToken");
                }
            }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// カレントユーザーにカスタムURLスキームを登録します。
        /// </summary>
        private static bool registCustomUrlScheme()
        {
            var result = false;
            try
            {
                // Keys go under HKCU\Software\Classes, so they apply to the current user only; the
                // "URL Protocol" value marks the key as a URL handler, and shell\open\command
                // launches the executable with the full URL as a quoted %1.
                using (var registryKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + DiApplicationConstants.AppUrlSchemeName))
                {
                    registryKey.SetValue(null, @"URL:Di Protocol");
                    registryKey.SetValue("URL Protocol", string.Empty);

                    using (var innerKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + DiApplicationConstants.AppUrlSchemeName + @"\shell\open\command"))
                    {
                        innerKey.SetValue(null, "\"" + appPath + "\" \"%1\"");
                        innerKey.Close();
                    }

                    registryKey.Close();
                    result = true;
                }
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
            }

            return result;
        }

        /// <summary>
        /// 設定ファイルの削除を行います。
        /// </summary>
        private static bool deleteConfigurationFile(string filepath)
        {
            var deleteSuccess = false;

            // Cancel shows a notice and returns false, so Main does not restart.
            if (MessageBox.Show(Peltavia.Properties.Resources.MSG_ERR_SETTINGS_LOAD, Peltavia.Properties.Resources.APP_SHORT_NAME, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                try
                {
                    if (File.Exists(filepath))
                    {
                        File.Delete(filepath);
                    }
                }
                catch
                {
                    // On a delete failure the path is shown to the user; the finally block still
                    // checks whether the file exists.
                    MessageBox.Show(Peltavia.Properties.Resources.MSG_ERR_RESTART + " " + filepath, Peltavia.Properties.Resources.APP_SHORT_NAME, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    // Success is judged by whether the file is gone, so an already-missing file
                    // also counts; with no file name nothing was deleted.
                    deleteSuccess = !string.IsNullOrEmpty(filepath) && !File.Exists(filepath);
                }
            }
            else
            {
                MessageBox.Show(Peltavia.Properties.Resources.MSG_CANCEL_RESTART + " " + filepath, Peltavia.Properties.Resources.APP_SHORT_NAME, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return deleteSuccess;
        }
    }
}
