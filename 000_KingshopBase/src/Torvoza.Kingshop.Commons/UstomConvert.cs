using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Commons
{
    public static class UstomConvert
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonToAnonymousType<T>(this string json, T anonymousTypeObject)
        {
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }

        public static DataTable JsonToDataTable(string json, string tableName)
        {
            DataTable dt = string.IsNullOrWhiteSpace(json) ? new DataTable() : JsonConvert.DeserializeObject<DataTable>(json);
            dt.TableName = tableName;
            return dt;
        }

        public static string ToString(this object value, string defaultValue = "")
        {
            return value == null || value == DBNull.Value ? defaultValue : value.ToString();
        }

        public static bool ToBool<T>(this T value, bool defaultValue = false)
        {
            string text = ToString(value).Trim();
            if (text == "1")
                return true;
            if (text == "0")
                return false;
            return bool.TryParse(text, out bool result) ? result : defaultValue;
        }

        public static int ToInt32<T>(this T value, int defaultValue = 0)
        {
            try
            {
                return value == null ? defaultValue : Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static long ToLong<T>(T value, long defaultValue = 0)
        {
            return long.TryParse(ToString(value), out long result) ? result : defaultValue;
        }

        public static decimal ToDecimal<T>(T value, decimal defaultValue = 0)
        {
            return decimal.TryParse(ToString(value), out decimal result) ? result : defaultValue;
        }

        public static DateTime? ToDateTimeOrNull<T>(T value, DateTime? defaultValue = null)
        {
            return DateTime.TryParse(ToString(value), out DateTime result) ? result : defaultValue;
        }

        // MD5 of the UTF-8 text, 32 lower-case hex digits.
        public static string ToMD5(this string value)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static DateTime StampToDateTime(this long timeStamp)
        {
            return CommonExtend.ConvertService.ConvertLongDateTime(timeStamp.ToString());
        }

        public static string GetSecondsTimeStamp(this DateTime time)
        {
            return CommonExtend.ConvertService.ConvertToTimeStamp(time, false).ToString();
        }

        public static string GetMillisecondsTimeStamp(this DateTime time)
        {
            return CommonExtend.ConvertService.ConvertToTimeStamp(time, true).ToString();
        }
    }
}
