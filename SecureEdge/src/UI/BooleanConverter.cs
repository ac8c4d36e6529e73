/*
 * WPF value converter that maps a bool to one of two values of T and maps those values back to a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SecureEdge.UI
{
    public class BooleanConverter<T> : IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool value converts to False.
            return value is bool && (bool)value ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Gives true only for a T equal to True; anything else, including null, gives false.
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }
}
