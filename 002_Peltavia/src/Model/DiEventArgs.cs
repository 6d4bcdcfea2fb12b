/*
 * Declares three handler signatures and their argument classes for reporting a status change, a
 * processing result to show, and whether login and logout input is allowed. Each argument class
 * takes its values in the constructor and exposes them as get-only properties, so the data of a
 * raised event cannot change afterwards.
 */
using Peltavia.Constants;
using System;

namespace Peltavia.Model
{
    /// <summary>
    /// アプリケーションステータス変更通知。
    /// </summary>
    public delegate void StatusEventHandler(object sender, StateEventArgs e);

    /// <summary>
    /// メッセージ出力通知。
    /// </summary>
    public delegate void MessageEventHandler(object sender, MessageEventArgs e);

    /// <summary>
    /// ログイン・ログアウトの入力可否通知。
    /// </summary>
    public delegate void EnableEventHandler(object sender, EnableEventArgs e);

    public class StateEventArgs : EventArgs
    {
        public StateEventArgs(DiApplicationConstants.DiApplicationStatus state)
        {
            this.State = state;
        }

        public DiApplicationConstants.DiApplicationStatus State { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(DiApplicationConstants.DiProcessingResult processingResult, bool isUserTrigger)
        {
            this.ProcessingResult = processingResult;
            this.IsUserTrigger = isUserTrigger;
        }

        public DiApplicationConstants.DiProcessingResult ProcessingResult { get; }

        /// <summary>
        /// ユーザー操作による処理の結果か（メッセージボックスで表示する）。
        /// </summary>
        public bool IsUserTrigger { get; }
    }

    public class EnableEventArgs : EventArgs
    {
        public EnableEventArgs(bool loginEnable)
        {
            this.LoginEnable = loginEnable;
        }

        public bool LoginEnable { get; }
    }
}
