// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Top.Api.Util
{
    public static class TopUtils
    {
        // The project signs with "md5" only: upper-case hex MD5 of secret + non-empty keys and values in ordinal key order + secret.
        public static string SignTopRequest(IDictionary<string, string> parameters, string secret, string signMethod)
        {
            var text = new StringBuilder(secret);
            foreach (var pair in new SortedDictionary<string, string>(parameters, StringComparer.Ordinal))
            {
                if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                {
                    text.Append(pair.Key).Append(pair.Value);
                }
            }
            text.Append(secret);
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
            }
        }
    }
}
