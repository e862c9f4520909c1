using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PipeConnector
{
    /// <summary>
    /// The plug-in's client end of the named pipe to the simulator's host software. Messages are
    /// UTF-8 text, one a line, in both directions.
    /// </summary>
    public class PipeClient
    {
        /// <summary>
        /// Raised on the ReadData thread for each line read.
        /// </summary>
        internal event Action<string> LineReceived;

        private NamedPipeClientStream pipe;
        private StreamReader reader;
        private StreamWriter writer;
        private readonly CancellationTokenSource closing = new();

        /// <summary>
        /// Connects to the pipe of that name on this machine. Returns false when no host serves it
        /// within five seconds.
        /// </summary>
        public bool Start(string name)
        {
            pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(5000);
            }
            catch (TimeoutException)
            {
                return false;
            }
            UTF8Encoding utf8 = new(false);
            reader = new StreamReader(pipe, utf8);
            writer = new StreamWriter(pipe, utf8) { AutoFlush = true };
            return true;
        }

        /// <summary>
        /// Hands on each line read until the host closes the pipe or Close is called, then closes
        /// the pipe and returns.
        /// </summary>
        public void ReadData()
        {
            try
            {
                string line;
                while ((line = reader.ReadLineAsync(closing.Token).AsTask().GetAwaiter().GetResult()) is not null)
                    LineReceived?.Invoke(line);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException)
            {
                // Close was called, or the host closed the pipe with lines still unread.
            }
            finally
            {
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Ends ReadData, which closes the pipe.
        /// </summary>
        public void Close()
        {
            closing.Cancel();
        }

        internal void WriteLine(string line)
        {
            lock (writer)
                writer.WriteLine(line);
        }
    }
}
