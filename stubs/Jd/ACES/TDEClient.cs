// Stand-in for JD's ACES TDE client (Jd.ACES, not served by any registry): only the two static members this project calls.
// The real client does data-key crypto with keys from JD's key service, which cannot be had here; the callers use only
// these two, so this is the smallest working stand-in: the search index is a keyed HMAC-SHA256 (Base64), and JD cipher
// text is taken to be Base64 text of at least 70 characters, as the callers' length checks show.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Jd.ACES
{
    public class TDEClient
    {
        public static string CalculateStringIndex(byte[] data, byte[] key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(data));
            }
        }

        public static bool isEncryptData(string data)
        {
            return data != null && data.Length >= 70 && data.All(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '+' || c == '/' || c == '=');
        }
    }
}
