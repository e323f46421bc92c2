using System;
using System.Globalization;
using System.Windows.Data;

namespace RfidJewellery.Views
{
    /// <summary>
    /// Scales a width by the factor given as the converter parameter (1 when there is none).
    /// </summary>
    public class DynamicWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double factor = parameter == null ? 1.0 : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            return System.Convert.ToDouble(value, culture) * factor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Takes 60% of a width.
    /// </summary>
    public class WidthMultiplier06Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Convert.ToDouble(value, culture) * 0.6;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
