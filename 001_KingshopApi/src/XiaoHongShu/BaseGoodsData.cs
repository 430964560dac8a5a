/*
 * Flat record for one goods entry in a paged listing. It holds identifiers, barcode, stock, price,
 * status and two flags.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Web;

    public class BaseGoodsData
    {
        public string name { get; set; }

        public string barcode { get; set; }

        public string item_id { get; set; }

        public string skucode { get; set; }

        public string spu_id { get; set; }

        /// <summary>
        /// Both timestamps are nullable ints, so they can hold null, unlike stock and price, which
        /// default to zero when never set.
        /// </summary>
        public int? update_time { get; set; }

        public int? create_time { get; set; }

        public bool buyable { get; set; }

        public string status { get; set; }

        public int stock { get; set; }

        public decimal price { get; set; }

        public string spv_id { get; set; }

        public string spl_id { get; set; }

        public bool is_frozen { get; set; }
    }
}
