namespace Plugin_ASLMonitor
{
    /// <summary>
    /// Where a chart's cursor stands.
    /// </summary>
    public class CursorData : NotifyingData
    {
        public double XValue { get; set => Set(ref field, value); }
        public double YValue { get; set => Set(ref field, value); }
    }
}
