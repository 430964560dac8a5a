/*
 * Pushes shipment data for one platform order to the JD open API through an ApiClient built from
 * the customer settings given to the constructor. DeliverySend calls the shipment API and
 * classifies the JSON reply. Whatever the outcome, its finally block runs UploadAllExpressNo,
 * which merges the current carrier and waybill with those already stored for the order. For a new
 * pair, it sends the grouped list to a waybill-update method chosen by the customer's
 * DeliveryType. WaybillSend separately registers one carrier's waybill with the logistics API,
 * skipping orders that already have a record. WholeOrderDelivery only reports that the feature is
 * unsupported.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.IApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Kingshop.Entity;
using Kingshop.Safe.Controller;


namespace Kingshop.Api.Jingdong
{
    public class Delivery : IDelivery
    {
        /// <summary>
        /// Customer settings: DeliveryType gates WaybillSend and selects the update method in
        /// UploadAllExpressNo, and MarketID is sent as customerCode.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        public Delivery(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="info"></param>
        public ApiResult DeliverySend(DeliveryInfo info)
        {

            // Code starts at 1 and stays 1 on success. The soft-failure branch returns it as -1,
            // and every other failure leaves by exception.
            ApiResult result = new ApiResult();
            result.Code = 1;
            // Echo of the request parameters, used only to make error messages and logs traceable.
            string key = "{\"logistics_id\":\"" + info.LogisticsID + "\",\"waybill\":\"" + info.ExpressNo + "\",\"order_id\":\"" + info.EOrderID + "\"}";
            string resultValue = string.Empty;
            try
            {
                resultValue = _apiClient.Delivery(info.EOrderID, info.LogisticsID, info.ExpressNo);
                JObject o = (JObject)JsonConvert.DeserializeObject(resultValue);
                // An error_response with code 61 whose zh_desc contains the given text is a soft
                // failure: it is logged and returned with Code -1 instead of thrown. Any other
                // error_response is thrown, caught below, logged and rethrown.
                if (o["error_response"] != null)
                {
                    if (o["error_response"]["code"].ToString() == "61"
                        && o["error_response"]["zh_desc"].ToString().Contains("不符合转化整形条件"))
                    {
                        string err = string.Format("京东DeliverySend失败[{0}],{1}", info.EOrderID, resultValue + "  " + key);
                        Log.SaveLog("京东DeliverySend", err);
                        result.Code = -1;
                        result.Msg = err;
                        return result;
                    }
                    else
                    {
                        string errTaoBaoResult = string.Format("京东DeliverySend失败[{0}],{1}", info.EOrderID, resultValue + "  " + key);
                        throw new Exception(errTaoBaoResult);
                    }
                }

                // Success needs the shipment result's success flag to convert to true. A missing
                // result or a missing flag counts as failure and is thrown.
                JToken jToken = o["jingdong_pop_order_shipment_responce"]["sopjosshipment_result"];
                if (!(jToken != null && jToken["success"] != null && ConvertService.ConvertToBool(jToken["success"])))
                {
                    string err = string.Format("京东DeliverySend失败[{0}],{1}", info.EOrderID, resultValue + "  " + key);
                    throw new Exception(err);
                }
            }
            catch (Exception ex)
            {
                // Code and Msg are set before rethrowing, but on this path the caller receives the
                // exception, not result.
                Log.SaveLog("DeliverySend(京东)", ex, resultValue);
                result.Code = -1;
                result.Msg = ex.Message;
                throw ex;
            }
            finally
            {
                // Runs on success, on the soft-failure return and on thrown failures alike, so the
                // stored waybill list is pushed even when shipment fails. UploadAllExpressNo
                // catches all of its own exceptions, so it cannot replace the outcome of the try
                // block.
                this.UploadAllExpressNo(info.RetailOrderID, info.EOrderID, info.LogisticsID, info.ExpressNo);
            }
            return result;
        }
        /// <summary>
        /// 京东快递单打单后（订单状态变为出库 待发货）发快递单信息（快递公司、快递单号）到京东平台
        /// </summary>
        /// <param name="info"></param>
        public void WaybillSend(DeliveryInfo info)
        {
            StringBuilder order = new StringBuilder();
            string strRs = "";

            try
            {

                //调用京东平台waybill.send接口推送快递单
                Boolean CollectionValue = false;
                decimal decCollectionValue = 0;

                // Only carrier ID "2087" is handled. Every other carrier returns at once, with no
                // database read and no API call.
                if (info.LogisticsID != "2087")
                {
                    return;
                }

                // Payment type 1 sends collectionValue "1" and collectionMoney from
                // CodPaymentAmount. Any other type sends "0" and 0.
                CollectionValue = CommonExtend.ConvertService.ConvertToInt(info.PaymentTypeID) == 1;

                if (CollectionValue)
                {
                    decCollectionValue = CommonExtend.ConvertService.ConvertToDecimal(info.CodPaymentAmount);
                }

                //判断是否已经推送过单号了
                System.Data.DataTable dtJD = Kingshop.Dal.Tool.GetDataTable("KS2_ExpressEBillJD", "RetailOrderID", info.RetailOrderID);

                // Any existing row for this RetailOrderID ends the method before any API call, so
                // repeated calls for the same order do nothing. This method itself never writes
                // that table.
                if (dtJD != null && dtJD.Rows.Count > 0)
                {
                    return;
                }

                // Only DeliveryType "sop", compared case-insensitively, continues. A null or other
                // type returns silently.
                if (_ksCustomerEx.DeliveryType == null || _ksCustomerEx.DeliveryType.ToLower() != "sop") return;
                System.Data.DataTable dt = Kingshop.Dal.FgsCommon.GetCustomTableColumns("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID,
                    "RetailOrderID, ReceiverName, ReceiverAddress, ReceiverPhone, ReceiverMobile").Tables[0];
                // Receiver fields are decrypted in place so the request carries readable values.
                // Rows[0] requires the order row to exist; if it does not, the resulting exception
                // is logged and rethrown by the catch below.
                Kingshop.Safe.Controller.SafeController.DecryptDataTableReceiverInfo(dt);
                System.Data.DataRow dr = dt.Rows[0];
                //发货前主动推送快递信息到京东
                order.Append("{");
                // The JSON is built by string formatting; receiver name and address are escaped
                // through JsonConvert, other fields are inserted as is.
                order.AppendFormat("\"deliveryId\":\"{0}\",", info.ExpressNo);
                // salePlat and vloumn are fixed values. "vloumn" is spelled exactly as the key
                // sent in the request.
                order.AppendFormat("\"salePlat\":\"{0}\",", "0010001");
                order.AppendFormat("\"customerCode\":\"{0}\",", _ksCustomerEx.MarketID);
                order.AppendFormat("\"orderId\":\"{0}\",", info.RetailOrderID);
                order.AppendFormat("\"thrOrderId\":\"{0}\",", info.EOrderID);
                order.AppendFormat("\"senderName\":\"{0}\",", info.SendPerson);
                order.AppendFormat("\"senderAddress\":\"{0}\",", info.SendAddress);
                order.AppendFormat("\"senderTel\":\"{0}\",", info.SendPhone);
                order.AppendFormat("\"senderMobile\":\"{0}\",", info.SendMobile);
                order.AppendFormat("\"receiveName\":{0},", JsonConvert.ToString((!string.IsNullOrWhiteSpace(dr["ReceiverName"].ToString()) ? dr["ReceiverName"].ToString() : info.ReceiverName) ?? string.Empty));
                order.AppendFormat("\"receiveAddress\":{0},", JsonConvert.ToString((!string.IsNullOrWhiteSpace(dr["ReceiverAddress"].ToString()) ? dr["ReceiverAddress"].ToString() : info.ReceiverAddress) ?? string.Empty));
                // Each receiver field falls back to the matching DeliveryInfo value when the
                // stored value is blank after decryption.
                order.AppendFormat("\"receiveTel\":\"{0}\",", !string.IsNullOrWhiteSpace(dr["ReceiverPhone"].ToString()) ? dr["ReceiverPhone"].ToString() : info.ReceiverPhone);
                order.AppendFormat("\"receiveMobile\":\"{0}\",", !string.IsNullOrWhiteSpace(dr["ReceiverMobile"].ToString()) ? dr["ReceiverMobile"].ToString() : info.ReceiverMobile);
                order.AppendFormat("\"packageCount\":\"{0}\",", info.Package);
                order.AppendFormat("\"weight\":\"{0}\",", info.Weight);
                order.AppendFormat("\"vloumn\":\"{0}\",", "1");
                order.AppendFormat("\"collectionValue\":\"{0}\",", CollectionValue ? "1" : "0");
                order.AppendFormat("\"collectionMoney\":\"{0}\"", decCollectionValue);
                order.Append("}");

                // The assembled JSON is passed as the parameter string of the waybill send method.
                // The raw reply is kept in strRs so the catch can log it.
                strRs = _apiClient.ExecuteApi("jingdong.etms.waybill.send", order.ToString());

                JObject o = (JObject)JsonConvert.DeserializeObject(strRs);

                if (o["error_response"] != null)
                {
                    // An error_response surfaces its zh_desc as the exception message, which the
                    // catch logs together with the request and reply.
                    throw new Exception(o["error_response"]["zh_desc"].ToString());
                }
                else
                {
                    string strResult = o["jingdong_etms_waybill_send_responce"]["resultInfo"]["message"].ToString();

                    // Apart from the success message, the listed "already used" and "already
                    // ordered" messages are accepted as non-errors, so re-sending a waybill the
                    // platform already holds does not fail.
                    if(strResult!="成功") { 
                    if (strResult != "运单号已使用" && strResult != "运单号不存在或者已使用"
                        && !strResult.Contains("此单号已经下单成功"))
                    {
                        throw new Exception(string.Format("京东物流推送出错，原因：{0}，订单号：{1}；物流号：{2}！", strResult, info.EOrderID, info.ExpressNo));
                    }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.SaveLog("WaybillSend(DeliveryInfo info)", ex, order.ToString() + Environment.NewLine + strRs);
                // A bare throw keeps the original stack trace after logging the request JSON and
                // raw response.
                throw;
            }
        }

        /// <summary>
        ///   上传要求发货的物流公司信息
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <param name="eorderID"></param>
        /// <param name="strCurrentLogisticsID"></param>
        /// <param name="strCurrentExpressNo"></param>
        public void UploadAllExpressNo(string retailOrderID, string eorderID,
            string strCurrentLogisticsID, string strCurrentExpressNo)
        {
            try
            {
                string LogisticsIDs = string.Empty;
                string ExpressNos = string.Empty;
                string strLogisticsCode = string.Empty;
                // Loads the carrier/waybill rows already stored for the order. When none come
                // back, LogisticsIDs stays empty and no API call is made, even for the current
                // pair.
                System.Data.DataTable dtFgs = new Kingshop.Dal.KS2_Delivery().GetDeliveryInfoByOrderID(retailOrderID, eorderID, 2, false);
                if (dtFgs != null && dtFgs.Rows.Count > 0)
                {
                    // 如果快递商和快递单号一样，表示已存在，不需在调京东的更新运单号接口。
                    if (dtFgs.AsEnumerable().Where(x =>
                        ConvertService.ConvertToString(x["LogisticsID"]).Equals(strCurrentLogisticsID, StringComparison.OrdinalIgnoreCase) &&
                            ConvertService.ConvertToString(x["ExpressNo"]).Equals(strCurrentExpressNo, StringComparison.OrdinalIgnoreCase)).Count() > 0)
                    {
                        // The current pair already matches a stored one, ignoring case, so nothing
                        // is sent.
                        return;
                    }
                    // The current pair is added as a row, which requires LogisticsID and ExpressNo
                    // to be the table's first two columns.
                    dtFgs.Rows.Add(new object[] { strCurrentLogisticsID, strCurrentExpressNo });
                    System.Collections.Generic.IEnumerable<IGrouping<string, DataRow>> grpResults =
                       dtFgs.AsEnumerable().GroupBy(dg => ConvertService.ConvertToString(dg["LogisticsID"]));
                    if (grpResults == null) return;
                    foreach (IGrouping<string, DataRow> rows in grpResults)
                    {
                        strLogisticsCode = rows.Key;
                        // Rows with a blank carrier ID are left out of both lists.
                        if (string.IsNullOrWhiteSpace(strLogisticsCode)) continue;
                        System.Data.DataTable dt = rows.CopyToDataTable();
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Builds carriers separated by pipes and, in the same positions,
                            // groups of waybills separated by commas, each piece with a leading
                            // separator. Example: rows (A,1), (A,2), (B,3) give "|A|B" and
                            // "|1,2|3", which are sent as "A|B" and "1,2|3".
                            LogisticsIDs = LogisticsIDs + "|" + strLogisticsCode;
                            string groupExpressNos = string.Empty;
                            foreach (System.Data.DataRow dr in dt.Rows)
                            {
                                groupExpressNos = groupExpressNos + "," + ConvertService.ConvertToString(dr["ExpressNo"]);
                            }
                            ExpressNos = ExpressNos + "|" + groupExpressNos.Remove(0, 1);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(LogisticsIDs) && !string.IsNullOrWhiteSpace(ExpressNos))
                {

                    // Removes the leading pipe added before the first group.
                    LogisticsIDs = LogisticsIDs.Remove(0, 1);
                    ExpressNos = ExpressNos.Remove(0, 1);

                    KSCustomerEx ksCustomer = _ksCustomerEx;

                    string strMethod = string.Empty;
                    // The method name follows DeliveryType using case-sensitive matching, unlike
                    // the case-insensitive check in WaybillSend.
                    switch (ksCustomer.DeliveryType)
                    {
                        case "sop":
                            strMethod = "360buy.order.sop.waybill.update";

                            break;
                        case "lbp":
                            strMethod = "360buy.order.lbp.waybill.update";
                            break;
                        case "sopl":
                            strMethod = "360buy.order.sopl.waybill.update";
                            break;
                    }

                    System.Text.StringBuilder order = new System.Text.StringBuilder();
                    order.Append("{");
                    order.AppendFormat("\"order_id\":\"{0}\",", eorderID);
                    order.AppendFormat("\"logistics_id\":\"{0}\",", LogisticsIDs);
                    order.AppendFormat("\"waybill\":\"{0}\"", ExpressNos);
                    order.Append("}");
                    Log.SaveLog("JingDong.Delivery.UploadAllExpressNo - Request", order.ToString());
                    string strRs = _apiClient.ExecuteApi(strMethod, order.ToString());
                    JObject o = (JObject)JsonConvert.DeserializeObject(strRs);
                    // An API error is only logged. Neither it nor any exception reaches the
                    // caller, because the catch below logs and swallows everything.
                    if (o["error_response"] != null)
                    {
                        Log.SaveLog("JingDong.Delivery.UploadAllExpressNo", o["error_response"]["zh_desc"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("JingDong.Delivery.UploadAllExpressNo", ex);
            }
        }


        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {

            // Always returns Code -500 without calling the platform.
            ApiResult result = new ApiResult { Code = -500, Msg = "不支持整单同一包裹发货" };
            return result;
        }
    }


}
