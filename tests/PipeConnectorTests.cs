/*
 * Drives the pipe client end to end through Host. Each test either writes a line as the host would
 * and waits on a TaskCompletionSource that a handler's event completes on the reader thread, or
 * reads what the plug-in sent. Further tests cover a missing host, closing from either side, and
 * the shipped settings file.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using ASLFileHandler;
using PipeConnector;
using PipeConnector.ClientDataHandler;
using Xunit;

namespace Plugin_ASLMonitor.Tests
{
    public class PipeConnectorTests
    {
        [Fact]
        public void WaveformBlockReachesNewDataEventByName()
        {
            // The reader thread parses under a culture with a decimal comma.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            // Set before Host starts its reader thread, so that thread parses under the comma
            // culture, and NumericHandler must still read "1.5" as 1.5.
            CultureInfo.DefaultThreadCurrentCulture = comma;
            try
            {
                using Host host = new();
                TaskCompletionSource<NumericEventArgs> block = new();
                host.Filtered.NewDataEvent += (sender, e) => block.TrySetResult(e);

                // No handler has the kind NOTASKED, so Dispatch drops this line and the FILTERED
                // line is the first to raise the event.
                host.Writer.WriteLine("NOTASKED x=1");
                host.Writer.WriteLine("FILTERED AirwayPressure=1.5,2 TotalFlow=30,31.5");

                NumericEventArgs e = Host.Wait(block);
                // The 2 comes from TotalFlow, the block's last name, with its two values.
                Assert.Equal(2, e.NewValues);
                Assert.Equal(new double[] { 1.5, 2 }, e.Data["AirwayPressure"]);
                Assert.Equal(new double[] { 30, 31.5 }, e.Data["TotalFlow"]);
            }
            finally
            {
                // Null resets the default, so later tests' threads take the system culture again.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void BreathMetricsReachBreathByBreathHandler()
        {
            using Host host = new();
            TaskCompletionSource<NumericEventArgs> breath = new();
            host.BreathByBreath.NewDataEvent += (sender, e) => breath.TrySetResult(e);
            // Completes the wait with a fault if the line reaches the wrong handler by kind.
            host.Filtered.NewDataEvent += (sender, e) => breath.TrySetException(new Exception("reached FilteredHandler"));

            host.Writer.WriteLine("BREATHBYBREATH PIP=20 PEEP=5");

            NumericEventArgs e = Host.Wait(breath);
            Assert.Equal(1, e.NewValues);
            Assert.Equal(20, e.Data["PIP"][0]);
            Assert.Equal(5, e.Data["PEEP"][0]);
        }

        [Fact]
        public void ParameterValueSetsValueAndRaisesValueChanged()
        {
            using Host host = new();
            // This entry already exists, because Host's Subscribe created it before any line
            // arrived.
            VariableData oneCompartment = host.Parameters.Modules["(lung_model)"].Variables["one_compartment"];
            TaskCompletionSource<object> changed = new();
            oneCompartment.ValueChanged += (sender, e) => changed.TrySetResult(sender);

            host.Writer.WriteLine("PARAMETER (lung_model) one_compartment=false");

            // VariableData passes itself as the sender.
            Assert.Same(oneCompartment, Host.Wait(changed));
            Assert.Equal("false", oneCompartment.Value);
        }

        [Fact]
        public void WaveformOptionSetsShowAllWaveforms()
        {
            using Host host = new();
            TaskCompletionSource<string> changed = new();
            host.Session.PropertyChanged += (sender, e) => changed.TrySetResult(e.PropertyName);

            host.Writer.WriteLine("WAVEFORMOPTION true");

            Assert.Equal("ShowAllWaveforms", Host.Wait(changed));
            Assert.True(host.Session.ShowAllWaveforms);
        }

        [Fact]
        public void SubscriptionsAndLaerdalRequestReachHost()
        {
            using Host host = new(laerdalEnvironment: true);

            // Each Send writes and flushes one line in call order, so the server reads the
            // constructor's requests in this order.
            Assert.Equal("CONNECT LAERDAL", host.Reader.ReadLine());
            Assert.Equal("SUBSCRIBE FILTERED AirwayPressure,Chamber1Pressure,Chamber2Pressure,TotalVolume,Chamber1Volume,Chamber2Volume,TotalFlow,MusclePressure,TidalVolume", host.Reader.ReadLine());
            Assert.Equal("SUBSCRIBE BREATHBYBREATH PPLAT,BreathNumber,IToERatio,TidalVolume,PEEP,PIP,BreathRate,PIF,PEF", host.Reader.ReadLine());
            Assert.Equal("SUBSCRIBE PARAMETER (lung_model) r_trachea_in,c_left_s0_a1,one_compartment true", host.Reader.ReadLine());
            Assert.Equal("SUBSCRIBE WAVEFORMOPTION", host.Reader.ReadLine());
            Assert.Equal("GET WAVEFORMOPTION", host.Reader.ReadLine());
        }

        [Fact]
        public void StartReturnsFalseWhenNoHostServes()
        {
            // No server has this name, so Connect times out after 5000 ms and Start returns false,
            // which makes the test take that long.
            Assert.False(new PipeClient().Start("ASLMonitorTest" + Guid.NewGuid().ToString("N")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadDataEndsWhenEitherSideCloses(bool pluginCloses)
        {
            using Host host = new();

            // Close cancels the pending ReadLineAsync, and disposing the server ends the read with
            // null or an IOException. Either way ReadData disposes the pipe and the thread ends.
            if (pluginCloses)
                host.Client.Close();
            else
                host.Server.Dispose();

            Assert.True(host.ReadThread.Join(5000));
        }

        [Fact]
        public void SettingsReadReadsShippedFile()
        {
            // Reads Settings.json beside the test assembly, so the shipped file must hold these
            // values.
            Settings.Read();

            Assert.Equal(50, Settings.DisplayRate);
            Assert.Equal(10, Settings.WindowLenght);
        }
    }
}
