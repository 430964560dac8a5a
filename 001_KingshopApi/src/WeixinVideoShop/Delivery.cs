/*
 * Sends a shipment for one retail order to the store and records every attempt. DeliverySend first
 * loads the order and decides whether it is a split shipment. It then collects the non-gift goods
 * that carry both online codes, refreshes the token and posts one delivery with all items under a
 * single carrier and waybill. In split mode the sent goods are also gathered into a table, which
 * is saved only after the store answers with errcode 0. The finally block writes an upload log
 * entry whatever the outcome, and the ApiClient is created lazily from the customer passed to the
 * constructor.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;

namespace Kingshop.Api.WeixinVideoShop
{
    public class Delivery : IDelivery
    {

        private KSCustomerEx ksCustomer_ID;

        public Delivery(KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }

        private ApiClient _apiClient;
        /// <summary>
        /// The client is built on first use because ApiClient's constructor queries the platform's
        /// base address.
        /// </summary>
        private ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(ksCustomer_ID);
                }

                return _apiClient;
            }
        }

        public Kingshop.Entity.ApiResult DeliverySend(Kingshop.Entity.DeliveryInfo info)
        {
            // Code starts at 1, so the early exits for no remaining goods or no non-gift goods
            // return it unchanged, as a success with no request sent.
            var ExecResult = new ApiResult { Code = 1 };
            var isok = true;
            var req = "";
            var respone = "";
            var isSplit = false;
            var dtSplit = new DataTable();
            dtSplit.Columns.Add("EOrderGoodsID", typeof(string));
            dtSplit.Columns.Add("EOrderId", typeof(string));
            dtSplit.Columns.Add("Outer_Sku_Id", typeof(string));
            dtSplit.Columns.Add("Refund_Status", typeof(string));
            dtSplit.Columns.Add("Num", typeof(int));
            var dal = new KS2_Delivery();
            try
            {
                #region  整理数据
                var ds = dal.SelectDeliveryByID(info.RetailOrderID);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    ExecResult.Code = -1;
                    ExecResult.Msg = "找不到符合的订单";
                    respone = ExecResult.Msg;
                    return ExecResult;
                }
                // A filled SplitRetailOrderID on the first row is enough to treat the order as
                // split.
                if (!string.IsNullOrEmpty(ConvertService.ConvertToString(ds.Tables[0].Rows[0]["SplitRetailOrderID"])))
                {
                    isSplit = true;
                }

                //查询除已使用的EOrderGoodsID以外的数据
                if (!isSplit)
                {
                    // The query returns a row when some goods line with an online goods ID has no
                    // sorting-temp match. Because the refund test sits in the join condition, a
                    // line whose RefundStatus is SUCCESS never joins and therefore also counts as
                    // unmatched.
                    var sqlStr = @"SELECT 1 FROM KS2_RetailOrderGoods A
                                                         LEFT JOIN KS2_SortingTemp B ON A.AutoID=B.KBAutoID AND ISNULL(A.RefundStatus,'')<>'SUCCESS'
                                                         WHERE ISNULL(A.EOrderGoodsID,'')<>'' AND B.RetailOrderID IS NULL AND A.RetailOrderID=@RetailOrderID";
                    if (Torvoza.Common.Dal.Commons.GetScalar(sqlStr, new System.Collections.Generic.Dictionary<string, string>() { { "RetailOrderID", info.RetailOrderID } }).ConvertToBool())
                    {
                        isSplit = true;
                    }
                }
                var detailTable = dal.GetCentralDeliveryGoodsInfoByRetailOrderID(info.RetailOrderID, info.EOrderID).Tables[0];
                if (!(detailTable.Rows.Count > 0))
                {
                    isok = false;
                    ExecResult.Code = -1;
                    ExecResult.Msg = "未找到可以同步的货品";
                    respone = ExecResult.Msg;
                    return ExecResult;
                }
                if (isSplit)
                {
                    // This drops lines whose online goods IDs were already delivered for this
                    // online order. If all of them were, nothing is sent and the result stays at
                    // Code 1.
                    detailTable = dal.ExcludeHasDeliveryEOrderGoodsID(detailTable, info.EOrderID);
                    if (!(detailTable.Rows.Count > 0))
                    {
                        return ExecResult;
                    }
                }
                var dtGoods = detailTable.Select("IsGiftGoods=0");
                if (dtGoods == null || dtGoods.Length == 0)
                {
                    return ExecResult;
                }

                // Any result other than '成功' is thrown, and the catch below logs and rethrows it.
                var returnmsg = WeixinVideoShopEntity.RefreshToken(ksCustomer_ID.KSCustomer_ID, ksCustomer_ID);
                if (returnmsg != "成功")
                {
                    throw new Exception(returnmsg);
                }
                #endregion

                apiClient.KSCustomerEx = ksCustomer_ID;
                string logis_code = info.LogisticsID;//快递公司编码
                var orderitems = new System.Collections.Generic.List<object>();
                foreach (DataRow dr in detailTable.Rows)
                {
                    // The first row with a non-blank LogisticsID fills the carrier code, which
                    // then stays fixed for all later rows. Because this runs before the gift
                    // check, a gift row can supply it. For example, with an empty info.LogisticsID
                    // and rows holding '', 'A', then 'B', the code is 'A'.
                    if (string.IsNullOrWhiteSpace(logis_code))
                    {
                        logis_code = dr["LogisticsID"].ConvertToString();
                    }
                    var isGiftGoods = dr["IsGiftGoods"].ConvertToInt();

                    if (isGiftGoods == 1)
                    {
                        continue;
                    }
                    // Both codes are required because they become item_code and outer_sku_id.
                    // Lines lacking either are logged and not sent.
                    if (string.IsNullOrWhiteSpace(dr["WebGoodsNum"].ConvertToString()) || string.IsNullOrWhiteSpace(dr["WebBarcodeNum"].ConvertToString()))
                    {
                        Log.SaveLog("更新线上状态", $"线上商品编号为空，不回传状态，零售订单号：{info.RetailOrderID}，线上订单号：{info.EOrderID}，物流单号：{logis_code}，条形码：{dr["BarCode"].ConvertToString()}");
                        continue;
                    }

                    orderitems.Add(new
                    {
                        item_code = dr["WebGoodsNum"].ConvertToString(),
                        outer_sku_id = dr["WebBarcodeNum"].ConvertToString(),
                        item_send_cnt = dr["Quantity"].ConvertToInt()
                    });
                    if (isSplit)
                    {
                        // Outer_Sku_Id and Refund_Status are left empty; only the goods ID, online
                        // order ID and quantity are filled.
                        DataRow drNew = dtSplit.NewRow();
                        drNew["EOrderGoodsID"] = dr["EOrderGoodsID"].ConvertToString();
                        drNew["EOrderId"] = info.EOrderID;
                        drNew["Outer_Sku_Id"] = string.Empty;
                        drNew["Refund_Status"] = string.Empty;
                        drNew["Num"] = dr["Quantity"].ConvertToInt();
                        dtSplit.Rows.Add(drNew);
                    }

                }

                // When every line was skipped, nothing is posted and Code stays 1.
                if (!(orderitems.Count > 0))
                {
                    Log.SaveLog("更新线上状态", $"没有匹配的货品数据，不回传状态，零售订单号：{info.RetailOrderID}，线上订单号：{info.EOrderID}，物流单号：{logis_code}");
                    return ExecResult;
                }

                // 明文json数据
                var delivery_options = new
                {
                    order_id = info.EOrderID,
                    deliver_info = new[]
                {
                        new
                        {
                            logis_code = logis_code,//物流公司编码
                            waybill_id = info.ExpressNo,//运单号
                            delivery_mode = 1,//1物流配送 2无需物流
                            orderItemList =orderitems
                        }
                    }
                };

                // 明文json数据
                req = JsonConvert.SerializeObject(delivery_options);

                respone = apiClient.DeliverySend(req);

                var res = JsonConvert.DeserializeObject(respone) as Newtonsoft.Json.Linq.JObject;
                // Success is judged only by errcode being 0.
                isok = res["errcode"].ConvertToInt() == 0;

                if (!isok)
                {
                    ExecResult.Code = -1;
                    ExecResult.Msg = $"线上发货失败，原因：{res["errcode"]}{res["errmsg"]}";
                    return ExecResult;
                }
                // This is reached only after a successful send, so a failed send saves no split
                // rows.
                if (dtSplit.Rows.Count > 0)
                {
                    dal.SaveDeliverySplitYouZan(dtSplit);
                }
            }
            catch (Exception ex)
            {
                isok = false;
                // The last response text is appended after the exception, so the log shows what
                // the store returned before the failure.
                string msg = respone;
                respone = ex.ToString();
                respone += "\n 返回数据:" + msg;
                Log.SaveLog("WeixinVideoShop.DeliverySend", respone);
                throw ex;
            }
            finally
            {
                // When the failure happened before the request body was built, a small JSON of
                // online order ID, carrier and waybill is logged in its place. This way every
                // attempt leaves a record carrying those fields.
                if (string.IsNullOrWhiteSpace(req))
                {
                    var EOrderID_LogisticsID_ExpressNo = new
                    {
                        EOrderID = info.EOrderID,//线上订单号
                        LogisticsID = info.LogisticsID,//物流编号
                        ExpressNo = info.ExpressNo,//物流单号
                    };
                    req = Newtonsoft.Json.JsonConvert.SerializeObject(EOrderID_LogisticsID_ExpressNo);
                }
                dal.InsertOrderStatusUploadLog(info.EOrderID, isok, $"工具：{req}", $"工具：{respone}");
            }

            return ExecResult;
        }


        public void WaybillSend(Kingshop.Entity.DeliveryInfo info)
        {

        }

        public Kingshop.Entity.ApiResult WholeOrderDelivery(Kingshop.Entity.DeliveryInfo info)
        {
            // This always refuses with Code -500 and sends nothing.
            var execResult = new Kingshop.Entity.ApiResult() { Code = -500, Msg = "不支持整单同一包裹发货" };
            return execResult;
        }

    }
}
