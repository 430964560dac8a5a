/*
 * Downloads a shop's goods from the Suning API and saves them, either for the barcodes given or as
 * a full paged listing. Both paths pass each JSON response to MapItemsToOnlineGoodsDataTable,
 * which checks the envelope and hands each item to MapItemToDataTable. That step writes one row
 * per SKU and makes a separate stock request for each row, using 0 when that request fails.
 * Parsing errors are logged with the raw JSON and rethrown to Download, which returns them as Code
 * -1.
 */
using System;
using System.Data;

using Torvoza.Json;

using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.Api.Suning;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ConvertService = CommonExtend.ConvertService;

namespace Kingshop.Api
{
    public class GoodsSuning : IApi.IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// One DAL instance per object supplies the empty table schema and the final save.
        /// </summary>
        readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="ksCustomerEx">店铺信息</param>
        public GoodsSuning(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                // A null dtBarcode selects the full listing; otherwise only the barcodes given are
                // requested.
                DataTable dt = GetOnlineGoods(dtBarcode);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The last argument is true only for a full download.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dt, dtBarcode == null);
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
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            if (dtBarcode == null)
            {
                return GetOnlineGoods();
            }
            else
            {
                DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

                string jsonStr;
                int pageTotal;
                foreach (DataRow dr in dtBarcode.Rows)
                {
                    string barCode = ConvertService.ConvertToString(dr["Barcode"]);
                    // Rows with an empty Barcode value are skipped without any request.
                    if (barCode.Length == 0)
                    {
                        continue;
                    }

                    jsonStr = this._apiClient.GetOnlineGoods(barCode);
                    // The page count is not used here, because each barcode is a single request.
                    MapItemsToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out pageTotal);
                }
                return dtOnlineGoods;
            }
        }
        /// <summary>
        /// 获取所有线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int pageNo = 1; //当前页码
            int pageSize = 50; //每页行数
            while (true)
            {
                int pageTotal; //共几页

                string jsonStr = _apiClient.GetOnlineGoods(pageNo, pageSize);

                MapItemsToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out pageTotal);

                // For example, a pageTotal of 3 fetches pages 1, 2 and 3 and stops when 3 >= 3. A
                // pageTotal of 0 stops after the first request.
                if (pageNo >= pageTotal)
                {
                    break;
                }
                pageNo++;
            }

            return dtOnlineGoods;
        }
        /// <summary>
        /// 映射
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="pageTotal">服务器端数据总页数</param>
        private void MapItemsToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int pageTotal)
        {
            try
            {
                JObject jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                if (jsonObj["sn_responseContent"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent”");
                }

                if (jsonObj["sn_responseContent"]["sn_error"] != null)
                {
                    string errorCode = ConvertService.ConvertToString(jsonObj["sn_responseContent"]["sn_error"]["error_code"]);
                    // The no-result code counts as an empty page rather than an error: pageTotal
                    // becomes 0 and no rows are added, so the paging loop ends and a barcode
                    // lookup adds nothing.
                    if (errorCode == "biz.handler.data-get:no-result") //没有数据
                    {
                        pageTotal = 0;
                        return;
                    }
                    // Any other error code aborts the download, with the code as the message.
                    throw new Exception(errorCode);
                }

                // A missing pageTotal becomes 0 but the items are still mapped, while a present
                // pageTotal of 0 returns before the body checks.
                if (jsonObj["sn_responseContent"]["sn_head"]["pageTotal"] == null)
                {
                    pageTotal = 0;
                }
                else
                {
                    //总页数
                    pageTotal = ConvertService.ConvertToInt(ConvertService.ConvertToString(jsonObj["sn_responseContent"]["sn_head"]["pageTotal"]));
                    if (pageTotal == 0)
                    {
                        return;
                    }
                }

                if (jsonObj["sn_responseContent"]["sn_body"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body”");
                }

                if (jsonObj["sn_responseContent"]["sn_body"]["item"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body.item”");
                }

                JToken jtItems = jsonObj["sn_responseContent"]["sn_body"]["item"];
                foreach (JToken jtItem in jtItems)
                {
                    MapItemToDataTable(jtItem, ref dtOnlineGoods);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        /// <summary>
        /// 映射单个节点
        /// </summary>
        /// <param name="jtItem"></param>
        /// <param name="dtOnlineGoods"></param>
        private void MapItemToDataTable(JToken jtItem, ref DataTable dtOnlineGoods)
        {
            //有子SKU的商品
            if (jtItem["childItem"] != null)
            {
                JToken jtChildItems = jtItem["childItem"];
                foreach (JToken jtChildItem in jtChildItems)
                {
                    string pCode = ConvertService.ConvertToString(jtChildItem["productCode"]);

                    //过滤掉图书，子商品编码或厂商商品服必有一个不存在
                    if (ConvertService.ConvertToString(jtChildItem["itemCode"]).Length == 0 || pCode.Length == 0)
                    {
                        continue;
                    }

                    DataRow dr = dtOnlineGoods.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_No"] = ConvertService.ConvertToString(jtItem["productCode"]);//商品代码
                    dr["WebGoods_Name"] = ConvertService.ConvertToString(jtChildItem["productName"]); //商品名称
                    dr["Barcode"] = ConvertService.ConvertToString(jtChildItem["itemCode"]);//条码
                    dr["Heavy"] = 0;//重量
                    dr["WebGoodsNum"] = ConvertService.ConvertToString(jtItem["productCode"]);//商品代码
                    // The child's productCode becomes the SKU number and is also the key for the
                    // stock lookup below.
                    dr["WebBarcodeNum"] = ConvertService.ConvertToString(jtChildItem["productCode"]);//条码代码
                    // One inventory request per row, so an item with 4 valid children makes 4
                    // requests.
                    dr["WebQuantity"] = TryGetOnlineQuantity(pCode);//商品库存量

                    dtOnlineGoods.Rows.Add(dr);
                }
            }
            //没有子SKU的商品
            else
            {
                string pCode = ConvertService.ConvertToString(jtItem["productCode"]);
                //过滤掉图书，子商品编码或厂商商品服必有一个不存在
                if (ConvertService.ConvertToString(jtItem["itemCode"]).Length == 0 || pCode.Length == 0)
                {
                    return;
                }

                DataRow dr = dtOnlineGoods.NewRow();
                dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dr["WebGoods_No"] = ConvertService.ConvertToString(jtItem["productCode"]);//商品代码
                dr["WebGoods_Name"] = ConvertService.ConvertToString(jtItem["productName"]); //商品名称
                dr["Barcode"] = ConvertService.ConvertToString(jtItem["itemCode"]);//条码
                dr["Heavy"] = 0;//重量
                dr["WebGoodsNum"] = ConvertService.ConvertToString(jtItem["productCode"]);//商品代码
                // Without children, the one productCode serves as both goods number and SKU
                // number.
                dr["WebBarcodeNum"] = ConvertService.ConvertToString(jtItem["productCode"]);//条码代码
                dr["WebQuantity"] = TryGetOnlineQuantity(pCode);//商品库存量
                dtOnlineGoods.Rows.Add(dr);
            }
        }
        /// <summary>
        /// 获取线上商品数量
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public int GetOnlineQuantity(string productCode)
        {
            return this._apiClient.GetInvNum(productCode);
        }
        /// <summary>
        /// 获取线上商品数量
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public int TryGetOnlineQuantity(string productCode)
        {
            try
            {
                return this._apiClient.GetInvNum(productCode);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
