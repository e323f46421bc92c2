/*
 * Builds quoted date literals and inclusive whole-day range conditions for SQL text, using
 * DBHelper's date-conversion prefix around the column.
 */
using System;

namespace RfidJewellery
{
    public static class DateExtensions
    {
        public static string DBDateString(this DateTime dt)
        {
            return string.Format("'{0:yyyy-MM-dd HH:mm:ss}'", dt);
        }

        public static string ToDateRangeCondition(this DateTime fromDate, string columnName, DateTime toDate)
        {
            // Widening to whole days makes both end days inclusive: for example, 5 Mar 14:30 to 7
            // Mar 09:00 becomes 5 Mar 00:00:00 to 7 Mar 23:59:59.
            DateTime fromdte = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day, 0, 0, 0);
            DateTime todte = new DateTime(toDate.Year, toDate.Month, toDate.Day, 23, 59, 59);

            return DBHelper.Instance.ConvertDateString + columnName + ")>=" + fromdte.DBDateString() + " and "
                 + DBHelper.Instance.ConvertDateString + columnName + ")<=" + todte.DBDateString();
        }
    }
}
