namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Base of the handlers that MainHandler hands lines to. Kind is the first word of the lines
    /// that the handler takes, and the second word of what it asks the host for.
    /// </summary>
    public abstract class SpecificHandler
    {
        internal string Kind { get; }
        internal MainHandler Main { get; set; }

        protected SpecificHandler(string kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Takes one line from the host, split into its words.
        /// </summary>
        internal virtual void Receive(string[] words)
        {
        }

        protected void Send(string verb, string rest = null)
        {
            Main.Send(rest is null ? $"{verb} {Kind}" : $"{verb} {Kind} {rest}");
        }
    }
}
