using System;
using System.Data;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Commons
{
    public static class UstomConvert
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonToAnonymousType<T>(string json, T anonymousTypeObject)
        {
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }

        public static DataTable JsonToDataTable(string json, string tableName)
        {
            DataTable dt = string.IsNullOrWhiteSpace(json) ? new DataTable() : JsonConvert.DeserializeObject<DataTable>(json);
            dt.TableName = tableName;
            return dt;
        }

        public static string ToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        public static bool ToBool<T>(T value, bool defaultValue = false)
        {
            string text = ToString(value).Trim();
            if (text == "1")
                return true;
            if (text == "0")
                return false;
            return bool.TryParse(text, out bool result) ? result : defaultValue;
        }

        public static int ToInt32<T>(T value, int defaultValue = 0)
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
    }
}
