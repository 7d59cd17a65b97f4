/*
 * Negates a bound boolean so that a true source shows as false and false as true. A null source
 * converts to false, and converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace RenmeLin.Installer.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return false;
            // A non-null value that is not a boxed bool throws InvalidCastException on this
            // unboxing.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
