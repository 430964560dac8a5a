/*
 * Downloads after-sale refund records and refund-application records for one shop from the
 * Jingdong platform API and stores them. Each public download method starts a log text and calls a
 * private fetch method. The fetch method pages through the API into an empty table supplied by the
 * data layer, and the download method then hands the filled table to a save call. Any exception
 * turns into a result with Code -1 and the log is still written. Mapping a refund page needs extra
 * API calls per record: one for service detail, one for freight data when the detail has no
 * express block, and a SKU-to-barcode lookup that shares a per-instance cache.
 */
using CommonExtend;
using Kingshop.Api.Jingdong;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 京东退款单及退款审核单下载
    /// </summary>
    public class RefundJingdong : Kingshop.IApi.IRefund
    {
        /// <summary>
        /// Shop settings passed in by the caller; KSCustomer_ID tags every row and log header, and
        /// SellerNo fills SellerNick on application rows.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Built in the constructor from the same shop settings, so each API call in this class is
        /// made for that shop.
        /// </summary>
        private readonly ApiClient _apiClient = null;

        /// <summary>
        /// Data layer that supplies the empty table schema and saves the filled tables for both
        /// download kinds.
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund(); //退款单

        /// <summary>
        /// Maps a platform SKU id to the merchant barcode for the life of this instance. An entry
        /// is added only when a lookup finds a matching SKU, so an id with no match is asked for
        /// again on each later row that carries it.
        /// </summary>
        private Dictionary<string, string> dicOuterSkuID = new Dictionary<string, string>();
        #region 构造函数
        public RefundJingdong(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }
        #endregion

        #region 下载售后单
        /// <summary>
        /// 下载退款单
        /// </summary>
        public ApiResult Download()
        {
            var result = new ApiResult();
            // Log text collected through the whole run and written once in the finally block,
            // whether the run succeeded or failed.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]京东平台退款单", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            //开始下载
            try
            {
                //根据接口取出数据
                DataTable dt = GetOnlineRefund();
                int count = 0;

                object obj;
                System.Reflection.MethodInfo mi;
                // Looks up an optional plugin type by reflection. When it is found, its
                // SaveOnlineRefundAndAfter method receives the shop settings and the whole table,
                // even an empty one, and its return value becomes the count.
                if (Tool.CreatePluginInstance("KingshopService.Plugin.Api.RefundOrder,KingshopService.Plugin.Api", "SaveOnlineRefundAndAfter", out obj, out mi))
                {
                    count = CommonExtend.ConvertService.ConvertToInt(mi.Invoke(obj, new object[] { _ksCustomerEx, dt }));
                }
                else
                {
                    // Without the plugin, the data layer saves the table directly and the count is
                    // its row count; a null or empty table saves nothing and leaves the count at
                    // 0.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.SaveOnlineRefund(dt);
                        count = dt.Rows.Count;
                    }
                }
                sb.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));
                // Code 1 means fetch and save both finished; the count appears only in the log,
                // not in the result.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // An exception while fetching or mapping any record lands here before any save is
                // called, so one bad record fails the whole run.
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Writing the log in finally keeps the message and stack trace of a failed run.
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return result;
        }

        #region 通过接口获取订单
        private DataTable GetOnlineRefund()
        {
            // Starting from the data layer's empty table makes the mapped rows match the columns
            // the save expects.
            DataTable dt = _dalKS2_OnlineRefund.GetOnlinRefundEmpty(); //获取一个空的退款单DataTable
            // Looks back 20 days and walks forward in 7-day windows. With start = now-20 the
            // windows are now-20..now-13, now-13..now-6 and now-6..now, the last end clamped from
            // now+1. Then start becomes now+1, passes end, and the loop stops.
            DateTime start = DateTime.Now.AddDays(-20);
            DateTime end = DateTime.Now;
            int totalNumber, pageOrderNo, pageSize = 50;
            while (start <= end)
            {
                DateTime next = start.AddDays(7);

                // The count for the window is asked first so that an empty window costs a single
                // call; the clamped end keeps the query from reaching past the current time.
                totalNumber = _apiClient.GetServiceAndRefundViewTotal(start, next > end ? end : next);
                if (totalNumber == 0)
                {
                    start = next;
                    continue;
                }
                // Ceiling division for the page count: 120 records at 50 per page give 120 % 50 =
                // 20, so 120 / 50 + 1 = 3 pages, while 100 records give exactly 2.
                pageOrderNo = totalNumber % pageSize == 0 ? totalNumber / pageSize : totalNumber / pageSize + 1;
                // Pages are requested from the last one down to page 1, and all of them are mapped
                // into the same table.
                while (pageOrderNo > 0)
                {
                    var json = _apiClient.GetServiceAndRefundView(pageOrderNo, pageSize, start, next > end ? end : next);
                    //转换对象

                    MapToOnlinRefundDataTableByServiceAndRefundView(json, ref dt);
                    pageOrderNo--;
                }
                // The next window starts at this window's end, so a record at the shared boundary
                // can be returned by both windows; the mapper's RefundId check keeps one row per
                // service id.
                start = next;
            }
            return dt;
        }
        /// <summary>
        /// 服务单信息转换
        /// </summary>
        /// <param name="jsonStr">待转换jsonStr</param>
        /// <param name="dtOnlineRefund">需填充datatable</param>
        private void MapToOnlinRefundDataTable(string jsonStr, ref DataTable dtOnlineRefund)
        {
            // Maps one page of the service-page query into rows, with one detail call per service.
            // Unlike the service-and-refund mapper, it does no duplicate check and always sets Num
            // to 1.
            try
            {
                JObject jarr = JsonConvert.DeserializeObject(jsonStr) as JObject;
                // An error_response node means the API refused the call; its zh_desc text becomes
                // the exception message.
                if (jarr["error_response"] != null)
                {
                    throw new Exception(ConvertService.ConvertToString(jarr["error_response"]["zh_desc"]));
                }
                if (jarr["jingdong_ServiceInfoProvider_queryServicePage_responce"]["resultExport"]["data"] == null)
                {
                    throw new Exception("不包含节点“jingdong_ServiceInfoProvider_queryServicePage_responce.resultExport.data”");
                }
                JToken orderData = jarr["jingdong_ServiceInfoProvider_queryServicePage_responce"]["resultExport"]["data"]["serviceExportList"];

                string afsServiceId;//售后单号
                // Each listed service costs one detail call, plus one freight call when the detail
                // carries no express block.
                foreach (var info in orderData)
                {
                    afsServiceId = ConvertService.ConvertToString(info["afsServiceId"]);
                    string orderJson2 = _apiClient.GetServiceDetail(afsServiceId);
                    var jarr2 = JsonConvert.DeserializeObject(orderJson2) as JObject;
                    if (jarr2["error_response"] != null)
                    {
                        throw new Exception(ConvertService.ConvertToString(jarr2["error_response"]["zh_desc"]));
                    }
                    if (jarr2["jingdong_ServiceDetailProvider_findServiceDetail_responce"]["resultExport"]["data"] == null)
                    {
                        throw new Exception("不包含节点“jingdong_ServiceDetailProvider_findServiceDetail_responce.resultExport.data”");
                    }
                    JToken orderInfo = jarr2["jingdong_ServiceDetailProvider_findServiceDetail_responce"]["resultExport"]["data"];

                    DataRow row = dtOnlineRefund.NewRow();
                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["RefundId"] = afsServiceId;//售后单号
                    row["EOrderID"] = ConvertService.ConvertToString(orderInfo["orderId"]);//订单号
                    row["Status"] = ConvertService.ConvertToString(orderInfo["afsServiceStatusName"]);//商品退款状态
                    // Created and Modified come from the detail response, not from the list entry.
                    row["Created"] = ConvertService.ConvertLongDateTime(orderInfo["afsApplyTime"].ToString());//申请日期
                    row["Modified"] = ConvertService.ConvertLongDateTime(orderInfo["updateDate"].ToString());//商品退款修改时间，不是售后单的更新时间
                    // Barcode goes through the cached lookup keyed by the list entry's wareId,
                    // which is also stored as SkuId.
                    row["Barcode"] = GetOuterIdBySkuId(ConvertService.ConvertToString(info["wareId"]));//16条形码 skuid转条形码
                    row["Num"] = 1;// 退款数量
                    row["SkuId"] = ConvertService.ConvertToString(info["wareId"]); //商品编码
                    // When the detail has no express block, the freight API is asked. If that
                    // response has no result, CompanyName and ExpressNo stay unset.
                    if (orderInfo["serviceExpressInfoExport"] == null)
                    {
                        string expressMsg = _apiClient.GetFreightMessage(afsServiceId);
                        var jarr3 = JsonConvert.DeserializeObject(expressMsg) as JObject;
                        if (jarr3["error_response"] != null)
                        {
                            throw new Exception(ConvertService.ConvertToString(jarr3["error_response"]["zh_desc"]));
                        }
                        if (jarr3["jingdong_afsservice_freightmessage_get_responce"]["publicResultObject"]["result"] != null)
                        {
                            JToken orderInfo3 = jarr3["jingdong_afsservice_freightmessage_get_responce"]["publicResultObject"]["result"];
                            row["CompanyName"] = ConvertService.ConvertToString(orderInfo3["expressCompany"]);//售后物流公司名称
                            row["ExpressNo"] = ConvertService.ConvertToString(orderInfo3["expressCode"]);//售后物流单号
                        }
                    }
                    else
                    {
                        row["CompanyName"] = ConvertService.ConvertToString(orderInfo["serviceExpressInfoExport"]["expressCompany"]);//售后物流公司名称
                        row["ExpressNo"] = ConvertService.ConvertToString(orderInfo["serviceExpressInfoExport"]["expressCode"]);//售后物流单号
                    }
                    row["Description"] = ConvertService.ConvertToString(orderInfo["questionDesc"]);//售后原因
                    if (orderInfo["serviceCustomerInfoExport"] != null)
                    {
                        row["BuyerNo"] = ConvertService.ConvertToString(orderInfo["serviceCustomerInfoExport"]["customerPin"]);//买家Pin
                    }
                    row["SellerNick"] = ConvertService.ConvertToString(orderInfo["buId"]);//京东商家ID

                    row["Cs_status"] = ConvertService.ConvertToInt(orderInfo["processResult"]);//京东商家处理状态0：未处理                      
                    if (orderInfo["serviceDetailInfoExports"] != null)
                    {
                        // Only the first entry of serviceDetailInfoExports is read, and its
                        // payPrice fills both Price and RefundFee.
                        row["Price"] = ConvertService.ConvertToDecimal(orderInfo["serviceDetailInfoExports"][0]["payPrice"]);//商品金额，商品价格*商品数量
                        row["RefundFee"] = ConvertService.ConvertToDecimal(orderInfo["serviceDetailInfoExports"][0]["payPrice"]);//退款金额，用商品价格，坑爹的京东不提供退款金额
                    }
                    dtOnlineRefund.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Logs the page JSON with the error and rethrows, so the download's catch still
                // marks the run as failed.
                CommonExtend.Log.SaveLog("服务单信息转换", ex, jsonStr);
                throw;
            }
        }
        /// <summary>
        /// 转换订单信息AfterSaleAPI
        /// </summary>
        /// <param name="jsonStr">待转换jsonStr</param>
        /// <param name="dtOnlineRefund">需填充datatable</param>
        private void MapToOnlinRefundDataTableByServiceAndRefundView(string jsonStr, ref DataTable dtOnlineRefund)
        {
            // Maps one page of the service-and-refund view into rows. Each list entry's
            // sameOrderServiceBill gives the service id, ware id and count, and the other fields
            // come from a detail call per service.
            try
            {
                string afsServiceId;//售后单号
                JObject jarr = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jarr["error_response"] != null)
                {
                    throw new Exception(ConvertService.ConvertToString(jarr["error_response"]["zh_desc"]));
                }
                if (jarr["jingdong_asc_serviceAndRefund_view_responce"]["pageResult"]["data"] == null)
                {
                    throw new Exception("不包含节点“jingdong_asc_serviceAndRefund_view_responce.pageResult.data”");
                }
                JToken orderData = jarr["jingdong_asc_serviceAndRefund_view_responce"]["pageResult"]["data"];
                foreach (var info in orderData)
                {
                    JToken sameOrderServiceBill = info["sameOrderServiceBill"];
                    afsServiceId = ConvertService.ConvertToString(sameOrderServiceBill["serviceId"]);
                    string orderJson2 = _apiClient.GetServiceDetail(afsServiceId);
                    var jarr2 = JsonConvert.DeserializeObject(orderJson2) as JObject;
                    if (jarr2["error_response"] != null)
                    {
                        throw new Exception(ConvertService.ConvertToString(jarr2["error_response"]["zh_desc"]));
                    }
                    if (jarr2["jingdong_ServiceDetailProvider_findServiceDetail_responce"]["resultExport"]["data"] == null)
                    {
                        throw new Exception("不包含节点“jingdong_ServiceDetailProvider_findServiceDetail_responce.resultExport.data”");
                    }
                    JToken orderInfo = jarr2["jingdong_ServiceDetailProvider_findServiceDetail_responce"]["resultExport"]["data"];

                    // NewRow only builds a detached row, so leaving through the continue below
                    // adds nothing to the table.
                    DataRow row = dtOnlineRefund.NewRow();
                    // Looks for service ids already in the table, from an earlier page or an
                    // overlapping window, so each id keeps a single row.
                    DataRow[] rows = dtOnlineRefund.AsEnumerable().Where(a => a["RefundId"].ToString() == afsServiceId).ToArray();
                    DateTime serviceDataTime = ConvertService.ConvertLongDateTime(orderInfo["updateDate"].ToString());
                    if (rows.Length > 0)
                    {
                        DateTime rowsModified = Torvoza.Core.ConvertService.ConvertToDateTime(rows[0]["Modified"]);
                        // Ties go to the fetched data. A stored 10:00 against a fetched 10:05 or
                        // 10:00 replaces the row. A stored 10:05 against a fetched 10:00 keeps the
                        // old row and skips this entry, after its detail call was already made.
                        if (rowsModified <= serviceDataTime) //如果本地已有数据，并且接口的售后单信息是最新的
                        {
                            dtOnlineRefund.Rows.Remove(rows[0]);
                        }
                        else
                        {
                            continue;//否则继续循环
                        }
                    }

                    // A zero service count is stored as 1: a count of 0 becomes Num 1 and a count
                    // of 3 stays 3.
                    int serviceCount = ConvertService.ConvertToInt(sameOrderServiceBill["serviceCount"]);
                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["RefundId"] = afsServiceId;//售后单号
                    row["EOrderID"] = ConvertService.ConvertToString(orderInfo["orderId"]);//订单号
                    row["Status"] = ConvertService.ConvertToString(orderInfo["afsServiceStatusName"]);//商品退款状态
                    row["Created"] = ConvertService.ConvertLongDateTime(orderInfo["afsApplyTime"].ToString());//申请日期
                    row["Modified"] = ConvertService.ConvertLongDateTime(orderInfo["updateDate"].ToString());//商品退款修改时间，不是售后单的更新时间
                    // Barcode and SkuId both come from the bill's wareId, not from the detail
                    // response.
                    row["Barcode"] = GetOuterIdBySkuId(ConvertService.ConvertToString(sameOrderServiceBill["wareId"]));//16条形码 skuid转条形码
                    row["Num"] = serviceCount == 0 ? 1 : serviceCount;// 退款数量
                    row["SkuId"] = ConvertService.ConvertToString(sameOrderServiceBill["wareId"]); //商品编码
                    // Same fallback as the service-page mapper: the freight API is asked only when
                    // the detail has no express block, and the two columns stay unset if it has no
                    // result either.
                    if (orderInfo["serviceExpressInfoExport"] == null)
                    {
                        string expressMsg = _apiClient.GetFreightMessage(afsServiceId);
                        var jarr3 = JsonConvert.DeserializeObject(expressMsg) as JObject;
                        if (jarr3["error_response"] != null)
                        {
                            throw new Exception(ConvertService.ConvertToString(jarr3["error_response"]["zh_desc"]));
                        }
                        if (jarr3["jingdong_afsservice_freightmessage_get_responce"]["publicResultObject"]["result"] != null)
                        {
                            JToken orderInfo3 = jarr3["jingdong_afsservice_freightmessage_get_responce"]["publicResultObject"]["result"];
                            row["CompanyName"] = ConvertService.ConvertToString(orderInfo3["expressCompany"]);//售后物流公司名称
                            row["ExpressNo"] = ConvertService.ConvertToString(orderInfo3["expressCode"]);//售后物流单号
                        }
                    }
                    else
                    {
                        row["CompanyName"] = ConvertService.ConvertToString(orderInfo["serviceExpressInfoExport"]["expressCompany"]);//售后物流公司名称
                        row["ExpressNo"] = ConvertService.ConvertToString(orderInfo["serviceExpressInfoExport"]["expressCode"]);//售后物流单号
                    }
                    row["Description"] = ConvertService.ConvertToString(orderInfo["questionDesc"]);//售后原因
                    if (orderInfo["serviceCustomerInfoExport"] != null)
                    {
                        row["BuyerNo"] = ConvertService.ConvertToString(orderInfo["serviceCustomerInfoExport"]["customerPin"]);//买家Pin
                    }
                    row["SellerNick"] = ConvertService.ConvertToString(orderInfo["buId"]);//京东商家ID

                    row["Cs_status"] = ConvertService.ConvertToInt(orderInfo["processResult"]);//京东商家处理状态0：未处理                   
                    // Only the first serviceDetailInfoExports entry is read, and its payPrice
                    // fills both Price and RefundFee.
                    if (orderInfo["serviceDetailInfoExports"] != null)
                    {
                        row["Price"] = ConvertService.ConvertToDecimal(orderInfo["serviceDetailInfoExports"][0]["payPrice"]);//商品金额，商品价格*商品数量
                        row["RefundFee"] = ConvertService.ConvertToDecimal(orderInfo["serviceDetailInfoExports"][0]["payPrice"]);//退款金额，用商品价格，坑爹的京东不提供退款金额
                    }
                    dtOnlineRefund.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Logs the page JSON and rethrows, so one failed record ends the whole fetch.
                CommonExtend.Log.SaveLog("服务单信息转换", ex, jsonStr);
                throw;
            }
        }
        /// <summary>
        /// 通过京东商品ID获取商家编码
        /// </summary>
        /// <param name="sku_id"></param>
        private string GetOuterIdBySkuId(string sku_id)
        {
            // Returns the cached barcode when present. Otherwise it searches SKUs by id and
            // returns the outerId of the entry whose skuId equals the id, or an empty string when
            // nothing matches.
            string barcode = string.Empty;
            if (dicOuterSkuID.ContainsKey(sku_id)) return dicOuterSkuID[sku_id];

            // This API call sits outside the try, so a failure here propagates without the barcode
            // log entry.
            string skuJson = _apiClient.GetSkuBySkuId(sku_id);
            try
            {
                JObject jarr = JsonConvert.DeserializeObject(skuJson) as JObject;
                if (jarr["jingdong_sku_read_searchSkuList_responce"] == null)
                {
                    throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce”");
                }
                // A totalItem of zero ends the lookup with an empty barcode before the data node
                // is read, and nothing is cached.
                int totalNumber = ConvertService.ConvertToInt(jarr["jingdong_sku_read_searchSkuList_responce"]["page"]["totalItem"].ToString());
                if (totalNumber == 0)
                {
                    return barcode;
                }
                if (jarr["jingdong_sku_read_searchSkuList_responce"]["page"]["data"] == null)
                {
                    throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce.page.data”");
                }
                JToken orderData = jarr["jingdong_sku_read_searchSkuList_responce"]["page"]["data"];
                if (orderData.HasValues)
                {
                    // Entries are compared to the requested id as exact strings, and the first
                    // match wins.
                    foreach (var p in orderData)
                    {
                        if (ConvertService.ConvertToString(p["skuId"]) == sku_id)
                        {
                            barcode = ConvertService.ConvertToString(p["outerId"]);
                            // This line is reached only after the cache miss above, so the key is
                            // new to the dictionary.
                            dicOuterSkuID.Add(sku_id, barcode);
                            break;
                        }
                    }
                }

                return barcode;
            }
            catch (Exception ex)
            {
                // Logs the raw SKU JSON with the error and rethrows to the mapper, which logs its
                // own page and rethrows again.
                CommonExtend.Log.SaveLog("获取条形码GetOuterIdBySkuId", ex, skuJson);
                throw;
            }

        }
        #endregion

        /// <summary>
        /// 下载售后审核单
        /// </summary>
        public ApiResult DownloadRefundApply()
        {
            // Same flow as Download but with no plugin path: the fetched applications go straight
            // to SaveOnlineRefundApplyJingDong.
            var result = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]京东平台退款审核单", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            //开始下载
            try
            {
                //根据接口取出数据
                DataTable dt = GetOnlineRefundApply();
                int count = 0;
                // A null or empty table skips the save and reports a count of 0 with Code 1.
                if (dt != null && dt.Rows.Count > 0)
                {
                    _dalKS2_OnlineRefund.SaveOnlineRefundApplyJingDong(dt);
                    count = dt.Rows.Count;
                }

                sb.AppendLine(string.Format("[{0}]共下载{1}个退款审核单", Utils.DateTimeNowString(), count));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Any failure in fetch, mapping or save gives Code -1 with the exception message,
                // as in Download.
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return result;
        }


        #region 获取售后审核单
        private DataTable GetOnlineRefundApply()
        {
            // Uses the same empty table schema as the refund download, so both kinds share column
            // names.
            DataTable dt = _dalKS2_OnlineRefund.GetOnlinRefundEmpty(); //获取一个空的退款申请DataTable
            // No date window is passed here; one total covers the whole application query.
            int totalNumber = _apiClient.GetRefundApplyPageTotal();
            // A zero total returns the empty table, and the caller then saves nothing.
            if (totalNumber == 0)
            {
                return dt;
            }
            int pageOrderNo, pageSize = 50;
            // Same ceiling division as the refund fetch: for example 51 records give 51 / 50 + 1 =
            // 2 pages.
            pageOrderNo = totalNumber % pageSize == 0 ? totalNumber / pageSize : totalNumber / pageSize + 1;
            // Pages run from the last one down to page 1 into the same table.
            while (pageOrderNo > 0)
            {
                var json = _apiClient.GetRefundApplyPage(pageOrderNo, pageSize);
                //转换对象

                MapToOnlinRefundApplyDataTable(json, ref dt);
                pageOrderNo--;
            }
            return dt;
        }
        /// <param name="jsonStr">待转换jsonStr</param>
        /// <param name="dtOnlineRefundApply">需填充datatable</param>
        private void MapToOnlinRefundApplyDataTable(string jsonStr, ref DataTable dtOnlineRefundApply)
        {
            // Maps one page of refund applications straight from the list entries, with no extra
            // API call per record.
            try
            {
                string refundId;
                JObject jarr = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jarr["error_response"] != null)
                {
                    throw new Exception(ConvertService.ConvertToString(jarr["error_response"]["zh_desc"]));
                }
                if (jarr["jingdong_pop_afs_soa_refundapply_queryPageList_responce"]["queryResult"]["result"] == null)
                {
                    throw new Exception("不包含节点“jingdong_pop_afs_soa_refundapply_queryPageList_responce.queryResult.result”");
                }
                JToken orderData = jarr["jingdong_pop_afs_soa_refundapply_queryPageList_responce"]["queryResult"]["result"];

                foreach (var info in orderData)
                {
                    refundId = ConvertService.ConvertToString(info["id"]); //申请单ID
                    DataRow row = dtOnlineRefundApply.NewRow();
                    // A repeated application id replaces the stored row unconditionally, so the
                    // entry processed last wins; since pages run downward, a lower page overrides
                    // a higher one.
                    DataRow[] rows = dtOnlineRefundApply.AsEnumerable().Where(a => ConvertService.ConvertToString(a["RefundId"]) == refundId).ToArray();
                    if (rows.Length > 0) dtOnlineRefundApply.Rows.Remove(rows[0]);

                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["RefundId"] = refundId;
                    row["EOrderID"] = ConvertService.ConvertToString(info["orderId"]);
                    row["Status"] = ConvertService.ConvertToString(info["status"]);
                    row["Created"] = ConvertService.ConvertToDateTime(info["applyTime"]);//申请时间

                    // Modified is set only when checkTime converts to a non-null value; otherwise
                    // the column keeps its default.
                    DateTime? checkTime = ConvertService.ConvertToDateTime(info["checkTime"]);
                    if (checkTime != null)
                        row["Modified"] = checkTime;//审核时间

                    row["BuyerNo"] = ConvertService.ConvertToString(info["buyerName"]);//客户PIN
                    row["Reason"] = ConvertService.ConvertToString(info["reason"]);//退款原因，中文描述
                    // applyRefundSum fills both Price and RefundFee.
                    row["Price"] = ConvertService.ConvertToDecimal(info["applyRefundSum"]);//商品金额，商品价格*商品数量
                    row["RefundFee"] = ConvertService.ConvertToDecimal(info["applyRefundSum"]);//退款金额，商品价格 - 商品上因优惠产生的返红钱 + 运费
                    row["Description"] = ConvertService.ConvertToString(info["checkRemark"]);//退款描述
                    // SellerNick comes from the shop settings here, while the refund mappers take
                    // it from the response's buId.
                    row["SellerNick"] = _ksCustomerEx.SellerNo;

                    row["Cs_status"] = ConvertService.ConvertToInt(info["systemId"]);//商家客服处理状态 0：未处理
                    // HasGoodReturn is 0 for every application row.
                    row["HasGoodReturn"] = 0;//是否返修退换货下单 0：否(默认) 1是

                    dtOnlineRefundApply.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Logs the page JSON with the error and rethrows, so the caller reports the run as
                // failed.
                CommonExtend.Log.SaveLog("服务单信息转换", ex, jsonStr);
                throw;
            }
        }

        #endregion
        #endregion

    }
}
