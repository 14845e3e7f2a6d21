/*
 * Finds the first day of the week that contains a date.
 */
using System;

namespace PrineRio.Helpers
{
    public static class DateTimeExtensions
    {
        public static DateTime StartOfWeek(this DateTime date, DayOfWeek startOfWeek)
        {
            // Adding 7 before % 7 keeps diff in 0..6: a Sunday with Monday as start gives (7 + (0
            // - 1)) % 7 = 6, six days back.
            int diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.Date.AddDays(-diff);
        }
    }
}
