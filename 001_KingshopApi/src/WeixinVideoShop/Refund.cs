/*
 * Downloads return-type after-sale orders from the last twenty days and saves them as online
 * refund rows for one customer. GetOnlineRefund pages through the platform's after-sale list in
 * one-day windows, fetches each order's detail and fills a DataTable. Download then passes that
 * table through two data-layer updates and saves it when it has rows. Any exception aborts the
 * whole run: Download turns it into Code -1 with the message, and the log buffer is written once
 * in finally whether the run succeeds or fails.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Kingshop.IApi;

namespace Kingshop.Api.WeixinVideoShop
{
    public class Refund : IRefund
    {
        readonly KSCustomerEx KSCustomerEx;
        readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        Dal.KS2_Options dalKS2_Options = new Dal.KS2_Options();
        public Refund(KSCustomerEx ksCustomerEx)
        {
            KSCustomerEx = ksCustomerEx;
        }
        /// <summary>
        /// Returns Code 1 even when no refunds were found. The logged count is the row count after
        /// both data-layer updates.
        /// </summary>
        public ApiResult Download()
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder strLog = new StringBuilder();
            strLog.AppendLine(Utils.DateTimeNowString() + "开始下载店铺" + KSCustomerEx.KSCustomer_ID + "微信视频号小店平台退款单");
            try
            {
                DataTable dtOnlineRefund = GetOnlineRefund();
                // The table returned here replaces the downloaded one. Both data-layer calls run
                // before the null/empty check, so they receive the table even when it has no rows.
                dtOnlineRefund = _dalKS2_OnlineRefund.UpdateWeixinVideoShopOnlineRefundInfo(dtOnlineRefund);
                _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dtOnlineRefund, KSCustomerEx.PlatformID);
                int intRefunNum = 0;
                if (dtOnlineRefund != null && dtOnlineRefund.Rows.Count > 0)
                {
                    _dalKS2_OnlineRefund.SaveOnlineRefund(dtOnlineRefund);
                    intRefunNum = dtOnlineRefund.Rows.Count;
                }
                strLog.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), intRefunNum));
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                //截取异常信息
                strLog.AppendFormat( Utils.DateTimeNowString() + " 微信视频号小店退款单下载异常");
                strLog.AppendLine(ex.Message);
                strLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                Log.SaveLog(strLog.ToString());
            }
            return apiResult;
        }
        /// <summary>
        /// Starts from the data layer's empty refund table; every column filled below must already
        /// exist in it.
        /// </summary>
        private DataTable GetOnlineRefund()
        {
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            ApiClient apiClient = new ApiClient(KSCustomerEx);
            DateTime startTime = DateTime.Now.AddDays(-20);
            DateTime endTime = DateTime.Now;
            DateTime preEndTime;
            // Each pass sets preEndTime to startTime plus one day, and the next pass starts there.
            // So about 21 windows run, the first starting twenty days ago and the last ending
            // roughly a day after now.
            for (; startTime <= endTime; startTime = preEndTime)
            {
                // The token check runs once per window, before any request. Any result other than
                // the success string aborts the download with that message.
                string strResult = WeixinVideoShopEntity.RefreshToken(KSCustomerEx.KSCustomer_ID, KSCustomerEx);
                if (strResult != "成功")
                {
                    throw new Exception(strResult);
                }
                string strNextKey = "";
                bool bolHasMore = true;

                preEndTime = startTime.AddDays(1);
                // Pages within one window using next_key, starting from an empty key, until
                // has_more is false. A non-zero errcode or a missing after_sale_order_id_list
                // throws instead.
                while (bolHasMore)
                {
                    string resultJson = apiClient.GetRefundList(ConvertService.ConvertTimeStamp(startTime), ConvertService.ConvertTimeStamp(preEndTime), strNextKey);
                    var jsonData = JsonConvert.DeserializeObject<JObject>(resultJson);
                    try
                    {
                        if (ConvertService.ConvertToInt(jsonData["errcode"]) != 0)
                        {
                            throw new Exception("error_code:" + ConvertService.ConvertToString(jsonData["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jsonData["errmsg"]) + ";");
                        }
                        if (jsonData["after_sale_order_id_list"] == null)
                        {
                            throw new Exception("不包含结点“after_sale_order_id_list”");
                        }
                        bolHasMore = ConvertService.ConvertToBool(jsonData["has_more"]);
                        strNextKey = ConvertService.ConvertToString(jsonData["next_key"]);
                        // Each listed id costs one detail request. Only orders whose type is
                        // RETURN become rows, so HasGoodReturn is always true for rows added here
                        // and other types are dropped.
                        jsonData["after_sale_order_id_list"].ToList().ForEach(x =>
                        {
                            var orderJson = apiClient.GetRefundInfo(x.ToString());
                            var orderDetailResult = JsonConvert.DeserializeObject<JObject>(orderJson);
                            if (ConvertService.ConvertToInt(orderDetailResult["errcode"]) != 0)
                            {
                                throw new Exception("error_code:" + ConvertService.ConvertToString(orderDetailResult["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(orderDetailResult["errmsg"]) + ";");
                            }
                            if (orderDetailResult["after_sale_order"] == null)
                            {
                                throw new Exception("不包含结点“after_sale_order”");
                            }
                            var data = orderDetailResult["after_sale_order"];
                            if(ConvertService.ConvertToString(data["type"])== "RETURN")
                            {
                                DataRow dr = dtOnlineRefund.NewRow();
                                dr["RefundId"] = x.ToString();
                                dr["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                                dr["Status"] = ConvertService.ConvertToString(data["status"]);
                                dr["Created"] = ConvertService.ConvertLongDateTime(data["create_time"].ToString());
                                dr["Modified"] = ConvertService.ConvertLongDateTime(data["update_time"].ToString());
                                dr["Reason"] = OrderProcess.ConvertRefundReason(ConvertService.ConvertToString(data["reason"]));
                                dr["BuyerOpenId"] = ConvertService.ConvertToString(data["openid"]);
                                dr["Description"] = ConvertService.ConvertToString(data["details"]?["desc"]);
                                dr["HasGoodReturn"] = (ConvertService.ConvertToString(data["type"]) == "RETURN");
                                dr["Numiid"] = ConvertService.ConvertToString(data["product_info"]?["product_id"]);
                                dr["SkuId"] = ConvertService.ConvertToString(data["product_info"]?["sku_id"]);
                                dr["Num"] = ConvertService.ConvertToInt(data["product_info"]?["count"]);
                                // The amount is an integer scaled by 100, so 2590 becomes 25.90.
                                dr["RefundFee"] = (decimal)ConvertService.ConvertToInt(data["refund_info"]?["amount"]?.ToString()) / 100;
                                dr["ExpressNo"] = ConvertService.ConvertToString(data["return_info"]?["waybill_id"]);
                                dr["LogisticsID"] = ConvertService.ConvertToString(data["return_info"]?["delivery_id"]);
                                dr["CompanyName"] = ConvertService.ConvertToString(data["return_info"]?["delivery_name"]);
                                dtOnlineRefund.Rows.Add(dr);
                            }

                        });
                    }
                    catch (Exception ex)
                    {
                        // An error in the list response or in any detail response is logged with
                        // the list page's JSON, then rethrown so that Download records the
                        // failure.
                        Log.SaveLog("退款单json解析异常:" + ex.Message + ",JSON信息:" + resultJson);
                        throw ex;
                    }
                }
            }
            return dtOnlineRefund;
        }
    }
}
