// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Top.Api.Util
{
    public static class TopUtils
    {
        public static string SignTopRequest(IDictionary<string, string> parameters, string secret, string signMethod)
        {
            var sorted = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
            var isMd5 = "md5".Equals(signMethod, StringComparison.OrdinalIgnoreCase);
            var text = new StringBuilder();
            if (isMd5)
            {
                text.Append(secret);
            }
            foreach (var pair in sorted)
            {
                if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                {
                    text.Append(pair.Key).Append(pair.Value);
                }
            }
            byte[] hash;
            if (isMd5)
            {
                text.Append(secret);
                using (var md5 = MD5.Create())
                {
                    hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                }
            }
            else
            {
                using (var hmac = new HMACMD5(Encoding.UTF8.GetBytes(secret)))
                {
                    hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                }
            }
            var sign = new StringBuilder();
            foreach (var b in hash)
            {
                sign.Append(b.ToString("X2"));
            }
            return sign.ToString();
        }
    }
}
