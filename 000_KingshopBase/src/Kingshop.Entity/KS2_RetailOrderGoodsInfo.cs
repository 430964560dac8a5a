using System;

namespace Kingshop.Entity
{
    public class KS2_RetailOrderGoodsInfo
    {
        public string AutoID { get; set; }
        public string RetailOrderID { get; set; }
        public string EOrderGoodsID { get; set; }
        public string Goods_No { get; set; }
        public string WebGoodsName { get; set; }
        public string WebGoodsNum { get; set; }
        public string WebBarcodeNum { get; set; }
        public string SkuID { get; set; }
        public string ColorID { get; set; }
        public string Long { get; set; }
        public string Size { get; set; }
        public string BarCode { get; set; }
        public int Quantity { get; set; }
        public string SkuPropertiesName { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal TotalFee { get; set; }
        public decimal FenxiaoPrice { get; set; }
        public string PostFeeBears { get; set; }
        public string RefundID { get; set; }
        public string RefundStatus { get; set; }
        public decimal RefundAmount { get; set; }
        public DateTime? RefundApplyTime { get; set; }
        public string RefundReason { get; set; }
        public bool HasGoodsReturn { get; set; }
        public string ReturnExpressNo { get; set; }
        public string ReturnLogisticsName { get; set; }
        public decimal ReturnPostFee { get; set; }
        public bool IsGiftGoods { get; set; }
        public bool IsMerged { get; set; }
        public bool IsSharePromotion { get; set; }
        public string VipPoOrderID { get; set; }
        public string CooperationNo { get; set; }
        public int GoodsType { get; set; }
        public string Kuanhao { get; set; }
        public string BrandID { get; set; }
        public string BrandName { get; set; }
        public bool SFFreeDelivery { get; set; }
        public bool PriorityDelivery { get; set; }
        public bool QualityCheckFlag { get; set; }
        public string ProblemDesc { get; set; }
        public string OrderLabel { get; set; }
    }
}
