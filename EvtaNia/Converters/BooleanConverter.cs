/*
 * Turns a bool binding value into one of two values of type T, and back. Derived converters only
 * pass the pair to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace EvtaNia.Converters
{
    public class BooleanConverter<T> : IValueConverter
    {
        #region Properties

        public T True { get; set; }
        public T False { get; set; }

        #endregion Properties

        #region Constructors

        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        #endregion Constructors

        #region Methods
        
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, false and non-bool values all map to False; only a boxed true maps to True.
            return value is bool b && b ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns true only for a T equal to True under default equality. Null, False or any
            // other type gives false.
            return value is T variable && EqualityComparer<T>.Default.Equals(variable, True);
        } 

        #endregion Methods
    }
}
