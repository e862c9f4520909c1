using System.Collections.Concurrent;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Hands each line that the PipeClient reads to the handler for its first word. A line that no
    /// handler asked for is dropped.
    /// </summary>
    public class MainHandler
    {
        private readonly PipeClient client;
        private readonly ConcurrentDictionary<string, SpecificHandler> handlers = new();

        public MainHandler(PipeClient client)
        {
            this.client = client;
            client.LineReceived += Dispatch;
        }

        public void AssignSpecificHandler(SpecificHandler handler)
        {
            handler.Main = this;
            handlers[handler.Kind] = handler;
        }

        internal void Send(string line)
        {
            client.WriteLine(line);
        }

        private void Dispatch(string line)
        {
            string[] words = line.Split(' ');
            if (handlers.TryGetValue(words[0], out SpecificHandler handler))
                handler.Receive(words);
        }
    }
}
