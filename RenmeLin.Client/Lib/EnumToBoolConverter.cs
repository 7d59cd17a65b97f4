using System;
using System.Globalization;
using System.Windows.Data;

namespace RenmeLin.Client.Lib
{
    /// <summary>
    /// True when the enum value's name equals ConverterParameter. Checking a radio button sets the
    /// value named by its parameter; unchecking sets nothing.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
