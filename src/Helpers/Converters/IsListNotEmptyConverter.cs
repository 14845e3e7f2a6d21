/*
 * Gives true only when the bound value enumerates at least one item; null and non-enumerable
 * values give false, and converting back throws NotSupportedException.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace PrineRio.Helpers.Converters
{
    public class IsListNotEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is IEnumerable list && list.Cast<object>().Any();
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
