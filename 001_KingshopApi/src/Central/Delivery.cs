/*
 * Sends shipment details for a local retail order to the central API through ApiClient, which
 * passes them on to the online shop platform. DeliverySend and WholeOrderDelivery follow the same
 * steps. They load the order header and may call DeliveryJudgeOnlineStatus to stop shipping when
 * the online order has an open refund or after-sale, or is closed. They then build a
 * SendOrderRequest from the goods rows, leaving out gifts and rows that a platform rule excludes,
 * send it, and read the JSON reply. Exchange and resend orders go to separate senders. Option
 * flags are read once in the constructor, and status-mapping tables are cached in fields on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System.Web;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;
using CommonExtend;

namespace Kingshop.Api.Central
{
    public class Delivery : IDelivery
    {
        /// <summary>
        /// Customer context; its KSCustomer_ID, PlatformID and PlatformCode drive nearly every
        /// branch below.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Refund-status mapping cache; GetRefundStatus fills it on first use with the rows for the
        /// platform id of that first call and reuses it for every later call on this instance.
        /// </summary>
        public DataTable KS2_RefundStatusMapping { get; set; }
        /// <summary>
        /// Order-status mapping cache; GetOrderStatusID loads it once from KS2_OrderStatus for the
        /// platform of its first call, and it is reloaded only if something sets it back to null.
        /// </summary>
        public DataTable KS2_PlatformDataMapping = null;
        //本地开启了退款商品可以扫描的商品
        readonly bool _deliveryRefundGoodsCanSorting;
        ///开启了多点在线订单发货
        readonly bool isMultiPointOnlineGoods;
        //开启了有赞物流商品发货
        bool isOpenYouZanChain;
        //开启融合微店
        readonly bool isFusionCabin;
        //开启小店平台关闭订单轨迹回传服务
        readonly bool _closedOrderTraceService;
        //换货换状态
        private DataTable dtExchangeStatus;
        //补发换状态
        private DataTable dtResendStatus;

        /// <summary>
        /// Client for the central API, built from the same customer context, so every call made
        /// through it is scoped to this shop.
        /// </summary>
        private ApiClient _apiClient;
        /// <summary> 初始化Fgs中台物流操作接口 </summary>
        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            // All option flags are read once here, so a setting changed after this instance is
            // built is not seen until a new Delivery is created.
            var optData = new KS2_Options();
            _closedOrderTraceService = CommonExtend.ConvertService.ConvertToBool(optData.GetOptionsData(ksCustomerEx.KSCustomer_ID,
                "KS2_ClosedOrderTraceService"));
            // 有赞平台的才需要判断这两盒
            if (ksCustomerEx.PlatformID == (int)PlatformType.Youzan)
            {
                // 开启了多点在线订单发货
                if (optData.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.多点表示在线订单发货) && optData.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.在线订单发货服务))
                {
                    // Needs both multi-point and online-order-delivery options; because the next
                    // test is an else-if, isOpenYouZanChain stays false whenever this flag is set.
                    isMultiPointOnlineGoods = true;
                }
                // 开启了有赞物流商品发货
                else if (optData.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.有赞物流商品发货))
                {
                    // Only used in DeliverySend, and only together with isFusionCabin, to decide
                    // whether to look for a merged retail order id.
                    isOpenYouZanChain = true;
                }
                //开启怕三平台和有赞平台融合微店
                isFusionCabin = ConvertService.ConvertToBool(optData.GetThirdPlatformOptionsData(ksCustomerEx.KSCustomer_ID, "IsYouzanFusionCabin"));
            }
            // Read for every platform; DeliveryJudgeOnlineStatus uses it to let WAIT_SELLER_AGREE
            // items through on platforms other than XiaoDian.
            _deliveryRefundGoodsCanSorting = ConvertService.ConvertToBool(optData.GetOptionsData(ksCustomerEx.KSCustomer_ID, "KS2_RefundGoodsCanSorting"));
        }

        #region 方法

        /// <summary> 订单发货 发送数据到中台 组装数据 </summary>
        /// <param name="info"></param>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            // Code 1 marks success. Early exits for filtered-out goods return this object
            // unchanged, so the caller sees success even though no API call was made.
            var result = new ApiResult()
            {
                Code = 1,
                Msg = ""
            };
            // These locals feed the upload log written in finally; after a send, requestMsg holds
            // the raw response text, not the request.
            bool succeeded = true;
            string requestID = string.Empty;
            string requestMsg = string.Empty;
            string responseMsg = string.Empty;
            bool isTaobaoIgnoreSku = false;
            bool isJingDongCZApi = false;
            bool isOnLineSplitOrder = false;
            // Collects one row per sent sub-order when isTaobaoIgnoreSku is set; it is saved only
            // after the API reply passes the code check.
            var dtSplitTaobao = new DataTable();
            dtSplitTaobao.Columns.Add("EOrderGoodsID", typeof(string));
            dtSplitTaobao.Columns.Add("EOrderId", typeof(string));

            // Despite its name, filled only when isJingDongCZApi is set. Both split tables are
            // saved through SaveDeliverySplitYouZan after a successful reply.
            var dtSplitYouZan = new DataTable();
            dtSplitYouZan.Columns.Add("EOrderGoodsID", typeof(string));
            dtSplitYouZan.Columns.Add("EOrderId", typeof(string));
            dtSplitYouZan.Columns.Add("Outer_Sku_Id", typeof(string));
            dtSplitYouZan.Columns.Add("Refund_Status", typeof(string));
            dtSplitYouZan.Columns.Add("Num", typeof(int));

            KS2_Delivery delivery = new KS2_Delivery();

            KS2_Options dataOptions = new KS2_Options();

            try
            {
                //优先取发货接口的设置，未设置的情况下，再获取抖店设置的
                string tempValue = new KS2_Options().GetOptionsData("KS2_IsSetSplitDelivery");
                bool kS2_IsSetSplitDelivery = (tempValue == "1") || (string.Compare(tempValue, "true", true) == 0);

                // When PlatformCode is one of these third-party warehouse codes, the live status
                // check and the per-platform goods filters are skipped.
                bool isThirdWareHouse = false;  //第三方平台WMS仓储

                if (_ksCustomerEx.PlatformCode == "E3"
                    || _ksCustomerEx.PlatformCode == "weifuyou"
                    || _ksCustomerEx.PlatformCode == "jushuitan"
                    || _ksCustomerEx.PlatformCode == "wangdiantong"
                    || _ksCustomerEx.PlatformCode == "juyi")
                {
                    isThirdWareHouse = true;
                }

                // Only the first header row is read: OrderType picks the exchange or resend path,
                // and SplitRetailOrderID marks a split order.
                DataSet ds = new KS2_Delivery().SelectDeliveryByID(info.RetailOrderID);
                // Returns -1 without calling the API; the finally block still writes an upload-log
                // entry carrying this message.
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到符合的订单";
                    requestMsg = result.Msg;

                    return result;
                }

                // The check runs only for string platform id "36" on non-warehouse shops. Both -2
                // (blocked) and -3 (lookup failed) come back as -2. Any other code, including -1,
                // lets the send go on, and the returned object becomes the result for the rest of
                // the method.
                if (!isThirdWareHouse)
                {
                    // 抖音订单因为进销存目前无法做到多子单合并发货，需要在发货时实时判断下当前平台的状态是否允许
                    if (info.PlatformID == "36")
                    {
                        result = DeliveryJudgeOnlineStatus(info.EOrderID, info.RetailOrderID);
                        if (result.Code == -2 || result.Code == -3)
                        {
                            result.Code = -2;
                            return result;
                        }
                    }
                }

                // OrderType "1" is routed to the exchange senders and "7" to the resend sender.
                // Other platforms with these types fall through to the normal send. Returning from
                // inside try still runs finally, so a routed call leaves two log entries: the
                // sub-method's and this one.
                if (ds.Tables[0].Rows[0]["OrderType"].ToString().Trim() == "1")
                {
                    if (_ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                    {
                        return this.DouDianExchangeSend(info);
                    }
                    else if (_ksCustomerEx.PlatformID == (int)PlatformType.WeiMeng)
                    {
                        return this.WeiMengExchangeSend(info);
                    }
                }
                else if (ds.Tables[0].Rows[0]["OrderType"].ToString().Trim() == "7")
                {
                    if (_ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                    {
                        return this.DouDianResendOrderSend(info);
                    }
                }


                // A non-empty SplitRetailOrderID makes this a split shipment; the flag is sent as
                // isSplit and rejected below for Dw.
                isOnLineSplitOrder = !string.IsNullOrEmpty(ConvertService.ConvertToString(ds.Tables[0].Rows[0]["SplitRetailOrderID"]));
                if (!isOnLineSplitOrder)
                {
                    // 平台是抖店的时候需要检查一下是否还存在未发货的子单
                    if (new int[] { (int)PlatformType.XiaoDian, (int)PlatformType.Kuaishou, (int)PlatformType.Newegg }.Contains(_ksCustomerEx.PlatformID))
                    {
                        // Finds online goods lines with a sub-order id that have no
                        // KS2_SortingTemp row for this order. Any such line means part of the
                        // online order is still unsent, so the shipment is treated as split.
                        var apiCheck = @"select 1 from KS2_RetailOrderGoods A 
                                                         LEFT JOIN KS2_SortingTemp B ON A.AutoID=B.KBAutoID AND ISNULL(A.RefundStatus,'')<>'SUCCESS' 
                                                         where ISNULL(A.EOrderGoodsID,'')<>'' and b.RetailOrderID is null and A.RetailOrderID=@RetailOrderID";
                        bool haveSendGoods = ConvertService.ConvertToBool(Torvoza.Common.Dal.Commons.GetScalar(apiCheck, new Dictionary<string, string>
                        {
                            {"RetailOrderID", info.RetailOrderID }
                        }));

                        if (haveSendGoods)
                        {
                            isOnLineSplitOrder = true;
                        }
                    }
                }

                // Dw does not accept split shipments, so this returns -1 before any goods are
                // built.
                if (isOnLineSplitOrder && _ksCustomerEx.PlatformID == (int)PlatformType.Dw)
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = "得物不支持拆分发货";

                    requestMsg = result.Msg;
                    return result;
                }

                // Both options must match: third-party logistics company "4" and matching rule
                // "1". The flag then drops already-delivered sub-orders and records the sent ones
                // in dtSplitTaobao.
                if (dataOptions.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.第三方物流公司) == "4" && dataOptions.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.第三方物流公司匹配规则) == "1")
                {
                    isTaobaoIgnoreSku = true;
                }

                // Platform id 40 turns on isJingDongCZApi, which filters already-delivered
                // sub-orders like isTaobaoIgnoreSku and fills dtSplitYouZan.
                if (_ksCustomerEx.PlatformID == 40)
                {
                    isJingDongCZApi = true;
                }

                if (_ksCustomerEx.PlatformCode == "E3")
                {
                    // E3 and weifuyou send by retail order id with a mode string ("2" or "1") and
                    // build no goods list; the response text is also used as the log message.
                    responseMsg = _apiClient.DeliverySend(info.RetailOrderID, "2", out requestID);
                    requestMsg = responseMsg;
                }
                else if (_ksCustomerEx.PlatformCode == "weifuyou")
                {
                    responseMsg = _apiClient.DeliverySend(info.RetailOrderID, "1", out requestID);
                    requestMsg = responseMsg;
                }
                else
                {
                    // Goods rows for this retail order and online order; columns read below
                    // include LogisticsID, IsGiftGoods, BarCode, WebBarcodeNum, Quantity and
                    // EOrderGoodsID.
                    DataTable dtGoodsDetail = new KS2_Delivery().GetCentralDeliveryGoodsInfoByRetailOrderID(info.RetailOrderID, info.EOrderID).Tables[0];
                    if (dtGoodsDetail.Rows.Count > 0)
                    {
                        if (isTaobaoIgnoreSku || isJingDongCZApi)
                        {
                            // Drops rows whose sub-order id was already delivered. If nothing is
                            // left, the method returns the success result and sends nothing.
                            dtGoodsDetail = delivery.ExcludeHasDeliveryEOrderGoodsID(dtGoodsDetail, info.EOrderID);
                            if (dtGoodsDetail.Rows.Count <= 0)
                            {
                                return result;
                            }
                        }
                        // Used only to test whether any non-gift row exists; the loop below skips
                        // gifts row by row on its own.
                        var arrRows = dtGoodsDetail.Select("IsGiftGoods=0");
                        // 赠品的话不需要参与到回传发货里面，否则会导致线上品与后台发货的品不一致，然后多子订单时后台明明发的是子单1的品，可能会发货到子单2之类的
                        // 导致订单状态异常，暂时先把所有赠品过滤；如果日后需要的话再加配置放开
                        if (arrRows == null || arrRows.Length == 0)
                        {
                            return result;
                        }

                        // Sends the trace record before the shipment. XiaoDianTraceBatchRecord
                        // logs and swallows its own send errors, so a failed trace never blocks
                        // delivery.
                        if (!_closedOrderTraceService && _ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                        {
                            //批量抖店订单轨迹回传轨迹
                            this.XiaoDianTraceBatchRecord(info.EOrderID, dtGoodsDetail);
                        }

                        // info.LogisticsID wins. When it is blank, the first row's LogisticsID is
                        // taken and kept, and gift rows can supply it too because this step runs
                        // before the gift skip.
                        string LogisticsID = info.LogisticsID;
                        List<SendOrderRequest.RetailOrderData.goodsData> listGoods = new List<SendOrderRequest.RetailOrderData.goodsData>();
                        foreach (DataRow dr in dtGoodsDetail.Rows)
                        {
                            if (string.IsNullOrWhiteSpace(LogisticsID))
                            {
                                LogisticsID = ConvertService.ConvertToString(dr["LogisticsID"]);
                            }

                            var isGiftGoods = ConvertService.ConvertToInt(dr["IsGiftGoods"]);
                            //3.30 新增需求 赠品不需要回传状态，暂时固定淘宝赠品不回传状态，后续根据需求再改。
                            if (isGiftGoods == 1)
                            {
                                continue;
                            }

                            SendOrderRequest.RetailOrderData.goodsData goods = new SendOrderRequest.RetailOrderData.goodsData();
                            // WeiMeng and Newegg, on non-warehouse shops, send the platform spec
                            // code from WebBarcodeNum; all other cases send BarCode.
                            if (!isThirdWareHouse && (_ksCustomerEx.PlatformID == (int)PlatformType.WeiMeng || _ksCustomerEx.PlatformID == (int)PlatformType.Newegg))
                            {
                                //微盟等平台将原条码替换成规格编码
                                goods.sku = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                            }
                            else
                                //其他情况都还是返回原条码
                                goods.sku = ConvertService.ConvertToString(dr["BarCode"]);

                            goods.quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                            goods.subOrderId = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                            // Three exclusions apply to non-warehouse shops only: XiaoDian rows
                            // without a sub-order id, Youzan rows whose sub-order id is already in
                            // the list, and Newegg split rows with a blank sku. Each is logged and
                            // skipped. For example, Youzan rows A (sub 11), B (sub 11) and C (sub
                            // 12) give a list of A and C.
                            if (!isThirdWareHouse && _ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian && string.IsNullOrWhiteSpace(goods.subOrderId))
                            {
                                //抖店，没有子订单号的不回传
                                CommonExtend.Log.SaveLog("更新线上状态",
                                    "子订单号为空，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID + "，条形码：" + goods.sku);
                            }

                            else if (!isThirdWareHouse && _ksCustomerEx.PlatformID == (int)PlatformType.Youzan
                                && listGoods.Where(x => x.subOrderId.Equals(goods.subOrderId)).Count() > 0)
                            {
                                //有赞存在多个子单但是里面的商品已经回传发货过了，这里不能重复上传
                                Torvoza.Common.Dal.Log.Instance.SaveLog("有赞更新线上状态",
                                    "已存在此货品，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID + "，条形码：" + goods.sku);
                            }
                            else if (isOnLineSplitOrder && !isThirdWareHouse && _ksCustomerEx.PlatformID == (int)PlatformType.Newegg && string.IsNullOrWhiteSpace(goods.sku))
                            {
                                //没有规格编码的不回传
                                Torvoza.Common.Dal.Log.Instance.SaveLog("更新线上状态",
                                    "商品规格ID为空，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID + "，条形码：" + goods.sku);
                            }
                            else
                            {
                                // Only rows that reach this branch go into the split tables, so
                                // those tables match exactly what is sent.
                                listGoods.Add(goods);

                                if (isTaobaoIgnoreSku)
                                {
                                    // Array order must match the column order declared above:
                                    // EOrderGoodsID, then EOrderId.
                                    dtSplitTaobao.Rows.Add(new object[] { goods.subOrderId, info.EOrderID });
                                }
                                if (isJingDongCZApi)
                                {
                                    // Outer_Sku_Id and Refund_Status are left blank; Num carries
                                    // the sent quantity.
                                    DataRow dr1 = dtSplitYouZan.NewRow();
                                    dr1["EOrderGoodsID"] = goods.subOrderId;
                                    dr1["EOrderId"] = info.EOrderID;
                                    dr1["Outer_Sku_Id"] = "";
                                    dr1["Refund_Status"] = "";
                                    dr1["Num"] = goods.quantity;
                                    dtSplitYouZan.Rows.Add(dr1);
                                }
                            }
                        }

                        //有货品，但是需要回传和发货的货品全是替换货品或其他需要排除的货品导致没有货品回传的话就不再回传
                        if (!isThirdWareHouse && new int[] { (int)PlatformType.Youzan, (int)PlatformType.XiaoDian, (int)PlatformType.Newegg }.Contains(_ksCustomerEx.PlatformID) && !(listGoods.Count > 0))
                        {
                            // Reached when Youzan, XiaoDian or Newegg rows were all filtered out.
                            // It returns the unchanged success result without an API call.
                            CommonExtend.Log.SaveLog("更新线上状态", "没有匹配的货品数据，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID);
                            return result;
                        }

                        // 微盟物流单号都要小写，否则物流无法正常反写
                        LogisticsID = _ksCustomerEx.PlatformID == (int)PlatformType.WeiMeng
                            || _ksCustomerEx.PlatformID == (int)PlatformType.DunHuang
                            || _ksCustomerEx.PlatformCode == "youzan" ? info.LogisticsID.ToLower() : LogisticsID;
                        // For WeiMeng, DunHuang or PlatformCode "youzan", the lowercase value is
                        // taken from info.LogisticsID, so any row-level fallback picked up in the
                        // loop is not used there. A single RetailOrderData entry carries all goods
                        // under one logistics id and tracking number.
                        List<SendOrderRequest.RetailOrderData> listRetailOrderData = new List<SendOrderRequest.RetailOrderData>();
                        listRetailOrderData.Add(new SendOrderRequest.RetailOrderData { logisticsId = LogisticsID, trackingNo = info.ExpressNo, goodsDetailData = listGoods });

                        //开启有赞融合微店平台
                        string newRetailOrderId = info.RetailOrderID;
                        // Fusion-shop path. When the header has no EOrderID (or isTaobaoIgnoreSku
                        // is set), the code looks for another retail order holding the first sent
                        // sub-order id and sends that order's id instead. For example, sending
                        // R200 whose first sub-order S1 also sits in R150 sends retailOrderId
                        // R150.
                        if (isOpenYouZanChain && isFusionCabin && listGoods.Count > 0)
                        {
                            if ((!ds.Tables[0].Columns.Contains("EOrderID") || string.IsNullOrWhiteSpace(ds.Tables[0].Rows[0]["EOrderID"].ToString()))
                                || isTaobaoIgnoreSku)
                            {
                                //先查询是不是合单发货导致的多个零售订单
                                var dtMergerInfo = Tool.GetTableALLData("SELECT TOP (1) A.RetailOrderID FROM KS2_RetailOrderGoods A WHERE A.EOrderGoodsID = '" + EscapeSql(listGoods[0].subOrderId) + "' AND A.RetailOrderID <> '" + EscapeSql(newRetailOrderId) + "' ORDER BY A.RetailOrderID ASC");
                                if (dtMergerInfo != null && dtMergerInfo.Rows.Count > 0)
                                {
                                    newRetailOrderId = ConvertService.ConvertToString(dtMergerInfo.Rows[0]["RetailOrderID"]);
                                }
                            }
                        }
                        // orderId is the online order id and retailOrderId the local one, possibly
                        // replaced by the merged id found above.
                        var sendData = new SendOrderRequest()
                        {
                            retailOrderId = newRetailOrderId,
                            sendData = listRetailOrderData
                        };
                        //三方ERP
                        sendData.platformCode = _ksCustomerEx.PlatformCode;
                        sendData.orderId = info.EOrderID;
                        sendData.isSplit = isOnLineSplitOrder;
                        // Only Dw needs a request type, which ApiClient supplies.
                        if (_ksCustomerEx.PlatformID == (int)PlatformType.Dw)
                        {
                            sendData.type = _apiClient.GetDeWuRequestType();
                        }

                        // The returned text is the central API reply; requestID comes back through
                        // the out parameter for the log.
                        responseMsg = _apiClient.OrderSend(sendData, out requestID);
                        requestMsg = responseMsg;
                    }
                    else
                    {
                        succeeded = false; result.Code = -1;
                        result.Msg = "未找到可以同步的货品";
                        requestMsg = result.Msg;
                        return result;
                    }
                }

                // An empty reply counts as success. A reply whose "code" is anything but "0" gives
                // -1 with its "message", or an empty message when that field is absent.
                if (!string.IsNullOrWhiteSpace(responseMsg))
                {
                    var msg = JsonConvert.DeserializeObject(responseMsg);
                    var msgInfo = msg as Newtonsoft.Json.Linq.JObject;
                    if (msgInfo["code"] != null && msgInfo["code"].ToString() != "0")
                    {

                        succeeded = false;
                        result.Code = -1;
                        result.Msg = msgInfo["message"] == null ? "" : msgInfo["message"].ToString();
                        return result;
                    }
                }


                // Split records are saved only after the reply check passes, so a rejected send
                // leaves no split rows behind.
                if (dtSplitTaobao.Rows.Count > 0)
                {
                    delivery.SaveDeliverySplitYouZan(dtSplitTaobao);
                }

                if (dtSplitYouZan.Rows.Count > 0)
                {
                    delivery.SaveDeliverySplitYouZan(dtSplitYouZan);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including ones from helper calls, is rethrown as a new Exception
                // whose text names the online order id and the original message.
                String str = string.Format("中台DeliverySend失败[{0}],{1}", info.EOrderID, ex.Message);
                succeeded = false;

                throw new Exception(str);
            }
            finally
            {
                // Runs on every exit: early returns, routed exchange or resend calls, and
                // exceptions alike.
                delivery.InsertOrderStatusUploadLog(info.EOrderID, succeeded, requestID, requestMsg);
            }
            return result;
        }
        public void WaybillSend(DeliveryInfo info)
        {
        }

        /// <summary> 抖店换货发货 </summary>
        /// <param name="info"></param>
        public ApiResult DouDianExchangeSend(DeliveryInfo info)
        {
            // Code is not set here; a successful call returns this object as constructed.
            ApiResult result = new ApiResult();

            bool succeeded = true;
            string requestMsg = string.Empty;
            string responseMsg = string.Empty;
            try
            {
                //获取抖店地址列表
                var addressList = this._apiClient.XiaoDianGetAddressList();
                if (!(addressList.Count > 0))
                {
                    throw new Exception("未获取到抖店地址库列表，请检查是否有在抖店后台创建商家售后收货地址");
                }

                // Picks the address whose receiver name equals info.SendPerson, ignoring case;
                // otherwise the first address flagged default; otherwise it throws.
                var address = addressList.Where(x => x.reciever_name.Equals(info.SendPerson, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (address == null)
                {
                    address = addressList.Where(x => ConvertService.ConvertToBool(x.is_default)).FirstOrDefault();
                }

                if (address == null)
                {
                    throw new Exception("未匹配到具体抖店退/换货收件地址，请在抖店后台检查商家售后收货地址中的收件人名称是否正确，是否设置默认退货地址");
                }

                // The request is serialised with PropertySortResolver, as the resend path does.
                // shopApiCode and a one-item data array carry the exchange number, the logistics
                // company, the tracking number and the chosen address id.
                var settings = new JsonSerializerSettings() { ContractResolver = new PropertySortResolver() };

                requestMsg = JsonConvert.SerializeObject(new
                {
                    shopApiCode = 311,
                    data = new[] {
                        new {
                            exchangeNo = info.EOrderID,
                            logisticsCompanyCode = info.LogisticsID,
                            logisticsNo = info.ExpressNo,
                            receivedAddressId = address.address_id
                        }
                    }
                }, settings);

                // The local exchange record is looked up by DisputeID after the request is built
                // but before any API call; when it is missing, the method returns -1 and makes no
                // call.
                var dtExchange = Torvoza.Common.Dal.Commons.GetTableData("KS2_OnlineExchange", "*", "AND DisputeID = '" + EscapeSql(info.EOrderID) + "'").Tables[0];
                if (dtExchange == null || dtExchange.Rows.Count == 0)
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = "找不到符合的线上换货订单";
                    responseMsg = result.Msg;
                    return result;
                }

                // The raw reply is kept in responseMsg before parsing, so the log has it even if
                // parsing or the checks below throw.
                var resp = _apiClient.CallApi(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode, "afterSale.operate", requestMsg);
                responseMsg = resp;

                JObject respJObject;
                try
                {
                    // The reply is two layers: a central envelope with "code" "0" on success, and
                    // data[0].outParam, a JSON string holding the platform's own reply.
                    respJObject = JsonConvert.DeserializeObject(resp) as JObject;
                }
                catch (Exception)
                {
                    throw new Exception("解析中台消息失败：" + resp);
                }

                if (respJObject["code"] != null && respJObject["code"].ToString() != "0")
                {
                    throw new Exception("中台返回错误信息：" + respJObject["message"].ToString());
                }

                if (respJObject["data"] == null || respJObject["data"].Count() == 0
                        || respJObject["data"][0]["outParam"] == null
                        || string.IsNullOrWhiteSpace(respJObject["data"][0]["outParam"].ToString()))
                {
                    throw new Exception("中台返回信息为空：" + resp);
                }

                var xiaoDianResp = JsonConvert.DeserializeObject(respJObject["data"][0]["outParam"].ToString()) as JObject;
                // In the inner reply, code "10000" means success; any other value throws with
                // sub_msg.
                if (xiaoDianResp["code"] != null && xiaoDianResp["code"].ToString() != "10000")
                {
                    throw new Exception("抖店返回错误信息：" + xiaoDianResp["sub_msg"].ToString());
                }
                if (xiaoDianResp["data"] == null
                    || xiaoDianResp["data"]["items"] == null)
                {
                    throw new Exception("抖店返回信息为空：" + xiaoDianResp["data"].ToString());
                }
                // Each item has its own status_code; only the first item is checked, and a non-"0"
                // value returns -1 with status_msg instead of throwing.
                if (ConvertService.ConvertToString(xiaoDianResp["data"]?["items"]?[0]?["status_code"]) != "0")
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = ConvertService.ConvertToString(xiaoDianResp["data"]?["items"]?[0]?["status_msg"]);

                    return result;
                }
            }
            catch (Exception)
            {
                // Marks the log entry failed and rethrows the original exception to the caller.
                succeeded = false;
                throw;
            }
            finally
            {
                // Here the third and fourth arguments are the request JSON and the raw reply,
                // where DeliverySend passes a request id and a message.
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, succeeded, requestMsg, responseMsg);
            }
            return result;
        }

        /// <summary> 微盟换货发货 </summary>
        /// <param name="info"></param>
        public ApiResult WeiMengExchangeSend(DeliveryInfo info)
        {
            ApiResult result = new ApiResult { Code = 1, Msg = "" };

            bool succeeded = true;
            string requestID = string.Empty;
            string requestMsg = string.Empty;
            string responseMsg = string.Empty;
            KS2_Delivery delivery = new KS2_Delivery();
            try
            {
                // The exchange must exist locally as a KS2_OnlineExchange row keyed by DisputeID;
                // otherwise -1 is returned and no API call is made.
                DataTable dtExchange = Torvoza.Common.Dal.Commons.GetTableData("KS2_OnlineExchange", "*", "AND DisputeID = '" + EscapeSql(info.EOrderID) + "'").Tables[0];
                if (dtExchange == null || dtExchange.Rows.Count == 0)
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = "找不到符合的线上换货订单";
                    requestMsg = result.Msg;
                    return result;
                }

                DataTable dtGoodsDetail = new KS2_Delivery().GetCentralDeliveryGoodsInfoByRetailOrderID(info.RetailOrderID, info.EOrderID).Tables[0];
                if (dtGoodsDetail.Rows.Count > 0)
                {
                    // Lowercased up front from info; the row fallback applies only if that value
                    // is blank, and a row value is used as stored.
                    string LogisticsID = info.LogisticsID.ToLower();
                    List<SendOrderRequest.RetailOrderData.goodsData> listGoods = new List<SendOrderRequest.RetailOrderData.goodsData>();
                    // Unlike DeliverySend, only gifts are skipped: no sub-order filters apply, and
                    // the sku is always BarCode.
                    foreach (DataRow dr in dtGoodsDetail.Rows)
                    {
                        if (string.IsNullOrWhiteSpace(LogisticsID))
                        {
                            LogisticsID = ConvertService.ConvertToString(dr["LogisticsID"]);
                        }

                        var isGiftGoods = ConvertService.ConvertToInt(dr["IsGiftGoods"]);
                        //3.30 新增需求 赠品不需要回传状态，暂时固定淘宝赠品不回传状态，后续根据需求再改。
                        if (isGiftGoods == 1)
                        {
                            continue;
                        }

                        SendOrderRequest.RetailOrderData.goodsData goods = new SendOrderRequest.RetailOrderData.goodsData();
                        goods.sku = ConvertService.ConvertToString(dr["BarCode"]);
                        goods.quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                        goods.subOrderId = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                        listGoods.Add(goods);
                    }

                    List<SendOrderRequest.RetailOrderData> listRetailOrderData = new List<SendOrderRequest.RetailOrderData>();
                    listRetailOrderData.Add(new SendOrderRequest.RetailOrderData { logisticsId = LogisticsID, trackingNo = info.ExpressNo, goodsDetailData = listGoods });

                    var sendData = new SendOrderRequest() { retailOrderId = info.RetailOrderID, sendData = listRetailOrderData };
                    //三方ERP
                    sendData.platformCode = "weimeng";
                    sendData.orderId = info.EOrderID;
                    sendData.exchangeNo = info.EOrderID;
                    responseMsg = _apiClient.OrderSend(sendData, out requestID);
                    requestMsg = responseMsg;
                    // Same reply rule as DeliverySend: an empty reply is success, and a non-"0"
                    // code gives -1 with the message.
                    if (!string.IsNullOrWhiteSpace(responseMsg))
                    {
                        var msg = JsonConvert.DeserializeObject(responseMsg);
                        var msgInfo = msg as Newtonsoft.Json.Linq.JObject;
                        if (msgInfo["code"] != null && msgInfo["code"].ToString() != "0")
                        {
                            succeeded = false;
                            result.Code = -1;
                            result.Msg = msgInfo["message"] == null ? "" : msgInfo["message"].ToString();
                            return result;
                        }
                    }
                }
                else
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = "未找到可以同步的货品";
                    requestMsg = result.Msg;
                    return result;
                }
            }
            catch (Exception ex)
            {
                succeeded = false;
                // The full exception text is logged before rethrowing, so the stack is kept in the
                // log even if a caller rewraps it.
                Torvoza.Common.Dal.Log.Instance.SaveLog("中台.WeiMengExchangeSend", ex.ToString());
                throw;
            }
            finally
            {
                // Always written; succeeded is false for the not-found, no-goods, API-error and
                // exception paths.
                delivery.InsertOrderStatusUploadLog(info.EOrderID, succeeded, requestID, requestMsg);
            }
            return result;
        }

        /// <summary> 抖店补寄单处理 </summary>
        /// <param name="info">物流信息</param>
        public ApiResult DouDianResendOrderSend(DeliveryInfo info)
        {
            // Code is not set here; success returns this object as constructed.
            ApiResult result = new ApiResult();

            bool succeeded = true;
            string requestMsg = string.Empty;
            string responseMsg = string.Empty;
            try
            {
                var settings = new JsonSerializerSettings() { ContractResolver = new PropertySortResolver() };
                // The fill-logistics request carries the online order id, the logistics company,
                // the tracking number and operateType 1.
                requestMsg = JsonConvert.SerializeObject(new
                {
                    orderId = info.EOrderID,
                    operateType = 1,
                    company = info.LogisticsID,
                    outSid = info.ExpressNo
                }, settings);

                // The raw reply is stored first so that the finally log has it even when parsing
                // fails.
                var resp = _apiClient.CallApi(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode, "afterSale.fillLogistics", requestMsg);
                responseMsg = resp;

                JObject respJObject;
                try
                {
                    // Same two-layer reply as the exchange path: the central envelope code must be
                    // "0" and data[0].outParam must hold the platform JSON.
                    respJObject = JsonConvert.DeserializeObject(resp) as JObject;
                }
                catch (Exception)
                {
                    throw new Exception("解析中台消息失败：" + resp);
                }

                if (respJObject["code"] != null && respJObject["code"].ToString() != "0")
                {
                    throw new Exception("中台返回错误信息：" + respJObject["message"].ToString());
                }

                if (respJObject["data"] == null || respJObject["data"].Count() == 0
                    || respJObject["data"][0]["outParam"] == null
                    || string.IsNullOrWhiteSpace(respJObject["data"][0]["outParam"].ToString()))
                {
                    throw new Exception("中台返回信息为空：" + resp);
                }

                var xiaoDianResp = JsonConvert.DeserializeObject(respJObject["data"][0]["outParam"].ToString()) as JObject;
                // Only envelope problems throw. A platform code other than "10000" returns -1 with
                // sub_msg, and no per-item status is checked.
                if (xiaoDianResp["code"] != null && xiaoDianResp["code"].ToString() != "10000")
                {
                    succeeded = false;
                    result.Code = -1;
                    result.Msg = ConvertService.ConvertToString(xiaoDianResp["sub_msg"]);
                    return result;
                }

            }
            catch (Exception)
            {
                succeeded = false;
                throw;
            }
            finally
            {
                // Logs the request JSON and the raw reply, in the same argument order as
                // DouDianExchangeSend.
                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, succeeded, requestMsg, responseMsg);
            }
            return result;
        }

        /// <summary> 手工本订单发货 发送数据到中台 组装数据 </summary>
        /// <param name="info"></param>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            ApiResult result = new ApiResult();

            //特殊平台要求：整单同一包裹号发货
            //特殊平台不要求读取“启用整单同一物流单号发货”设置，直接过滤不相关平台
            bool isWholeOrderDelivery = false;
            // Only platform "36" always qualifies; "38" needs OrderType 6 and DeliveryMode 1. Any
            // other order returns -500 before the try block, so nothing is logged.
            if (info.PlatformID == "36")    //抖店平台
            {
                isWholeOrderDelivery = true;
            }
            else if (info.PlatformID == "38" && info.OrderType == 6 && info.DeliveryMode == 1)    //得物平台:订单类型为代发订单
            {
                isWholeOrderDelivery = true;
            }

            //不符合整单发货条件
            if (!isWholeOrderDelivery)
            {
                result.Code = -500;
                result.Msg = "不支持整单同一包裹发货";
                return result;
            }
            else
            {
                result.Code = 1;
                result.Msg = "";

                string requestID = string.Empty;
                string responseMsg = string.Empty;
                // Log values are set up before the try, so the finally block can always read them.
                KS2_Delivery delivery = new KS2_Delivery();
                try
                {
                    bool isThirdWareHouse = false;  //第三方平台WMS仓储

                    if (_ksCustomerEx.PlatformCode == "E3"
                        || _ksCustomerEx.PlatformCode == "weifuyou"
                        || _ksCustomerEx.PlatformCode == "jushuitan"
                        || _ksCustomerEx.PlatformCode == "wangdiantong"
                        || _ksCustomerEx.PlatformCode == "juyi")
                    {
                        isThirdWareHouse = true;
                    }

                    // The header is only checked for existence here; its OrderType is not used to
                    // route exchange or resend orders.
                    DataSet ds = new KS2_Delivery().SelectDeliveryByID(info.RetailOrderID);
                    if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    {
                        result.Code = -1;
                        result.Msg = "找不到符合的订单";
                        return result;
                    }

                    // info.EOrderID may be a comma list. Split plus Distinct gives unique ids, but
                    // an empty entry survives: "A,B,A," gives A, B and "". The query is lazy and
                    // re-splits each time it is enumerated.
                    var eOrderIDArray = info.EOrderID.Split(',').Distinct();

                    if (!isThirdWareHouse)
                    {
                        //抖音订单因为进销存目前无法做到多子单合并发货，需要在发货时实时判断下当前平台的状态是否允许，这里不做换货因为换货走的其他接口
                        if (info.PlatformID == "36")
                        {
                            // Each online order is checked in turn; the first -2 or -3 stops the
                            // whole delivery with -2.
                            foreach (var item in eOrderIDArray)
                            {
                                result = DeliveryJudgeOnlineStatus(item, info.RetailOrderID);
                                if (result.Code == -2 || result.Code == -3)
                                {
                                    result.Code = -2;
                                    return result;
                                }
                            }
                        }
                    }

                    //为了扫描整单货品发货，这里要把所有商品查询返回
                    DataTable dtAll = null;
                    foreach (var item in eOrderIDArray)
                    {
                        // The third argument asks for all goods of each online order. The first
                        // table becomes the merge target even when it is empty; later tables are
                        // merged only when they have rows. Split always yields at least one
                        // element, so dtAll is set after the loop.
                        DataTable dtTemp = new KS2_Delivery().GetCentralDeliveryGoodsInfoByRetailOrderID(info.RetailOrderID, item, true).Tables[0];

                        if (dtAll == null)
                        {
                            dtAll = dtTemp;
                        }
                        else
                        {
                            if (dtTemp.Rows.Count > 0)
                            { dtAll.Merge(dtTemp); }
                        }

                        //批量抖店订单轨迹回传轨迹
                        if (!_closedOrderTraceService && _ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                        {
                            // The trace is sent per online order with only that order's rows,
                            // before any shipment is sent.
                            this.XiaoDianTraceBatchRecord(item, dtTemp);
                        }
                    }

                    //唯一的线上订单号
                    info.EOrderID = info.EOrderID.Trim(',');

                    if (dtAll.Rows.Count > 0)
                    {
                        // When every row is a gift, the method returns Code 1 with a message, and
                        // the finally log counts it as success.
                        var arrRows = dtAll.Select("IsGiftGoods=0");
                        // 赠品的话不需要参与到回传发货里面，否则会导致线上品与后台发货的品不一致，然后多子订单时后台明明发的是子单1的品，可能会发货到子单2之类的
                        // 导致订单状态异常，暂时先把所有赠品过滤；如果日后需要的话再加配置放开
                        if (arrRows == null || arrRows.Length == 0)
                        {
                            result.Msg = "全是赠品，不同步状态";
                            return result;
                        }

                        string LogisticsID = info.LogisticsID;
                        List<SendOrderRequest.RetailOrderData.goodsData> listGoods = new List<SendOrderRequest.RetailOrderData.goodsData>();
                        // Only the XiaoDian missing-sub-order filter applies here: no
                        // WebBarcodeNum swap, no Youzan de-duplication and no lowercasing of the
                        // logistics id.
                        foreach (DataRow dr in dtAll.Rows)
                        {
                            if (string.IsNullOrWhiteSpace(LogisticsID))
                            {
                                LogisticsID = ConvertService.ConvertToString(dr["LogisticsID"]);
                            }

                            var isGiftGoods = ConvertService.ConvertToInt(dr["IsGiftGoods"]);
                            //3.30 新增需求 赠品不需要回传状态，暂时固定淘宝赠品不回传状态，后续根据需求再改。
                            if (isGiftGoods == 1)
                            {
                                continue;
                            }

                            SendOrderRequest.RetailOrderData.goodsData goods = new SendOrderRequest.RetailOrderData.goodsData();
                            goods.sku = ConvertService.ConvertToString(dr["BarCode"]);
                            goods.quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                            goods.subOrderId = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                            if (!isThirdWareHouse && _ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian && string.IsNullOrWhiteSpace(goods.subOrderId))
                            {
                                //抖店，没有子订单号的不回传
                                CommonExtend.Log.SaveLog("更新线上状态",
                                    "子订单号为空，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID + "，条形码：" + goods.sku);
                            }
                            else listGoods.Add(goods);
                        }

                        //有货品，但是需要回传和发货的货品全是替换货品或其他需要排除的货品导致没有货品回传的话就不再回传
                        if (!isThirdWareHouse && _ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian && !(listGoods.Count > 0))
                        {
                            // Only XiaoDian is checked here, unlike the three platforms in
                            // DeliverySend; the result is returned as success.
                            CommonExtend.Log.SaveLog("更新线上状态", "没有匹配的货品数据，不回传状态，零售订单号：" + info.RetailOrderID + "，线上订单号：" +
                                    info.EOrderID + "，物流单号：" + LogisticsID);
                            return result;
                        }

                        List<SendOrderRequest.RetailOrderData> listRetailOrderData = new List<SendOrderRequest.RetailOrderData>();
                        listRetailOrderData.Add(new SendOrderRequest.RetailOrderData { logisticsId = LogisticsID, trackingNo = info.ExpressNo, goodsDetailData = listGoods });

                        var sendData = new SendOrderRequest() { retailOrderId = info.RetailOrderID, sendData = listRetailOrderData };
                        //三方ERP
                        sendData.platformCode = _ksCustomerEx.PlatformCode;
                        sendData.orderId = info.EOrderID;
                        // A whole-order shipment is never marked split.
                        sendData.isSplit = false;
                        if (_ksCustomerEx.PlatformID == (int)PlatformType.Dw)
                        {
                            sendData.type = _apiClient.GetDeWuRequestType();
                        }
                        // Here the return value is stored in requestID and the out value in
                        // responseMsg, and requestID is the text parsed as the JSON reply below.
                        requestID = _apiClient.OrderSend(sendData, out responseMsg);

                        if (!string.IsNullOrWhiteSpace(requestID))
                        {
                            var msg = JsonConvert.DeserializeObject(requestID);
                            var msgInfo = msg as Newtonsoft.Json.Linq.JObject;
                            // A code other than "0" gives -1 with the message, which the finally
                            // log records as a failure.
                            if (msgInfo["code"] != null && msgInfo["code"].ToString() != "0")
                            {
                                result.Code = -1;
                                result.Msg = msgInfo["message"] == null ? "" : msgInfo["message"].ToString();
                                return result;
                            }
                        }
                    }
                    else
                    {
                        result.Code = -1;
                        result.Msg = "未找到可以同步的货品";
                        return result;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    CommonExtend.Log.SaveLog("中台WholeOrderDelivery失败" + info.EOrderID, ex.ToString());
                    throw ex;
                }
                finally
                {
                    // Success in the log is derived from result.Code == 1, so blocked (-2) and
                    // rejected (-1) paths are logged as failures; the log text joins the parsed
                    // reply with result.Msg.
                    delivery.InsertOrderStatusUploadLog(info.EOrderID, result.Code == 1, responseMsg, requestID + "\r\n" + result.Msg);
                }
            }
        }

        #endregion

        #region -----//辅助方法//------

        /// <summary> 转义SQL字符串中的单引号 </summary>
        private static string EscapeSql(string value)
        {
            // Doubles single quotes so a value can sit inside a quoted SQL literal: "O'Neil"
            // becomes "O''Neil". Null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary> 批量回传入仓轨迹和预约送货上门 </summary>
        private void XiaoDianTraceBatchRecord(string eOrderID, DataTable dtGoodsDetail)
        {
            // The trace is sent only when the query returns 1, that is, when the order's extension
            // row has IsSingle 1 and IsConfirm is 0 or null.
            string getFlag = @"SELECT ISNULL(a.IsSingle, 0) FROM KS2_OnlineOrderExtension a WHERE a.EOrderID = @EOrderID AND ISNULL(a.IsConfirm, 0) = 0 ";
            if (ConvertService.ConvertToInt(Torvoza.Common.Dal.Commons.GetScalar(getFlag, new Dictionary<string, string>
            {
                { "EOrderID", eOrderID }
            })) == 1)
            {
                // One trace entry with CONFIRM status, stamped with local server time in the given
                // format; its product list is filled below.
                var request = new XiaoDianTraceBatchRecordRequest()
                {
                    trace_list = new List<XiaoDianTraceBatchRecord>()
                    {
                        new XiaoDianTraceBatchRecord()
                        {
                            order_id = eOrderID,
                            status = XiaoDianTraceRecordStatus.CONFIRM,
                            record_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            product_list = new List<XiaoDianTraceBatchRecordProduct>()
                        }
                    }
                };

                // Groups rows by sub-order id and sums Quantity, skipping rows with a blank id.
                // Gift rows are not filtered. For example, rows (S1,2), (S1,1) and (S2,4) give S1
                // count 3 and S2 count 4.
                var queryGoods = from dr in dtGoodsDetail.AsEnumerable()
                                 where !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["EOrderGoodsID"]))
                                 group dr by ConvertService.ConvertToString(dr["EOrderGoodsID"]);

                foreach (var queryItem in queryGoods)
                {
                    var product = new XiaoDianTraceBatchRecordProduct()
                    {
                        sku_order_id = queryItem.Key,
                        count = queryItem.Sum(x => ConvertService.ConvertToInt(x["Quantity"]))
                    };
                    request.trace_list[0].product_list.Add(product);
                }

                try
                {
                    // The sent status is updated only after the call returns, so a failed send
                    // leaves the order unmarked; the error is logged and swallowed.
                    _apiClient.XiaoDianTraceBatchRecord(request);
                    new KS2_RetailOrderProcess().UpdateUpdateTraceBatchRecordSendStatus(request.trace_list[0].order_id, OnlineOrderExtensionFieldName.TraceBatchRecordSendStatus);
                }
                catch (Exception ex)
                {
                    CommonExtend.Log.SaveLog("发货-抖店订单批量回传轨迹信息失败", ex.ToString());
                }
            }

        }

        /// <summary> 发货前调用，检查发货的货品当前平台子订单状态信息 </summary>
        /// <param name="eOrderID">线上唯一子订单</param>
        /// <param name="retailOrderID">本地零售单</param>
        public ApiResult DeliveryJudgeOnlineStatus(string eOrderID, string retailOrderID)
        {
            // The code is set explicitly only on some paths; the other paths return the value left
            // by the earlier checks, or this object's default.
            var res = new ApiResult();
            #region 数据获取
            KS2_Delivery delivery = new KS2_Delivery();
            // The header is reloaded here so that this method can also be called on its own,
            // before DeliverySend or WholeOrderDelivery.
            DataSet ds = delivery.SelectDeliveryByID(retailOrderID);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                res.Code = -1;
                res.Msg = "找不到符合的订单";
                return res;
            }
            #endregion

            // Newegg only checks whether the first returned order is CANCEL_PENDING, which gives
            // -2; otherwise it returns 1 without looking at refunds.
            if (_ksCustomerEx.PlatformID == (int)PlatformType.Newegg)
            {
                var orders = _apiClient.GetOrderByEOrderID(eOrderID);
                if (orders.Count > 0 && orders[0].OrderStatus.Equals("CANCEL_PENDING", StringComparison.OrdinalIgnoreCase))
                {
                    res.Code = -2;
                    res.Msg = string.Format("订单“{0}”当订单状态【status=CANCEL_PENDING 取消订单处理中”，请核实，以免多发货！", eOrderID);
                    Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", res.Msg);
                }
                else
                {
                    res.Code = 1;
                }
                return res;

            }
            else
            {
                if (_ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                {
                    // For XiaoDian, exchange (OrderType "1") and resend ("7") orders are checked
                    // first. A negative code returns at once; otherwise res holds that check's
                    // Code 1 and the refund scan continues.
                    var dtGoodsDetail = new DeliveryInfo() { PlatformID = _ksCustomerEx.PlatformID.ToString(), RetailOrderID = retailOrderID, EOrderID = eOrderID };
                    if (ds.Tables[0].Rows[0]["OrderType"].ToString().Trim() == "1")
                    {
                        res = CheckExchangeOrderStatus(dtGoodsDetail);
                        if (res.Code < 0)
                        {
                            return res;
                        }

                    }
                    else if (ds.Tables[0].Rows[0]["OrderType"].ToString().Trim() == "7")
                    {
                        res = CheckResendOrderStatus(dtGoodsDetail);
                        if (res.Code < 0)
                        {
                            return res;
                        }
                    }
                }

                string callType = string.Empty;

                RefundResponse ret;
                try
                {
                    if (_ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                    {
                        ret = new RefundResponse();
                        // For XiaoDian, the query collects the sub-order ids to scan. When other
                        // orders are merged into this one, it keeps only sub-orders that also
                        // appear in a merged order with this online order id; otherwise it takes
                        // every distinct sub-order id of the retail order.
                        DataTable dtSubID = Torvoza.Kingshop.NewDal.KS2_Commons.GetTableBySql(@"IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID='" + EscapeSql(retailOrderID) + @"') BEGIN SELECT B.EOrderGoodsID FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>'' WHERE 1=1 AND A.RetailOrderID='" + EscapeSql(retailOrderID) + @"' AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID WHERE 1=1 AND CB.MergeRetailOrderID='" + EscapeSql(retailOrderID) + @"' AND CB.EOrderID='" + EscapeSql(eOrderID) + @"' AND CA.EOrderGoodsID=B.EOrderGoodsID ) GROUP BY B.EOrderGoodsID END ELSE BEGIN SELECT EOrderGoodsID FROM KS2_RetailOrderGoods WHERE RetailOrderId='" + EscapeSql(retailOrderID) + @"' AND ISNULL(EOrderGoodsID,'')<>'' GROUP BY EOrderGoodsID END").Tables[0];

                        foreach (DataRow drSubID in dtSubID.Rows)
                        {
                            // One after-sale query per sub-order, first page of 10. The first
                            // result that arrives while ret has no returnData list replaces ret;
                            // later results append their rows.
                            var tempret = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, "",
                            drSubID["EOrderGoodsID"].ToString(), 1, 10, null);

                            if (ret.returnData == null)
                            {
                                ret = tempret;
                            }
                            else
                            {
                                if (tempret.returnData != null && tempret.returnData.Count > 0)
                                {
                                    ret.returnData.AddRange(tempret.returnData);
                                }
                            }
                        }
                    }
                    else
                    {
                        //获取订单售后状态
                        ret = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, "",
                                eOrderID, 1, _ksCustomerEx.PlatformID==(int)PlatformType.Kuaishou?50:10, null);
                    }

                }
                catch (Exception ex)
                {
                    // Any lookup failure returns -3 with the exception message; DeliverySend and
                    // WholeOrderDelivery turn that into a -2 block.
                    res.Code = -3;
                    res.Msg = ex.Message;
                    Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", ex);
                    return res;
                }

                // No after-sale rows means nothing blocks shipping; res keeps whatever code the
                // earlier checks left.
                if (ret.returnData == null || !(ret.returnData.Count > 0))
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", "返回的货品信息为空");
                    return res;
                }

                var nkd = new Torvoza.Kingshop.NewDal.KS2_RetailOrderProcess();
                foreach (var item in ret.returnData)
                {
                    string strCheckStatus;
                    // Weixin derives the status from refundType (1 gives
                    // WAIT_SELLER_CONFIRM_GOODS, anything else SUCCESS). The listed platforms map
                    // through their own id, and all others through the mapping for id 60.
                    // GetRefundStatus caches by the first id it sees.
                    var proList = new List<int>() { (int)PlatformType.XiaoDian, (int)PlatformType.Kuaishou, (int)PlatformType.Dw, 39, (int)PlatformType.Newegg };
                    if (_ksCustomerEx.PlatformID == (int)PlatformType.Weixin)
                        strCheckStatus = ConvertService.ConvertToInt(item.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                    else if (proList.Contains(_ksCustomerEx.PlatformID))
                        strCheckStatus = GetRefundStatus(item.refundStatus, _ksCustomerEx.PlatformID);
                    else
                        strCheckStatus = GetRefundStatus(item.refundStatus, 60);

                    Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", "退款状态:" + item.refundStatus + ";转换之后的状态:" + strCheckStatus);
                    int index = 0;
                    // The local refund status of the matching sub-order is refreshed first; only
                    // when that update touched rows is the item considered for blocking.
                    index = nkd.RefreshRetailOrderGoodsRefundStatus(retailOrderID, strCheckStatus, item.subOrderId);
                    if (index > 0)
                    {
                        // WAIT_SELLER_AGREE passes when the refund-goods option is on and the
                        // platform is not XiaoDian. Any status other than WAIT_SELLER_AGREE or
                        // SUCCESS passes. Everything else sets -2, and the loop goes on, so the
                        // message names the last blocking status found.
                        if (strCheckStatus == "WAIT_SELLER_AGREE" && _deliveryRefundGoodsCanSorting && _ksCustomerEx.PlatformID != (int)PlatformType.XiaoDian)
                        {
                            Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", "开启了 退款商品可以配货 跳过");
                        }
                        else if (strCheckStatus != "WAIT_SELLER_AGREE" && strCheckStatus != "SUCCESS")
                        {
                            Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", "不属于 申请退款或退款成功 跳过");
                        }
                        else
                        {
                            res.Code = -2;

                            // The status-name table is cached under the MD5 of its SQL text; the
                            // display name falls back to the status code when no MappingData row
                            // matches.
                            DataTable dt = (DataTable)CacheHelper.GetCache(GlobaStaticCacheKey.SqlKS2_OrderGoodsRefundStatus.ToMD5(), () =>
                            {
                                return Torvoza.Kingshop.NewDal.KS2_Commons.GetTableBySql(GlobaStaticCacheKey.SqlKS2_OrderGoodsRefundStatus).Tables[0];
                            });

                            strCheckStatus = dt.Select().FirstOrDefault(s => s["MappingID"].ToString().Trim().Equals(strCheckStatus.Trim(), StringComparison.OrdinalIgnoreCase))?["MappingData"]?.ToString() ?? strCheckStatus;

                            res.Msg = string.Format("订单“{0}”已申请退款，退款申请的当前状态为“{1}”，请核实，以免多发货！", eOrderID, strCheckStatus);
                            Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + eOrderID + "]", res.Msg);
                        }
                    }
                }

                //这里完了没问题则还要判断线上是不是已经关闭了
                if (res.Code != -2)
                {
                    // The closed-order check runs only for XiaoDian and only if no refund block
                    // was found. Each comma-separated id is queried, and a cancelled status or
                    // BizType "10" returns -2 at once.
                    if (_ksCustomerEx.PlatformID == (int)PlatformType.XiaoDian)
                    {
                        var eOrderIDArray = eOrderID.Split(',');
                        foreach (var item in eOrderIDArray)
                        {
                            if (string.IsNullOrEmpty(item))
                            {
                                continue;
                            }

                            List<OrderInfo> retOrder = _apiClient.GetOrderByEOrderID(item);
                            if (retOrder != null && retOrder.Count > 0)
                            {
                                // An unknown platform status makes GetOrderStatusID throw
                                // ArgumentException, which is not caught here and reaches the
                                // caller.
                                int OrderStatusID = GetOrderStatusID(retOrder[0].OrderStatus, (int)PlatformType.XiaoDian);
                                if (OrderStatusID == (int)Torvoza.Kingshop.Commons.OrderStatus.Cancle ||
                                    retOrder[0].BizType.Equals("10")) //10样品订单
                                {
                                    DataTable dt = (DataTable)CacheHelper.GetCache(GlobaStaticCacheKey.SqlKS2_OrderStatus.ToMD5(), () =>
                                    {
                                        return Torvoza.Kingshop.NewDal.KS2_Commons.GetTableBySql(GlobaStaticCacheKey.SqlKS2_OrderStatus).Tables[0];
                                    });

                                    var tempStatus = dt.Select().FirstOrDefault(s => s["ID"].ToString().Trim().Equals(OrderStatusID.ToString()))?["Status"]?.ToString() ?? OrderStatusID.ToString();

                                    res.Code = -2;
                                    res.Msg = string.Format("订单“{0}”已关闭或者是样品订单不允许发货，当前订单状态为“{1}”，请核实！", eOrderID, tempStatus);
                                    Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态[" + item + "]", res.Msg);

                                    return res;
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary> 传入线上平台单据状态字款，转换为线下中台匹配单据状态码对应的ID值 </summary>
        /// <param name="mappingID">中台匹配单据状态码对应</param>
        /// <param name="platformID">平台ID</param>
        private int GetOrderStatusID(string mappingID, int platformID)
        {
            // Loaded once per instance for the platform id of the first call; later calls reuse
            // that table whatever id they pass.
            if (KS2_PlatformDataMapping == null)
            {
                KS2_PlatformDataMapping = new KS2_OrderStatus().SelectByPlatformID(platformID).Tables[0];
            }
            DataRow[] arrRows = KS2_PlatformDataMapping.Select(string.Format("MappingID = '{0}'", mappingID));
            if (arrRows.GetLength(0) > 0)
            {
                // Converts the first matching row's ID, with 0 when it cannot be parsed; a missing
                // mapping throws instead of returning a default.
                return UstomConvert.ToInt32(arrRows[0]["ID"].ToString(), 0);
            }
            else
            {
                throw new ArgumentException(string.Format("线上订单状态转换成线下状态失败：店铺“{0}”不包含MappingID = '{1}'的订单状态。", _ksCustomerEx.KSCustomer_ID, mappingID), "mappingID");
            }
        }

        /// <summary> 传入线上售后状态字款，转换为线下中台匹配售后状态码对应的ID值 </summary>
        /// <param name="mappingID">中台匹配售后状态码对应</param>
        /// <param name="platformID">平台ID</param>
        private string GetRefundStatus(string mappingID, int platformID)
        {
            if (KS2_RefundStatusMapping == null)
            {
                // Loaded once per instance, with only StatusID and MappingID, for the platform id
                // of the first call.
                KS2_RefundStatusMapping = FgsCommon.SelectTableDataByID("KS2_OrderGoodsRefundStatusAdd", "StatusID,MappingID", "PlatformID", platformID.ToString());
            }
            DataRow[] arrRows = KS2_RefundStatusMapping.Select(string.Format("MappingID = '{0}'", mappingID));
            if (arrRows.GetLength(0) > 0)
            {
                return arrRows[0]["StatusID"].ToString();
            }
            else
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("实时校验线上状态", "线上退款状态转换成线下状态失败,不包含MappingID = '" + mappingID + "'的订单状态。");
                // Unknown codes are logged and returned as they are, so the caller compares the
                // raw platform status with WAIT_SELLER_AGREE and SUCCESS.
                return mappingID;
            }
        }

        /// <summary> 换货单状态判断 </summary>
        /// <param name="info">物流信息</param>
        public ApiResult CheckExchangeOrderStatus(DeliveryInfo info)
        {
            // Code 1 is kept only when the exchange status allows delivery; every failure path
            // sets -1 or -2, and exceptions are turned into -2 rather than thrown.
            ApiResult result = new ApiResult()
            {
                Code = 1
            };
            string logtext = null;
            try
            {
                int platformid = ConvertService.ConvertToInt(info.PlatformID);
                //没有缓存则读取数据库中的数据
                if (dtExchangeStatus == null)
                {
                    // The exchange status table is cached in a field, for the platform of the
                    // first call on this instance.
                    Torvoza.Kingshop.NewDal.KS2_Customer customerDal = new Torvoza.Kingshop.NewDal.KS2_Customer();
                    DataSet ds = customerDal.GetExchangeOrderStatus(platformid);
                    dtExchangeStatus = ds.Tables[0];
                }

                RefundResponse ret = null;

                // XiaoDian queries after-sales by the online order id; WeiMeng first looks up the
                // RefundID stored on the local exchange record and queries by that.
                if (platformid == (int)PlatformType.XiaoDian)
                    ret = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, info.EOrderID, "", 1, 10, null);
                else if (platformid == (int)PlatformType.WeiMeng)
                {
                    var dtExtend = Torvoza.Kingshop.NewDal.KS2_Commons.GetTableBySql(@"SELECT A.RefundID FROM KS2_OnlineExchange A WHERE A.DisputeID = '" + EscapeSql(info.EOrderID) + "'").Tables[0];
                    if (dtExtend == null || dtExtend.Rows.Count == 0)
                    {
                        result.Code = -2;
                        result.Msg = "找不到符合的线上换货订单";

                        Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", "找不到符合的线上换货订单");
                        return result;
                    }
                    ret = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, ConvertService.ConvertToString(dtExtend.Rows[0]["RefundID"]), "", 1, 10, null);
                }
                // Only the first after-sale record is checked, and its refundType must be "3".
                if (ret.returnData.Count > 0)
                {
                    var refundInfo = ret.returnData[0];

                    if (refundInfo.refundType != "3")
                    {
                        string errstr = "换货单状态校验返回失败[" + info.EOrderID + "]：售后单类型错误，当前类型为" + refundInfo.refundType + "。";
                        result.Code = -2;
                        result.Msg = errstr;

                        Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", errstr + ":" + logtext);
                        return result;
                    }

                    string filter = "MappingID='" + refundInfo.refundStatus + "'";
                    // The refundStatus is matched against MappingID; an unknown status gives -2.
                    var dr = dtExchangeStatus.Select(filter).FirstOrDefault();
                    if (dr == null)
                    {
                        string errstr = "[" + info.EOrderID + "]换货单状态[" + refundInfo.refundStatus + "]无法识别！";
                        result.Code = -2;
                        result.Msg = errstr;

                        Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", errstr);
                        return result;
                    }
                    else
                    {
                        int newStatusId = dr["StatusID"].ToInt32();
                        // The local operator status is updated to the mapped StatusID before the
                        // delivery decision, so it changes even when shipping is then refused.
                        new Torvoza.Kingshop.NewDal.KS2_RetailOrderDelivery().UpdataOperatorStatusDiff(info.RetailOrderID, newStatusId);

                        bool isCanDelivery = dr["IsCanDelivery"].ToBool();
                        if (!isCanDelivery)
                        {
                            string name = dr["MappingData"].ToString();
                            string errstr = "[" + info.EOrderID + "]换货单状态[" + refundInfo.refundStatus + "][" + name + "]不允许发货！";
                            // A status that refuses delivery gives -1 if IsMustDelivery is set,
                            // else -2. DeliveryJudgeOnlineStatus stops on either, but DeliverySend
                            // only returns early on -2 or -3, so a -1 lets the send go on.
                            result.Code = dr["IsMustDelivery"].ToBool() ? -1 : -2;
                            result.Msg = errstr;

                            Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", errstr);
                            return result;
                        }
                    }
                }
                else
                {
                    string errstr = "换货单状态校验返回失败[" + info.EOrderID + "]：未查询到平台换货单。";
                    result.Code = -2;
                    result.Msg = errstr;

                    Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", errstr + ":" + logtext);
                    return result;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed table load or API call, is logged and reported
                // as -2 with its message.
                Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckExchangeOrderStatus", ex);
                result.Code = -2;
                result.Msg = "换货单状态校验异常[" + info.EOrderID + "]," + ex.Message;

                return result;
            }
        }

        /// <summary> 补寄单状态判断 </summary>
        /// <param name="info">物流信息</param>
        public ApiResult CheckResendOrderStatus(DeliveryInfo info)
        {
            // Same flow as CheckExchangeOrderStatus, but for resend orders, which must have
            // refundType "4".
            ApiResult result = new ApiResult()
            {
                Code = 1
            };
            string logtext = null;
            try
            {
                int platformid = ConvertService.ConvertToInt(info.PlatformID);
                //没有缓存则读取数据库中的数据
                if (dtResendStatus == null)
                {
                    // Cached per instance for the platform of the first call.
                    Torvoza.Kingshop.NewDal.KS2_Customer customerDal = new Torvoza.Kingshop.NewDal.KS2_Customer();
                    DataSet ds = customerDal.GetResendOrderStatus(platformid);
                    dtResendStatus = ds.Tables[0];
                }

                RefundResponse ret = null;

                // Only XiaoDian is queried; for any other platform ret stays null and the
                // not-found branch returns -2.
                if (platformid == (int)PlatformType.XiaoDian)
                    ret = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, info.EOrderID, "", 1, 10, null);

                if (ret != null && ret.returnData.Count > 0)
                {
                    var refundInfo = ret.returnData[0];

                    if (refundInfo.refundType != "4")
                    {
                        string errstr = "补寄单状态校验返回失败[" + info.EOrderID + "]：售后单类型错误，当前类型为" + refundInfo.refundType + "。";
                        result.Code = -2;
                        result.Msg = errstr;

                        Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckResendOrderStatus", errstr + ":" + logtext);
                        return result;
                    }

                    string filter = "MappingID='" + refundInfo.refundStatus + "'";
                    var dr = dtResendStatus.Select(filter).FirstOrDefault();
                    if (dr == null)
                    {
                        string errstr = "[" + info.EOrderID + "]补寄单状态[" + refundInfo.refundStatus + "]无法识别！";
                        result.Code = -2;
                        result.Msg = errstr;

                        Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckResendOrderStatus", errstr);
                        return result;
                    }
                    else
                    {
                        int newStatusId = dr["StatusID"].ToInt32();
                        // Updated before the delivery decision, as in the exchange check.
                        new Torvoza.Kingshop.NewDal.KS2_RetailOrderDelivery().UpdataOperatorStatusDiff(info.RetailOrderID, newStatusId);

                        bool isCanDelivery = dr["IsCanDelivery"].ToBool();
                        if (!isCanDelivery)
                        {
                            string name = dr["MappingData"].ToString();
                            string errstr = "[" + info.EOrderID + "]补寄单状态[" + refundInfo.refundStatus + "][" + name + "]不允许发货！";
                            // Same rule as the exchange check: IsMustDelivery gives -1, otherwise
                            // -2.
                            result.Code = dr["IsMustDelivery"].ToBool() ? -1 : -2;
                            result.Msg = errstr;

                            Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckResendOrderStatus", errstr);
                            return result;
                        }
                    }
                }
                else
                {
                    string errstr = "补寄单状态校验返回失败[" + info.EOrderID + "]：未查询到平台补寄单。";
                    result.Code = -2;
                    result.Msg = errstr;

                    Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckResendOrderStatus", errstr + ":" + logtext);
                    return result;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and returned as -2, never thrown.
                Torvoza.Common.Dal.Log.Instance.SaveLog("Api.Central.Delivery.CheckResendOrderStatus", ex);
                result.Code = -2;
                result.Msg = "补寄单状态校验异常[" + info.EOrderID + "]," + ex.Message;

                return result;
            }
        }
        #endregion
    }
}
