/*
 * Downloads a customer's Jingdong goods and saves them as online-goods rows, making two passes per
 * batch of ware ids; it also reads SKU stock for one ware on request. The SKU pass pages through
 * the SKU search and adds one row per SKU with name, ids, barcode, stock, price and status. The
 * ware pass then pages through the ware search and fills article number, weight and listing time
 * into the rows whose WebGoodsNum matches the ware id. Both passes share one table and a page size
 * of 100. Any error_response or missing node is logged with the raw JSON and rethrown, so Download
 * returns Code -1 and saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CommonExtend;
using Kingshop.Api.Jingdong;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    public class GoodsJingdong : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsJingdong(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 下载商品信息，包括sku和重量
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                var dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // The last argument is true only when no barcode table was passed, which marks
                    // a whole-catalogue fetch for the data layer.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }

            return result;
        }

        /// <summary>
        /// Pages the SKU search for one ware, 100 at a time, and stores each SKU's stockNum under
        /// its skuId; a repeated skuId keeps the last value. jsonStr is declared outside the try so
        /// the catch can log the last response received.
        /// </summary>
        public IDictionary<string, int> GetOnlineQuantity(string webGoodsNum)
        {
            IDictionary<string, int> dicOnlineQuantity = new Dictionary<string, int>();
            var jsonStr = string.Empty;
            try
            {
                int pageNum = 1;
                int pageSize = 100;
                while (true)
                {
                    jsonStr = _apiClient.GetSkus(pageNum, pageSize, webGoodsNum);
                    int totalCount;
                    var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                    if (jo["error_response"] != null)
                    {
                        throw new Exception(ConvertService.ConvertToString(jo["error_response"]["zh_desc"]));
                    }
                    if (jo["jingdong_sku_read_searchSkuList_responce"] == null)
                    {
                        throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce”");
                    }
                    if (jo["jingdong_sku_read_searchSkuList_responce"]["page"]["data"] == null)
                    {
                        throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce.page.data”");
                    }
                    totalCount = ConvertService.ConvertToInt(jo["jingdong_sku_read_searchSkuList_responce"]["page"]["totalItem"].ToString());

                    var jtSku = jo["jingdong_sku_read_searchSkuList_responce"]["page"]["data"];
                    foreach (var jt in jtSku)
                    {
                        dicOnlineQuantity[ConvertService.ConvertToString(jt["skuId"])]
                            = ConvertService.ConvertToInt(ConvertService.ConvertToString(jt["stockNum"]));
                    }
                    // With totalItem 250, pages 1 and 2 cover 200 and page 3 (300 >= 250) ends the
                    // loop. A total of 0 ends it after one page.
                    if (pageNum * pageSize >= totalCount)
                    {
                        break;
                    }
                    pageNum++;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品SKU信息转换", ex, jsonStr);
                throw;
            }
            return dicOnlineQuantity;
        }

        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            // A null barcode table runs both passes once with a null ware id instead of batching.
            var result = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            if (dtBarcode == null)
            {
                /* 未指定下载条码，下载全部商品 */
                GetOnlineGoods(ref result, null);
                return result;
            }

            DataTable dtWareId = _dalKS2_OnlineGoods.GetNumIdByBarcode(_ksCustomerEx.KSCustomer_ID, dtBarcode);//获取商城的OfferID
            var wareIds = string.Empty;
            var wareIdList = new List<string>();
            // Ware ids are joined with commas into batches of up to 10, flushed after every 10th
            // id and after the last one. With 23 ids the batches hold 10, 10 and 3. With no ids
            // there are no requests and the table stays empty.
            for (int i = 0; i < dtWareId.Rows.Count; i++)
            {
                if (wareIds.Length > 0) wareIds += ",";
                wareIds += ConvertService.ConvertToString(dtWareId.Rows[i]["NumId"]);

                if (i != dtWareId.Rows.Count - 1 && (i + 1) % 10 != 0)
                {
                    continue;
                }

                wareIdList.Add(wareIds);
                wareIds = "";
            }

            foreach (var wareId in wareIdList)
            {
                GetOnlineGoods(ref result, wareId);
            }
            return result;
        }

        /// <summary>
        /// The SKU pass must run first, because the ware pass only updates rows that already exist.
        /// The table builds up across batches, so the ware pass is skipped only while no batch so
        /// far has produced a row.
        /// </summary>
        private void GetOnlineGoods(ref DataTable dtOnlineGoods, string wareId)
        {
            //分页获取Sku
            int pageNo = 1;
            // The same page size of 100 is reused for the ware pass below.
            int pageSize = 100;
            int total;
            while (true)
            {
                var jsonStr = _apiClient.GetSkus(pageNo, pageSize, wareId);
                MapSkuToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);
                // The mapper sets total from totalItem, and the loop stops once the pages
                // requested cover it.
                if (pageNo * pageSize >= total)
                {
                    break;
                }
                pageNo++;
            }

            //获取商品
            if (dtOnlineGoods.Rows.Count > 0)
            {
                // pageNo is reset so the ware search starts from its own first page with the same
                // wareId filter.
                pageNo = 1;
                while (true)
                {
                    var jsonStr = _apiClient.GetOnlineGoods(pageNo, pageSize, wareId);
                    FillWareInfo(jsonStr, ref dtOnlineGoods, out total);
                    if (pageNo * pageSize >= total)
                    {
                        break;
                    }
                    pageNo++;
                }
            }
        }

        /// <summary>
        /// 获取商品信息
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="total"></param>
        private void FillWareInfo(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            // totalItem is read before data, so an empty result returns cleanly; when totalItem is
            // 0 the data node is not required.
            try
            {
                var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["error_response"] != null)
                {
                    throw new Exception(ConvertService.ConvertToString(jo["error_response"]["zh_desc"]));
                }

                if (jo["jingdong_ware_read_searchWare4Valid_responce"] == null)
                {
                    throw new Exception("不包含节点“jingdong_ware_read_searchWare4Valid_responce”");
                }
                if (jo["jingdong_ware_read_searchWare4Valid_responce"]["page"]["totalItem"] == null)
                {
                    throw new Exception("不包含节点“jingdong_ware_read_searchWare4Valid_responce.page.totalItem”");
                }
                total = ConvertService.ConvertToInt(jo["jingdong_ware_read_searchWare4Valid_responce"]["page"]["totalItem"].ToString());
                if (total == 0)
                {
                    return;
                }

                if (jo["jingdong_ware_read_searchWare4Valid_responce"]["page"]["data"] == null)
                {
                    throw new Exception("不包含节点“jingdong_ware_read_searchWare4Valid_responce.page.data”");
                }
                var jtWare = jo["jingdong_ware_read_searchWare4Valid_responce"]["page"]["data"];
                foreach (var jt in jtWare)
                {
                    var wareId = ConvertService.ConvertToString(jt["wareId"]);
                    // All SKU rows of a ware share its WebGoodsNum, so the match can return
                    // several rows, and each is updated the same way. Wares with no SKU rows in
                    // the table are skipped.
                    var drOnlineGoods = dtOnlineGoods.Select(string.Format("WebGoodsNum = '{0}'", wareId));
                    if (drOnlineGoods.Length == 0)
                    {
                        continue;
                    }

                    var webGoodsNo = ConvertService.ConvertToString(jt["itemNum"]);
                    var heavy = ConvertService.ConvertToString(jt["weight"]);
                    DateTime? jdStopTime = null;
                    // A blank onlineTime leaves ListTime as it was. Otherwise the value is
                    // converted with ConvertLongDateTime and written to every matching row.
                    if (ConvertService.ConvertToString(jt["onlineTime"]).Trim().Length > 0)
                    {
                        jdStopTime = ConvertService.ConvertLongDateTime(jt["onlineTime"].ToString());
                    }
                    foreach (var dr in drOnlineGoods)
                    {
                        dr["WebGoods_No"] = webGoodsNo;
                        // A blank weight leaves Heavy at the table's existing value.
                        if (!string.IsNullOrWhiteSpace(heavy))
                        {
                            dr["Heavy"] = heavy;
                        }
                        if (jdStopTime.HasValue)
                        {
                            dr["ListTime"] = jdStopTime.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// 获取SKU
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="total"></param>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            // error_response is checked first so the platform's own zh_desc text becomes the
            // exception message. A missing SKU response node is an error, but a totalItem of 0
            // returns before the data node is needed.
            try
            {
                var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["error_response"] != null)
                {
                    throw new Exception(ConvertService.ConvertToString(jo["error_response"]["zh_desc"]));
                }

                if (jo["jingdong_sku_read_searchSkuList_responce"] == null)
                {
                    throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce”");
                }

                total = ConvertService.ConvertToInt(jo["jingdong_sku_read_searchSkuList_responce"]["page"]["totalItem"].ToString());
                if (total == 0)
                {
                    return;
                }

                if (jo["jingdong_sku_read_searchSkuList_responce"]["page"]["data"] == null)
                {
                    throw new Exception("不包含节点“jingdong_sku_read_searchSkuList_responce.page.data”");
                }
                var jtSku = jo["jingdong_sku_read_searchSkuList_responce"]["page"]["data"];
                foreach (var jt in jtSku)
                {
                    // Each SKU becomes a new row; nothing checks for a SKU already added from an
                    // earlier page or batch.
                    DataRow dr = dtOnlineGoods.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_Name"] = ConvertService.ConvertToString(jt["wareTitle"]);
                    dr["WebGoodsNum"] = ConvertService.ConvertToString(jt["wareId"]);
                    dr["BarCode"] = ConvertService.ConvertToString(jt["outerId"]);
                    // WebBarcodeNum holds the skuId, the same key GetOnlineQuantity uses for
                    // stock. WebGoods_No, Heavy and ListTime are left for FillWareInfo to fill.
                    dr["WebBarcodeNum"] = ConvertService.ConvertToString(jt["skuId"]);
                    dr["WebQuantity"] = ConvertService.ConvertToInt(jt["stockNum"]);
                    dr["Price"] = ConvertService.ConvertToString(jt["jdPrice"]);

                    // Only status "1" counts as onsale; "2" and every other value become instock,
                    // and "2" alone also sets CanAutoOnSale to 1.
                    if (ConvertService.ConvertToString(jt["status"]) == "1")
                    {
                        dr["GoodsStatus"] = "onsale";
                    }
                    else
                    {
                        dr["GoodsStatus"] = "instock";
                    }

                    switch (ConvertService.ConvertToString(jt["status"]))
                    {
                        case "2"://无货到自动上架
                            dr["CanAutoOnSale"] = 1;
                            break;
                        default:
                            dr["CanAutoOnSale"] = 0;
                            break;
                    }

                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
    }
}
