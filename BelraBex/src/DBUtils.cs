using System;
using System.Data.SqlTypes;
using System.Globalization;

namespace BelraBex
{
    /// <summary>
    /// Readers of query values. A NULL (DBNull or null) reads as -1 for ids, "" for strings, 0 for
    /// numbers, false for flags and SqlDateTime.MinValue for dates; every other value is converted,
    /// since sums come back as Int64 or decimal.
    /// </summary>
    public static class DBUtils
    {
        private static bool isNull(object pValue)
        {
            return pValue == null || pValue == DBNull.Value;
        }

        public static int SQLObjectGetId(this object pValue)
        {
            return isNull(pValue) ? -1 : Convert.ToInt32(pValue, CultureInfo.InvariantCulture);
        }

        public static string SQLObjectGetString(this object pValue)
        {
            return isNull(pValue) ? "" : Convert.ToString(pValue);
        }

        public static decimal SQLObjectGetDecimal(this object pValue)
        {
            return isNull(pValue) ? 0 : Convert.ToDecimal(pValue, CultureInfo.InvariantCulture);
        }

        public static double SQLGetDouble(this object pValue)
        {
            return isNull(pValue) ? 0 : Convert.ToDouble(pValue, CultureInfo.InvariantCulture);
        }

        public static bool SQLGetObjectBoolean(this object pValue)
        {
            return !isNull(pValue) && Convert.ToBoolean(pValue);
        }

        public static DateTime SQLObjectGetDateTime(this object pValue)
        {
            if (isNull(pValue) || (pValue is string lText && lText.Length == 0))
            {
                return SqlDateTime.MinValue.Value;
            }
            return Convert.ToDateTime(pValue);
        }

        /// <summary>An id as SQL text: NULL for an id below 1.</summary>
        public static string SQLSetIdStr(int pId)
        {
            return pId > 0 ? pId.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>A string literal with its quotes doubled; pUnicode marks it N'...'.</summary>
        public static string SQLString(string pValue, bool pUnicode)
        {
            if (pValue == null)
            {
                return "NULL";
            }
            return (pUnicode ? "N'" : "'") + pValue.Replace("'", "''") + "'";
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>The last second of the day: 5 Mar 14:00 gives 5 Mar 23:59:59.</summary>
        public static DateTime ToEndOfDay(this DateTime pDate)
        {
            return pDate.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
