/*
 * Acts as the single shared entry point between the UI and the download model: it holds the
 * download settings, the per-item download records and the linkage ID token. Each of these is
 * guarded by its own lock, and callers get copies rather than the stored objects. Initialize must
 * run first: it loads the saved settings and records, creates the download processor and relays
 * the processor's events through this class's own events. The linkage flow runs in order:
 * SetupLinkage stores a nonce, TryUpdateIdToken with expresslyUpdate checks the returned token
 * against that nonce, and StartDownload only runs while a token is held.
 */
using Peltavia.Constants;
using Peltavia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace Peltavia.Model
{
    /// <summary>
    /// クラス:モデルとのファサード
    /// </summary>
    public class DiModelFacade : IDisposable
    {
        /// <summary>
        /// Marked volatile so that a thread reading it outside the lock in Instance never sees a
        /// reference to an instance that is not fully built.
        /// </summary>
        private static volatile DiModelFacade instance;
        private DiDownloadOption downloadOption;
        private Dictionary<string, DiDownloadData> downloadData;
        /// <summary>
        /// Item2 is true only when the token came through the explicit linkage path in
        /// TryUpdateIdToken; a token restored at startup is stored with false.
        /// </summary>
        private Tuple<string, bool> idToken;            // Tuple<完成されたid_token, リンケージしたか>
        /// <summary>
        /// Set by SetupLinkage and consumed once by an explicit TryUpdateIdToken, which clears it
        /// whether or not validation passes.
        /// </summary>
        private string requestNonce = string.Empty;     // 下記validateでチェックするnonce
        private string code_verifier = string.Empty;

        /// <summary>
        /// Each lock object guards only the field it is named after, so settings, records and the
        /// token can be read and changed at the same time on different threads.
        /// </summary>
        private object downloadOptionLock = new object();
        private object downloadDataLock = new object();
        private object idTokenLock = new object();

        public event StatusEventHandler RequestChangeState;
        public event MessageEventHandler NotifyMessageId;
        public event EnableEventHandler SetEnableLogin; 
        public event EventHandler RequestShowDownloadSettingDialog;
        public event EventHandler ReserveStartDownload;

        private static object syncLockObject = new object(); 
        

        /// <summary>
        /// フィールド：ダウンロード処理
        /// </summary>
        private DiDownloadProcessor downloadProcessor;

        /// <summary>
        /// プロパティ:本クラスの唯一のインスタンス
        /// </summary>
        public static DiModelFacade Instance
        {
            // Double-checked locking: the first null test avoids taking the lock once the instance
            // exists, and the second stops two threads that both passed the first test from each
            // creating an instance.
            get
            {
                if (instance == null)
                {
                    lock (syncLockObject)
                    {
                        if (instance == null)
                        {
                            instance = new DiModelFacade();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private DiModelFacade()
        { 
        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        public void Initialize()
        {
            downloadOption = DiDownloadOption.Load();
            // If the saved file deserializes to null, this field stays null, and then
            // GetDownloadData returns defaults and TryUpdateDownloadData returns false.
            downloadData = this.loadDownloadData();

            this.downloadProcessor = new DiDownloadProcessor();
            // The processor's events are re-raised through this class, so UI code subscribes here
            // only and never sees the processor directly.
            this.downloadProcessor.RequestChangeState += new StatusEventHandler(this.raiseStateChanging);
            this.downloadProcessor.NotifyMessage += new MessageEventHandler(this.raiseNotifyMessageId);
            this.downloadProcessor.SetEnableLogin += new EnableEventHandler(this.setEnableLogin);

            // idTOKENが保存されていればjWTを返す
            string jwt = DiLinkageUtility.LoadLinkageSetting();
            // With a saved token the app goes straight to Standby and starts monitoring; without
            // one the UI is told it is unlinked and no download starts.
            if (!string.IsNullOrEmpty(jwt))
            {
                // Stored with false because this token was restored from storage and not obtained
                // through the explicit linkage path.
                this.idToken = new Tuple<string, bool>(jwt, false);
                this.RequestChangeState?.Invoke(this, new StateEventArgs(DiApplicationConstants.DiApplicationStatus.Standby));
                this.StartDownload();
            }
            else
            {
                this.NotifyMessageId?.Invoke(this, new MessageEventArgs(DiApplicationConstants.DiProcessingResult.ErrUnlink, false));
            }
        }

        public void UnInitialize()
        {
            // Monitoring is stopped before the handlers are removed, so any state or message
            // events raised while it stops still reach subscribers.
            this.StopDownload();
            if (this.downloadProcessor != null)
            {
                // Removing a newly built delegate works because delegates compare equal when they
                // share the same target and method.
                this.downloadProcessor.NotifyMessage -= new MessageEventHandler(this.raiseNotifyMessageId);
                this.downloadProcessor.RequestChangeState -= new StatusEventHandler(this.raiseStateChanging);
                this.downloadProcessor.SetEnableLogin -= new EnableEventHandler(this.setEnableLogin);
            }
        }

        /// <summary>
        /// ダウンロード設定を取得する
        /// </summary>
        /// <returns></returns>
        public DiDownloadOption CurrentDownloadOption()
        { 
            DiDownloadOption result = null;

            lock (this.downloadOptionLock)
            {
                // If Initialize has not run yet, the defaults are adopted here and kept as the
                // current setting.
                if (this.downloadOption == null)
                {
                    this.downloadOption = DiDownloadOption.GetDefault();
                }
                // A clone is returned so callers can edit it freely without changing the shared
                // setting outside the lock.
                result = this.downloadOption.Clone();                
            }

            return result;
        }

        /// <summary>
        /// ダウンロード設定の更新
        /// </summary>
        /// <param name="newOption">更新するダウンロード設定</param>
        /// <returns>結果（true：成功、false：失敗）</returns>
        public bool TryUpdateDownloadOption(DiDownloadOption newOption)
        {
            bool retValue = false;

            lock (this.downloadOptionLock)
            {
                var checkResult = DiApplicationConstants.DiProcessingResult.None;
                // A null argument returns false without any message; only a failed verification is
                // reported to the UI.
                if (newOption != null)
                {
                    checkResult = newOption.VerifyDownloadOption();
                    if (checkResult == DiApplicationConstants.DiProcessingResult.Success)
                    {
                        //ダウンロード設定をXMLで保存
                        try
                        {
                            Directory.CreateDirectory(DiApplicationConstants.DownloadDataOutputFolder);
                            XDocument doc = new XDocument();
                            // The XML declaration is written with an empty standalone value.
                            doc.Declaration = new XDeclaration("1.0", "utf-8", string.Empty); // XML宣言子を付ける

                            XElement rootElement = new XElement("root");
                            XElement section = new XElement("section");

                            // 保存する設定項目の一覧を作る
                            List<string> keys = new List<string>();

                            // The order of this list is the order of the data elements in the
                            // file, each written as a data element whose name attribute holds the
                            // key and whose text holds the value.
                            keys.Add("ParentFolder");
                            keys.Add("ChildForler");
                            keys.Add("CreateSubFolderIsChecked");
                            keys.Add("DownloadMetadataIsChecked");

                            // 下記をXMLに書く
                            foreach (var key in keys)
                            {
                                XElement item = new XElement("data");
                                item.Add(new XAttribute("name", key));
                                if (key == "ParentFolder")
                                {
                                    // Boolean and folder values are stored through ToString, so
                                    // reading them back must parse that same text form.
                                    item.Value = newOption.ParentFolder;
                                }
                                else if (key == "ChildForler")
                                {
                                    item.Value = newOption.ChildForler.ToString();
                                }
                                else if (key == "CreateSubFolderIsChecked")
                                {
                                    item.Value = newOption.CreateSubFolderIsChecked.ToString();
                                }
                                else if (key == "DownloadMetadataIsChecked")                                
                                {
                                    item.Value = newOption.DownloadMetadataIsChecked.ToString();
                                }

                                section.Add(item);
                            }

                            rootElement.Add(section);
                            doc.Add(rootElement);
                            doc.Save(DiApplicationConstants.DownloadSettingFilePath);

                            // メモリ上の情報を更新する。
                            this.downloadOption = newOption;
                            retValue = true;
                        }
                        catch (Exception ex)
                        {
                            DiLogUtility.WriteLog(
                                DiLogUtility.LogCategory.Error,
                                ex.ToString(),
                                true);
                        }
                    }
                    else 
                    {
                        // Passing true here marks the message differently from the startup
                        // ErrUnlink message, which passes false.
                        this.raiseNotifyMessageId(this, new MessageEventArgs(checkResult, true));
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// 情報を取得する
        /// </summary>
        /// <returns></returns>
        public DiDownloadData GetDownloadData(string uuid)
        {
            lock (this.downloadDataLock)
            {
                // An unknown uuid, or records that failed to load, give a default record instead
                // of an error.
                if (this.downloadData == null || !this.downloadData.ContainsKey(uuid))
                {
                    return DiDownloadData.GetDefault();
                }
                // A clone is returned so changes by the caller reach the store only through
                // TryUpdateDownloadData.
                return this.downloadData[uuid].Clone();
            }
        }

        /// <summary>
        /// 情報の更新
        /// </summary>
        /// <param name="newData">更新するリスト</param>
        public bool TryUpdateDownloadData(KeyValuePair<string, DiDownloadData> newData)
        {
            bool retValue = false;

            lock (this.downloadDataLock)
            {
                // A null value, an empty key, or records that failed to load make the update do
                // nothing and return false.
                if (newData.Value != null && !string.IsNullOrEmpty(newData.Key) && this.downloadData != null)
                {
                    if (this.downloadData.ContainsKey(newData.Key))
                    {
                        // The key is either replaced or added, so the dictionary holds at most one
                        // record per uuid.
                        this.downloadData[newData.Key] = newData.Value;
                    }
                    else
                    {
                        this.downloadData.Add(newData.Key, newData.Value);
                    }

                    // The whole dictionary is rewritten on each update; if the save fails the new
                    // entry still stays in memory, but false is returned.
                    retValue = this.saveDownloadData();
                }
            }

            return retValue;
        }

        /// <summary>
        /// 現在のidtokenを確認
        /// </summary>
        /// <returns></returns>
        public Tuple<string ,bool> CurrentIdToken()
        { 
            Tuple<string, bool> retValue = null;

            lock (this.idTokenLock)
            {
                if (idToken == null)
                {
                    // Before any token exists, callers see an empty string with false, which
                    // StartDownload treats as not linked.
                    idToken = new Tuple<string, bool>(string.Empty, false);
                }

                // A fresh tuple is handed out so callers never hold the field's own instance.
                retValue = new Tuple<string, bool>(idToken.Item1, idToken.Item2);                
            }

            return retValue;
        }

        /// <summary>
        /// idtokenを更新する
        /// </summary>
        /// <param name="newIdToken"></param>
        public bool TryUpdateIdToken(string newIdToken, bool expresslyUpdate = false)
        {
            bool retValue = false;

            lock (this.idTokenLock)
            {
                if (!string.IsNullOrEmpty(newIdToken))
                {
                    bool validationIsOk = false;
                    if (expresslyUpdate)
                    {
                        // On the explicit path the token must match the nonce from SetupLinkage;
                        // clearing the nonce right after means a second explicit update cannot
                        // reuse it.
                        validationIsOk = DiIdVerificationUtility.ValidateJWT(newIdToken, this.requestNonce);
                        this.requestNonce = string.Empty;
                    }
                    else
                    {
                        // A null nonce is passed for tokens not obtained through the linkage flow.
                        validationIsOk = DiIdVerificationUtility.ValidateJWT(newIdToken, null);
                    }

                    if (validationIsOk)
                    {
                        // The token is stored only when validation passes, and retValue then
                        // reflects whether the save itself succeeded.
                        retValue = DiLinkageUtility.SaveLinkageSetting(newIdToken);
                    }

                    // 接続した直後。手動のダウンロード設定画面を開き、保存基準フォルダを設定してもらう
                    if (retValue)
                    {
                        if (expresslyUpdate)
                        {
                            // The dialog event is raised synchronously on the UI thread and before
                            // the new token is stored, so the dialog opens first after an explicit
                            // linkage.
                            System.Windows.Application.Current.Dispatcher.Invoke(
                            new Action(
                            () =>
                            {
                                this.RequestShowDownloadSettingDialog?.Invoke(this, new EventArgs());
                                return;
                            }));
                        }

                        // idトークンを更新し、明示的な更新時はダウンロード開始を予約する
                        this.idToken = new Tuple<string, bool>(newIdToken, expresslyUpdate);
                        if(expresslyUpdate)
                        {
                            // Download is only reserved here, not started; the subscriber decides
                            // when to call StartDownload.
                            this.ReserveStartDownload?.Invoke(this, new EventArgs());
                        }
                    }                    
                }
            }
            // This runs after the lock is released, and only the explicit path reports a failure,
            // so failed background refreshes raise no message.
            if (!retValue && expresslyUpdate)
            {
                this.NotifyMessageId?.Invoke(this, new MessageEventArgs(DiApplicationConstants.DiProcessingResult.ErrValidation, false));
            }

            return retValue;
        }

        /// <summary>
        /// ダウンロードを開始
        /// </summary>
        public void StartDownload(bool isUserTrigger = false)
        {
            // リンケージが成功しているとき、ダウンロードの処理を開始
            if (!string.IsNullOrEmpty(this.CurrentIdToken().Item1))
            {
                // Does nothing if Initialize has not created the processor yet.
                this.downloadProcessor?.StartMonitoring(isUserTrigger);
            }
        }

        /// <summary>
        /// ダウンロード停止
        /// </summary>
        public void StopDownload()
        {
            // Safe to call before Initialize, since a null processor makes this do nothing.
            this.downloadProcessor?.StopMonitoring();
        }

        /// <summary>
        /// SetupLinkage呼び出し
        /// </summary>
        public void SetupLinkage()
        {
            // Old pairing data is deleted before the new linkage request, and the returned nonce
            // is kept for the later explicit TryUpdateIdToken.
            DiLinkageUtility.DeletePairingInfo();
            this.requestNonce = DiLinkageUtility.SetupLinkage();
        }

        public void CloseLinkage()
        {
            // Local cleanup happens only when the remote close reports success; the processor is
            // used without a null check, so Initialize must have run first.
            if (DiLinkageUtility.CloseLinkage())
            {
                this.downloadProcessor.StopMonitoring();
                DiLinkageUtility.DeletePairingInfo();
                this.downloadProcessor.ClearCredentials();
            }
        }

        /// <summary>
        /// IDisposableの実装
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose suppresses the finalizer; the finalizer path also reaches
            // here, so the processor is disposed on either path.
            if (disposing)
            {
                // GC.SuppressFinalize は確実に呼ぶようにしておきます
                GC.SuppressFinalize(this);
            }

            if (downloadProcessor != null)
            {
                this.downloadProcessor.Dispose();
            }
        }

        ~DiModelFacade()
        {
            // Passes false so the finalizer does not call GC.SuppressFinalize again.
            this.Dispose(false);
        }

        /// <summary>
        /// ローカルから保存データを取得
        /// </summary>
        /// <returns>情報</returns>
        private Dictionary<string, DiDownloadData> loadDownloadData()
        {
            Dictionary<string, DiDownloadData> retValue = new Dictionary<string, DiDownloadData>();

            // A missing file is treated as first use and gives an empty dictionary, not null.
            if (!File.Exists(DiApplicationConstants.DownloadDataFilePath))
            {
                return retValue;
            }

            try
            {
                string loadData = string.Empty;

                FileStream fs = null;
                try
                {
                    // FileShare.ReadWrite lets the file be opened even while another handle is
                    // writing to it.
                    fs = new FileStream(DiApplicationConstants.DownloadDataFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        // Once the reader owns the stream it is set to null, so the finally block
                        // disposes the stream only when building the reader threw.
                        fs = null;
                        loadData = sr.ReadToEnd();
                    }
                }
                finally
                {
                    fs?.Dispose();
                }

                // The file holds encrypted JSON; a blank decryption result leaves the empty
                // dictionary in place.
                string decryptData = DiCryptionUtility.Decrypt(loadData);
                if (!string.IsNullOrWhiteSpace(decryptData))
                {
                    // Deserialize may return null, and that null is what gets returned, unlike the
                    // missing-file case.
                    retValue = DiJsonUtility.Deserialize<Dictionary<string, DiDownloadData>>(decryptData);
                    if (retValue != null)
                    {
                        DiLogUtility.WriteLog(DiLogUtility.LogCategory.LoadGetImageInfo, "", true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read, decrypt or parse exception is logged and the records made so far are
                // returned, usually the empty dictionary.
                DiLogUtility.WriteLog(
                    DiLogUtility.LogCategory.Error,
                    ex.ToString(),
                    true);
            }

            return retValue;
        }

        /// <summary>
        /// ローカルに情報を保存する
        /// </summary>
        /// <returns>結果（true：成功、false：失敗）</returns>
        private bool saveDownloadData()
        {
            // Called while downloadDataLock is held, so the dictionary cannot change while it is
            // being serialized.
            string output = DiJsonUtility.Serialize(this.downloadData);
            
            // An empty result from serializing or encrypting ends the save with false before the
            // file is touched.
            if (string.IsNullOrWhiteSpace(output))
            { 
                return false;
            }

            string encryptOutput = DiCryptionUtility.Encrypt(output);            
            if (string.IsNullOrWhiteSpace(encryptOutput))
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(DiApplicationConstants.DownloadDataOutputFolder);
                // The false argument overwrites the file, so it always holds only the latest full
                // dictionary.
                using (StreamWriter sw = new StreamWriter(DiApplicationConstants.DownloadDataFilePath, false, Encoding.GetEncoding("UTF-8")))
                {
                    sw.WriteLine(encryptOutput);
                }
            }
            catch (Exception ex)
            {
                DiLogUtility.WriteLog(
                    DiLogUtility.LogCategory.Error,
                    ex.ToString(),
                    true);
                return false;
            }

            DiLogUtility.WriteLog(
                DiLogUtility.LogCategory.SaveGetImageInfo , "" ,true);

            return true;
        }

        /// <summary>
        /// アプリケーションステータス変更通知
        /// </summary>
        /// <param name="sender">処理呼び出し元</param>
        /// <param name="e">アプリケーションステータスの変更通知</param>
        private void raiseStateChanging(object sender, StateEventArgs e)
        {
            // The original sender is passed on unchanged, so subscribers see the processor as the
            // source of relayed events.
            this.RequestChangeState?.Invoke(sender, e);
        }

        /// <summary>
        /// メッセージ出力通知
        /// </summary>
        /// <param name="sender">処理呼び出し元</param>
        /// <param name="e">メッセージ出力通知</param>
        private void raiseNotifyMessageId(object sender, MessageEventArgs e)
        {
            this.NotifyMessageId?.Invoke(sender, e);
        }

        /// <summary>
        /// ログイン・ログアウトボタン通知
        /// </summary>
        /// <param name="sender">ダウンロードボタン、削除ボタンのコントロール</param>
        /// <param name="e">ログイン・ログアウトボタンのenable通知メッセージ</param>
        private void setEnableLogin(object sender, EnableEventArgs e)
        {
            this.SetEnableLogin?.Invoke(sender, e);
        }
    }
}
