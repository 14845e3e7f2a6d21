using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrineRio.Helpers.Converters
{
    // True while the password and its confirmation differ (shows the mismatch message).
    public class PasswordMatchToBoolConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Missing or non-string values count as empty, so two unset fields compare equal and
            // no mismatch is shown.
            var password = values.Count > 0 ? values[0] as string ?? "" : "";
            var confirmPassword = values.Count > 1 ? values[1] as string ?? "" : "";
            return password != confirmPassword;
        }
    }
}
