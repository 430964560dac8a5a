/*
 * Downloads a customer's online goods from a remote API through ApiClient2 and saves them through
 * the KS2_OnlineGoods data layer. Download either lists every SKU, page by page over the past two
 * years in one-month windows, or looks up the given barcodes in batches of 30. Each returned SKU
 * becomes a row made by MapInfoToOnlineGoodsTable in a table shaped by GetOnlineGoodsEmpty.
 * GetOnlineQuantity then queries stock by skuId, and Download writes those totals into WebQuantity
 * before saving. Failures are logged and reported as ApiResult Code -1 with a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Kingshop.Entity;
using Kingshop.IApi;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using CommonExtend;

namespace Kingshop.Api.AiKuCun
{
    /// <summary>
    /// Goods handling for one customer, bound to that customer's ID when constructed.
    /// </summary>
    public class Goods : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// API client created for this customer's ID. All listing, lookup and stock calls go
        /// through it.
        /// </summary>
        private readonly Torvoza.Kingshop.Api.AiKuCun.ApiClient2 _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// The customer's KSCustomer_ID configures the API client and is written into every row
        /// built here.
        /// </summary>
        public Goods(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new Torvoza.Kingshop.Api.AiKuCun.ApiClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// 下载线上商品
        /// </summary>
        /// <param name="dtBarcode">需要下载的商品条码，为空时下载全部商品信息</param>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                // A null or empty barcode table means a full download. The same flag goes to
                // SaveOnlineGoods, so the save can tell a full refresh from a partial one.
                bool bDownloadAll = dtBarcode == null || dtBarcode.Rows.Count <= 0;
                DataTable dtOnlineGoods = bDownloadAll ? GetOnlineGoods() : GetOnlineGoodsById(dtBarcode);
                // Stock totals keyed by skuId. MapInfoToOnlineGoodsTable stores skuId in the
                // WebBarcodeNum column, which is why that column is matched below.
                var dicOnlineQuantity = GetOnlineQuantity(dtOnlineGoods);
                foreach (var item in dicOnlineQuantity)
                {
                    // A skuId missing from the dictionary, for example when the stock query was
                    // skipped, keeps the stock value the listing returned.
                    var rows = dtOnlineGoods.AsEnumerable().Where(m => ConvertService.ConvertToString(m["WebBarcodeNum"]) == item.Key);
                    foreach (var row in rows)
                    {
                        row["WebQuantity"] = item.Value;
                    }
                }
                // An empty table is treated as a failure even when no API call failed.
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, bDownloadAll);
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
                // The exception is logged and swallowed, so callers see only Code -1 and the
                // message.
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        /// <summary>
        /// 下载所有商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods()
        {
            // Starts from an empty table with the saved table's columns, so rows can be added by
            // column name.
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int iPageSize = 30;
            // A single counter covers all windows and pages, so five failures in total, not per
            // page. Once it reaches zero, the next failure ends a window at once.
            int iErrorTry = 5; //失败重试5次
            DateTime dtNow = DateTime.Now;
            DateTime dtEnd;
            // Windows run one month each from two years ago. The last window is cut off at the
            // current time, so there are about 24 windows.
            for (DateTime dtBegin = dtNow.AddYears(-2); dtBegin < dtNow; dtBegin = dtEnd)
            {
                int iPageNo = 1;
                dtEnd = dtBegin.AddMonths(1);
                if (dtEnd > dtNow)
                {
                    dtEnd = dtNow;
                }
                while (true)
                {
                    int iTotalRecord = 0;
                    var result = _apiClient.GetGoodsList(iPageNo, iPageSize, dtBegin, dtEnd);
                    var obj = result.JsonToAnonymousType(new { success = false, message = "", data = new { total = 0, skuList = new[] { new { skuId = "", skuCode = "", skuProperties = new[] { new { propertyCode = "", propertyValue = "", propertyValueAlias = "" } }, barCode = "", itemCode = "", prodName = "", enable = true, stock = 0, crossedPrice = "", item = "", episode = "" } } } });
                    if (!obj.success)
                    {
                        iErrorTry--;
                        Log.SaveLog("线上商品下载失败", "错误原因：" + obj.message + "\r\n页数：" + iPageNo + "\r\n返回：" + result);
                        if (iErrorTry <= 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        iTotalRecord = obj.data.total;
                        if (obj.data != null && obj.data.skuList != null)
                        {
                            foreach (var skuInfo in obj.data.skuList)
                            {
                                MapInfoToOnlineGoodsTable(skuInfo, ref dtOnlineGoods);
                            }
                        }
                        // Stops when the pages fetched cover the total. With total 65 and size 30:
                        // 30 > 65 is false, 60 > 65 is false, 90 > 65 is true, so three pages are
                        // read.
                        if (iPageSize * iPageNo > iTotalRecord)
                        {
                            break;
                        }
                        iPageNo++;
                    }
                }
            }
            return dtOnlineGoods;
        }
        /// <summary>
        /// 通过条码下载商品
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable GetOnlineGoodsById(DataTable dtBarcode)
        {
            // Same empty table shape as in the full download.
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int iPageNo = 0;
            int iPageSize = 30;
            int iErrorTry = 5; //失败重试5次
            // Total number of barcode rows. It bounds the batch loop below.
            int iCount = dtBarcode.Rows.Cast<DataRow>().Count();
            while (iPageNo * iPageSize < iCount)
            {
                // Takes the next 30 values of the BarCode column, keeping the barcode table's own
                // order.
                var list = dtBarcode.Rows.Cast<DataRow>().Skip(iPageNo * iPageSize).Take(iPageSize).Select(t => ConvertService.ConvertToString(t["BarCode"])).ToList();
                string result = _apiClient.GetGoodsById(3, list);
                var obj = result.JsonToAnonymousType(new { success = false, message = "", data = new[] { new { skuId = "", skuCode = "", skuProperties = new[] { new { propertyCode = "", propertyValue = "", propertyValueAlias = "" } }, barCode = "", itemCode = "", prodName = "", enable = true, stock = 0, crossedPrice = "", item = "", episode = "" } } });
                if (!obj.success)
                {
                    iErrorTry--;
                    Log.SaveLog("线上商品下载失败", "错误原因：" + obj.message + "\r\n页数：" + iPageNo + "\r\n返回：" + result);
                    if (iErrorTry <= 0)
                    {
                        break;
                    }
                    // Retries the same batch because iPageNo is not advanced. After five failures
                    // in total the loop ends and any remaining batches are not requested.
                    continue;
                }
                if (obj.data != null)
                {
                    foreach (var d in obj.data)
                    {
                        MapInfoToOnlineGoodsTable(d, ref dtOnlineGoods);
                    }
                }
                iPageNo++;
            }
            return dtOnlineGoods;
        }
        /// <summary>
        /// 把商品信息转换成DataTable
        /// </summary>
        /// <param name="skuInfo"></param>
        /// <param name="dtOnlineGoods"></param>
        private void MapInfoToOnlineGoodsTable(dynamic skuInfo, ref DataTable dtOnlineGoods)
        {
            try
            {
                // Looks for a row already holding the same itemCode and skuId. Overlapping date
                // windows can return a SKU twice.
                DataRow[] rows = dtOnlineGoods.AsEnumerable().Where(a => a["WebGoodsNum"].ToString() == ConvertService.ConvertToString(skuInfo.itemCode) && a["WebBarcodeNum"].ToString() == ConvertService.ConvertToString(skuInfo.skuId)).ToArray();
                if (rows.Length > 0)
                {
                    // The earlier row is dropped, so the newest copy of a SKU replaces it instead
                    // of duplicating it.
                    dtOnlineGoods.Rows.Remove(rows[0]);
                }
                DataRow dr = dtOnlineGoods.NewRow();
                dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dr["BarCode"] = ConvertService.ConvertToString(skuInfo.barCode);
                dr["WebGoods_No"] = ConvertService.ConvertToString(skuInfo.itemCode);
                dr["WebGoods_Name"] = ConvertService.ConvertToString(skuInfo.prodName);
                dr["WebGoodsNum"] = ConvertService.ConvertToString(skuInfo.itemCode);
                dr["WebBarcodeNum"] = ConvertService.ConvertToString(skuInfo.skuId);
                dr["Heavy"] = 0;
                // An enabled SKU becomes "onsale" with CanAutoOnSale 0. A disabled one becomes
                // "instock" with CanAutoOnSale 1.
                if (ConvertService.ConvertToBool(skuInfo.enable))
                {
                    dr["GoodsStatus"] = "onsale";
                    dr["CanAutoOnSale"] = 0;
                }
                else
                {
                    dr["GoodsStatus"] = "instock";
                    dr["CanAutoOnSale"] = 1;
                }
                // Listing stock is only a first value. Download overwrites it with the stock-query
                // total when one exists.
                dr["WebQuantity"] = ConvertService.ConvertToString(skuInfo.stock);
                dr["Price"] = ConvertService.ConvertToDecimal(skuInfo.crossedPrice);
                // Joins properties as code:value:alias, separated by ";". For example, two
                // properties give "c1:v1:a1;c2:v2:a2". A null property array gives an empty
                // string.
                dr["Properties"] = string.Join(";", (skuInfo.skuProperties as dynamic[])?.Select(s => ConvertService.ConvertToString(s.propertyCode) + ":" + ConvertService.ConvertToString(s.propertyValue) + ":" + ConvertService.ConvertToString(s.propertyValueAlias)) ?? new dynamic[0]);
                dtOnlineGoods.Rows.Add(dr);
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, skuInfo.skuId);
                // Rethrows after logging with the skuId, so one bad SKU aborts the whole download
                // through Download's catch.
                throw ex;
            }
        }
        /// <summary>
        /// 把商品信息转换成DataTable
        /// </summary>
        /// <param name="skuInfo"></param>
        /// <param name="dtOnlineGoods"></param>
        private void MapInfoToOnlineGoodsTableRelate(dynamic skuInfo, ref DataTable dtOnlineGoods)
        {
            try
            {
                // Differs from MapInfoToOnlineGoodsTable in two ways. The barcode goes into
                // SkuOuterID instead of BarCode, and no existing row with the same itemCode and
                // skuId is removed first, so repeats are kept.
                DataRow dr = dtOnlineGoods.NewRow();
                dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dr["SkuOuterID"] = ConvertService.ConvertToString(skuInfo.barCode);
                dr["WebGoods_No"] = ConvertService.ConvertToString(skuInfo.itemCode);
                dr["WebGoods_Name"] = ConvertService.ConvertToString(skuInfo.prodName);
                dr["WebGoodsNum"] = ConvertService.ConvertToString(skuInfo.itemCode); ;
                dr["WebBarcodeNum"] = ConvertService.ConvertToString(skuInfo.skuId);
                dr["Heavy"] = 0;
                if (ConvertService.ConvertToBool(skuInfo.enable))
                {
                    dr["GoodsStatus"] = "onsale";
                    dr["CanAutoOnSale"] = 0;
                }
                else
                {
                    dr["GoodsStatus"] = "instock";
                    dr["CanAutoOnSale"] = 1;
                }
                dr["WebQuantity"] = ConvertService.ConvertToString(skuInfo.stock);
                dr["Price"] = ConvertService.ConvertToDecimal(skuInfo.crossedPrice);
                dr["Properties"] = string.Join(";", (skuInfo.skuProperties as dynamic[])?.Select(s => ConvertService.ConvertToString(s.propertyCode) + ":" + ConvertService.ConvertToString(s.propertyValue) + ":" + ConvertService.ConvertToString(s.propertyValueAlias)) ?? new dynamic[0]);
                dtOnlineGoods.Rows.Add(dr);
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, skuInfo.skuId);
                throw ex;
            }
        }
        /// <summary>
        /// 下载指定商品库存
        /// </summary>
        /// <param name="dtWebBarcode"></param>
        /// <returns></returns>
        private Dictionary<string, int> GetOnlineQuantity(DataTable dtWebBarcode)
        {
            // Returns an empty dictionary for a null table or a table with no SKU ids.
            Dictionary<string, int> dicQuantity = new Dictionary<string, int>();
            if (dtWebBarcode == null)
            {
                return dicQuantity;
            }
            // Distinct skuIds, so each SKU is asked about once even if several rows share it.
            List<string> lSkuCode = dtWebBarcode.AsEnumerable().Select(m => ConvertService.ConvertToString(m["WebBarcodeNum"])).Distinct().ToList();
            if (lSkuCode.Count <= 0)
            {
                return dicQuantity;
            }
            int i = 0;
            int iBatchCount = 30;
            // Batches of 30 skuIds. For example, 65 ids give three requests of 30, 30 and 5.
            while (i * iBatchCount < lSkuCode.Count)
            {
                List<string> l = lSkuCode.Skip(i * iBatchCount).Take(iBatchCount).ToList();
                var result = _apiClient.GetGoodsStock(l);
                var obj = result.JsonToAnonymousType(new { success = false, message = "", data = new { skuInfos = new[] { new { skuId = "", volume = "", weight = "", spec = "", leftStoreNum = 0, preDeductStoreNum = 0 } } } });
                if (obj != null)
                {
                    if (obj.success)
                    {
                        if (obj.data != null && obj.data.skuInfos != null)
                        {
                            foreach (var item in obj.data.skuInfos)
                            {
                                // Available stock is left plus pre-deducted, for example 8 + 2 =
                                // 10. A skuId repeated in a later batch overwrites the earlier
                                // value.
                                dicQuantity[item.skuId] = ConvertService.ConvertToInt(item.leftStoreNum) + ConvertService.ConvertToInt(item.preDeductStoreNum);
                            }
                        }
                    }
                    else
                    {
                        // Only a message containing this permission-error text stops the remaining
                        // batches. Other failures skip just this batch and continue.
                        if (obj.message.Contains("接口权限异常"))
                        {
                            Log.SaveLog("获取SKU库存失败", obj.message + "，跳过下载SKU库存步骤。");
                            break;
                        }
                    }
                }
                // Advances in every case, so a failed batch is never retried here.
                i++;
            }
            return dicQuantity;
        }
    }
}
