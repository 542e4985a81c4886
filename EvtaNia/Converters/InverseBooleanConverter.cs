/*
 * Negates a bool in both binding directions.
 */
using System;
using System.Windows.Data;

namespace EvtaNia.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is bool)
                return !(bool)value;
            // Null or non-bool input is treated like false and yields true.
            return true;
        }

        /// <summary>
        /// Negation undoes itself, so converting back reuses Convert unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Convert(value, targetType, parameter, culture);
    }
}
