/*
 * Downloads a customer's listed products and their SKUs from the Alibaba API and saves them as
 * online-goods rows, or reads per-SKU stock for one offer. Download first settles which offers to
 * fetch: either the given barcodes, turned into offer ids by the data layer, or every offer found
 * by paging the product list. It then fetches each offer's JSON on its own and maps each SKU to
 * one row of the data layer's empty online-goods table. GetOnlineQuantity reads the same per-offer
 * JSON but returns stock keyed the way each row's WebBarCodeNum is built. Any mapping failure is
 * logged with its raw JSON and rethrown, so Download turns it into Code -1 and saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CommonExtend;
using Kingshop.Api.Alibaba;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    public class GoodsAlibaba : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsAlibaba(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// The last argument to SaveOnlineGoods is true only when no barcode table was passed. A
        /// non-null but empty barcode table yields no offer ids and no requests, so the call ends
        /// with Code -1 and the nothing-downloaded message.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                var dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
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
        /// Returns SKU stock for one offer keyed "offerId-specId". For example, offer 123 with spec
        /// abc gives the key "123-abc", the same value MapOnlineGoods writes to WebBarCodeNum.
        /// Parse errors reach the caller after they are logged.
        /// </summary>
        public IDictionary<string, int> GetOnlineQuantity(string webGoodsNum)
        {
            IDictionary<string, int> dicOnlineQuantity = new Dictionary<string, int>();
            var jsonStr = _apiClient.GetOnlineGoods(webGoodsNum);
            MapOnlineQuantity(jsonStr, ref dicOnlineQuantity);
            return dicOnlineQuantity;
        }

        /// <summary>
        /// A null barcode table is passed on as a null id list, which makes GetOnlineGoodsByOfferId
        /// list every offer. Otherwise barcodes are mapped to NumId values, and rows with an empty
        /// NumId are dropped.
        /// </summary>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            List<string> offerIdList;
            if (dtBarcode == null)
            {
                offerIdList = null;
            }
            else
            {
                offerIdList = new List<string>();
                var dtBarcodeNumid = _dalKS2_OnlineGoods.GetNumIdByBarcode(_ksCustomerEx.KSCustomer_ID, dtBarcode);
                foreach (DataRow row in dtBarcodeNumid.Rows)
                {
                    var offerId = ConvertService.ConvertToString(row["NumId"]);
                    if (string.IsNullOrEmpty(offerId))
                    {
                        continue;
                    }
                    offerIdList.Add(offerId);
                }
            }
            return GetOnlineGoodsByOfferId(offerIdList);
        }

        /// <summary>
        /// Makes one API call per offer id. All offers append to the same table, so a single bad
        /// response aborts the whole loop and nothing is returned.
        /// </summary>
        private DataTable GetOnlineGoodsByOfferId(List<string> offerIdList)
        {
            if (offerIdList == null)
            {
                offerIdList = GetOfferIdList();
            }
            var dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            foreach (var offerId in offerIdList)
            {
                var jsonStr = _apiClient.GetOnlineGoods(offerId);
                MapOnlineGoods(jsonStr, ref dtOnlineGoods);
            }
            return dtOnlineGoods;
        }

        /// <summary>
        /// The response must be a JSON object with a productInfo node; a non-object response fails
        /// through the same catch. productID and subject are read once here and passed down, so
        /// every SKU row of the offer carries them.
        /// </summary>
        private void MapOnlineGoods(string jsonStr, ref DataTable dtOnlineGoods)
        {
            try
            {
                var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["productInfo"] == null)
                {
                    throw new Exception("不包含节点“productInfo”");
                }
                var productInfo = ((JObject)jo["productInfo"]);
                var offerId = ConvertService.ConvertToString(productInfo["productID"]);
                var subject = ConvertService.ConvertToString(productInfo["subject"]);
                MapOnlineGoods(productInfo, offerId, subject, ref dtOnlineGoods);
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// An offer without skuInfos adds no rows. Each SKU becomes one row, and Heavy, ListTime,
        /// GoodsStatus and CanAutoOnSale get fixed values here rather than values from the
        /// response.
        /// </summary>
        private void MapOnlineGoods(JToken jtGoods, string offerId, string subject, ref DataTable dtOnlineGoods)
        {
            if (jtGoods["skuInfos"] == null)
            {
                return;
            }
            var webGoodsNo = GetWebGoodsNo(jtGoods);
            foreach (var jtSku in jtGoods["skuInfos"])
            {
                var dr = dtOnlineGoods.NewRow();
                dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dr["Barcode"] = ConvertService.ConvertToString(jtSku["cargoNumber"]);
                dr["WebGoods_No"] = webGoodsNo;
                dr["WebGoods_Name"] = subject;
                dr["Heavy"] = 0;
                dr["WebGoodsNum"] = offerId;
                // Joining the offer id and the spec id gives a key unique per SKU across offers,
                // in the same form GetOnlineQuantity uses.
                dr["WebBarCodeNum"] = offerId + "-" + ConvertService.ConvertToString(jtSku["specId"]);
                dr["WebQuantity"] = ConvertService.ConvertToString(jtSku["amountOnSale"]);
                dr["Price"] = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtSku["price"]));
                dr["ListTime"] = DBNull.Value;
                dr["GoodsStatus"] = "instock";
                dr["CanAutoOnSale"] = false;
                dtOnlineGoods.Rows.Add(dr);
            }
        }

        private void MapOnlineQuantity(string jsonStr, ref IDictionary<string, int> dicOnlineQuantity)
        {
            try
            {
                var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["productInfo"] == null)
                {
                    throw new Exception("不包含节点“productInfo”");
                }
                var productInfo = ((JObject)jo["productInfo"]);
                var offerId = ConvertService.ConvertToString(productInfo["productID"]);
                MapOnlineQuantity(productInfo, offerId, ref dicOnlineQuantity);
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// SKUs with an empty specId are skipped, and when a key repeats, the first quantity seen
        /// is kept.
        /// </summary>
        private void MapOnlineQuantity(JToken jtGoods, string offerId, ref IDictionary<string, int> dicOnlineQuantity)
        {
            if (jtGoods["skuInfos"] == null)
            {
                return;
            }
            foreach (var jtSku in jtGoods["skuInfos"])
            {
                var specId = ConvertService.ConvertToString(jtSku["specId"]);
                var key = offerId + "-" + specId;
                var webQuantity = ConvertService.ConvertToInt(ConvertService.ConvertToString(jtSku["amountOnSale"]));
                if (string.IsNullOrEmpty(specId))
                {
                    continue;
                }

                if (dicOnlineQuantity.ContainsKey(key))
                {
                    continue;
                }
                dicOnlineQuantity.Add(key, webQuantity);
            }
        }

        /// <summary>
        /// Scans the attributes array for the entry whose attributeName equals the literal shown
        /// and returns its value. With no match it returns an empty string.
        /// </summary>
        private string GetWebGoodsNo(JToken jtGoods)
        {
            string webGoodsNo = string.Empty;
            foreach (var jtAttribute in jtGoods["attributes"])
            {
                if (jtAttribute["attributeName"].ToString().Equals("货号"))
                {
                    webGoodsNo = jtAttribute["value"].ToString();
                    break;
                }
            }
            return webGoodsNo;
        }

        /// <summary>
        /// Pages through the product list 20 at a time until pageNo * pageSize reaches the reported
        /// total. With 45 records, pages 1 and 2 cover 40, and page 3 (60 &gt;= 45) is the last. A
        /// total of 0 stops the loop after the first page.
        /// </summary>
        private List<string> GetOfferIdList()
        {
            var offerIdList = new List<string>();
            int pageNo = 1;
            int pageSize = 20;
            while (true)
            {
                int totalCount;
                var jsonStr = _apiClient.GetOnlineGoods(pageNo, pageSize);
                MapOfferIdList(jsonStr, ref offerIdList, out totalCount);
                if (pageNo * pageSize >= totalCount)
                {
                    break;
                }
                pageNo++;
            }
            return offerIdList;
        }

        /// <summary>
        /// totalCount comes from result.pageResult.totalRecords. When it is 0, the result list is
        /// not read at all.
        /// </summary>
        private void MapOfferIdList(string jsonStr, ref List<string> offerIdList, out int totalCount)
        {
            totalCount = 0;
            try
            {
                var jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["result"] == null)
                {
                    throw new Exception("不包含节点“result”");
                }
                if (jo["result"]["pageResult"]?["totalRecords"] == null)
                {
                    throw new Exception("不包含节点“result.pageResult.totalRecords”");
                }

                totalCount =
                    ConvertService.ConvertToInt(
                        ConvertService.ConvertToString(jo["result"]["pageResult"]["totalRecords"]));
                if (totalCount == 0)
                {
                    return;
                }
                var jtProductInfo = jo["result"]["pageResult"]["resultList"];
                foreach (var jt in jtProductInfo)
                {
                    var offerId = ConvertService.ConvertToString(jt["productID"]);
                    // Offer ids already in the list are skipped, so an offer that appears on two
                    // pages is fetched only once later.
                    if (offerIdList.Exists(str => str == offerId))
                    {
                        continue;
                    }
                    offerIdList.Add(offerId);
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
