/*
 * WPF value converter that negates a boolean for one-way bindings, so true becomes false. It
 * throws when the binding target is not a boolean and on any attempt to convert back.
 */
using System;
using System.Windows.Data;

namespace MelviRix.Test.Panel
{
    public class BoolToOppositeBoolConvertor : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
