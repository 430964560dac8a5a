using System;

namespace Torvoza.Core
{
    // Like CommonExtend.ConvertService, but a date that is missing or cannot be read is DateTime.MinValue.
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return CommonExtend.ConvertService.ConvertToString(value);
        }

        public static int ConvertToInt(object value)
        {
            return CommonExtend.ConvertService.ConvertToInt(value);
        }

        public static long ConvertToInt64(object value)
        {
            return CommonExtend.ConvertService.ConvertToInt64(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            return CommonExtend.ConvertService.ConvertToDecimal(value);
        }

        public static bool ConvertToBool(object value)
        {
            return CommonExtend.ConvertService.ConvertToBool(value);
        }

        public static DateTime ConvertToDateTime(object value)
        {
            return CommonExtend.ConvertService.ConvertToDateTime(value) ?? DateTime.MinValue;
        }
    }
}
