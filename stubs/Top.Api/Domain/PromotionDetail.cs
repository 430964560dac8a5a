// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class PromotionDetail
    {
        public string PromotionName { get; set; }

        public string DiscountFee { get; set; }

        public string GiftItemName { get; set; }

        public string GiftItemNum { get; set; }
    }
}
