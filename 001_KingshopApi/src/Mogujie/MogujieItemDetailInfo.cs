using System;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// 交易子订单信息
    /// </summary>
    [Serializable]
    public class MogujieItemDetailInfo
    {

        //商品主图
        public string img { get; set; }

        //商品图片链接
        public string imgUrl { get; set; }

        //外部系统商品代码
        public string itemCode { get; set; }

        //商品ID
        public string itemId { get; set; }

        //子交易单单号
        public string itemOrderId { get; set; }

        //现价
        public string nowPrice { get; set; }

        //商品数量
        public string number { get; set; }

        //子交易状态
        public string orderStatus { get; set; }

        //商品价格
        public string price { get; set; }

        //退款状态
        public string refundStatus { get; set; }

        //外部系统规格代码
        public string skuCode { get; set; }

        //SKU ID
        public string skuId { get; set; }

        //商品标题
        public string title { get; set; }

    }
}
