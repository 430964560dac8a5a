/*
 * Builds a KS2_RetailOrderInfo from one order DataRow plus a detail DataSet whose named tables
 * carry buyer, shipping, optional receipt and item data. TransToEntity takes the first row of each
 * needed table and hands them to TransOrderToEntity for the header. TransOrderGoodsToEntity then
 * turns every ItemInfo row into a goods line keyed by the order ID. Values are read by column name
 * through ConvertService, and customer-level fields come from the inherited _ksCustomerEx.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api
{
    /// <summary>
    /// 当当订单
    /// </summary>
    public class OrderProcessDangdang:OrderProcess
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderProcessDangdang(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { 
        }

        #region "实体转换"
        /// <summary>
        /// 将要货单转换实体
        /// </summary>
        /// <param name="rowOrder"></param>
        /// <param name="dsDetail"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(DataRow rowOrder, DataSet dsDetail)
        {
            DataTable dtResponse = dsDetail.Tables["response"];
            // The sendGoodsInfo, buyerInfo and ItemInfo tables are required, and the first two
            // must hold at least one row. Only receiptInfo may be absent or empty, in which case a
            // null row is passed on.
            DataTable dtSendGoodsInfo = dsDetail.Tables["sendGoodsInfo"];
            DataTable dtBuyerInfo = dsDetail.Tables["buyerInfo"];
            DataTable dtReceiptInfo = dsDetail.Tables.Contains("receiptInfo") ? dsDetail.Tables["receiptInfo"] : null;
            DataTable dtItemInfo = dsDetail.Tables["ItemInfo"];
            DataRow rowReceiptInfo = dtReceiptInfo != null && dtReceiptInfo.Rows.Count > 0 ? dtReceiptInfo.Rows[0] : null;

            KS2_RetailOrderInfo orderInfo = TransOrderToEntity(rowOrder, dtBuyerInfo.Rows[0], dtSendGoodsInfo.Rows[0], rowReceiptInfo);
            // Goods are built after the header because their IDs are derived from the header's
            // EOrderID.
            orderInfo.KS2_RetailOrderGoods = TransOrderGoodsToEntity(dtItemInfo, orderInfo.EOrderID);

            return orderInfo;
        }

        /// <summary>
        /// 将订单转换实体
        /// </summary>
        /// <param name="rowOrder"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(System.Data.DataRow rowOrder,
            DataRow rowBuyer, DataRow rowSendInfo, DataRow rowReceipInfo)
        {
            KS2_RetailOrderInfo orderInfo = new KS2_RetailOrderInfo();
            orderInfo.EOrderID = ConvertService.ConvertToString(rowOrder["orderID"]);
            orderInfo.BuyerRemark = ConvertService.ConvertToString(rowOrder["remark"]);
            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            // BuyerNo is filled from the order row's consignee name.
            orderInfo.BuyerNo = ConvertService.ConvertToString(rowOrder["consigneeName"]);
            orderInfo.PaymentTypeID = ConvertPaymentType(ConvertService.ConvertToString(rowBuyer["buyerPayMode"]));
            orderInfo.PostFee = ConvertService.ConvertToDecimal(rowBuyer["postage"]);
            // For payment type 1 the collected amount excludes postage while PaymentAmount
            // includes it: goodsMoney 100 and postage 10 give CodPaymentAmount 100 and
            // PaymentAmount 110.
            if (orderInfo.PaymentTypeID == 1)
            {
                orderInfo.CodPaymentAmount = ConvertService.ConvertToDecimal(rowBuyer["goodsMoney"]);
            }
            orderInfo.PaymentAmount = ConvertService.ConvertToDecimal(rowBuyer["goodsMoney"]) 
                + orderInfo.PostFee;

            // A conversion failure is rethrown as a new Exception whose message is prefixed with
            // the online order number. Only the original message is kept, not the original
            // exception.
            try
            {
                orderInfo.OrderStatusID = ConvertOrderStatusID(ConvertService.ConvertToString(rowOrder["orderState"]));
            }
            catch (Exception err)
            {
                throw new Exception("线上订单号:" + orderInfo.EOrderID + " " + err.Message);
            }


            //卖家备注
            orderInfo.SellerRemark = string.Empty;
            orderInfo.Modi_Date = null;
            orderInfo.BuyerAlipayNo = string.Empty;
            orderInfo.ReceiverName = ConvertService.ConvertToString(rowSendInfo["consigneeName"]);
            
            orderInfo.ReceiverState = ConvertService.ConvertToString(rowSendInfo["consigneeAddr_Province"]);
            orderInfo.ReceiverCity = ConvertService.ConvertToString(rowSendInfo["consigneeAddr_City"]);
            orderInfo.ReceiverDistrict = ConvertService.ConvertToString(rowSendInfo["consigneeAddr_Area"]);
            orderInfo.ReceiverAddress = ConvertService.ConvertToString(rowSendInfo["consigneeAddr"]);
            orderInfo.ReceiverZip = string.Empty;
            orderInfo.ReceiverMobile = ConvertService.ConvertToString(rowSendInfo["consigneeMobileTel"]);
            orderInfo.ReceiverPhone = ConvertService.ConvertToString(rowSendInfo["consigneeTel"]);
            orderInfo.BuyerEmail =string.Empty;
            orderInfo.SellerAlipayNo = string.Empty;
            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
           
            // Note type is converted from an empty string rather than from order data.
            orderInfo.NoteTypeID = ConvertNoteType(string.Empty);
            // Payment type 1 orders with a mapped status of 3 or below are stored as status 2.
            // This runs after the conversion above and so overrides it.
            if (orderInfo.PaymentTypeID == 1)
            {
                if (orderInfo.OrderStatusID <= 3)
                {
                    orderInfo.OrderStatusID = 2;
                }
            }
            // Without a receipt row, the invoice title and content are not assigned.
            if (rowReceipInfo != null)
            {
                //首选发票头
                orderInfo.InvoiceTitle = ConvertService.ConvertToString(rowReceipInfo["receiptName"]);
                //首选发票内容
                orderInfo.InvoiceContent = ConvertService.ConvertToString(rowReceipInfo["receiptDetails"]);     
            }
            orderInfo.InvoiceTypeID = 0;
            
            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
            //上单时间
            orderInfo.RetailOrderDate = ConvertService.ConvertToDateTime(rowOrder["orderTimeStart"]);
            orderInfo.SendTime = null;

            return orderInfo;
        }

        /// <summary>
        /// 将订单商品转换实体
        /// </summary>
        /// <param name="dtItemInfo"></param>
        /// <param name="orderID"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderGoodsInfo> TransOrderGoodsToEntity(DataTable dtItemInfo,string orderID)
        {
            List<KS2_RetailOrderGoodsInfo> listOrderGoodsInfo = new List<KS2_RetailOrderGoodsInfo>();
            int i = 0;
            // Rows are numbered from 1 in table order, and the number is padded to five digits
            // after the order ID: order "D100" and the third row give "D10000003".
            foreach (DataRow row in dtItemInfo.Rows)
            {
                i++;
                KS2_RetailOrderGoodsInfo goodsInfo = new KS2_RetailOrderGoodsInfo();

                goodsInfo.EOrderGoodsID = orderID + i.ToString().PadLeft(5,'0');
                goodsInfo.WebBarcodeNum = ConvertService.ConvertToString(row["itemID"]);
                goodsInfo.WebGoodsName = ConvertService.ConvertToString(row["itemName"]);
                goodsInfo.BarCode = ConvertService.ConvertToString(row["outerItemID"]);
                goodsInfo.SkuPropertiesName = string.Empty;
                goodsInfo.Quantity = ConvertService.ConvertToInt(row["orderCount"]);
                // Prices are per unit, and TotalFee is computed rather than read: quantity 3 at
                // 12.5 gives 37.5.
                goodsInfo.UnitPrice = ConvertService.ConvertToDecimal(row["unitPrice"]);
                //此项使用单价
                goodsInfo.DiscountPrice = goodsInfo.UnitPrice;
                goodsInfo.TotalFee = goodsInfo.Quantity * goodsInfo.UnitPrice;
                goodsInfo.Discount = 1;
                goodsInfo.RefundID = string.Empty;
                goodsInfo.RefundStatus =string.Empty;
                // Only an itemType of 1 marks a gift; any other value counts as not a gift.
                goodsInfo.IsGiftGoods = ConvertService.ConvertToInt(row["itemType"])==1?true:false;
                listOrderGoodsInfo.Add(goodsInfo);
            }

            return listOrderGoodsInfo;
        }
        
    
        #endregion

    }
}
