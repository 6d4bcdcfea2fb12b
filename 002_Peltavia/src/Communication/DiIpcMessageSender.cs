/*
 * Lets a later launch of the program hand its message to the first one through a named pipe whose
 * name joins a resource string with the Windows user name, so only one user's instances reach each
 * other. The instance built with createdNew true runs a background loop. Each pass creates a
 * one-client pipe server, waits for a connection, reads the whole stream as UTF-8 JSON and raises
 * MessageReceived. SendMessage connects as a client, writes one serialized message and closes the
 * pipe, which ends the stream the listener reads. Dispose cancels the token that both the loop and
 * the pending wait watch.
 */
using Peltavia.Utilities;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Peltavia.Communication
{
    /// <summary>
    /// プロセス間通信。最初に起動したインスタンスがこのユーザーの名前付きパイプで待ち受け、
    /// 後から起動したインスタンスがメッセージ（起動引数）を送る。
    /// </summary>
    public class DiIpcMessageSender<T> : IDisposable
    {
        /// <summary>
        /// 接続を待つ時間（ミリ秒）。
        /// </summary>
        private static readonly int connectTimeout = 5000;

        private static readonly string pipeName = Properties.Resources.APP_SHORT_NAME + "_" + Environment.UserName;

        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// メッセージ受信イベント（受信スレッドで発生する）。
        /// </summary>
        public event EventHandler<MessageEventArgs<T>> MessageReceived;

        /// <param name="createdNew">最初のインスタンスの場合 true：受信を開始する</param>
        public DiIpcMessageSender(bool createdNew)
        {
            if (createdNew)
            {
                // IsBackground keeps this thread from holding the process open at exit; with
                // createdNew false no thread starts and this instance can only send.
                new Thread(this.listen) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// 待ち受け中のインスタンスにメッセージを送る。送れなかった場合はログに残す。
        /// </summary>
        public void SendMessage(T message)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    // Throws TimeoutException when no listener accepts within connectTimeout; the
                    // catch below logs it and the message is dropped.
                    client.Connect(connectTimeout);
                    var data = Encoding.UTF8.GetBytes(DiJsonUtility.Serialize(message));
                    client.Write(data, 0, data.Length);
                }
            }
            catch (Exception exception)
            {
                DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
            }
        }

        public void Dispose()
        {
            this.cancellationTokenSource.Cancel();
        }

        private void listen()
        {
            try
            {
                while (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        // Dispose cancels this wait and Wait then throws, so the loop is left
                        // through the catch, which skips logging because cancellation was
                        // requested.
                        server.WaitForConnectionAsync(this.cancellationTokenSource.Token).Wait();
                        using (var reader = new StreamReader(server, Encoding.UTF8))
                        {
                            // ReadToEnd returns only when the sender closes its end, so each
                            // connection carries exactly one message; text that is not valid JSON
                            // reaches handlers as default(T).
                            var message = DiJsonUtility.Deserialize<T>(reader.ReadToEnd());
                            this.MessageReceived?.Invoke(this, new MessageEventArgs<T>(message));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Dispose による待ち受けの中止は記録しない
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, exception.ToString(), true);
                }
            }
        }

        /// <summary>
        /// 受信したメッセージ。
        /// </summary>
        public class MessageEventArgs<TMessage> : EventArgs
        {
            public MessageEventArgs(TMessage message)
            {
                this.Message = message;
            }

            public TMessage Message { get; }
        }
    }
}
