/*
 * Formats a start and end DateTime pair as one time-range string, using the binding culture; other
 * inputs give an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace PrineRio.Helpers.Converters
{
    public sealed class DateTimeToTimeRangeConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only the first two values are read, and any further values are ignored.
            if (values[0] is DateTime start && values[1] is DateTime end)
            {
                // Twelve-hour clock with designator, so 14:05 and 15:30 give "02:05PM - 03:30PM"
                // under an English culture.
                string startText = start.ToString("hh:mmtt", culture);
                string endText = end.ToString("hh:mmtt", culture);
                return $"{startText} - {endText}";
            }
            return string.Empty;
        }
    }
}
