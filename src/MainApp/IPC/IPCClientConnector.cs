using System;
using System.IO.Pipes;
using System.Text;

namespace Calmezo.Connector.MainApp.IPC
{
    /// <summary>
    /// The client side of the main application's named pipe; a message is one UTF-8 line.
    /// </summary>
    public class IPCClientConnector : IDisposable
    {
        public const string PipeName = "Calmezo.Connector.MainApp.IPC";
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);

        public event EventHandler<ExceptionEventArgs> ErrorOccured;

        /// <summary>
        /// Connects to the main application; throws <see cref="TimeoutException"/> when nobody listens.
        /// </summary>
        public void Connect()
        {
            pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
        }

        public void SendMessage(string message)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
            catch (Exception ex)
            {
                ErrorOccured.Raise(this, new ExceptionEventArgs(ex));
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
