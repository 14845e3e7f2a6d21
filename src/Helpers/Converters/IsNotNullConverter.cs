/*
 * Turns any bound value into a boolean that is true when it is not null; converting back throws
 * NotSupportedException.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace PrineRio.Helpers.Converters
{
    public class IsNotNullConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
