using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrineRio.Helpers.Converters
{
    // values[0]: a fraction (AppointmentInfo.Width / XOffset), values[1]: the width it is a fraction of.
    public sealed class FractionToPixelConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Any value that is not a double, such as an unset binding, yields 0. Example:
            // fraction 0.5 of total 300 gives 150.
            if (values[0] is double fraction && values[1] is double total)
            {
                return fraction * total;
            }
            return 0.0;
        }
    }
}
