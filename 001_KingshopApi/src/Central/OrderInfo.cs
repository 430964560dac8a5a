/*
 * Plain holder for one order from the central platform. It holds order and payment status,
 * amounts, logistics, receiver details in plain and encrypted form, and the goods lines. The
 * constructor creates an empty orderGoodsItemList so lines can be added straight away.
 * PromotionDetails has no initializer and stays null until assigned. Dates are kept as strings,
 * and nothing here parses or checks them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Kingshop.Entity;
using Kingshop.Dal;
using CommonExtend;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.Central
{
    public class OrderInfo
    {
        /// <summary>
        /// Only orderGoodsItemList is initialized; every other reference property starts null.
        /// </summary>
        public OrderInfo()
        {
            this.orderGoodsItemList = new List<OrderGoodsInfo>();
        }
        public string OrderID { get; set; }
        public string DealCode { get; set; }
        public string ShopNo { get; set; }
        /// <summary>
        /// BillDate, LastUpdateDate, PayDate and SendDate are plain strings, so their format is
        /// whatever the filler writes.
        /// </summary>
        public string BillDate { get; set; }
        public string LastUpdateDate { get; set; }
        public string PayStatus { get; set; }
        public string OrderStatus { get; set; }
        public string ShippingStatus { get; set; }
        public string PayDate { get; set; }
        /// <summary>
        /// Amount, PayAmount, PostFee and Weigh are decimals that default to 0 when not set.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal PayAmount { get; set; }
        public string PayCode { get; set; }
        public string PayName { get; set; }
        /// <summary>
        /// SourceId, orderType and SellerFlag are ints that also default to 0, which cannot be told
        /// apart from an explicit 0.
        /// </summary>
        public int SourceId { get; set; }
        public string SourceName { get; set; }
        public string LogisticsId { get; set; }
        public string TrackingNo { get; set; }
        public string LogisticsType { get; set; }
        public decimal PostFee { get; set; }
        public decimal Weigh { get; set; }
        public string SendWarehouse { get; set; }
        public string ChannelCode { get; set; }
        public string ChannelName { get; set; }
        public string SendDate { get; set; }
        public string TaobaoFxId { get; set; }
        public string MemberName { get; set; }
        public string ReceiverCountry { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverProvince { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverDistrict { get; set; }
        public string ReceiverStreet { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverZip { get; set; }
        public string ReceiverTel { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverEmail { get; set; }
        public string SellerRemark { get; set; }
        public string ExtendProps { get; set; }
        public int orderType { get; set; }
        public string user_time { get; set; }
        public string ownPickSiteID { get; set; }
        public string ownPickSiteName { get; set; }
        public string ownPickSiteCusID { get; set; }
        public string fetchCode { get; set; }
        /// <summary>
        /// buyerRemark and buyerEmail use System.String, which is the same type as string.
        /// </summary>
        public String buyerRemark { get; set; }
        public String buyerEmail { get; set; }
        public int SellerFlag { get; set; }
        /// <summary>
        /// The property is settable, so a caller can replace the list the constructor created,
        /// including with null.
        /// </summary>
        public List<OrderGoodsInfo> orderGoodsItemList { get; set; }
        //优惠信息
        public List<KS2_RetailOrderPromotion> PromotionDetails { get; set; }

        /// <summary>
        /// Each receiver field with a ciphertext has a matching string-index property. The pairs
        /// are independent properties, and nothing here keeps them in step.
        /// </summary>
        public string ReceiverMobileEncrypt { get; set; }//收货人手机密文：eu_receiver_mobile_encrypt
        public string ReceiverMobileStringIndex { get; set; }////收货人手机密文索引值：eu_receiver_mobile_stringindex

        public string ReceiverTelEncrypt { get; set; }//收货人固话密文：eu_receiver_tel_encrypt
        public string ReceiverTelStringIndex { get; set; }////收货人固话密文索引值：eu_receiver_tel_stringindex

        public string ReceiverNameEncrypt { get; set; }//收货人姓名密文：eu_receiver_name_encrypt
        public string ReceiverNameStringIndex { get; set; }////收货人姓名密文索引值：eu_receiver_name_stringindex

        public string ReceiverAddressEncrypt { get; set; }//收货人地址密文：eu_receiver_address_encrypt
        public string ReceiverAddressStringIndex { get; set; }////收货人地址密文索引值：eu_receiver_address_stringindex

        public string SendLimitDate { get; set; }
        public string BizType { get; set; }

        /// <summary>
        /// The explicit false initializers match the bool default.
        /// </summary>
        public bool IsYinZunDa { get; set; } = false;
        public bool IsRisk { get; set; } = false;

        public string FenXiaoMan { get; set; }
        public string SecondFenXiaoMan { get; set; }

        public string OAID { get; set; }
        public string Entrance { get; set; }

        public string OutOrderNo { get; set; }
        public string OutWaybillOrderCode { get; set; }
        public string OutAppId { get; set; }
        public string wid { get; set; }
        public string RemoteServiceType { get; set; }
    }
}
