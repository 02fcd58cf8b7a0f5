/*
 * Chooses visibility for the calibration-parameter or GPIO controls, selected by the string
 * converter parameter, from the shared TestConfig support flags. The bound values are ignored and
 * only make the multi-binding re-run when they change. Any other parameter throws
 * NotSupportedException.
 */
using Torlanex.TestCore;
using Torlanex.Warpper;
using System;
using System.Windows;
using System.Windows.Data;

namespace Torlanex.TestView.Converters
{
    public class GPIOVisiblityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var str = (string)parameter;
            if ("CalibrateParameter".Equals(str))
            {
                return Singleton<TestConfig>.Instance.IsSupportCaliParameter ? Visibility.Visible : Visibility.Collapsed;
            }
            else if ("GPIO".Equals(str))
            {
                return Singleton<TestConfig>.Instance.IsSupportGPIO ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                throw new NotSupportedException(str);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
