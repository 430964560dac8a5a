/*
 * Downloads a shop's online goods from the Mogujie API and saves them as one row per SKU. Download
 * refreshes the token and then calls GetOnlineGoods. GetOnlineGoods pages through status 0 items
 * and then status 1 items into the DAL's empty goods table. FillSkuInfo then replaces those item
 * rows with SKU rows copied from them. Each mapping step logs the raw JSON and rethrows, so a
 * failure ends in Download's catch, which returns Code -1 instead of throwing.
 */
using System;
using System.Data;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Torvoza.Core;
using Torvoza.Json;

using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.Api.Mogujie;

namespace Kingshop.Api
{
    public class GoodsMogujie : IApi.IGoods
    {
        private readonly Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Built once from the shop record and used for every list and SKU request made by this
        /// instance.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Supplies both the empty table schema filled below and the final save.
        /// </summary>
        readonly Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Dal.KS2_OnlineGoods();
        public GoodsMogujie(Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }
        public ApiResult Download(DataTable dtBarcode)
        {
            Entity.ApiResult result = new Entity.ApiResult();
            try
            {
                // Runs before any list or SKU request made by GetOnlineGoods.
                MogujieEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);


                DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // The last argument is true only when the caller passed no barcode table.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    // Code -1 with a message covers both an empty result here and any exception in
                    // the catch below.
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown: the caller sees only Code -1 and the message, and
                // the full exception goes to the log.
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        /// <summary>
        /// Runs two separate paged passes, status 0 then status 1, into the same table, then
        /// expands the items into SKU rows only when at least one item was found.
        /// </summary>
        private DataTable GetOnlineGoods(DataTable dtBarCode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int page = 1;//起始值默认为1，不建议设置为0或负值
            int pageitems = 30;

            int total;
            string jsonStr;
            while (true)
            {
                //上架的商品
                jsonStr = _apiClient.GetOnlineGoods(page, pageitems, 0);

                MapMainInfoToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);

                // Stops once the pages fetched cover total. With total 65 and 30 per page, page 1
                // checks 30 > 65 and page 2 checks 60 > 65, both false, then page 3 checks 90 > 65
                // and ends the loop after three requests. A total of 0 ends it after the first
                // request.
                if (page * pageitems > total)
                {
                    break;
                }
                page++;
            }
            // Restarts at page 1 for the second pass; total is overwritten by that pass's own
            // responses.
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

            // FillSkuInfo clears the table and issues one request per item, so it is skipped when
            // there is nothing to expand.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                FillSkuInfo(ref dtOnlineGoods);
            }
            return dtOnlineGoods;
        }
        /// <summary>
        /// Checks the response envelope, sets total from result.data.total and appends one item row
        /// per entry in result.data.items.
        /// </summary>
        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            try
            {
                JObject jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                if (jsonObj["result"] == null)
                {
                    throw new Exception("不包含结点“result”");
                }

                if (jsonObj["status"] == null)
                {
                    throw new Exception("不包含结点“status”");
                }

                // Throws "code:msg" only when result.data converts to false and the status code is
                // not "0000000". If either check passes, parsing continues to the structure checks
                // below.
                if (!ConvertService.ConvertToBool(jsonObj["result"]["data"])
                    &&
                    ConvertService.ConvertToString(jsonObj["status"]["code"]) != "0000000")
                {
                    throw new Exception(ConvertService.ConvertToString(jsonObj["status"]["code"])
                        + ":" +
                        ConvertService.ConvertToString(jsonObj["status"]["msg"]));
                }

                if (jsonObj["result"]["data"] == null)
                {
                    throw new Exception("不包含结点“result.data”");
                }

                if (jsonObj["result"]["data"]["total"] == null)
                {
                    throw new Exception("不包含结点“result.data.total”");
                }

                // total is set before the early return, so the caller's loop test has a value
                // whenever this method returns normally.
                total = ConvertService.ConvertToInt(jsonObj["result"]["data"]["total"]);

                if (total == 0)
                {
                    return;
                }

                if (jsonObj["result"]["data"]["items"] == null)
                {
                    throw new Exception("不包含结点“result.data.items”");
                }

                JToken jtItems = jsonObj["result"]["data"]["items"];

                foreach (JToken jtItem in jtItems)
                {
                    DataRow dr = dtOnlineGoods.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_No"] = ConvertService.ConvertToString(jtItem["code"]); //商品编码
                    dr["WebGoods_Name"] = ConvertService.ConvertToString(jtItem["title"]); //商品名称

                    dr["WebGoodsNum"] = ConvertService.ConvertToString(jtItem["itemId"]); //商品代码
                    // The key is read as "isShelf". Values other than 0 or 1
                    // leave GoodsStatus unset.
                    if (ConvertService.ConvertToInt(jtItem["isShelf"]) == 0)
                    {
                        dr["GoodsStatus"] = "onsale";
                    }
                    else if (ConvertService.ConvertToInt(jtItem["isShelf"]) == 1)
                    {
                        dr["GoodsStatus"] = "instock";
                    }
                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                // Logs the error with the raw JSON, then "throw;" rethrows the same exception with
                // its stack so Download can report its message.
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        /// <summary>
        /// 补充SKU信息
        /// </summary>
        /// <param name="dtOnlineGoods"></param>
        private void FillSkuInfo(ref DataTable dtOnlineGoods)
        {
            // ToTable copies the rows into a new table when the query is built, so the groups
            // still hold data after the Clear below. Rows sharing a trimmed WebGoodsNum, such as
            // an item returned by both passes, fall into one group.
            var list = from a in dtOnlineGoods.DefaultView.ToTable().AsEnumerable()
                       group a by
                       ConvertService.ConvertToString(a["WebGoodsNum"]).Trim();

            // Empties the table so that only SKU rows remain. An item whose SKU lookup adds no
            // rows is absent from the result.
            dtOnlineGoods.Clear();

            foreach (var item in list)
            {
                // One GetSKU request per distinct item id. The group's first row, from the status
                // 0 pass when the item appeared there, is the template for its SKU rows.
                string jsonStr = _apiClient.GetSKU(item.Key);

                MapSkuToOnlineGoodsDataTable(jsonStr, item.First(), ref dtOnlineGoods);
            }
        }
        /// <summary>
        /// Appends one row per entry in result.data.skus. For example, an item with 3 SKUs yields 3
        /// rows sharing its name, item number and GoodsStatus but each with its own price, barcode,
        /// SKU id and stock.
        /// </summary>
        private void MapSkuToOnlineGoodsDataTable(string jsonStr, DataRow item, ref DataTable dtOnlineGoods)
        {
            try
            {
                JObject jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                if (jsonObj["result"] == null)
                {
                    throw new Exception("不包含结点“result”");
                }

                if (jsonObj["status"] == null)
                {
                    throw new Exception("不包含结点“status”");
                }

                if (!ConvertService.ConvertToBool(jsonObj["result"]["data"])
                    &&
                    ConvertService.ConvertToString(jsonObj["status"]["code"]) != "0000000")
                {
                    // Status 1101404 means the item was not found. It adds no rows and returns, so
                    // that item is dropped instead of aborting the whole download.
                    if (ConvertService.ConvertToString(jsonObj["status"]["code"]).Trim() == "1101404") //没找到
                    {
                        return;
                    }

                    throw new Exception(ConvertService.ConvertToString(jsonObj["status"]["code"])
                        + ":" +
                        ConvertService.ConvertToString(jsonObj["status"]["msg"]));
                }

                if (jsonObj["result"]["data"] == null)
                {
                    throw new Exception("不包含结点“result.data”");
                }

                if (jsonObj["result"]["data"]["skus"] == null)
                {
                    throw new Exception("不包含结点“result.data.skus”");
                }

                JToken jtSkus = jsonObj["result"]["data"]["skus"];

                foreach (JToken jtSku in jtSkus)
                {
                    DataRow dr = dtOnlineGoods.NewRow();
                    // Copying ItemArray carries KSCustomer_ID, the names and GoodsStatus from the
                    // item row before the SKU fields are overwritten.
                    dr.ItemArray = item.ItemArray;

                    dr["price"] = ConvertService.ConvertToString(jtSku["price"]); //商品价格
                    dr["BarCode"] = ConvertService.ConvertToString(jtSku["code"]); //条码
                    dr["WebBarcodeNum"] = ConvertService.ConvertToString(jtSku["skuId"]); //条码代码
                    dr["WebQuantity"] = ConvertService.ConvertToString(jtSku["stock"]); //商品库存量

                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("SKU信息转换", ex, jsonStr);
                throw;
            }
        }
    }
}
