/*
 * Reduces several bound values to one boolean that is true only when each is a boxed true;
 * converting back is not supported.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrineRio.Helpers.Converters
{
    public class AndBooleanMultiConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // An empty list gives true, while null or the string "True" counts as false.
            return values.All(v => v is true);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
