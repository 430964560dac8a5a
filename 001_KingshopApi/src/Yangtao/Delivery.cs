/*
 * Pushes shipment details for a retail order to the platform through ApiClient. DeliverySend
 * checks that the order exists locally and loads its lines for the retail order and online order
 * pair. It maps the logistics code for PlatformID 31, builds one detail entry per line, refreshes
 * the token, then posts the entries. Failures are logged and rethrown to the caller, and the
 * finally block always writes the upload log. GetErrorMsg reads a different reply shape with
 * result and status nodes.
 */
namespace Kingshop.Api.Yangtao
{
    using Kingshop.Dal;
    using Kingshop.Entity;
    using Kingshop.IApi;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Torvoza.Core;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    public class Delivery : IDelivery
    {
        /// <summary>
        /// Created on first access through apiClient, then reused for the life of this object.
        /// </summary>
        private ApiClient _apiClient = null;
        private KSCustomerEx KSCustomerEx;

        public Delivery(KSCustomerEx ksCustomer_ID)
        {
            this.KSCustomerEx = ksCustomer_ID;
        }
        private ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(KSCustomerEx);
                }
                return _apiClient;
            }
        }
        /// <summary>
        /// 桃宝/洋葱发货通知
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            #region 初始化参数 
            KS2_Delivery kS2_Delivery = new KS2_Delivery();
            ApiResult result = new ApiResult();
            result.Code = 1;
            // isSuccess and errtxt feed the upload log. errtxt holds the raw reply, or after a
            // failure the exception text followed by that reply.
            bool isSuccess = true;
            string errtxt = "";
            #endregion
            try
            {
                #region 取数据
                DataTable dt_RetailOrder = Kingshop.Dal.Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);
                if (dt_RetailOrder.Rows.Count == 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到符合的订单";
                    // The catch below overwrites Code and Msg and rethrows, so callers see this as
                    // an exception rather than as the returned result.
                    throw new Exception("找不到符合的订单");
                }
                DataSet ds_uploadOrders = kS2_Delivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID);
                if (!(ds_uploadOrders.Tables[0].Rows.Count > 0))
                {
                    result.Code = -1;
                    result.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }
                string goodstype = "1";//正品
                if (kS2_Delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID(info.RetailOrderID) > 0)
                {
                    goodstype = "2";//赠品
                }
                //平台物流公司编码
                DataTable dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                // The PlatformCode from the row for PlatformID 31 is used when one exists;
                // otherwise the raw LogisticsID is sent.
                DataRow[] xml_row = dt.Select("PlatformID=31");
                string expressName = info.LogisticsID;
                if (xml_row.Length > 0)
                {
                    expressName = xml_row[0]["PlatformCode"].ToString();
                }
               
                List<Object> list = new List<Object>();
                foreach (DataRow dr in ds_uploadOrders.Tables[0].Rows)
                {
                    string quantity = ConvertService.ConvertToString(dr["Quantity"]);
                    // Each order line becomes one detail entry. The company code is lower-cased
                    // and the quantity is sent as text, so Quantity 2 gives deliveryQuantity "2".
                    list.Add(new
                    {
                        detailId = ConvertService.ConvertToString(dr["EOrderGoodsID"]),/*主订单编号*/
                        deliveryCompanyCode = ConvertService.ConvertToString(expressName.ToLower()).ToString(),/*物流编码*/
                        deliveryCompanyName = ConvertService.ConvertToString(info.LogisticsName),/*物流名称*/
                        deliveryNum = info.ExpressNo,/*面单号*/
                        deliveryQuantity = quantity/*实际发货数量*/
                    });
                }
                // Serialising and parsing back gives a JObject whose detail array is later passed
                // to the client as JSON text.
                string listStr = JsonConvert.SerializeObject(new { detail = list });
                JObject listObj = (JObject)JsonConvert.DeserializeObject(listStr);
                #endregion
                #region 插入日志表
                StringBuilder logBuilder = new StringBuilder();
                logBuilder.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]开始店铺[" + this.KSCustomerEx.KSCustomer_ID + "]发货,洋桃(洋葱)平台订单");
                #endregion
                #region 判断Token
               
                string checkTokenMarg = "";
                // Any text other than the success word stops the push, with that text as the
                // error.
                checkTokenMarg = YangtaoEntity.RefreshToken(this.KSCustomerEx.KSCustomer_ID, this.KSCustomerEx);
                if (checkTokenMarg != "成功")
                {
                    result.Code = -1;
                    result.Msg = checkTokenMarg;
                    throw new Exception(checkTokenMarg);
                }
                #endregion
                CommonExtend.Log.SaveLog("洋桃(洋葱):Delivery.DeliverySend", logBuilder.ToString());
                // Sends the online order ID and the detail array as JSON text; the raw reply is
                // kept in errtxt for the log.
                string responseXml = apiClient.Delivery(info.EOrderID, listObj["detail"].ToString());

                errtxt = responseXml;
                
                JObject resultObj = JsonConvert.DeserializeObject(responseXml) as JObject;
                // A reply counts as success only when success is true and code is "100". Any other
                // reply, a missing code included, throws with the platform's message.
                if (ConvertService.ConvertToBool(resultObj["success"]) == true && ConvertService.ConvertToString(resultObj["code"]) == "100")
                {
                }
                else
                {
                    isSuccess = false;
                    string errmsg = string.Format("洋桃发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}", info.EOrderID, ConvertService.ConvertToString(resultObj["message"]), expressName, info.ExpressNo);
                    result.Code = -1;
                    result.Msg = errmsg;
                    throw new Exception(errmsg);

                }
            }
            catch (Exception ex)
            {
                // Logs the exception together with the raw reply and rethrows, so the result is
                // returned only on success.
                isSuccess = false;
                var errtxt_s = errtxt;
                errtxt = ex.ToString() + "\n 返回数据:" + errtxt_s;
                result.Code = -1;
                result.Msg = errtxt;
                CommonExtend.Log.SaveLog("Yangtao.DeliverySend",   errtxt);
                throw;
            }
            finally
            {
                // Runs on every path and logs the order ID, logistics ID and waybill number with
                // the success flag and errtxt.
                object obj = new { Orderid = info.EOrderID, LogisticsID = info.LogisticsID, ExpressNo = info.ExpressNo };
                string logInfo = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                kS2_Delivery.InsertOrderStatusUploadLog(info.EOrderID, isSuccess, logInfo,errtxt); 
            }

            return result;
        }

        public void WaybillSend(DeliveryInfo info)
        {
        }


        /// <summary>
        /// Whole-order single-package shipping is not offered; callers always get Code -500.
        /// </summary>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            ApiResult result = new ApiResult()
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货"
            };
            return result;
        }
        /// <summary>
        /// 返回值成功返回空字符串,错误返回错误信息
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            // Checks run in order: the result node, the status node, status.code equal to
            // "0000000", then hasShipSuccess. The first failing check returns its message, so code
            // "E1" with msg "bad" gives "E1:bad"; an empty string means success.
            String result = "";
            JObject resultObj = JsonConvert.DeserializeObject(Json) as JObject;

            if (resultObj["result"] == null)
            {
                result = "不包含结点“result”";
                return result;
            }
            if (resultObj["status"] == null)
            {
                result = "不包含结点“status”";
                return result;
            }
            if (ConvertService.ConvertToString(resultObj["status"]["code"]) != "0000000")//错误
            {
                result = ConvertService.ConvertToString(resultObj["status"]["code"]) + ":" + ConvertService.ConvertToString(resultObj["status"]["msg"]);
                return result;
            }
            // A missing hasShipSuccess counts as success; only an explicit false produces an
            // error.
            if (resultObj["result"]["data"]["hasShipSuccess"] != null)
            {
                if (ConvertService.ConvertToBool(resultObj["result"]["data"]["hasShipSuccess"]) == false)
                {
                    result = (ConvertService.ConvertToString(resultObj["status"]["code"]) + ":" + ConvertService.ConvertToString(resultObj["status"]["msg"]) + " hasShipSuccess:" + resultObj["result"]["data"]["hasShipSuccess"]?.ToString());
                    return result;
                }
            }
            return result;
        }
    }
}
