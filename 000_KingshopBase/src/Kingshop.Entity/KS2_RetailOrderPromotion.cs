namespace Kingshop.Entity
{
    public class KS2_RetailOrderPromotion
    {
        public string RetailOrderID { get; set; }
        public string SkuID { get; set; }
        public string PromotionName { get; set; }
        public decimal DiscountAmount { get; set; }
        public string GiftItemName { get; set; }
        public int GiftItemQuantity { get; set; }
    }
}
