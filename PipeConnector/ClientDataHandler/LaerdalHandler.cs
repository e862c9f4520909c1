namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Asks the host to connect the simulation to the Laerdal environment.
    /// </summary>
    public class LaerdalHandler : SpecificHandler
    {
        public LaerdalHandler() : base("LAERDAL")
        {
        }

        public void InvokeConnection()
        {
            Send("CONNECT");
        }
    }
}
