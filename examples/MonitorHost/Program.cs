using System;
using System.Linq;
using System.Windows;
using Plugin_ASLMonitor;

namespace MonitorHost
{
    /// <summary>
    /// Example host: does the part of the program that loads the plug-in, and no more.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The Application comes first: the view model drops samples while there is none.
            Application application = new();
            ASLMonitorViewModel viewModel = new(args.Contains("--laerdal"));
            Window window = new()
            {
                Title = "ASL Monitor",
                Content = new ASLMonitorView { DataContext = viewModel },
            };
            window.Closed += viewModel.EndViewModel;
            application.Run(window);
        }
    }
}
