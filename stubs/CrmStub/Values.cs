// Stand-in for the way CRM compares and writes attribute values in queries: lookups by Id, option
// sets by Value, money by amount, strings case-insensitively, dates in UTC, numbers by value.
using Microsoft.Xrm.Sdk;
using System;
using System.Globalization;

namespace CrmStub
{
    public static class Values
    {
        /// <summary>The value a query compares: the Id of a lookup, the number of an option set or amount.</summary>
        public static object Plain(object value)
        {
            if (value is AliasedValue aliased) return Plain(aliased.Value);
            if (value is EntityReference reference) return reference.Id;
            if (value is OptionSetValue option) return option.Value;
            if (value is Money money) return money.Value;
            if (value is Enum) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>Compares two values; a string is read as the other side's type (Guid, date, number, bool).</summary>
        public static int Compare(object left, object right)
        {
            left = Plain(left);
            right = Plain(right);
            if (left == null || right == null) return left == null ? (right == null ? 0 : -1) : 1;
            if ((IsNumber(left) || IsNumber(right)) && TryNumber(left, out decimal ln) && TryNumber(right, out decimal rn)) return ln.CompareTo(rn);
            if ((left is Guid || right is Guid) && TryGuid(left, out Guid lg) && TryGuid(right, out Guid rg)) return lg.CompareTo(rg);
            if ((left is DateTime || right is DateTime) && TryDate(left, out DateTime ld) && TryDate(right, out DateTime rd)) return ld.CompareTo(rd);
            if ((left is bool || right is bool) && TryBool(left, out bool lb) && TryBool(right, out bool rb)) return lb.CompareTo(rb);
            return string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The text of a value as fetch XML and fetch results carry it.</summary>
        public static string Text(object value)
        {
            value = Plain(value);
            if (value is Guid guid) return guid.ToString("B").ToUpperInvariant();
            if (value is DateTime date) return ToUtc(date).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            if (value is bool flag) return flag ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool IsNumber(object value) => value is int || value is long || value is short || value is decimal || value is double || value is float;

        private static bool TryNumber(object value, out decimal number)
        {
            if (IsNumber(value))
            {
                number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
            return decimal.TryParse(value as string, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static bool TryGuid(object value, out Guid guid)
        {
            if (value is Guid g)
            {
                guid = g;
                return true;
            }
            return Guid.TryParse(value as string, out guid);
        }

        private static bool TryDate(object value, out DateTime date)
        {
            if (value is DateTime d || DateTime.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
            {
                date = ToUtc(d);
                return true;
            }
            date = DateTime.MinValue;
            return false;
        }

        private static bool TryBool(object value, out bool flag)
        {
            string text = value as string;
            flag = value is bool b ? b : text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            return value is bool || text == "0" || text == "1" || bool.TryParse(text, out _);
        }

        private static DateTime ToUtc(DateTime date) => date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
    }
}
