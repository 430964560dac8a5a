/*
 * Downloads a shop's online goods from the WeiXuan API and saves them as one row per SKU. Download
 * refreshes the token, and GetOnlineGoods then pages through status 0 items and then status 1
 * items into the DAL's empty goods table. FillSkuInfo swaps those item rows for SKU rows built
 * from one GetSKU request per distinct item. The mapping methods log the raw JSON and rethrow, so
 * any failure ends in Download's catch as a Code -1 result.
 */
using System.Data;
using System.Linq;

namespace Kingshop.Api
{
    public class GoodsWeiXuan : IApi.IGoods
    {
        private readonly Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Created once from the shop record and shared by every list and SKU request of this
        /// instance.
        /// </summary>
        private readonly WeiXuan.ApiClient _apiClient;
        /// <summary>
        /// Provides the empty goods table that is filled below and the final save.
        /// </summary>
        private readonly Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Dal.KS2_OnlineGoods();
        public GoodsWeiXuan(Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new WeiXuan.ApiClient(ksCustomerEx);
        }
        public Entity.ApiResult Download(System.Data.DataTable dtBarcode)
        {
            Entity.ApiResult result = new Entity.ApiResult();
            try
            {
                // Runs before any API request made by GetOnlineGoods.
                WeiXuan.WeiXuanEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);


                System.Data.DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // The last argument is true only when no barcode table was passed.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions stop here: the caller gets Code -1 and the message, and the full
                // exception is logged.
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        /// <summary>
        /// Fills one table with two paged passes, status 0 items first and then status 1 items,
        /// then expands it into SKU rows if anything was found.
        /// </summary>
        private System.Data.DataTable GetOnlineGoods(System.Data.DataTable dtBarCode)
        {
            System.Data.DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int page = 1;//起始值默认为1，不建议设置为0或负值
            int pageitems = 30;

            int total;
            string jsonStr;
            while (true)
            {
                //上架的商品
                jsonStr = _apiClient.GetOnlineGoods(page, pageitems, 0);

                MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);

                // Ends once page times page size exceeds total. With total 65, pages 1 and 2 give
                // 30 and 60, which do not exceed 65, and page 3 gives 90, so three requests are
                // made. A total of 0 stops after one request.
                if (page * pageitems > total)
                {
                    break;
                }
                page++;
            }
            // The second pass starts again from page 1, and its first response replaces total.
            page = 1;
            while (true)
            {
                //下架的商品
                jsonStr = _apiClient.GetOnlineGoods(page, pageitems, 1);

                MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);

                if (page * pageitems > total)
                {
                    break;
                }
                page++;
            }

            // FillSkuInfo empties the table and makes one request per item, so it runs only when
            // items exist.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                FillSkuInfo(ref dtOnlineGoods);
            }
            return dtOnlineGoods;
        }
        /// <summary>
        /// Validates the envelope, writes total from result.data.total and appends one item row per
        /// entry under result.data.items.
        /// </summary>
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref System.Data.DataTable dtOnlineGoods, out int total)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jsonObj["result"] == null)
                {
                    throw new System.Exception("不包含结点“result”");
                }

                if (jsonObj["status"] == null)
                {
                    throw new System.Exception("不包含结点“status”");
                }

                // Throws "code:msg" only when result.data converts to false and the status code
                // differs from "0000000"; otherwise the structure checks below run.
                if (!Torvoza.Core.ConvertService.ConvertToBool(jsonObj["result"]["data"])
                    &&
                    Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["code"]) != "0000000")
                {
                    throw new System.Exception(Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["code"])
                        + ":" +
                        Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["msg"]));
                }

                if (jsonObj["result"]["data"] == null)
                {
                    throw new System.Exception("不包含结点“result.data”");
                }

                if (jsonObj["result"]["data"]["total"] == null)
                {
                    throw new System.Exception("不包含结点“result.data.total”");
                }

                // Assigned before the early return, so every normal return leaves total set for
                // the caller's loop test.
                total = Torvoza.Core.ConvertService.ConvertToInt(jsonObj["result"]["data"]["total"]);

                if (total == 0)
                {
                    return;
                }

                if (jsonObj["result"]["data"]["items"] == null)
                {
                    throw new System.Exception("不包含结点“result.data.items”");
                }

                Newtonsoft.Json.Linq.JToken jtItems = jsonObj["result"]["data"]["items"];

                foreach (Newtonsoft.Json.Linq.JToken jtItem in jtItems)
                {
                    System.Data.DataRow dr = dtOnlineGoods.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_No"] = Torvoza.Core.ConvertService.ConvertToString(jtItem["code"]); //商品编码
                    dr["WebGoods_Name"] = Torvoza.Core.ConvertService.ConvertToString(jtItem["title"]); //商品名称

                    dr["WebGoodsNum"] = Torvoza.Core.ConvertService.ConvertToString(jtItem["itemId"]); //商品代码
                    // The key is read without surrounding spaces. Any value other than 0 or
                    // 1 leaves GoodsStatus unset.
                    if (Torvoza.Core.ConvertService.ConvertToInt(jtItem["isShelf"]) == 0)
                    {
                        dr["GoodsStatus"] = "onsale";
                    }
                    else if (Torvoza.Core.ConvertService.ConvertToInt(jtItem["isShelf"]) == 1)
                    {
                        dr["GoodsStatus"] = "instock";
                    }
                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (System.Exception ex)
            {
                // The raw JSON is logged with the error, and "throw;" keeps the original exception
                // and stack for Download.
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        /// <summary>
        /// 补充SKU信息
        /// </summary>
        /// <param name="dtOnlineGoods"></param>
        private void FillSkuInfo(ref System.Data.DataTable dtOnlineGoods)
        {
            // ToTable builds a copy as the query is created, so the groups keep their rows after
            // the Clear below. Rows with the same trimmed WebGoodsNum, such as an item returned in
            // both passes, share one group.
            var list = from a in dtOnlineGoods.DefaultView.ToTable().AsEnumerable()
                       group a by
                       Torvoza.Core.ConvertService.ConvertToString(a["WebGoodsNum"]).Trim();

            // Only SKU rows are left afterwards; an item whose SKU response lists no SKUs
            // disappears from the result.
            dtOnlineGoods.Clear();

            foreach (var item in list)
            {
                // One GetSKU request per distinct item id; the group's first row, which is the
                // status 0 row when one exists, is the template.
                string jsonStr = _apiClient.GetSKU(item.Key);

                MapSkuToOnlineGoodsDataTable(jsonStr, item.First(), ref dtOnlineGoods);
            }
        }
        /// <summary>
        /// Appends one row per entry in result.data.skus. Here any non-success status throws and
        /// aborts the download, including a not-found status.
        /// </summary>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, System.Data.DataRow item, ref System.Data.DataTable dtOnlineGoods)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jsonObj["result"] == null)
                {
                    throw new System.Exception("不包含结点“result”");
                }

                if (jsonObj["status"] == null)
                {
                    throw new System.Exception("不包含结点“status”");
                }

                if (!Torvoza.Core.ConvertService.ConvertToBool(jsonObj["result"]["data"])
                    &&
                    Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["code"]) != "0000000")
                {
                    throw new System.Exception(Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["code"])
                        + ":" +
                        Torvoza.Core.ConvertService.ConvertToString(jsonObj["status"]["msg"]));
                }

                if (jsonObj["result"]["data"] == null)
                {
                    throw new System.Exception("不包含结点“result.data”");
                }

                if (jsonObj["result"]["data"]["skus"] == null)
                {
                    throw new System.Exception("不包含结点“result.data.skus”");
                }

                Newtonsoft.Json.Linq.JToken jtSkus = jsonObj["result"]["data"]["skus"];

                foreach (Newtonsoft.Json.Linq.JToken jtSku in jtSkus)
                {
                    System.Data.DataRow dr = dtOnlineGoods.NewRow();
                    // Each SKU row starts as a copy of the item row, keeping KSCustomer_ID, the
                    // names and GoodsStatus. For example, 2 SKUs give 2 rows that differ only in
                    // price, barcode, SKU id and stock.
                    dr.ItemArray = item.ItemArray;

                    dr["price"] = Torvoza.Core.ConvertService.ConvertToString(jtSku["price"]); //商品价格
                    dr["BarCode"] = Torvoza.Core.ConvertService.ConvertToString(jtSku["code"]); //条码
                    dr["WebBarcodeNum"] = Torvoza.Core.ConvertService.ConvertToString(jtSku["skuId"]); //条码代码
                    dr["WebQuantity"] = Torvoza.Core.ConvertService.ConvertToString(jtSku["stock"]); //商品库存量

                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (System.Exception ex)
            {
                CommonExtend.Log.SaveLog("SKU信息转换", ex, jsonStr);
                throw;
            }
        }

    }
}
