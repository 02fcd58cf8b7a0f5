/*
 * Shows an element for a bound true and collapses it for false, so it takes no layout space. The
 * value must be a bool or the cast throws, and converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Torlanex.TestView.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
