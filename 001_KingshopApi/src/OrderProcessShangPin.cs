/*
 * Turns a list of PurchaseOrderDetail rows, treated as one purchase order, into
 * KS2_RetailOrderInfo data. Callers invoke the two builders separately: Trade2Entity makes the
 * header from the first row and the summed prices, and TradeOrder2Entity makes one single-unit
 * goods line per row. That goods step looks up name and barcode in the shop's online goods and
 * copies data from the first return order, if any. The online goods are read from the
 * KS2_OnlineGoods data layer on first lookup and cached in the instance, so later lookups reuse
 * that snapshot. GetSopDeliveryOrderNoDT packs the return orders' delivery numbers into a
 * one-column DataTable.
 */
using com.shangpin.openapi.api.sdk.model;
using Kingshop.Dal;
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingshop.Api
{
    public class OrderProcessShangPin : OrderProcess
    {
        public OrderProcessShangPin(Entity.KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        { }
        /// <summary>
        /// Backing cache for OnLineGoodsDictionary. It stays null until the first lookup.
        /// </summary>
        private IDictionary<string, DataRow> _onLineGoodsDictionary;

        /// <summary>
        /// 在线商品，key是网店货品条码，确保唯一。
        /// </summary>
        private IDictionary<string, DataRow> OnLineGoodsDictionary
        {
            get
            {
                // Loads once per instance on first access. Changes to the online goods after that
                // are not seen by this instance.
                if (_onLineGoodsDictionary == null)
                {
                    KS2_OnlineGoods dalOnLineGoods = new KS2_OnlineGoods();
                    var tabelOnLineGoods = dalOnLineGoods.GetOnLineGoods(_ksCustomerEx.KSCustomer_ID);
                    _onLineGoodsDictionary = new Dictionary<string, DataRow>();
                    string skuNo;
                    foreach (DataRow item in tabelOnLineGoods.Rows)
                    {
                        skuNo = item["WebBarcodeNum"].ToString();
                        // Keys come from WebBarcodeNum. When several rows share a key, the first
                        // row read is kept and the rest are skipped, so Add never throws on
                        // duplicates.
                        if (_onLineGoodsDictionary.ContainsKey(skuNo))
                        {
                            continue;
                        }
                        _onLineGoodsDictionary.Add(skuNo,item);
                    }

                }
                return _onLineGoodsDictionary;
            }
        }
        /// <summary>
        /// Adds one row per return order in list order, holding only SopDeliveryOrderNo. An empty
        /// list gives a table with the column and no rows.
        /// </summary>
        public System.Data.DataTable GetSopDeliveryOrderNoDT(List<ReturnOrder> returnList)
        {
            DataTable dt = new DataTable("dtSopDeliveryOrderNo");
            dt.Columns.Add("SopDeliveryOrderNo");
            foreach (var item in returnList)
            {
                DataRow row = dt.NewRow();
                row["SopDeliveryOrderNo"] = item.SopDeliveryOrderNo;
                dt.Rows.Add(row);
            }
            return dt;

        }



        /// <summary>
        /// Header fields come from list[0], so the list must hold at least one row; an empty list
        /// throws ArgumentOutOfRangeException. Warehouse data fills the buyer and receiver fields.
        /// Fixed values are used for note type 0, payment type 1, invoice type 0 and a zero post
        /// fee.
        /// </summary>
        public Entity.KS2_RetailOrderInfo Trade2Entity(List<PurchaseOrderDetail> list)
        {
            Entity.KS2_RetailOrderInfo orderEntity = new Entity.KS2_RetailOrderInfo();
            orderEntity.EOrderID = list[0].SopPurchaseOrderNo;
            orderEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            orderEntity.BuyerNo = list[0].WarehouseNo;
            orderEntity.BuyerRemark = list[0].WarehouseName;
            decimal totalValue;
            totalValue = 0M;
            // PaymentAmount is the sum of every row's SkuPrice, since each row becomes one unit:
            // rows priced 99, 99 and 120 give 318.
            foreach (var item in list)
            {
                totalValue = totalValue + Convert.ToDecimal(item.SkuPrice);
            }
            orderEntity.PaymentAmount = totalValue;
            // The status comes from the first row's DetailStatus only.
            orderEntity.OrderStatusID = ConvertOrderStatusID(list[0].DetailStatus.ToString());
            orderEntity.SellerRemark = "";
            orderEntity.Modi_Date = null;
            orderEntity.PostFee = 0;
            orderEntity.BuyerAlipayNo = "";
            orderEntity.ReceiverName = list[0].WarehouseContactPerson;
            orderEntity.ReceiverState = "";
            orderEntity.ReceiverCity = "";
            orderEntity.ReceiverDistrict = "";
            orderEntity.ReceiverAddress = list[0].WarehouseAddress;
            orderEntity.ReceiverZip = list[0].WarehousePost;
            orderEntity.ReceiverMobile = list[0].WarehouseContactMobile;
            orderEntity.ReceiverPhone = "";
            orderEntity.BuyerEmail = "";
            orderEntity.SellerAlipayNo = "";
            orderEntity.PlatformID = _ksCustomerEx.PlatformID;
            orderEntity.NoteTypeID = 0;
            orderEntity.PaymentTypeID = 1;
            orderEntity.InvoiceTypeID = 0;
            orderEntity.InvoiceTitle = "";
            orderEntity.InvoiceContent = "";

            // An empty DateStart or DateEnd leaves the date null. Otherwise Convert.ToDateTime
            // throws FormatException on text it cannot parse.
            if (string.IsNullOrEmpty(list[0].DateStart))
            {
                orderEntity.RetailOrderDate = null;
            }
            else
            {
                orderEntity.RetailOrderDate = Convert.ToDateTime(list[0].DateStart);
            }
            if (string.IsNullOrEmpty(list[0].DateEnd))
            {
                orderEntity.FinishTime = null;
            }
            else
            {
                orderEntity.FinishTime = Convert.ToDateTime(list[0].DateEnd);
            }
            orderEntity.PayTime = null;
            orderEntity.SendTime = null;
            orderEntity.StoreOrder = "";


            return orderEntity;
        }


        /// <summary>
        /// Produces one goods line per detail row, each with Quantity 1 and TotalFee, UnitPrice and
        /// DiscountPrice all equal to SkuPrice. OrderDetailNoStr returns the rows'
        /// SopPurchaseOrderDetailNo values joined with commas, such as "D1,D2,D3", and is empty for
        /// an empty list.
        /// </summary>
        public List<Entity.KS2_RetailOrderGoodsInfo> TradeOrder2Entity(List<PurchaseOrderDetail> list, List<ReturnOrder> returnList, out string OrderDetailNoStr)
        {
            List<Entity.KS2_RetailOrderGoodsInfo> orderGoodsEntitylist = new List<Entity.KS2_RetailOrderGoodsInfo>();
            OrderDetailNoStr = "";

            ReturnOrder returnOrder = null;
            // Only the first return order is used, and it is applied to every goods line below. A
            // null or empty returnList leaves the refund fields at the values set in the loop.
            if (returnList != null && returnList.Count > 0)
            {
                returnOrder = returnList[0];
            }

            foreach (var item in list)
            {
                var orderGoodsEntity = new Entity.KS2_RetailOrderGoodsInfo();
                orderGoodsEntity.TotalFee = Convert.ToDecimal(item.SkuPrice);
                orderGoodsEntity.WebGoodsName = "";
                orderGoodsEntity.BarCode = "";
                // Name and barcode stay empty when SkuNo has no match in the cached online goods.
                DataRow row =GetOnLineGoodsRow(item.SkuNo);
                if (row != null)
                {
                    orderGoodsEntity.WebGoodsName = row["WebGoods_Name"].ToString();
                    orderGoodsEntity.BarCode = row["Barcode"].ToString();
                }
                orderGoodsEntity.Quantity = 1;
                orderGoodsEntity.SkuPropertiesName = "";
                orderGoodsEntity.DiscountPrice = Convert.ToDecimal(item.SkuPrice);
                orderGoodsEntity.UnitPrice = Convert.ToDecimal(item.SkuPrice);
                orderGoodsEntity.Discount = 1;
                orderGoodsEntity.RefundID = "";
                orderGoodsEntity.RefundStatus = "";
                orderGoodsEntity.EOrderGoodsID = item.SopPurchaseOrderDetailNo;
                // Starting with the first number alone avoids a leading comma in the joined
                // string.
                if (OrderDetailNoStr.Length == 0)
                {
                    OrderDetailNoStr = orderGoodsEntity.EOrderGoodsID;
                }
                else
                {
                    OrderDetailNoStr = OrderDetailNoStr + "," + orderGoodsEntity.EOrderGoodsID;
                }

                if (returnOrder != null)
                {
                    orderGoodsEntity.RefundID = returnOrder.SopReturnOrderNo;
                    // Convert.ToDateTime throws on SendOutTime text it cannot parse, which aborts
                    // the whole conversion.
                    orderGoodsEntity.RefundApplyTime = Convert.ToDateTime(returnOrder.SendOutTime);
                    orderGoodsEntity.RefundReason = returnOrder.ReturnRemark;
                    orderGoodsEntity.HasGoodsReturn = true;
                    orderGoodsEntity.ReturnExpressNo = returnOrder.LogisticsOrderNo;
                    orderGoodsEntity.ReturnLogisticsName = returnOrder.LogisticsName;
                    orderGoodsEntity.ReturnPostFee = 0;
                }
                orderGoodsEntitylist.Add(orderGoodsEntity);
            }
            return orderGoodsEntitylist;
        }

        /// <summary>
        /// TryGetValue leaves row null for a missing key, so callers get null rather than an
        /// exception. The first call triggers the lazy load. SkuNo must be non-null because
        /// Dictionary rejects null keys.
        /// </summary>
        private DataRow GetOnLineGoodsRow(string skuNo)
        {
            DataRow row;
            OnLineGoodsDictionary.TryGetValue(skuNo, out row);
            return row;
        }
    }
}
