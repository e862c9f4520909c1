/*
 * Holds one sample of the equation-of-motion view. Time is fixed at construction, while the other
 * four values can be rewritten in place, and each write raises PropertyChanged through
 * NotifyingData.Set.
 */
namespace Plugin_ASLMonitor
{
    /// <summary>
    /// One sample of the equation-of-motion view.
    /// </summary>
    public class EOMWaveData : NotifyingData
    {
        public EOMWaveData(double time, double musclePressure, double airwayPressure, double volume, double flow)
        {
            // No handler can be attached yet, so these writes notify nobody.
            Time = time;
            MusclePressure = musclePressure;
            AirwayPressure = airwayPressure;
            Volume = volume;
            Flow = flow;
        }

        public double Time { get; }
        public double MusclePressure { get; set => Set(ref field, value); }
        public double AirwayPressure { get; set => Set(ref field, value); }
        public double Volume { get; set => Set(ref field, value); }
        public double Flow { get; set => Set(ref field, value); }
    }
}
