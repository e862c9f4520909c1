using System;
using System.Globalization;
using System.Windows.Data;

namespace Plugin_ASLMonitor
{
    /// <summary>
    /// Turns a bound value into pixels: the value times the ConverterParameter.
    /// </summary>
    public class ScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double)value * double.Parse((string)parameter, CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
