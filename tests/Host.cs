/*
 * Builds a test fixture around a real named pipe. The server end stays in Reader and Writer so the
 * test can play the host. The client end runs ReadData on its own thread and feeds MainHandler and
 * the handlers. Construction sends the same fixed requests each time, and Dispose ends the reader
 * before it closes the server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using PipeConnector;
using PipeConnector.ClientDataHandler;
using Xunit;

namespace Plugin_ASLMonitor.Tests
{
    /// <summary>
    /// Serves a pipe as the simulator's host software does, and joins PipeConnector to it as
    /// ASLMonitorViewModel.DataPipeThread does.
    /// </summary>
    sealed class Host : IDisposable
    {
        public readonly NamedPipeServerStream Server;
        public readonly StreamReader Reader;
        public readonly StreamWriter Writer;
        public readonly PipeClient Client = new();
        public readonly Thread ReadThread;
        public readonly SessionHandler Session = new();
        public readonly LaerdalHandler Laerdal = new();
        public readonly FilteredHandler Filtered;
        public readonly BreathByBreathHandler BreathByBreath;
        public readonly ParameterHandler Parameters;

        public Host(bool laerdalEnvironment = false)
        {
            // A fresh name for each host keeps parallel tests off each other's one-instance pipe.
            string name = "ASLMonitorTest" + Guid.NewGuid().ToString("N");
            Server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The server's wait starts before Client.Start and is joined after it, since Start
            // blocks this thread in Connect.
            Task connected = Server.WaitForConnectionAsync();
            Assert.True(Client.Start(name));
            connected.Wait();
            Reader = new StreamReader(Server);
            Writer = new StreamWriter(Server) { AutoFlush = true };

            ReadThread = new(Client.ReadData);
            ReadThread.Start();
            MainHandler main = new(Client);
            main.AssignSpecificHandler(Session);
            if (laerdalEnvironment)
            {
                // Laerdal mode sends CONNECT before any subscription, so it is the first line the
                // server reads.
                main.AssignSpecificHandler(Laerdal);
                Laerdal.InvokeConnection();
            }
            Filtered = new(main);
            Filtered.Subscribe(new string[] { "AirwayPressure", "Chamber1Pressure", "Chamber2Pressure", "TotalVolume", "Chamber1Volume", "Chamber2Volume", "TotalFlow", "MusclePressure", "TidalVolume" });
            BreathByBreath = new(main);
            BreathByBreath.Subscribe(new string[] { "PPLAT", "BreathNumber", "IToERatio", "TidalVolume", "PEEP", "PIP", "BreathRate", "PIF", "PEF" });
            Parameters = new(main);
            // Creates the variable entries at once, so tests can fetch them before any PARAMETER
            // line arrives.
            Parameters.Subscribe("(lung_model)", new string[] { "r_trachea_in", "c_left_s0_a1", "one_compartment" }, true);
            Session.SubscribeWaveformType();
            Session.GetWaveformOption();
        }

        public static T Wait<T>(TaskCompletionSource<T> arrived)
        {
            // A faulted source makes Wait throw, which fails the test.
            Assert.True(arrived.Task.Wait(5000), "nothing arrived");
            return arrived.Task.Result;
        }

        public void Dispose()
        {
            // Close cancels the pending read, and Join waits until ReadData has disposed the
            // client pipe.
            Client.Close();
            ReadThread.Join();
            Server.Dispose();
        }
    }
}
