/*
 * Holds one breath's metrics for binding. Each setter stores into the property's backing field
 * through NotifyingData.Set, which raises PropertyChanged with the property's name on every write,
 * even when the value is unchanged.
 */
namespace Plugin_ASLMonitor
{
    /// <summary>
    /// The metrics of the last breath.
    /// </summary>
    public class BBBData : NotifyingData
    {
        public double BreathNumber { get; set => Set(ref field, value); }
        public double IToERatio { get; set => Set(ref field, value); }
        public double TidalVolume { get; set => Set(ref field, value); }
        public double PEEP { get; set => Set(ref field, value); }
        public double PIP { get; set => Set(ref field, value); }
        public double PPLAT { get; set => Set(ref field, value); }
        public double BreathRate { get; set => Set(ref field, value); }
        public double MinuteVentillation { get; set => Set(ref field, value); }
        public double PIF { get; set => Set(ref field, value); }
        public double PEF { get; set => Set(ref field, value); }
    }
}
