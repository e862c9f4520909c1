/*
 * Holds one slot's worth of waveform values. Time is fixed when the slot is made. Every other
 * value can be rewritten in place, and each write raises PropertyChanged through
 * NotifyingData.Set, so a bound chart sees a reused slot.
 */
namespace Plugin_ASLMonitor
{
    /// <summary>
    /// One slot of the ventilator monitor's ring buffer.
    /// </summary>
    public class ExpandedWaveData : NotifyingData
    {
        public ExpandedWaveData(double time, double airwayPressure, double chamber1Pressure, double chamber2Pressure, double totalVolume,
            double chamber1Volume, double chamber2Volume, double flow, double musclePressure)
        {
            // No handler can be attached during construction, so these writes raise no events.
            Time = time;
            AirwayPressure = airwayPressure;
            Chamber1Pressure = chamber1Pressure;
            Chamber2Pressure = chamber2Pressure;
            TotalVolume = totalVolume;
            Chamber1Volume = chamber1Volume;
            Chamber2Volume = chamber2Volume;
            Flow = flow;
            MusclePressure = musclePressure;
        }

        public double Time { get; }
        public double AirwayPressure { get; set => Set(ref field, value); }
        public double Chamber1Pressure { get; set => Set(ref field, value); }
        public double Chamber2Pressure { get; set => Set(ref field, value); }
        public double TotalVolume { get; set => Set(ref field, value); }
        public double Chamber1Volume { get; set => Set(ref field, value); }
        public double Chamber2Volume { get; set => Set(ref field, value); }
        public double Flow { get; set => Set(ref field, value); }
        public double MusclePressure { get; set => Set(ref field, value); }
        /// <summary>
        /// TidalVolume is not a constructor argument: it starts at 0 and notifies only when it is
        /// assigned later.
        /// </summary>
        public double TidalVolume { get; set => Set(ref field, value); }
    }
}
