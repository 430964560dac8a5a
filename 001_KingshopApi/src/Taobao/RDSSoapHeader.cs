namespace Kingshop.Api.Taobao
{
    public class RDSSoapHeader
    {
        /// <summary>
        /// Builds a fresh header object on each call, so callers may change it without affecting
        /// others.
        /// </summary>
        public static MySoapHeader GetHeader()
        {
            return new MySoapHeader()
            {
                UserNo = "YOUR_USER_NO",
                PassWord = "YOUR_PASSWORD"
            };
        }
    }
}
