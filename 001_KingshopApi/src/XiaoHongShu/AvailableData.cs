/*
 * Plain data holder for an availability answer: an id, status text, message and two flags.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Web;

    public class AvailableData
    {
        public string id { get; set; }

        public bool available { get; set; }

        public string status { get; set; }

        public string msg { get; set; }

        public bool buyable { get; set; }
    }
}
