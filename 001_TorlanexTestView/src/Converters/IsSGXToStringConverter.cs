/*
 * Labels the test environment from the shared TestConfig flag and ignores the bound value. It
 * returns an empty string while IsSGXEnvironment is null, REE when it is false and TEE when it is
 * true; converting back is not supported.
 */
using Torlanex.TestCore;
using Torlanex.Warpper;
using System;
using System.Windows.Data;

namespace Torlanex.TestView.Converters
{
    public class IsSGXToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (Singleton<TestConfig>.Instance.IsSGXEnvironment == null)
            {
                return "";
            }
            if (Singleton<TestConfig>.Instance.IsSGXEnvironment == false)
            {
                return "REE";
            }
            else
            {
                return "TEE";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
