/*
 * Pushes the shipment of a retail order to Taobao through `ApiClient` and picks the call from the
 * kind of order. `DeliverySend` first runs `DeliveryJudgeOnlineStatus` and stops if a refund
 * matches local goods. After that, after-sales orders go to the exchange consign calls,
 * cash-on-delivery orders go to `CodSend`, and the rest go to whole-order `Send`, sub-order
 * `SendSub`, or `SplitDelivery`. `SplitDelivery` works out per-goods quantities with
 * `GetDeliveryData`, sends them, then stores them. The three send methods use the customer's
 * session key and write an upload log row in `finally`, so a row is written whether the call
 * succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Top.Api.Domain;
using Top.Api.Response;
using CommonExtend;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using Torvoza.Common.Dal;
using Newtonsoft.Json;
using System.Linq;
using Torvoza.Kingshop.Commons;
using Torvoza.Json;
using Torvoza.Kingshop.NewDal;
using Log = CommonExtend.Log;

namespace Kingshop.Api.Taobao
{
    /// <summary>
    /// 发货接口实现类
    /// </summary>
    public class Delivery : IDelivery
    {
        /// <summary>
        /// Customer context shared by every call; supplies the customer ID, session key and the
        /// `IsCentral` flag that picks the sub-order path.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private ApiClient _apiClient;
        /// <summary>
        /// Read once from the customer's options at construction. When true, a refund still in
        /// `WAIT_SELLER_AGREE` does not block delivery in `DeliverySend`.
        /// </summary>
        private readonly bool _deliveryRefundGoodsCanSorting;

        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            KS2_Options bll = new KS2_Options();
            _deliveryRefundGoodsCanSorting = ConvertService.ConvertToBool(bll.GetOptionsData(ksCustomerEx.KSCustomer_ID, "KS2_RefundGoodsCanSorting"));
        }

        /// <summary>
        /// Returns the refund-check result, or the result of `SplitDelivery`. Any exception from a
        /// branch is logged and rethrown as a new exception whose message carries the order ID.
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult result = new ApiResult();
            result.Code = (int)ResultCodes.Success;
            result.Msg = "";

            try
            {
                // `result` is replaced by the refund check. Only `StatusMatchCheckError` stops
                // here; any other code is carried on and returned at the end.
                result = DeliveryJudgeOnlineStatus(info.EOrderID, info.RetailOrderID);
                if (result.Code == (int)ResultCodes.StatusMatchCheckError)
                {
                    return result;
                }

                string isSetSplitDelivery = new KS2_Options().GetOptionsData("KS2_IsSetSplitDelivery");
                // Split delivery is on only for "1" or a case-insensitive "true"; any other value,
                // including null, turns it off.
                bool isSetSplitDeliveryBoolean = isSetSplitDelivery == "1" || string.Compare(isSetSplitDelivery, "true", true) == 0;

                //大于0为售后订单发货（订单类型1是售后单）
                DataTable dtRetailOrder = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);
                // Reads `Rows[0]`, so the retail order must exist; an empty table throws here and
                // the catch below wraps it.
                if (dtRetailOrder.Rows[0]["OrderType"].ToString().Trim() == "1")
                {
                    // Looks up the exchange by dispute ID with single quotes doubled; a null
                    // `EOrderID` is searched as an empty string.
                    DataTable dt = Commons.GetTableData("KS2_OnlineExchange", "NewExchangeRepair", "AND DisputeID = '" + (info.EOrderID ?? "").Replace("'", "''") + "'").Tables[0];
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        result.Code = -1;
                        result.Msg = "找不到符合的订单";
                        return result;
                    }

                    // An exchange flagged `NewExchangeRepair` is confirmed and shipped in one
                    // call; otherwise only the exchange goods are consigned.
                    if (ConvertService.ConvertToBool(dt.Rows[0]["NewExchangeRepair"]))
                    {
                        ExchangeConfirmAndSend(info);
                    }
                    else
                    {
                        ExchangeSend(info);
                    }
                }
                else
                {
                    // Cash-on-delivery is checked before split delivery, so a COD order never
                    // takes the split path.
                    if (info.PaymentTypeID == "1")
                    {
                        CodSend(info);
                    }
                    else if (isSetSplitDeliveryBoolean && !string.IsNullOrEmpty(info.SplitRetailOrderID) && !_ksCustomerEx.IsCentral)
                    {
                        // The split path returns its own result, skipping the shared return below.
                        return this.SplitDelivery(info, "", result);
                    }
                    else
                    {
                        // Comma-joined goods IDs that still need shipping; empty means the whole
                        // order ships in one call.
                        string sub_tid = this.GetSendEOrderGoodsID(info);

                        if (string.IsNullOrWhiteSpace(sub_tid))
                        {
                            Send(info);//主订单线上发货
                        }
                        else if (_ksCustomerEx.IsCentral)
                        {
                            // Central customers send the listed sub-orders directly, without the
                            // split-quantity bookkeeping.
                            SendSub(info, sub_tid);
                        }
                        else
                        {
                            //自发货方式，部分发货
                            return this.SplitDelivery(info, "", result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("淘宝DeliverySend失败[" + info.EOrderID + "]", ex);
                string ExceptionMsg = string.Format("淘宝DeliverySend失败[{0}],{1}", info.EOrderID, ex.Message);
                throw new Exception(ExceptionMsg);
            }

            return result;
        }

        /// <summary>
        /// For non-central customers, split info is downloaded first so the split table is current.
        /// The method builds this shipment's quantities, sends the whole order or the never-shipped
        /// sub-orders, then stores the shipped quantities. The `subTid` argument is overwritten
        /// before use.
        /// </summary>
        private ApiResult SplitDelivery(DeliveryInfo info, string subTid, ApiResult result)
        {
            if (!_ksCustomerEx.IsCentral)
            {
                OrderTaobao orderTaobao = new OrderTaobao(_ksCustomerEx);
                //订单下载拆分订单
                orderTaobao.DownloadSplitInfo(info.EOrderID);
            }

            //导入拆分订单
            KS2_Delivery bll = new KS2_Delivery();
            DataSet delivery_ds = bll.GetDeliverySplit(info.RetailOrderID, info.EOrderID);

            List<string> listSub = new List<string>();
            // Fills `listSub` and also lowers `Num` in the `KS2_OrderGoods` table of `delivery_ds`
            // as quantities are taken.
            DataTable dataTable = this.GetDeliveryData(delivery_ds, ref listSub);
            // Nothing is left to ship, so nothing is sent and the result is returned unchanged.
            if(dataTable.Rows.Count == 0)
            {
                Log.SaveLog("自动同步线上状态", "拆分订单:"+info.RetailOrderID.ToString()+"线上没有对应的货品。");
                return result;
            }
            // Split rows already partly or fully shipped have a non-zero `DeliveryNum`.
            DataRow[] rows = delivery_ds.Tables["KS2_DeliverySplit"].Select("DeliveryNum <> 0");
            if (rows.Length == 0)
            {
                DataRow[] delivered = delivery_ds.Tables["KS2_DeliverySplit"].Select("DeliveryNum = 0");
                // Example: three split rows, all with `DeliveryNum` 0, each producing one pending
                // line, gives 3 == 3. That counts as a first full shipment and uses the
                // whole-order call, which returns before `UpdateDeliveryNum` runs.
                if (delivered.Length == dataTable.Rows.Count)
                {
                    Send(info);
                    return result;
                }
            }
            // Only goods never shipped before are in `listSub`, so goods with some quantity
            // already shipped are not sent again as sub-orders.
            if (listSub != null && listSub.Count > 0)
            {
                subTid = string.Join(",", listSub.ToArray());
                this.SendSub(info, subTid);
            }
            // Runs only after `SendSub` returns. If it throws, the stored quantities stay as they
            // were.
            bll.UpdateDeliveryNum(dataTable);
            return result;
        }

        /// <summary>
        /// 获得要发货的EOrderGoodsID
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private string GetSendEOrderGoodsID(DeliveryInfo info)
        {
            Kingshop.Dal.KS2_RetailOrderProcess bllKS2_RetailOrderProcess = new Kingshop.Dal.KS2_RetailOrderProcess();
            DataTable dtEOrderGoodsID = bllKS2_RetailOrderProcess.GetDeliveryEOrderGoodsID(info.RetailOrderID, info.EOrderID);
            if (dtEOrderGoodsID != null && dtEOrderGoodsID.Rows.Count > 0)
            {
                List<string> datas = new List<string>();
                foreach (DataRow dr in dtEOrderGoodsID.Rows)
                {
                    string eOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                    // Blank goods IDs are dropped. The result is "" when there are no rows or all
                    // IDs are blank.
                    if (!string.IsNullOrWhiteSpace(eOrderGoodsID))
                        datas.Add(eOrderGoodsID);
                }

                return string.Join(",", datas);
            }

            return "";
        }

        public void WaybillSend(DeliveryInfo info)
        {

        }

        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="info"></param>
        private void Send(DeliveryInfo info)
        {
            // `outer_id` stays "" when there is no delivery feature row.
            string outer_id = "";
            string requestContent = string.Empty;
            string errorMsg = string.Empty;
            bool runStatus = false;
            try
            {
                DataSet storeDs = new KS2_Delivery().GetDeliveryFeature(info.RetailOrderID);
                if (storeDs != null && storeDs.Tables[0].Rows.Count > 0)
                {
                    string qmStoreCode = ConvertService.ConvertToString(storeDs.Tables[0].Rows[0]["QmStoreCode"]).TrimEnd();
                    string sourceId = ConvertService.ConvertToString(storeDs.Tables[0].Rows[0]["ShopID"]).TrimEnd();
                    // A non-empty `QmStoreCode` marks a warehouse shipment; otherwise the shop ID
                    // is sent as a store shipment.
                    if (qmStoreCode.Length > 0)
                    {
                        outer_id = string.Format("retailStoreId={0};retailStoreType=WAREHOUSE", qmStoreCode);
                    }
                    else
                    {
                        outer_id = string.Format("retailStoreId={0};retailStoreType=STORE", sourceId);
                    }
                }

                // The client returns "" on success; any other text is treated as failure and
                // thrown.
                errorMsg = _apiClient.OfflineSendQm(info.EOrderID, info.LogisticsID, info.ExpressNo, _ksCustomerEx.SessionKey, info.IsFx, outer_id);
                if (errorMsg != "")
                    throw new Exception(errorMsg);

                runStatus = true;
            }
            catch (Exception ex)
            {
                // The full exception text is kept so the log row in `finally` records it before
                // the rethrow.
                errorMsg = ex.ToString();
                throw ex;
            }
            finally
            {
                // `runStatus` is true only when the API call returned "", so the log shows success
                // or failure of this upload.
                var logisticsInfo = new
                {
                    tid = info.EOrderID,
                    logisticsID = info.LogisticsID,
                    expressNo = info.ExpressNo
                };
                requestContent = JsonConvert.SerializeObject(logisticsInfo);
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, runStatus, requestContent, errorMsg);
            }
        }

        /// <summary>
        /// cod发货
        /// </summary>
        /// <param name="info"></param>
        private void CodSend(DeliveryInfo info)
        {
            string requestContent = string.Empty;
            string errorMsg = string.Empty;
            bool runStatus = false;
            try
            {
                // There is no catch here. If the call throws, the log row gets an empty
                // `errorMsg`; if it returns text, that text is logged and thrown.
                errorMsg = _apiClient.CodSend(info.EOrderID, info.LogisticsID, info.ExpressNo, _ksCustomerEx.SessionKey, info.IsFx);
                if (errorMsg != "")
                    throw new Exception(errorMsg);

                runStatus = true;
            }
            finally
            {
                var logisticsInfo = new
                {
                    tid = info.EOrderID,
                    logisticsID = info.LogisticsID,
                    expressNo = info.ExpressNo
                };

                requestContent = JsonConvert.SerializeObject(logisticsInfo);
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, runStatus, requestContent, errorMsg);
            }
        }

        /// <summary>
        /// 子订单发货
        /// </summary>
        /// <param name="info"></param>
        /// <param name="sub_tid">子订单记录</param>
        private void SendSub(DeliveryInfo info, string sub_tid)
        {
            string outer_id = "";
            string requestContent = string.Empty;
            string errorMsg = string.Empty;
            bool runStatus = false;
            try
            {
                DataSet storeDs = new KS2_Delivery().GetDeliveryFeature(info.RetailOrderID);
                if (storeDs != null && storeDs.Tables[0].Rows.Count > 0)
                {
                    string qmStoreCode = ConvertService.ConvertToString(storeDs.Tables[0].Rows[0]["QmStoreCode"]).TrimEnd();
                    string sourceId = ConvertService.ConvertToString(storeDs.Tables[0].Rows[0]["ShopID"]).TrimEnd();
                    if (qmStoreCode.Length > 0)
                    {
                        outer_id = string.Format("retailStoreId={0};retailStoreType=WAREHOUSE", qmStoreCode);
                    }
                    else
                    {
                        outer_id = string.Format("retailStoreId={0};retailStoreType=STORE", sourceId);
                    }
                }

                // `EOrderID` must be numeric; `long.Parse` throws otherwise, and that failure is
                // logged like an API error. `sub_tid` is the comma-separated list of goods IDs.
                errorMsg = _apiClient.OfflineSendSubQm(long.Parse(info.EOrderID), sub_tid, 1, info.LogisticsID,
                        info.ExpressNo, _ksCustomerEx.SessionKey, outer_id);

                if (errorMsg != "")
                    throw new Exception(errorMsg);

                runStatus = true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.ToString();
                throw ex;
            }
            finally
            {
                var logisticsInfo = new
                {
                    tid = info.EOrderID,
                    logisticsID = info.LogisticsID,
                    expressNo = info.ExpressNo
                };

                requestContent = JsonConvert.SerializeObject(logisticsInfo);
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, runStatus, requestContent, errorMsg);
            }
        }


        /// <summary>
        /// 仅退货，有物流公司和运单号的，执行换货单发货..参考https://open.taobao.com/doc.htm?docId=39849&docType=2&source=search
        /// </summary>
        /// <param name="info"></param>
        public bool ExchangeSend(DeliveryInfo info)
        {
            string requestContent = string.Empty;
            ResultString json = null;
            try
            {
                // `EOrderID` is passed as the dispute ID. The field list names the response fields
                // requested.
                json = _apiClient.ExchangeConsigngoods(long.Parse(info.EOrderID), info.ExpressNo, 200, info.LogisticsName, "dispute_id, bizorder_id, status, modified", _ksCustomerEx.SessionKey);

                // A positive `Code` marks a failed request before any response body is parsed.
                if (json.Code > 0)
                {
                    string ExceptionMsg = string.Format("淘宝换货单发货失败(ExchangeSend)[{0}],{1}", info.EOrderID, json.Message);
                    throw new Exception(ExceptionMsg);
                }

                var obj = new Top.Api.Parser.TopXmlParser<TmallExchangeConsigngoodsResponse>().Parse(json.Result);
                // A parsed response without a successful result counts as failure, and the raw
                // body becomes the exception message.
                if (obj.Result == null || !obj.Result.Success)
                {
                    throw new Exception(json.Result);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("ExchangeSend", ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// 获取订单发货数据
        /// </summary>
        /// <param name="ds">订单内容数据</param>
        /// <param name="listSub">要发货的子订单</param>
        private DataTable GetDeliveryData(DataSet ds, ref List<string> listSub)
        {
            // Builds one row per goods ID with the quantity to ship now. It takes that quantity
            // from the matching order-goods rows in order and lowers their `Num` in place.
            // Example: a split row with `Num` 5 and `DeliveryNum` 1 against order rows of 3 and 4.
            // The remaining 4 > 3, so 3 is taken and that row drops to 0. The remaining 1 ≤ 4, so
            // 1 is taken, the row is left at 3, and the loop stops, giving a total of 4.
            DataTable tableRetail = new DataTable();
            tableRetail.Columns.Add("EOrderGoodsID", typeof(string));
            tableRetail.Columns.Add("DeliveryNum", typeof(int));
            tableRetail.PrimaryKey = new DataColumn[] { tableRetail.Columns["EOrderGoodsID"] };

            DataTable dtEOrder = ds.Tables["KS2_OrderGoods"];
            DataTable dtSplit = ds.Tables["KS2_DeliverySplit"];

            foreach (DataRow drSplit in dtSplit.Rows)
            {
                int num = ConvertService.ConvertToInt(drSplit["Num"]);
                int deliveryNum = ConvertService.ConvertToInt(drSplit["DeliveryNum"]);
                // Fully shipped split rows add nothing.
                if (num == deliveryNum)
                {
                    continue;
                }
                // Only order rows with quantity left are used. The goods ID is placed into the
                // filter text as it stands.
                DataRow[] rows = dtEOrder.Select(string.Format("EOrderGoodsID='{0}' and Num >0", drSplit["EOrderGoodsID"].ToString()));
                if (rows.Length == 0)
                {
                    continue;
                }
                // Only goods with nothing shipped yet become sub-orders to send; partly shipped
                // goods still get a quantity row.
                if (deliveryNum == 0)
                {
                    listSub.Add(drSplit["EOrderGoodsID"].ToString());
                }
                foreach (DataRow dr in rows)
                {
                    int rowNum = ConvertService.ConvertToInt(dr["Num"]);
                    string eorderGoodsID = drSplit["EOrderGoodsID"].ToString();
                    // The remaining quantity is larger than this order row, so the whole row is
                    // used and the loop moves to the next row.
                    if ((num - deliveryNum) > rowNum)
                    {
                        if (!tableRetail.Rows.Contains(eorderGoodsID))
                        {
                            tableRetail.Rows.Add(new object[] { eorderGoodsID, rowNum });
                        }
                        else
                        {
                            DataRow rowNew = tableRetail.Rows.Find(eorderGoodsID); 
                            rowNew["DeliveryNum"] = ConvertService.ConvertToInt(rowNew["DeliveryNum"]) + rowNum;
                        }

                        // Zeroing the row means later split rows for the same goods cannot take
                        // this quantity again.
                        dr["Num"] = 0;
                        deliveryNum += rowNum;
                    }
                    else
                    {

                        if (!tableRetail.Rows.Contains(eorderGoodsID))
                        {
                            tableRetail.Rows.Add(new object[] { eorderGoodsID, num - deliveryNum});
                        }
                        else
                        {
                            DataRow rowNew = tableRetail.Rows.Find(eorderGoodsID);
                            rowNew["DeliveryNum"] = ConvertService.ConvertToInt(rowNew["DeliveryNum"]) + (num - deliveryNum);
                        }
                        // Leaves the unused part of the order row and marks the split row as
                        // complete.
                        dr["Num"] = rowNum - (num - deliveryNum);
                        deliveryNum = num;
                        break;
                    }
                }
            }
            return tableRetail;
        }
        
        /// <summary>
        /// 换货单发货并确认收货..参考https://open.taobao.com/doc.htm?docId=39850&docType=2&source=search
        /// </summary>
        /// <param name="info"></param>
        public bool ExchangeConfirmAndSend(DeliveryInfo info)
        {
            string requestContent = string.Empty;
            ResultString json = null;
            try
            {
                // Same flow as `ExchangeSend`, but this call confirms receipt of the returned
                // goods and ships the replacement together.
                json = _apiClient.ExchangeConfirmConsign(long.Parse(info.EOrderID), info.ExpressNo, 200, info.LogisticsName, "dispute_id, bizorder_id, status, modified", _ksCustomerEx.SessionKey);

                if (json.Code > 0)
                {
                    string ExceptionMsg = string.Format("淘宝换货单确认收货并发货失败(ExchangeConfirmAndSend)[{0}],{1}", info.EOrderID, json.Message);
                    throw new Exception(ExceptionMsg);
                }

                var obj = new Top.Api.Parser.TopXmlParser<TmallExchangeConfirmConsignResponse>().Parse(json.Result);
                if (obj.Result == null || !obj.Result.Success)
                {
                    throw new Exception(json.Result);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("ExchangeConfirmAndSend", ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Always answers "not supported" without calling the platform.
        /// </summary>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            ApiResult result = new ApiResult()
            {
                 Code = (int)ResultCodes.WholeOrderDeliveryNotSupport,
                 Msg = "不支持整单同一包裹发货"
            };
            return result;
        }

        /// <summary>
        /// Reads the order's refunds from the platform and copies each refund status onto the local
        /// order goods. The first refund that updates any local row fails the check, except
        /// `WAIT_SELLER_AGREE` when `_deliveryRefundGoodsCanSorting` is on. An order with no
        /// refunds passes.
        /// </summary>
        public ApiResult DeliveryJudgeOnlineStatus(string eOrderID, string retailOrderID)
        {
            var apiResult = new ApiResult();
            apiResult.Code = (int)ResultCodes.Success;

            var apiName = "Orders.GetRefund";
            DataTable tbResult = null;
            try
            {
                tbResult = _apiClient.GetDataTable(apiName, new { dispute_id = Convert.ToInt64(eOrderID) }).Result;
            }
            catch (FormatException)
            {
                // An order ID that is not a number is treated as a manual order and passes
                // unchecked. Other exceptions are not caught here.
                Torvoza.Common.Dal.Log.Instance.SaveLog("[" + eOrderID + "][" + retailOrderID + "]" + "校验线上状态", "手工订单不校验");
                return apiResult;
            }

            if (tbResult == null) return apiResult;
            if (tbResult.Rows.Count == 0) return apiResult;

            var bll = new Torvoza.Kingshop.NewDal.KS2_RetailOrderProcess();
            // When the response has an `oid` column, the update is narrowed to that sub-order.
            var hasOId = tbResult.Columns.Contains("oid");

            foreach (DataRow row in tbResult.Rows)
            {
                var refundId = row["refund_id"].ToString();
                var status = row["status"].ToString();
                var rows = 0;
                if (hasOId)
                {
                    var oid = ConvertService.ConvertToString(row["oid"]);
                    rows = bll.UpdateRetailOrderGoodsRefundStatus(retailOrderID, refundId, status, oid);
                }
                else
                {
                    rows = bll.UpdateRetailOrderGoodsRefundStatus(retailOrderID, refundId, status);
                }

                // A refund that matches no local goods row does not block delivery.
                if (rows > 0)
                {
                    if (status == "WAIT_SELLER_AGREE" && _deliveryRefundGoodsCanSorting)
                    {
                        //补充：配货拣货出库时系统不再判断线上的退款状态，直接放行
                        continue;
                    }
                    apiResult.Code = (int)ResultCodes.StatusMatchCheckError;
                    // The status-name table is cached under the MD5 of its SQL, and the query runs
                    // only on a cache miss.
                    var jsonTable = (DataTable)CacheHelper.GetCache(GlobaStaticCacheKey.SqlKS2_OrderGoodsRefundStatus.ToMD5(), () =>
                       KS2_Commons.GetTableBySql(GlobaStaticCacheKey.SqlKS2_OrderGoodsRefundStatus).Tables[0]
                    );
                    // Shows the mapped display name for the status, matched trimmed and
                    // case-insensitively, or the raw status if there is no mapping.
                    status = jsonTable.Select().FirstOrDefault(s => s["MappingID"].ToString(null).Trim().Equals(status.Trim(), StringComparison.OrdinalIgnoreCase))?["MappingData"]?.ToString() ?? status;
                    apiResult.Msg = string.Format("订单“{0}”已申请退款，退款申请的当前状态为“{1}”，不同步线上状态！", eOrderID, status);
                    return apiResult;
                }
            }

            return apiResult;
        }

    }
}
