using System;
using System.ComponentModel;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Follows the host's waveform option: "WAVEFORMOPTION true" when all waveforms are shown.
    /// </summary>
    public class SessionHandler : SpecificHandler, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShowAllWaveforms { get; private set; }

        public SessionHandler() : base("WAVEFORMOPTION")
        {
        }

        /// <summary>
        /// Asks to be told of each change of the waveform option.
        /// </summary>
        public void SubscribeWaveformType()
        {
            Send("SUBSCRIBE");
        }

        /// <summary>
        /// Asks for the waveform option's current value.
        /// </summary>
        public void GetWaveformOption()
        {
            Send("GET");
        }

        internal override void Receive(string[] words)
        {
            ShowAllWaveforms = string.Equals(words[1], "true", StringComparison.OrdinalIgnoreCase);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowAllWaveforms"));
        }
    }
}
