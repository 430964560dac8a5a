/*
 * Base shape for responses: a success flag plus an error code and an error message, both strings.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Web;

    public class BaseResult
    {
        public bool success { get; set; }

        public string error_code { get; set; }

        public string error_msg { get; set; }
    }
}
