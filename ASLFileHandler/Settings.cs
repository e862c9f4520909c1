using System.IO;
using System.Text.Json;

namespace ASLFileHandler
{
    /// <summary>
    /// Settings read from Settings.json, which ships beside this assembly.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Samples a second that the monitor shows.
        /// </summary>
        public static int DisplayRate { get; private set; }

        /// <summary>
        /// Seconds that the monitor's window spans.
        /// </summary>
        public static int WindowLenght { get; private set; }

        public static void Read()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "Settings.json");
            using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(path));
            DisplayRate = settings.RootElement.GetProperty("DisplayRate").GetInt32();
            WindowLenght = settings.RootElement.GetProperty("WindowLenght").GetInt32();
        }
    }
}
