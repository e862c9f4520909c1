using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Plugin_ASLMonitor
{
    /// <summary>
    /// Base of the data that the view model writes in place: each write raises PropertyChanged for
    /// a bound view.
    /// </summary>
    public abstract class NotifyingData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set(ref double store, double value, [CallerMemberName] string property = null)
        {
            store = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
