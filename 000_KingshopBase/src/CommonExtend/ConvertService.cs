using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace CommonExtend
{
    // Conversions that take null, DBNull and unparsable text as "no value": "", 0, false or a null date.
    public static class ConvertService
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string ConvertToString(this object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        public static int ConvertToInt(this object value)
        {
            return (int)ConvertToDecimal(value);
        }

        public static long ConvertToInt64(this object value)
        {
            return (long)ConvertToDecimal(value);
        }

        public static decimal ConvertToDecimal(this object value)
        {
            TypeCode code = Convert.GetTypeCode(value);
            if (code >= TypeCode.Boolean && code <= TypeCode.Decimal && code != TypeCode.Char)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            decimal result;
            return decimal.TryParse(ConvertToString(value).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        // true for true, "true", "True" and any non-zero number, such as "1".
        public static bool ConvertToBool(this object value)
        {
            string text = ConvertToString(value).Trim();
            bool result;
            return bool.TryParse(text, out result) ? result : ConvertToDecimal(text) != 0;
        }

        public static DateTime? ConvertToDateTime(this object value)
        {
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            DateTime result;
            return DateTime.TryParse(ConvertToString(value).Trim(), out result) ? result : (DateTime?)null;
        }

        // Seconds since 1970-01-01 UTC.
        public static long ConvertTimeStamp(this DateTime time)
        {
            return ConvertToTimeStamp(time, false);
        }

        // Seconds, or milliseconds, since 1970-01-01 UTC.
        public static long ConvertToTimeStamp(this DateTime time, bool milliseconds)
        {
            TimeSpan span = time.ToUniversalTime() - epoch;
            return (long)(milliseconds ? span.TotalMilliseconds : span.TotalSeconds);
        }

        // Local time of a Unix time stamp given in seconds, or in milliseconds (13 digits); "" or "0" give 1970-01-01.
        public static DateTime ConvertLongDateTime(this string timeStamp)
        {
            long value = ConvertToInt64(timeStamp);
            return (value > 99999999999L ? epoch.AddMilliseconds(value) : epoch.AddSeconds(value)).ToLocalTime();
        }

        // The object as XML.
        public static string Serializer(Type type, object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
