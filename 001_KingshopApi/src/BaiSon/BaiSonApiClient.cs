/*
 * Resets a retail order so it can be processed again. When the IsSendGoodsByBaiSon option is on,
 * it first asks a remote warehouse service to cancel the order's bill through ewms.billcancel.set.
 * It then optionally cancels the electronic waybill through the platform class chosen by
 * KS2_ExpressEBill.Feature, and finally has the data layer restore the order. ExecuteApi builds
 * the signed request: GetJsonString packs the business parameters into bizdata, GetSign hashes the
 * sorted parameters, and DoPost sends them as a form post. The connection fields are loaded inside
 * RestoreRetailOrder, so ExecuteApi depends on that having run first on the same instance.
 */
using Kingshop.Api.CaiNiao;
using Kingshop.Api.Central;
using Kingshop.Api.Jingdong;
using Kingshop.Api.Taobao;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web.Security;
using System.Web;
using Kingshop.Api.PinDuoDuo;

namespace Kingshop.Api.BaiSon
{
    public class BaiSonApiClient
    {
        /// <summary>
        /// Empty until RestoreRetailOrder reads them from options. ExecuteApi, GetSign and DoPost
        /// read these instance fields instead of taking them as parameters.
        /// </summary>
        String _url = "";
        String _accesskey = "";
        String _appSecret = "";
        private KS2_RetailOrderProcess dalP = new KS2_RetailOrderProcess();
        private KS2_Options dalOP = new KS2_Options();

        /// <summary>
        /// With isKeepExpressNo true and isRestoreOrder false, this overload only runs the remote
        /// bill cancellation step and then returns an empty string. The waybill and the local order
        /// are left untouched.
        /// </summary>
        public string RestoreRetailOrder(string strRetailOrderID)
        {
            return RestoreRetailOrder(strRetailOrderID, "ToolSystem", true, false);
        }

        /// <summary>
        /// isKeepExpressNo=false=不保留=取消订单并重置运单号
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="UserNo"></param>
        /// <param name="isKeepExpressNo"></param>
        /// <returns></returns>
        public string RestoreRetailOrder(string RetailOrderID, string UserNo, bool isKeepExpressNo)
        {
            // Always restores the local order after the optional waybill cancellation.
            return RestoreRetailOrder(RetailOrderID, UserNo, isKeepExpressNo, true);
        }

        /// <summary>
        /// 重置订单，可取消面单，可取消订单，可以不回滚当前订单的度相关状态（面单，订单等）
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="UserNo"></param>
        /// <param name="isKeepExpressNo"></param>
        /// <param name="isRestoreOrder"></param>
        /// <returns></returns>
        public string RestoreRetailOrder(string RetailOrderID, string UserNo, bool isKeepExpressNo, bool isRestoreOrder)
        {
            // Becomes true only when this call actually cancelled the remote bill. If a later step
            // fails or throws, that success is recorded in ApiCallResult, so a retry skips the
            // remote cancellation.
            bool blisSuccess = false;
            ApiCallResult _calllog = new ApiCallResult();
            string orderSnNew = string.Empty;
            bool calllogExists = false;

            // When the option is off, the remote step is skipped entirely and control goes
            // straight to the waybill and restore steps.
            if (CommonExtend.ConvertService.ConvertToBool(dalOP.GetOptionsData("IsSendGoodsByBaiSon")))
            {
                try
                {
                    _url = dalOP.GetOptionsData("BaiSonServiceUrl");
                    if (string.IsNullOrEmpty(_url)) { return "未指定BaiSonAPI地址：在Options.name = 'BaiSonServiceUrl'"; }
                    _accesskey = dalOP.GetOptionsData("BaiSonServiceAccessKey");
                    if (string.IsNullOrEmpty(_accesskey)) { return "未指定BaiSonAPI访问者唯一标识：在Options.name = 'BaiSonServiceAccessKey'"; }
                    _appSecret = dalOP.GetOptionsData("BaiSonServiceAppSecret");

                    calllogExists = Tool.ExistsTable("ApiCallResult");
                    // Only these operator statuses may be reset. Any other status, for example 5,
                    // returns the refusal message before anything is cancelled.
                    List<int> canResetStatus = new List<int> { 0, 1, 2, 3, 4, 6 };
                    int operatorStatusID = dalP.GetOperatorStatusID(RetailOrderID);
                    if (canResetStatus.Exists(m => m == operatorStatusID))
                    {
                        orderSnNew = dalP.GetOrderSnNew(RetailOrderID);
                        // With no warehouse bill number, there is nothing to cancel remotely. The
                        // case is only logged, and the local steps still run.
                        if (!string.IsNullOrEmpty(orderSnNew))
                        {
                            // The remote cancellation runs only when the ApiCallResult table
                            // exists and holds no row for this order and bill number. Without the
                            // table, the remote call is never made.
                            if (calllogExists && !_calllog.Exists("KS2_RetailOrder", RetailOrderID, "", orderSnNew))
                            {
                                string strMsg;
                                if (!this.EwmsBillCancelSet(orderSnNew, out strMsg))
                                {
                                    return string.Format("百胜API不允许订单取消，单号：{0}，消息：{1}", orderSnNew, strMsg);
                                }
                                blisSuccess = true;
                            }
                        }
                        else
                        {
                            CommonExtend.Log.SaveLog("订单还原",string.Format("订单号：{0}，orderSnNew：null", RetailOrderID));
                        }
                    } else {
                        return "已发货的零售订单不能重置状态";
                    }
                }
                catch (Exception ex)
                {
                    return "调用百胜API出现异常，异常信息为：" + ex.Message;
                }
            }

            try
            {
                // false cancels the waybill and then uses RestoreRetailOrder. true keeps the
                // waybill and uses RestoreRetailOrder2.
                if (!isKeepExpressNo)
                {
                    var dtAlpha = Tool.GetDataTable("KS2_ExpressEBill", "RetailOrderID", RetailOrderID);
                    Entity.ApiResult unAlphaResult = null;

                    // With no waybill row, nothing is cancelled and the order is restored
                    // directly.
                    if (dtAlpha != null && dtAlpha.Rows.Count > 0)
                    {
                        // 如果是京东
                        string _courierName = dtAlpha.Rows[0]["Feature"].ToString();

                        if (_courierName == "JDAlpha")
                        {
                            unAlphaResult = new Jingdong.ExpressEBill().UnBindAlphaWayBill(UserNo, RetailOrderID);
                        }
                        else if (_courierName == "CaiNiao")
                        {
                            unAlphaResult = new Api.CaiNiao.ExpressEBill().CancelWaybill(RetailOrderID);
                        }
                        else if (_courierName == "VIP" || _courierName == "VIP_JSON" || _courierName == "VIP_HTML")
                        {
                            // 如果是唯品会
                            unAlphaResult = new Entity.ApiResult() { Code = 0 };
                        }
                        else if (_courierName == "PinDuoDuo")
                        {
                            // 如果是拼多多
                            unAlphaResult = new PinDuoDuo.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "DHL")
                        {
                            unAlphaResult = new Entity.ApiResult() { Code = 0 };
                        }
                        else if (_courierName == "DouDian")//抖音电子面单
                        {
                            unAlphaResult = new DouDianExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if(_courierName== "KuaiShou")
                        {
                            unAlphaResult = new KuaiShouExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "VIPMarketPlace")
                        {
                            unAlphaResult = new Kingshop.Api.VIPMarketPlace.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "SFUnitedStoreAPI")
                        {
                            unAlphaResult = new Kingshop.Api.SF.ExpressEBill().SFUnitedStoreCancelWaybill(RetailOrderID);
                        }
                        else if (_courierName == "YundaAPI")
                        {
                            unAlphaResult = new Kingshop.Api.Yunda.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "ZTOAPI")
                        {
                            unAlphaResult = new Kingshop.Api.ZTO.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "WeixinVideoShop")
                        {
                            unAlphaResult = new Kingshop.Api.WeixinVideoShop.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if(_courierName== "XiaoHongShu")
                        {
                            unAlphaResult = new XiaoHongShu.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if (_courierName == "AiKuCun")
                        {
                            unAlphaResult = new Api.AiKuCun.ExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else if(_courierName == "YouzanWeixinVideoShop")
                        {
                            unAlphaResult = new YouZanWxVideoExpressEBill().CancelWayBill(RetailOrderID, UserNo);
                        }
                        else
                        {
                            unAlphaResult = new Taobao.ExpressEBill().CaiNiao_CancelWayCode(RetailOrderID);
                        }
                        // Any non-empty Msg counts as failure, even when Code is 0.
                        if (unAlphaResult.Code != 0 || !string.IsNullOrEmpty(unAlphaResult.Msg))
                        {
                            // Records the remote cancellation that already succeeded, so a retry
                            // does not call the remote service again, then reports the waybill
                            // failure.
                            if (blisSuccess && calllogExists)
                            {
                                _calllog.Insert("KS2_RetailOrder", RetailOrderID, "", orderSnNew);
                            }
                            return "撤销电子面单失败，" + unAlphaResult.Msg;
                        }
                    }

                    if (isRestoreOrder)
                    {
                        return dalP.RestoreRetailOrder(RetailOrderID, UserNo);
                    }
                    else {
                        return string.Empty;
                    }
                }
                else
                {
                    if (isRestoreOrder)
                    {
                        return dalP.RestoreRetailOrder2(RetailOrderID, UserNo);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // Same bookkeeping as the waybill failure path, after which the original exception
                // propagates unchanged.
                if (blisSuccess && calllogExists)
                {
                    _calllog.Insert("KS2_RetailOrder", RetailOrderID, "", orderSnNew);
                }
                throw;
            }

        }

        /// <summary>
        /// Returns true only when the response flag is "ACK" and data is not the empty-input-stream
        /// text. On success, msg keeps the raw response. On failure, msg is replaced by a prefixed
        /// copy of the data node.
        /// </summary>
        private bool EwmsBillCancelSet(string orderSnNew, out string msg)
        {
            bool blSuccess = false;

            //目标地址接口服务名
            string strMethod = "ewms.billcancel.set";

            IDictionary<string, object> paramKeyValues = new Dictionary<string, object>();
            paramKeyValues.Add("bill_type", "order.normal");
            paramKeyValues.Add("bill_code", orderSnNew);//仓储系统订单流水号

            msg = this.ExecuteApi(strMethod, paramKeyValues);
            CommonExtend.Log.SaveLog("订单还原", string.Format("orderSnNew：{0}，API返回值：{1}", orderSnNew, msg));
            // The response must parse to a JSON object. Anything else throws here, and
            // RestoreRetailOrder's first catch turns that into a message.
            JObject json = (JObject)JsonConvert.DeserializeObject(msg);
            if (json["flag"] != null && json["flag"].ToString() == "ACK" && (json["data"] ?? (JToken)string.Empty).ToString() != "输入流长度为0")
            {
                blSuccess = true;
            }
            else
            {
                msg = "BaiSonAPI“ewms.billcancel.set”不允许取消订单，异常信息为：" + (json["data"] == null ? string.Empty : json["data"].ToString());
            }
            return blSuccess;
        }


        /// <summary>
        /// Adds the access key, service name, local timestamp and version, with the business data
        /// as one JSON string in bizdata. The raw response body is returned for the caller to
        /// parse.
        /// </summary>
        public String ExecuteApi(String method, IDictionary<String, Object> paramKeyValues)
        {
            IDictionary<string, string> paramMd5 = new Dictionary<string, string>();
            paramMd5.Add("accesskey", this._accesskey);
            paramMd5.Add("service", method);
            paramMd5.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            paramMd5.Add("v", "1.0");

            paramMd5.Add("bizdata", this.GetJsonString(paramKeyValues));
            return DoPost(_url, paramMd5);
        }

        /// <summary>
        /// Builds a flat JSON object in which every value is written as a quoted string. For
        /// example, bill_type=order.normal and bill_code=X1 give
        /// {"bill_type":"order.normal","bill_code":"X1"}. A null or empty dictionary gives an empty
        /// string.
        /// </summary>
        private String GetJsonString(IDictionary<String, Object> paramKeyValues)
        {
            if (paramKeyValues == null || paramKeyValues.Count == 0)
            {
                return String.Empty;
            }
            StringBuilder jsonBuilder = new StringBuilder();
            jsonBuilder.Append("{");
            foreach (KeyValuePair<string, object> keyValue in paramKeyValues)
            {
                jsonBuilder.AppendFormat("\"{0}\":\"{1}\",", keyValue.Key, keyValue.Value);
            }
            // Drops the comma left after the last pair.
            jsonBuilder.Length--;
            jsonBuilder.Append("}");
            return jsonBuilder.ToString();
        }

        /// <summary>
        /// 组装请求参数
        /// </summary>
        /// <param name="data"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        private String GetSign(IDictionary<string, string> data, string secret)
        {
            // The signature is MD5 of secret + key1value1 + key2value2 + … + secret, with pairs
            // taken in SortedDictionary key order and unencoded values. For secret S with
            // accesskey=a and v=1.0 only, the input is "Saccesskeyav1.0S". Pairs with an empty key
            // are skipped.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            StringBuilder query = new StringBuilder(secret);
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!String.IsNullOrEmpty(key))
                {
                    query.Append(key).Append(value);
                }
            }
            query.Append(secret);

            // HashPasswordForStoringInConfigFile returns the digest as uppercase hexadecimal.
            string tempStr = FormsAuthentication.HashPasswordForStoringInConfigFile(query.ToString(), "MD5");

            return tempStr;
        }

        /// <summary>
        /// 发送Post消息
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private String DoPost(string url, IDictionary<string, string> data)
        {
            //组装请求参数
            string signResult = this.GetSign(data, _appSecret);

            // Body order follows the dictionary, not the sorted order. The server can still check
            // the signature, because the sign is computed over the sorted pairs.
            StringBuilder sbParams = new StringBuilder();
            foreach (KeyValuePair<string, string> p in data)
            {
                sbParams.AppendFormat("{0}={1}&", p.Key, HttpUtility.UrlEncode(p.Value));
            }
            sbParams.AppendFormat("{0}={1}", "sign", HttpUtility.UrlEncode(signResult));
            string postBody = sbParams.ToString();

            //请求开始
            WebClient myWebClient = new WebClient();
            myWebClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            // ASCII is enough here, because UrlEncode turns every non-ASCII character into percent
            // escapes.
            byte[] postData = System.Text.Encoding.ASCII.GetBytes(postBody);
            byte[] responseData = myWebClient.UploadData(url, "POST", postData);
            // The reply is decoded as UTF-8 whatever the response headers say.
            string promotion = Encoding.UTF8.GetString(responseData);
            return promotion;
        }
    }
}
