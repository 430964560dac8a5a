/*
 * Sends AiKuCun shipment confirmations for one package of a retail order. DeliverySend loads the
 * order and the goods tied to the e-order, then decides whether goods IDs must be listed. It maps
 * the internal logistics ID to the platform's carrier code and calls the lazily built ApiClient2,
 * choosing DeliveryApi or DeliveryApi_V2 by the e-order prefix. A response without success=true is
 * turned into an exception. The finally block writes an upload log on both outcomes. Whole-order
 * delivery is reported as unsupported.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Data;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.AiKuCun
{
    public class Delivery : IDelivery
    {
        /// <summary>
        /// Shop record whose KSCustomer_ID is used to build ApiClient2.
        /// </summary>
        Kingshop.Entity.KSCustomerEx ksCustomer_ID;

        public Delivery(Kingshop.Entity.KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }

        /// <summary>
        /// Api客户端
        /// </summary>
        private Torvoza.Kingshop.Api.AiKuCun.ApiClient2 _apiClient;

        /// <summary>
        /// Api客户端
        /// </summary>
        private Torvoza.Kingshop.Api.AiKuCun.ApiClient2 apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    // Created on first use and reused for every later call on this Delivery
                    // instance.
                    _apiClient = new Torvoza.Kingshop.Api.AiKuCun.ApiClient2(ksCustomer_ID.KSCustomer_ID);
                }
                return _apiClient;
            }
        }
        /// <summary>
        /// 单个包裹发货
        /// </summary>
        /// <param name="info"></param>
        public Kingshop.Entity.ApiResult DeliverySend(Kingshop.Entity.DeliveryInfo info)
        {
            Kingshop.Dal.KS2_Delivery dalKS2_Delivery = new KS2_Delivery();
            Entity.ApiResult retailOrderProcessResult = new Entity.ApiResult();
            bool result = true;
            string errorDes = "";

            try
            {
                //发货有关信息
                DataTable dtRetailOrder = Kingshop.Dal.Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);
                // Code and Msg are set, but the exception is rethrown by the catch below, so the
                // caller receives the exception rather than this result. The finally block still
                // logs a failure.
                if (dtRetailOrder.Rows.Count == 0)
                {
                    retailOrderProcessResult.Code = -1;
                    retailOrderProcessResult.Msg = "找不到符合的订单";
                    throw new Exception("找不到符合的订单");
                }
                //发货货品信息
                DataSet dsDeliveryGoods = dalKS2_Delivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID);
                if (dsDeliveryGoods.Tables[0].Rows.Count <= 0)
                {
                    retailOrderProcessResult.Code = -1;
                    retailOrderProcessResult.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }
                //包裹发货单
                int IsDeliveryRetailOrder = 0;//注意这里与淘宝相反 如果是0=多个包裹，表示否  如果是1=一个包裹，表示是
                // A positive count switches to 1, which makes the code below collect the goods IDs
                // to send. With 0 the lists stay empty.
                if (dalKS2_Delivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID(info.RetailOrderID) > 0)
                {
                    IsDeliveryRetailOrder = 1;
                }
                // Table 1 of the logistics record holds platform mappings; PlatformID 30 is the
                // same value ExpressEBill uses for AiKuCun. Without a match, the raw LogisticsID
                // is sent as the carrier name.
                DataTable dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                DataRow[] dr = dt.Select("PlatformID=30");
                string expressName = info.LogisticsID;
                if (dr.Length > 0)
                {
                    expressName = dr[0]["PlatformCode"].ToString();
                }

                string activityID = Torvoza.Core.ConvertService.ConvertToString(dtRetailOrder.Rows[0]["ActivityID"]);
                string msg;

                // E-order IDs starting with "AD" send goods IDs only. Other IDs send (goods ID,
                // quantity) pairs and skip rows with an empty ID or a quantity of 0 or less. For
                // example, rows (G1,2), (G2,0) and ("",1) yield only (G1,2).
                if (info.EOrderID.StartsWith("AD"))
                {
                    List<string> lstOrderGoodsId = new List<string>();
                    if (IsDeliveryRetailOrder == 1)
                    {
                        foreach (DataRow drDeliveryGoods in dsDeliveryGoods.Tables[0].Rows)
                        {
                            string onlineOrderGoodsID = Torvoza.Core.ConvertService.ConvertToString(drDeliveryGoods["EOrderGoodsID"]);
                            if (!string.IsNullOrEmpty(onlineOrderGoodsID))
                            {
                                lstOrderGoodsId.Add(onlineOrderGoodsID);
                            }
                        }
                    }

                    msg = apiClient.DeliveryApi(info.EOrderID, lstOrderGoodsId, expressName, info.ExpressNo, IsDeliveryRetailOrder, "");
                }
                else
                {
                    List<Tuple<string, int>> lstOrderGoodsId = new List<Tuple<string, int>>();
                    if (IsDeliveryRetailOrder == 1)
                    {
                        foreach (DataRow drDeliveryGoods in dsDeliveryGoods.Tables[0].Rows)
                        {
                            string onlineOrderGoodsID = Torvoza.Core.ConvertService.ConvertToString(drDeliveryGoods["EOrderGoodsID"]);
                            int qty = Torvoza.Core.ConvertService.ConvertToInt(drDeliveryGoods["Quantity"]);
                            if (!string.IsNullOrEmpty(onlineOrderGoodsID) && qty > 0)
                            {
                                lstOrderGoodsId.Add(new Tuple<string, int>(onlineOrderGoodsID, qty));
                            }
                        }
                    }

                    msg = apiClient.DeliveryApi_V2(info.EOrderID, lstOrderGoodsId, expressName, info.ExpressNo, IsDeliveryRetailOrder, "");
                }

                Entity.ApiResult objApiResult = new Entity.ApiResult();
                // Only success and message are read from the parsed reply; code and rs_id are
                // mapped but not used later.
                var model = UstomConvert.JsonToAnonymousType(msg, new { message = "", success = false, code = "", rs_id = "" });

                if (model.success)
                {
                    objApiResult.Code = 1;
                }
                else
                {
                    // The raw response is saved under "爱库存-Delivery" before the failure is raised.
                    Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存-Delivery", msg);
                    objApiResult.Code = -1;

                    retailOrderProcessResult.Code = -1;
                    retailOrderProcessResult.Msg = model.message;
                }

                if (!model.success)
                {
                    result = false;
                    string failMessage = string.Format("爱库存发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}", info.EOrderID, model.message, expressName, info.ExpressNo);
                    // The message carries the e-order ID, the platform message, the carrier name
                    // and the tracking number, so the exception is self-describing.
                    throw new Exception(failMessage);
                }
                result = true;
            }
            catch (Exception ex)
            {
                // Marks the attempt failed so the finally log records it, then propagates the
                // exception.
                result = false;
                throw ex;
            }
            finally
            {
                //成功失败都需要记日志
                var log = new { strOnlineOrderID = info.EOrderID, strLogisticsID = info.LogisticsID, strExpressNo = info.ExpressNo };
                var strLogs = Newtonsoft.Json.JsonConvert.SerializeObject(log);
                // Runs on success and on every thrown path. It logs the e-order, logistics ID and
                // tracking number as JSON together with the result flag.
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, result, strLogs, errorDes);
            }
            // Reached only on success, returning the ApiResult as constructed. Every failure path
            // throws before this point.
            return retailOrderProcessResult;
        }

        /// <summary>
        /// 上传物流单号
        /// </summary>
        /// <param name="info"></param>
        public void WaybillSend(Kingshop.Entity.DeliveryInfo info)
        {
        }

        /// <summary>
        /// 整单同一包裹发货
        /// </summary>
        /// <param name="info"></param>
        public Entity.ApiResult WholeOrderDelivery(Entity.DeliveryInfo info)
        {
            // Never calls the API; it always answers with code -500 and a fixed message.
            Entity.ApiResult apiResult = new Entity.ApiResult()
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货"
            };

            return apiResult;
        }
    }
}
