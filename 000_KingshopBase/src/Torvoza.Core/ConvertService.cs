using System;

namespace Torvoza.Core
{
    // Like CommonExtend.ConvertService, but a date that is missing or cannot be read is DateTime.MinValue.
    // Where both are in scope, a date call takes CommonExtend's form (this one's optional argument makes it
    // the second choice) and the other calls answer the same from either, so no call is ambiguous.
    public static class ConvertService
    {
        public static string ConvertToString<T>(this T value)
        {
            return CommonExtend.ConvertService.ConvertToString(value);
        }

        public static int ConvertToInt<T>(this T value)
        {
            return CommonExtend.ConvertService.ConvertToInt(value);
        }

        public static long ConvertToInt64<T>(this T value)
        {
            return CommonExtend.ConvertService.ConvertToInt64(value);
        }

        public static decimal ConvertToDecimal<T>(this T value)
        {
            return CommonExtend.ConvertService.ConvertToDecimal(value);
        }

        public static bool ConvertToBool<T>(this T value)
        {
            return CommonExtend.ConvertService.ConvertToBool(value);
        }

        public static DateTime ConvertToDateTime(this object value, DateTime missing = default(DateTime))
        {
            return CommonExtend.ConvertService.ConvertToDateTime(value) ?? missing;
        }
    }
}
