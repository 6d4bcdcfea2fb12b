/*
 * Drives the application's tray icon by turning state changes and processing results raised by
 * DiModelFacade into icon, tooltip, menu and notification changes, and by turning menu clicks and
 * double-clicks into facade calls or dialogs. Initialize must run before any handler does real
 * work, since the handlers use the message tables, icons and timer it creates; UnInitialize
 * detaches the handlers, ends the model and removes the tray icon. Handlers that the facade or
 * pool threads call queue their UI work on the WPF dispatcher. currentStatus and modalDialogCount
 * are the shared state: the first picks icon, tooltip and menu text in updateApplicationStatus,
 * and the second keeps the menu disabled while any modal window is open.
 */
namespace Peltavia.View
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Forms;

    using Peltavia.Constants;
    using Peltavia.Model;
    using Peltavia.Properties;
    using Peltavia.Utilities;

    /// <summary>
    /// タスクトレイのアイコン管理クラス。
    /// </summary>
    internal partial class DiNotifyIcon : Component
    {
        /// <summary>
        /// アニメーション周期。
        /// </summary>
        private static readonly int animationInterval = 800;

        /// <summary>
        /// アプリケーションのアイコンサイズ。
        /// </summary>
        private static readonly System.Drawing.Size iconSize = new System.Drawing.Size(16, 16);

        /// <summary>
        /// アプリケーションの状態。
        /// </summary>
        private DiApplicationConstants.DiApplicationStatus currentStatus;

        /// <summary>
        /// 通常時のアイコン。
        /// </summary>
        private Icon standByIcon;

        /// <summary>
        /// 受信中、アニメーションさせるアイコンリスト。
        /// </summary>
        private List<Icon> receivingIcons;

        /// <summary>
        /// エラー時のアイコン。
        /// </summary>
        private Icon errorIcon;

        /// <summary>
        /// 未紐づけ時のアイコン。
        /// </summary>
        private Icon unlinkIcon;

        /// <summary>
        /// アニメーション管理用タイマー。
        /// </summary>
        private System.Windows.Forms.Timer animationTimer;

        /// <summary>
        /// メッセージのバルーン版情報。
        /// </summary>
        private Dictionary<DiApplicationConstants.DiProcessingResult, BallonTipOption> ballonTipDictionary;

        /// <summary>
        /// メッセージの ダイアログ版表示情報。
        /// </summary>
        private Dictionary<DiApplicationConstants.DiProcessingResult, MsgBoxOption> messageBoxDictionary;

        /// <summary>
        /// 起動しているヘルププロセス。
        /// </summary>
        private Process helpProcess;

        /// <summary>
        /// 表示しているダウンロードフォルダ選択画面。
        /// </summary>
        private DiDownloadFolderSettingView downloadFolderSettingView;

        /// <summary>
        /// 表示しているバージョン情報画面。
        /// </summary>
        private DiVersionInformationView versionInformationView;

        /// <summary>
        /// モーダルダイアログ表示カウンタ。
        /// </summary>
        private int modalDialogCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiNotifyIcon"/> class.
        /// </summary>
        public DiNotifyIcon()
        {
            // 画面コンポーネント初期化
            this.InitializeComponent();

            // ダブルクリック時の処理を登録
            this.notifyIcon.DoubleClick += this.onNotifyIconDoubleClick;

            // ドロップダウンの選択時処理を登録

            this.downloadMenuItem.Click += this.onDownloadClick;
            // Each menu item gets its own handler here, and UnInitialize removes the same six
            // handlers, so a new item needs a matching += here and -= there.
            this.displaySettingMenuItem.Click += this.onDisplaySettingClick;
            this.loginItem.Click += this.onLinkClick;
            this.helpMenuItem.Click += this.onHelpClick;
            this.aboutMenuItem.Click += this.onAboutClick;
            this.exitMenuItem.Click += this.onExitClick;

            // ドロップダウンの文字列を設定
            this.downloadMenuItem.Text = Resources.MENU_DOWNLOAD;
            // The texts come from resources. loginItem's text also serves as state: onLinkClick
            // and the double-click handler compare it with MENU_LOGIN to choose between linking
            // and unlinking.
            this.displaySettingMenuItem.Text = Resources.MENU_DISP_SETTING;
            this.loginItem.Text = Resources.MENU_LOGIN;
            this.helpMenuItem.Text = Resources.MENU_HELP;
            this.aboutMenuItem.Text = Resources.MENU_ABOUT;
            this.exitMenuItem.Text = Resources.MENU_EXIT;
        }

        /// <summary>
        /// 約点紐づけの初期化
        /// </summary>
        /// <param name="startupIdToken">起動引数内のIDToken情報</param>
        /// <param name="setDownloadFolder">初回表示するかどうか</param>
        public void Initialize(string startupIdToken, bool setDownloadFolder = false)
        {
            // メッセージ一覧を作成
            this.factoryMessageDictionary();

            // アイコンを準備
            string namespaceName = "Peltavia.Resources";
            // The icons are embedded resources looked up by manifest name, which is the namespace
            // string plus the file name. A name that does not match an embedded resource yields no
            // stream.
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            this.standByIcon = new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_standby.ico"), iconSize);
            // These are four animation frames, and onTimerTick cycles them in list order. Its
            // wrap-around uses Count, so frames can be added or removed here without changing the
            // timer code.
            this.receivingIcons = new List<Icon>
            {
                new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_receive1.ico"), iconSize),
                new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_receive2.ico"), iconSize),
                new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_receive3.ico"), iconSize),
                new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_receive4.ico"), iconSize)
            };
            // The error and unlink icons, like the standby and receiving ones, are released by the
            // component's Dispose, not by UnInitialize.
            this.errorIcon = new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_error.ico"), iconSize);
            this.unlinkIcon = new Icon(currentAssembly.GetManifestResourceStream(namespaceName + ".ic_toolbar_unlink.ico"), iconSize);

            // 受信中アニメーションタイマーを設定
            this.animationTimer = new System.Windows.Forms.Timer();
            // Each frame lasts 800 ms, so one full cycle of the four receiving frames takes 3.2
            // seconds.
            this.animationTimer.Interval = animationInterval;
            // A WinForms timer raises Tick on the thread that runs the message loop, so
            // onTimerTick sets notifyIcon.Icon directly, without the dispatcher.
            this.animationTimer.Tick += this.onTimerTick;

            // イベントの購読
            DiModelFacade.Instance.RequestChangeState += this.stateChanging;
            // The subscriptions are made only after the dictionaries, icons and timer exist,
            // because any of these handlers may use them as soon as the facade raises an event.
            DiModelFacade.Instance.NotifyMessageId += this.notifyMessageId;
            // A folder-dialog request from the facade reuses the settings menu handler, so the
            // same single-instance check and modal count apply.
            DiModelFacade.Instance.RequestShowDownloadSettingDialog += this.onDisplaySettingClick;
            DiModelFacade.Instance.ReserveStartDownload += this.reserveStartDownload;
            DiModelFacade.Instance.SetEnableLogin += this.setEnableLogin;

            // ダウンロードフォルダの表示
            if (setDownloadFolder)
            {
                // ShowDialog is modal, so Initialize waits here until the user closes the folder
                // dialog; the token update and model initialization below run only after that.
                this.onDisplaySettingClick(this, new EventArgs());
            }

            // IDトークンの更新
            if (!string.IsNullOrEmpty(startupIdToken))
            {
                // A null or empty token skips this call. The update runs before
                // DiModelFacade.Initialize in this sequence.
                DiModelFacade.Instance.TryUpdateIdToken(startupIdToken, true);
            }

            // モデルの初期化
            DiModelFacade.Instance.Initialize();
        }

        /// <summary>
        /// 約点紐づけの末期化
        /// </summary>
        public void UnInitialize()
        {
            // 起動中のプロセスを終了させる
            this.helpProcess?.Kill();
            // If a help process is recorded it is killed; its field is otherwise cleared by its
            // Exited handler. Closing an open modal window makes its ShowDialog call return, so
            // the waiting handler clears its field and lowers modalDialogCount.
            this.downloadFolderSettingView?.Close();
            this.versionInformationView?.Close();

            // アニメーションタイマーの解除
            this.animationTimer.Tick -= this.onTimerTick;

            // ドロップダウンの選択時処理を解除
            this.exitMenuItem.Click -= this.onExitClick;
            // Every += made in the constructor has a matching -= here; the reverse order has no
            // effect of its own.
            this.aboutMenuItem.Click -= this.onAboutClick;
            this.helpMenuItem.Click -= this.onHelpClick;
            this.loginItem.Click -= this.onLinkClick;
            this.displaySettingMenuItem.Click -= this.onDisplaySettingClick;
            this.downloadMenuItem.Click -= this.onDownloadClick;

            // ダブルクリック時の処理を解除
            this.notifyIcon.DoubleClick -= this.onNotifyIconDoubleClick;

            // イベントの解除
            DiModelFacade.Instance.ReserveStartDownload -= this.reserveStartDownload;
            // The facade events are detached before DiModelFacade.UnInitialize, so events the
            // facade raises while shutting down no longer reach this component.
            DiModelFacade.Instance.RequestChangeState -= this.stateChanging;
            DiModelFacade.Instance.NotifyMessageId -= this.notifyMessageId;
            DiModelFacade.Instance.RequestShowDownloadSettingDialog -= this.onDisplaySettingClick;
            DiModelFacade.Instance.SetEnableLogin -= this.setEnableLogin;

            // モデルの末期化
            DiModelFacade.Instance.UnInitialize();

            // タスクトレイからアイコンを解除
            this.notifyIcon.Dispose();
        }

        /// <summary>
        /// タスクトレイのアイコンがダブルクリックされたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onNotifyIconDoubleClick(object sender, EventArgs e)
        {
            // A double-click does the main action for the current state: it logs in when unlinked,
            // and otherwise opens or focuses the folder dialog.
            try
            {
                // 未連携の場合は通常時アイコンの「ログイン」処理をおこなう。
                if (this.loginItem.Text == Resources.MENU_LOGIN)
                {
                    // The login text marks the unlinked state: updateApplicationStatus sets
                    // MENU_LOGIN only for Unlink, and MENU_LOGOUT for Standby and Error.
                    DiModelFacade.Instance.SetupLinkage();
                }
                else
                {
                    // ダウンロードフォルダ選択表示中でない場合
                    if (null == this.downloadFolderSettingView)
                    {
                        // ダウンロードフォルダ選択視を表示
                        this.onShowModalDialog();
                        // The field is set before ShowDialog, so a second request while the window
                        // is open finds it and activates it instead of opening another window.
                        this.downloadFolderSettingView = new DiDownloadFolderSettingView();
                        // ShowDialog blocks this handler until the window closes, but the message
                        // loop keeps running, so other menu clicks and dispatcher work can still
                        // arrive in the meantime.
                        this.downloadFolderSettingView.ShowDialog();
                        // The field is cleared only after the window closes, so the null check
                        // above means no folder dialog is open.
                        this.downloadFolderSettingView = null;
                        // This pairs with onShowModalDialog above; the menu is re-enabled only
                        // when the count gets back to zero.
                        this.onCloseModalDialog();
                    }
                    else
                    {
                        // アクティベートさせる
                        this.downloadFolderSettingView.Activate();
                    }
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                // Any exception is logged and reported as ErrUnexpected, which the message table
                // maps to a message box and the Error state.
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「ダウンロード」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onDownloadClick(object sender, EventArgs e)
        {
            // While receiving, a click is ignored rather than starting a second download.
            // reserveStartDownload is the path that waits for the current download to finish
            // instead.
            try
            {
                // データ受信中でない場合
                if (this.currentStatus != DiApplicationConstants.DiApplicationStatus.Receiving)
                {
                    // ダウンロードを開始する
                    DiModelFacade.Instance.StartDownload(true);
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「設定」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onDisplaySettingClick(object sender, EventArgs e)
        {
            // This uses the same single-instance pattern as the double-click branch. The handler
            // is also the facade's dialog-request handler and the action listed for the
            // folder-related messages.
            try
            {
                // ダウンロードフォルダ選択表示中でない場合
                if (null == this.downloadFolderSettingView)
                {
                    // 現在の保存先フォルダを表示する
                    this.onShowModalDialog();
                    this.downloadFolderSettingView = new DiDownloadFolderSettingView();
                    this.downloadFolderSettingView.ShowDialog();
                    this.downloadFolderSettingView = null;
                    // The decrement always follows the dialog's close, keeping the counter paired
                    // with the increment above.
                    this.onCloseModalDialog();
                }
                else
                {
                    // アクティベートさせる
                    this.downloadFolderSettingView.Activate();
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「ログイン」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onLinkClick(object sender, EventArgs e)
        {
            try
            {
                // The action toggles on the menu text: MENU_LOGIN starts linking, and any other
                // text closes the link.
                if (this.loginItem.Text == Resources.MENU_LOGIN)
                {
                    // This handler is also the balloon click action for ErrUnlink and
                    // ErrValidation. Those results set Unlink, so the text is MENU_LOGIN, and
                    // clicking their balloon starts linking.
                    DiModelFacade.Instance.SetupLinkage();
                }
                else
                {
                    // After CloseLinkage, the state is switched to Unlink locally, so the icon,
                    // tooltip and menu text change without waiting for a state event from the
                    // facade.
                    DiModelFacade.Instance.CloseLinkage();
                    this.updateApplicationStatus(DiApplicationConstants.DiApplicationStatus.Unlink);
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「ヘルプ」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onHelpClick(object sender, EventArgs e)
        {
            try
            {
                // Only one help process is tracked. While it is recorded, further clicks only
                // bring its window to the front through AppActivate with the process ID.
                if (this.helpProcess == null)
                {
                    // If the help file is missing, the ErrHelpNotFound message box is shown. Its
                    // table entry has State None, so the icon and status stay as they are.
                    if (File.Exists(DiApplicationConstants.HelpFilePath))
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = DiApplicationConstants.HelpFilePath;
                        // Shell execute opens the file in whatever program is registered for its
                        // type.
                        startInfo.UseShellExecute = true;
                        this.helpProcess = Process.Start(startInfo);
                        // Exited fires only if EnableRaisingEvents is true.
                        this.helpProcess.EnableRaisingEvents = true;
                        // Exited is raised on a thread-pool thread, not the UI thread, so the field
                        // is cleared on the dispatcher, where the menu handlers read it.
                        this.helpProcess.Exited += (object senderObject, EventArgs eventArgs) =>
                        {
                            // Application.Current is the WPF application, so this component relies
                            // on running inside a WPF app even though its controls are WinForms.
                            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // 用済みだが終了させてからnullにする
                                this.helpProcess.Dispose();
                                // Clearing the field lets the next Help click start a new process.
                                this.helpProcess = null;
                            });
                        };
                    }
                    else
                    {
                        // ヘルプが見つからない
                        this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrHelpNotFound);
                    }
                }
                else
                {
                    // 既に起動していたらアクティベートする。
                    Microsoft.VisualBasic.Interaction.AppActivate(this.helpProcess.Id);
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「バージョン情報」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onAboutClick(object sender, EventArgs e)
        {
            try
            {
                // 本アプリケーションのバージョン情報表示中でない場合
                if (null == this.versionInformationView)
                {
                    // 本アプリケーションのバージョン情報を表示する
                    this.onShowModalDialog();
                    // This is the same single-instance pattern as the folder dialog. It uses its
                    // own field, so the two windows are tracked separately.
                    this.versionInformationView = new DiVersionInformationView();
                    this.versionInformationView.ShowDialog();
                    this.versionInformationView = null;
                    this.onCloseModalDialog();
                }
                else
                {
                    // アクティベートさせる
                    this.versionInformationView.Activate();
                }
            }
            catch (Exception ex)
            {
                // 例外発生
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
            }
        }

        /// <summary>
        /// 「終了」メニューが選択されたときの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onExitClick(object sender, EventArgs e)
        {
            // Shutdown ends the WPF application. The null-conditional call skips it when no
            // Application object exists.
            System.Windows.Application.Current?.Shutdown();
        }

        /// <summary>
        /// 通知メッセージが要求された場合の処理。
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void notifyMessageId(object sender, MessageEventArgs e)
        {
            // User-triggered results prefer a message box and fall back to a balloon; background
            // results prefer a balloon and fall back to a box. For example, ErrOffline is in both
            // tables: a user trigger shows only the box, and a background trigger shows only the
            // balloon. DownloadComplete is balloon-only, so it shows a balloon in both cases. A
            // result in neither table shows nothing.
            if (e.IsUserTrigger)
            {
                if (!this.showMessageBox(e.ProcessingResult))
                {
                    this.showBalloonTip(e.ProcessingResult);
                }
            }
            else
            {
                if (!this.showBalloonTip(e.ProcessingResult))
                {
                    this.showMessageBox(e.ProcessingResult);
                }
            }
        }

        /// <summary>
        /// 状態が変化する場合の処理。
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void stateChanging(object sender, StateEventArgs e)
        {
            // The state update is queued on the dispatcher and not awaited, so this handler
            // returns at once on whatever thread raised the event.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    this.updateApplicationStatus(e.State);
                }
                catch (Exception ex)
                {
                    // 例外発生
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                    this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
                }
            });
        }

        /// <summary>
        /// ダウンロードフォルダを開く処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">EventArg</param>
        private void showDownloadFolder(object sender, EventArgs e)
        {
            // ダウンロードフォルダを開く
            Process.Start(DiModelFacade.Instance.CurrentDownloadOption().ParentFolder);
        }

        /// <summary>
        /// ダウンロードの予約処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">EventArg</param>
        private void reserveStartDownload(object sender, EventArgs e)
        {
            // The waiting runs on a pool thread, so neither the raiser nor the UI thread is
            // blocked while the current download finishes.
            Task.Run(() =>
            {
                try
                {
                    // 受信中の場合は待機
                    while (this.currentStatus == DiApplicationConstants.DiApplicationStatus.Receiving)
                    {
                        // The loop checks once a second. currentStatus is written on the UI thread
                        // and read here, and the loop ends on the first check that sees any other
                        // status.
                        Thread.Sleep(1000);
                    }

                    // 状態をStandbyに更新
                    this.stateChanging(sender, new StateEventArgs(DiApplicationConstants.DiApplicationStatus.Standby));

                    // ダウンロードを開始する
                    DiModelFacade.Instance.StartDownload(true);
                }
                catch (Exception ex)
                {
                    // 例外発生
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                    // showMessageBox queues its box on the dispatcher, so it can be called from
                    // this pool thread.
                    this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
                }
            });
        }

        /// <summary>
        /// ログインの有効状態の設定する処理。
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">有効状態</param>
        private async void setEnableLogin(object sender, EnableEventArgs e)
        {
            // Because the handler is async void, it returns to the raiser at once, while the
            // Enabled change runs on the dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Later calls can override this value: onShowModalDialog and onCloseModalDialog
                // set it, and the Error and Unlink states force the login item to enabled.
                this.loginItem.Enabled = e.LoginEnable;
            });
        }

        /// <summary>
        /// 何もしない処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">EventArg</param>
        private void nothing(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 定周期ごとの処理。
        /// </summary>
        /// <param name="sender">イベント情報。</param>
        /// <param name="e">イベント引数。</param>
        private void onTimerTick(object sender, EventArgs e)
        {
            // IndexOf returns -1 when the shown icon is not a frame, for example the standby icon
            // right after Receiving starts. -1 + 1 gives 0, so the first tick shows frame 0.
            int current = this.receivingIcons.IndexOf(this.notifyIcon.Icon);
            current += 1;
            // This wraps the index: with four frames, index 3 becomes 4, and since 3 < 4 it resets
            // to 0.
            if (this.receivingIcons.Count - 1 < current)
            {
                current = 0;
            }

            this.notifyIcon.Icon = this.receivingIcons[current];
        }

        /// <summary>
        /// 新規バージョンボタンクリックの処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">EventArgs</param>
        private void onNewVersionClick(object sender, EventArgs e)
        {
            // iHubサイトを開く
            var externalIhubSite = new ProcessStartInfo
            {
                FileName = @"https://" + EnvSettings.Default.iHubSiteTopHostName,
                UseShellExecute = true,
            };
            Process.Start(externalIhubSite);
        }

        /// <summary>
        /// バルーンチップを表示する
        /// </summary>
        /// <param name="result">結果文言</param>
        /// <returns>表示対象だった場合はTrue</returns>
        private bool showBalloonTip(DiApplicationConstants.DiProcessingResult result)
        {
            bool isTarget = false;

            // The return value depends only on whether the result is in the balloon table. The
            // balloon itself is queued, so true means it is scheduled, not that it has already
            // appeared.
            if (this.ballonTipDictionary.ContainsKey(result))
            {
                // The option is fetched before queuing, so the lambda captures the option object
                // rather than reading the dictionary later.
                BallonTipOption targetMessage = this.ballonTipDictionary[result];

                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // バルーンを表示
                        this.notifyIcon.BalloonTipTitle = Resources.APP_SHORT_NAME;
                        this.notifyIcon.BalloonTipText = DiApplicationConstants.ToMessageString(result);
                        this.notifyIcon.BalloonTipIcon = targetMessage.Icon;
                        // All known click handlers are removed first so that only this message's
                        // handler stays attached; without this, one click would run the actions of
                        // every earlier balloon.
                        this.cancelBallonTipClickedSubscribe();
                        // For example, DownloadComplete attaches showDownloadFolder, so clicking
                        // that balloon opens the parent folder of the current download option.
                        this.notifyIcon.BalloonTipClicked += targetMessage.OnClickAction;

                        // 状態を更新
                        this.updateApplicationStatus(targetMessage.State, result);

                        // The state has already been updated above, so the icon and tooltip match
                        // the message by the time the tip appears.
                        this.notifyIcon.ShowBalloonTip(1000);
                    }
                    catch (Exception ex)
                    {
                        // 例外発生
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                        // A failure here is reported through showMessageBox, which queues a new
                        // dispatcher call instead of showing the box on this call stack.
                        this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
                    }
                });

                isTarget = true;
            }

            return isTarget;
        }

        /// <summary>
        /// メッセージボックスを表示する
        /// </summary>
        /// <param name="result">結果文言</param>
        /// <returns>表示対象だった場合はTrue</returns>
        private bool showMessageBox(DiApplicationConstants.DiProcessingResult result)
        {
            bool isTarget = false;

            // This mirrors showBalloonTip: true only says that the result has a message-box entry,
            // and the box itself is shown later on the dispatcher.
            if (this.messageBoxDictionary.ContainsKey(result))
            {
                MsgBoxOption targetMessage = this.messageBoxDictionary[result];

                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // 状態を更新
                        // メッセージボックスは表示されたまま次の処理にとなるため、
                        // メッセージボックス表示前に状態を更新しておく。
                        this.updateApplicationStatus(targetMessage.State, result);

                        // メッセージボックスを表示
                        this.onShowModalDialog();
                        // MessageBox.Show blocks inside this dispatcher call until it is
                        // dismissed. The counter calls around it keep the tray menu disabled for
                        // that time.
                        System.Windows.MessageBox.Show(DiApplicationConstants.ToMessageString(result), Resources.APP_SHORT_NAME, MessageBoxButton.OK, targetMessage.Icon);
                        this.onCloseModalDialog();
                    }
                    catch (Exception ex)
                    {
                        // 例外発生
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, ex.ToString(), true);
                        this.showMessageBox(DiApplicationConstants.DiProcessingResult.ErrUnexpected);
                    }
                });
                isTarget = true;
            }

            return isTarget;
        }

        /// <summary>
        /// モーダルダイアログを表示したことを報告する。
        /// </summary>
        private void onShowModalDialog()
        {
            // The count allows modal windows to be nested. For example: the folder dialog opens
            // (1), an error box opens (2), the box closes (1) and the menu stays disabled, then
            // the dialog closes (0) and the menu is re-enabled.
            this.modalDialogCount++;

            // All six items are disabled, Exit included, so no menu action can start while a modal
            // window is up.
            this.downloadMenuItem.Enabled = false;
            this.displaySettingMenuItem.Enabled = false;
            this.loginItem.Enabled = false;
            this.helpMenuItem.Enabled = false;
            this.aboutMenuItem.Enabled = false;
            this.exitMenuItem.Enabled = false;
        }

        /// <summary>
        /// モーダルダイアログを閉じたことを報告する。
        /// </summary>
        private void onCloseModalDialog()
        {
            this.modalDialogCount--;

            // The test is <= 0 rather than == 0, so a close without a matching show still
            // re-enables the menu.
            if (this.modalDialogCount <= 0)
            {
                // Download is re-enabled only through tryToEnableDownloadMenuItem, so it stays
                // disabled while the state is Unlink.
                this.tryToEnableDownloadMenuItem();

                this.displaySettingMenuItem.Enabled = true;
                this.loginItem.Enabled = true;
                this.helpMenuItem.Enabled = true;
                this.aboutMenuItem.Enabled = true;
                this.exitMenuItem.Enabled = true;
            }
        }

        /// <summary>
        /// ダウンロードが可能そうならば、メニューを有効化する。
        /// </summary>
        private void tryToEnableDownloadMenuItem()
        {
            // Two conditions apply: no modal window is open and the state is not Unlink. During
            // Receiving the item is still enabled, and onDownloadClick then ignores the click.
            if (this.modalDialogCount <= 0 && this.currentStatus != DiApplicationConstants.DiApplicationStatus.Unlink)
            {
                this.downloadMenuItem.Enabled = true;
            }
        }

        /// <summary>
        /// バルーンチップのクリック時処理の購読を解除する。
        /// </summary>
        private void cancelBallonTipClickedSubscribe()
        {
            // Delegates compare equal by target and method, so the many table entries built from
            // this.nothing, or from onLinkClick, are collected only once.
            List<EventHandler> ballonTipEventHandlers = new List<EventHandler>();
            foreach (var record in this.ballonTipDictionary)
            {
                if (!ballonTipEventHandlers.Contains(record.Value.OnClickAction))
                {
                    ballonTipEventHandlers.Add(record.Value.OnClickAction);
                }
            }

            foreach (var handler in ballonTipEventHandlers)
            {
                // Removing a handler that is not attached does nothing, so every candidate can be
                // removed without checking which one is attached now.
                this.notifyIcon.BalloonTipClicked -= handler;
            }
        }

        /// <summary>
        /// アプリケーションの更新状態。
        /// </summary>
        /// <param name="status">アプリケーションの次状態</param>
        /// <param name="result">処理結果（デフォルトではSuccess）</param>
        private void updateApplicationStatus(DiApplicationConstants.DiApplicationStatus status, DiApplicationConstants.DiProcessingResult result = DiApplicationConstants.DiProcessingResult.Success)
        {
            // None means the state stays as it is: results mapped to None, such as
            // InitialAccessComplete or ErrHelpNotFound, change neither the icon nor currentStatus.
            if (status == DiApplicationConstants.DiApplicationStatus.None)
            {
                return;
            }

            // currentStatus is set before the switch, so tryToEnableDownloadMenuItem in each case
            // already sees the new status.
            this.currentStatus = status;
            switch (status)
            {
                case DiApplicationConstants.DiApplicationStatus.None:
                    break;
                case DiApplicationConstants.DiApplicationStatus.Standby:
                    // The timer is stopped before the icon is set, so no later tick replaces the
                    // standby icon with an animation frame.
                    this.animationTimer.Stop();
                    this.notifyIcon.Icon = this.standByIcon;
                    this.notifyIcon.Text = Resources.TOOL_TIP_STATUS_NORMAL;

                    // Standby counts as linked, so the menu offers logout; onLinkClick and the
                    // double-click handler test this text.
                    this.loginItem.Text = Resources.MENU_LOGOUT;

                    this.tryToEnableDownloadMenuItem();
                    break;
                case DiApplicationConstants.DiApplicationStatus.Receiving:
                    // The icon is not set here. It keeps its previous value until the first tick,
                    // 800 ms later, which shows frame 0.
                    this.animationTimer.Start();
                    this.notifyIcon.Text = Resources.TOOL_TIP_STATUS_DOWNLOADING;
                    this.tryToEnableDownloadMenuItem();
                    break;
                case DiApplicationConstants.DiApplicationStatus.Error:
                    this.animationTimer.Stop();
                    this.notifyIcon.Icon = this.errorIcon;

                    // 処理結果メッセージに基づいたヒント表示を設定
                    string toolTip = DiApplicationConstants.ToErrorTooltipString(result);
                    // When the result has no error tooltip (null or empty), the previous tooltip
                    // text is kept.
                    if (!string.IsNullOrEmpty(toolTip))
                    {
                        this.notifyIcon.Text = toolTip;
                    }

                    this.tryToEnableDownloadMenuItem();

                    // Error also counts as linked, so the item offers logout and is enabled even
                    // if setEnableLogin or a modal window had disabled it.
                    this.loginItem.Text = Resources.MENU_LOGOUT;
                    this.loginItem.Enabled = true;
                    break;
                case DiApplicationConstants.DiApplicationStatus.Unlink:
                    this.animationTimer.Stop();
                    this.notifyIcon.Icon = this.unlinkIcon;
                    this.notifyIcon.Text = Resources.TOOL_TIP_STATUS_UNLINK;

                    this.loginItem.Text = Resources.MENU_LOGIN;
                    this.loginItem.Enabled = true;
                    // Download is disabled directly here rather than through
                    // tryToEnableDownloadMenuItem, because downloading is always turned off in the
                    // Unlink state.
                    this.downloadMenuItem.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// メッセージ一覧を作る。
        /// </summary>
        private void factoryMessageDictionary()
        {
            // 処理結果ごとの表示情報
            var displayInformationCollection = new[]
            {
                new { Result = DiApplicationConstants.DiProcessingResult.InitialAccessComplete, Display = Format.Balloon, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.MsgNewVersionReleased, Display = Format.Balloon, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.onNewVersionClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrUnlink, Display = Format.Balloon, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.Unlink, Action = new EventHandler(this.onLinkClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrValidation, Display = Format.Balloon, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.Unlink, Action = new EventHandler(this.onLinkClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.DownloadComplete, Display = Format.Balloon, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.Standby, Action = new EventHandler(this.showDownloadFolder) },
                new { Result = DiApplicationConstants.DiProcessingResult.DownloadZero, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Info, State = DiApplicationConstants.DiApplicationStatus.Standby, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrOffline, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrLinkInvalid, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrRetry, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrServer, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrCommunication, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Error, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrCeritificate, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.TransFolderNotSupport, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.onDisplaySettingClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.TransFolderNotAccess, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.onDisplaySettingClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.TransFolderTooLong, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.onDisplaySettingClick) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrDiskFull, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrDownload, Display = Format.Balloon | Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrUnexpected, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Error, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.ErrHelpNotFound, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.None, Action = new EventHandler(this.nothing) },
                new { Result = DiApplicationConstants.DiProcessingResult.WarningHttpNotFound, Display = Format.MsgBox, Icon = DiMessageIconTypeExtensions.IconType.Warning, State = DiApplicationConstants.DiApplicationStatus.Error, Action = new EventHandler(this.nothing) },
            };

            // メッセージ一覧を作る
            this.ballonTipDictionary = new Dictionary<DiApplicationConstants.DiProcessingResult, BallonTipOption>();
            // Both tables are created new, so calling this again replaces them rather than adding
            // duplicate keys.
            this.messageBoxDictionary = new Dictionary<DiApplicationConstants.DiProcessingResult, MsgBoxOption>();
            // A row with both flags goes into both tables, which is what lets notifyMessageId fall
            // back from one form to the other. For example, ErrOffline goes into both, while
            // DownloadZero goes only into the message-box table.
            foreach (var record in displayInformationCollection)
            {
                // バルーン通知
                if (record.Display.HasFlag(Format.Balloon))
                {
                    // The shared IconType is converted separately for each form: ToolTipIcon for
                    // balloons and MessageBoxImage for message boxes.
                    BallonTipOption balloonTipOption = new BallonTipOption
                    {
                        Icon = record.Icon.ToToolTipIcon(),
                        OnClickAction = record.Action,
                        State = record.State,
                    };
                    // Dictionary.Add throws on a repeated key, so each Result may appear only once
                    // per table in the collection above.
                    this.ballonTipDictionary.Add(record.Result, balloonTipOption);
                }

                // メッセージボックス通知
                if (record.Display.HasFlag(Format.MsgBox))
                {
                    // Message-box options store only an icon and a state; a row's Action is used
                    // only for its balloon option.
                    MsgBoxOption msgBoxOption = new MsgBoxOption
                    {
                        Icon = record.Icon.ToMessageBoxImage(),
                        State = record.State,
                    };
                    this.messageBoxDictionary.Add(record.Result, msgBoxOption);
                }
            }
        }

        /// <summary>
        /// 通知の表示形式。
        /// </summary>
        [Flags]
        private enum Format
        {
            /// <summary>
            /// バルーン通知
            /// </summary>
            Balloon = 1 << 0,

            /// <summary>
            /// メッセージボックス通知
            /// </summary>
            MsgBox = 1 << 1,
        }

        /// <summary>
        /// バルーンチップで表示する際のメッセージ情報を保持するクラス。
        /// </summary>
        private class BallonTipOption
        {
            /// <summary>
            /// 表示アイコン。
            /// </summary>
            public ToolTipIcon Icon { get; set; }

            /// <summary>
            /// クリック時の処理。
            /// </summary>
            public EventHandler OnClickAction { get; set; }

            /// <summary>
            /// 表示後の状態。
            /// </summary>
            public DiApplicationConstants.DiApplicationStatus State { get; set; }
        }

        /// <summary>
        /// メッセージボックスで表示する際のメッセージ情報を保持するクラス。
        /// </summary>
        private class MsgBoxOption
        {
            /// <summary>
            /// 表示アイコン。
            /// </summary>
            public MessageBoxImage Icon { get; set; }

            /// <summary>
            /// 表示後の状態。
            /// </summary>
            public DiApplicationConstants.DiApplicationStatus State { get; set; }
        }
    }
}
