/*
 * Pushes shipment notices for local retail orders to the platform through XhsClient2. DeliverySend
 * loads the order, maps the logistics ID to the platform's code, and sends exchange orders to
 * ExchangeConfirmAndSend. For other orders it skips those the platform reports as finished, then
 * decides between a whole and a split shipment and collects barcodes and per-line rows. It calls
 * OrderDelivery and saves the split rows only after that call succeeds. Every exit from
 * DeliverySend writes an upload log, while WholeOrderDelivery only reports that it is unsupported.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using CommonExtend;
    using Kingshop.Dal;
    using Kingshop.Entity;
    using Kingshop.IApi;
    using Torvoza.Common.Dal;

    public class Delivery : IDelivery
    {
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// Built once in the constructor from the customer ID, so every call on this object goes to
        /// the same shop.
        /// </summary>
        private readonly XhsClient2 _apiClient;

        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// Returns Code 1 on success, and also when nothing needs pushing: the order is closed
        /// online, every line is already shipped, or only gifts remain. Any exception is caught and
        /// turned into Code -1 with its message, so this method does not throw to callers.
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult result = new ApiResult { Code = 1 };
            KS2_Delivery kS2_Delivery = new KS2_Delivery();
            string logInfo = "";

            List<string> skuList = new List<string>();
            // Collects one row per non-gift line that has a barcode during a split shipment; the
            // rows are stored only after the platform call succeeds.
            DataTable dtIntegrate = new DataTable();
            dtIntegrate.Columns.Add("EOrderGoodsID", typeof(string));
            dtIntegrate.Columns.Add("EOrderId", typeof(string));
            dtIntegrate.Columns.Add("Outer_Sku_Id", typeof(string));
            dtIntegrate.Columns.Add("Refund_Status", typeof(string));
            dtIntegrate.Columns.Add("Num", typeof(int));

            try
            {
                #region 取数据

                DataSet ds = new KS2_Delivery().SelectDeliveryByID(info.RetailOrderID);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到符合的订单";
                    return result;
                }


                #endregion


                //平台物流公司编码
                DataTable dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                // The PlatformCode from the row for PlatformID 23 is used when one exists;
                // otherwise the raw LogisticsID is sent as the company code.
                DataRow[] xml_row = dt.Select("PlatformID=23 ");
                string expressName = info.LogisticsID;
                if (xml_row.Length > 0)
                {
                    expressName = xml_row[0]["PlatformCode"].ToString();
                }

                // OrderType "1" takes the exchange path and returns its result directly; the
                // finally block still logs that outcome.
                string OrderType = ds.Tables[0].Rows[0]["OrderType"].ToString().Trim();

                //换货单调换货收件接口

                if (OrderType == "1")
                {
                    logInfo = "{\"returnsId\":\"" + info.EOrderID + "\",\"expressNo\":\"" + info.ExpressNo + "\",\"expressCompanyCode\":\"" + expressName + "\"}";

                    result = ExchangeConfirmAndSend(info, expressName);
                    return result;
                }


                #region 构造数据列表

                string orderId = info.EOrderID;
                string expressID = expressName;
                string expressNo = info.ExpressNo;



                bool isUnpack;

                #region 查询订单

                // A failed detail lookup is swallowed, so it never blocks the shipment. Only a
                // known status of 6, 7, 8 or 9 returns early with Code 1 and no push, and that
                // exit is logged with an empty logInfo.
                try
                {
                    OrderDetailModel model = _apiClient.GetOrderDetail(orderId);

                    if (model?.orderStatus != null)
                    {
                        //修改订单状态为订单取消，完结，关闭，
                        if (new[] { 6, 7, 8, 9 }.Contains(model.orderStatus))
                        {
                            return result;
                        }
                    }
                }
                catch (Exception)
                {
                }

                #endregion


                // The order counts as split when SplitRetailOrderID is non-empty. Failing that,
                // the query below returns 1 when any line with a non-empty EOrderGoodsID has no
                // KS2_SortingTemp row matching the join, which also covers refunded lines.
                isUnpack = !string.IsNullOrEmpty(ConvertService.ConvertToString(ds.Tables[0].Rows[0]["SplitRetailOrderID"])); //是否是拆分订单后发货

                if (!isUnpack)
                {
                    string sqlIsSplit = @"select 1 from KS2_RetailOrderGoods A 
                                                         LEFT JOIN KS2_SortingTemp B ON A.AutoID=B.KBAutoID AND ISNULL(A.RefundStatus,'')<>'SUCCESS' 
                                                         where ISNULL(A.EOrderGoodsID,'')<>'' and b.RetailOrderID is null and A.RetailOrderID=@RetailOrderID";

                    if (CommonExtend.ConvertService.ConvertToBool(Torvoza.Common.Dal.Commons.GetScalar(sqlIsSplit, new Dictionary<string, string>()
                    {
                        { "RetailOrderID",info.RetailOrderID}
                    })))
                    {
                        isUnpack = true;
                    }
                }


                if (isUnpack)
                {
                    #region 是否拆分发货

                    // Loads the goods lines for this retail order and online order pair; an empty
                    // set ends the method with Code -1.
                    DataTable dt2 = new KS2_Delivery().GetCentralDeliveryGoodsInfoByRetailOrderID(info.RetailOrderID, info.EOrderID).Tables[0];


                    if (!(dt2.Rows.Count > 0))
                    {
                        result.Code = -1;
                        result.Msg = "未找到可以同步的货品";
                        return result;
                    }



                    //查询拆分发货完成的货品，排除
                    {
                        // Lines already shipped in an earlier split push are dropped. If none
                        // remain, the method returns Code 1 without calling the platform.
                        dt2 = kS2_Delivery.ExcludeHasDeliveryEOrderGoodsID(dt2, info.EOrderID);
                        if (!(dt2.Rows.Count > 0))
                        {
                            return result;
                        }
                    }

                    // If every remaining line is a gift (IsGiftGoods = 1), nothing is pushed and
                    // Code 1 is returned.
                    var rows = dt2.Select("IsGiftGoods=0");
                    if (rows == null || rows.Length == 0)
                    {
                        return result;
                    }

                    foreach (DataRow dr in dt2.Rows)
                    {
                        var IsGiftGoods = ConvertService.ConvertToInt(dr["IsGiftGoods"]);
                        if (IsGiftGoods == 1)
                        {
                            continue;
                        }

                        // WebBarcodeNum is what goes into skuList; blank barcodes are logged and
                        // skipped. A barcode is added to skuList only once, but each line still
                        // gets its own dtIntegrate row: two lines with barcode B give skuList [B]
                        // and two rows.
                        var barcode = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                        if (string.IsNullOrWhiteSpace(barcode))
                        {
                            Torvoza.Common.Dal.Log.Instance.SaveLog("小红书更新线上状态", "子订单号为空，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" + info.EOrderID + "，条形码：" + barcode);
                            continue;
                        }

                        if (!skuList.Contains(barcode))
                        {
                            skuList.Add(barcode);
                        }

                        if (isUnpack)
                        {
                            DataRow drSave = dtIntegrate.NewRow();
                            drSave["EOrderGoodsID"] = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                            drSave["EOrderId"] = info.EOrderID;
                            drSave["Outer_Sku_Id"] = "";
                            drSave["Refund_Status"] = "";
                            drSave["Num"] = ConvertService.ConvertToInt(dr["Quantity"]);
                            dtIntegrate.Rows.Add(drSave);
                        }
                    }


                    // With no usable barcodes the push falls back to a whole-order shipment. Rows
                    // are only added for lines with a barcode, so dtIntegrate is also empty then
                    // and nothing is saved as split.
                    if (!(skuList.Count > 0))
                    {
                        Torvoza.Common.Dal.Log.Instance.SaveLog("小红书更新线上状态", "没有匹配的货品数据，当作非拆分发货，零售订单号：" + info.RetailOrderID + "，线上订单号：" + info.EOrderID);
                        isUnpack = false;
                    }

                    #endregion
                }

                // logInfo is only a text record for the upload log written in finally; it is not
                // the request sent to the platform.
                logInfo = "{\"logistics_id\":\"" + expressID + "\",\"waybill\":\"" + expressNo + "\",\"order_id\":\"" +
                          orderId + "\",\"status\":\" + shipped + \",\"unpack\":" + (isUnpack ? "true" : "false") +
                          "\",\"skuIdList\":\"" + string.Join(",", skuList) + "\"}";

                #endregion

                // The reply counts as success only when blank. Any other text is thrown so that
                // the catch sets Code -1 and the message.
                string ret = _apiClient.OrderDelivery(orderId, expressNo, expressID, isUnpack, skuList);

                if (!string.IsNullOrWhiteSpace(ret))
                {
                    string errmsg = string.Format("小红书发货通知失败[{0}],错误描述：{1},expressName:{2},express_no:{3}",
                        info.EOrderID,
                        ret,
                        expressID,
                        expressNo);

                    throw new Exception(errmsg);
                }

                // Split rows are saved only after a successful push, so a failed push leaves no
                // split rows behind.
                if (dtIntegrate.Rows.Count > 0)
                {
                    kS2_Delivery.SaveDeliverySplitYouZan(dtIntegrate);
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
            }
            finally
            {
                // Runs on every exit, early returns included. It records the online order ID,
                // whether Code is 1, logInfo and Msg.
                kS2_Delivery.InsertOrderStatusUploadLog(info.EOrderID, result.Code == 1, logInfo, result.Msg);
            }
            return result;
        }

        /// <summary>
        /// Does nothing for this platform.
        /// </summary>
        public void WaybillSend(DeliveryInfo info)
        {

        }

        /// <summary>
        /// Whole-order single-package shipping is not offered; callers always get Code -500.
        /// </summary>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            ApiResult result = new ApiResult
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货",
            };

            return result;
        }


        /// <summary>
        /// 换货确认收货并发货
        /// </summary>
        /// <returns></returns>
        public Kingshop.Entity.ApiResult ExchangeConfirmAndSend(Kingshop.Entity.DeliveryInfo info, String express_company_code)
        {
            // Code starts at 1 and becomes -1 with the exception message on any failure. No upload
            // log is written here; DeliverySend's finally block records it.
            ApiResult result = new ApiResult
            {
                Code = 1
            };
            try
            {
                string orderid = info.EOrderID;
                // The platform ID is the part before the first underscore, so "A1_2" becomes "A1";
                // IDs without an underscore pass through unchanged.
                if (orderid.Contains("_"))
                {
                    orderid = orderid.Substring(0, orderid.IndexOf("_"));
                }

                // A non-blank return is treated as failure and thrown, so the catch converts it
                // into Code -1.
                var error = _apiClient.AfterSaleReceiveAndShip(orderid, info.ExpressNo, express_company_code);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    var errmsg = string.Format("小红书售后换货确认收货并发货失败[{0}],错误描述：{1}",
                        info.EOrderID,
                        error);

                    throw new Exception(errmsg);
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
            }
            return result;
        }
    }
}
