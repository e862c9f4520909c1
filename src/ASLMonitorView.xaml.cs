using System.Windows.Controls;

namespace Plugin_ASLMonitor
{
    /// <summary>
    /// The plug-in's screen. Its DataContext is the ASLMonitorViewModel.
    /// </summary>
    public partial class ASLMonitorView : UserControl
    {
        public ASLMonitorView()
        {
            InitializeComponent();
        }
    }
}
