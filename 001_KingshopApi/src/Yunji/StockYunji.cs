/*
 * Pushes local stock levels for one shop's Yunji SKUs to the platform and adjusts listing status
 * around it. Upload calls the table-based UploadStock, which first downloads related and real-time
 * orders. It then reads local stock reduced by Yunji order occupation and keeps SKUs whose
 * quantity differs from the chosen comparison value. Goods whose SKUs hold no stock are delisted
 * via ItemDelisting, and each kept SKU is uploaded. Successful SKUs gather in one table shared by
 * reference across passes; Upload then records their WebQuantity, optionally relists in-stock
 * goods through AutoOnSale, and saves the success time. Each single-SKU upload and each listing
 * change writes a stock log entry whatever its outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.Dal;
using Kingshop.IApi;
using Torvoza.Json;
using Torvoza.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 线上库存接口_云集
    /// </summary>
    public class StockYunji : Stock, IStock
    {
        /// <summary>
        /// Platform client used for SKU stock updates, stock queries and listing-status requests.
        /// </summary>
        private readonly ApiClient _apiClient;
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx">店铺1</param>
        public StockYunji(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }
        #endregion

        #region IStock 成员

        /// <summary>
        /// 更新成品库存
        /// </summary>
        /// <param name="dtBarcode">Barcode :商品条形码</param>
        /// <returns></returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();

            // Accumulates SKUs uploaded successfully across the first pass and every retry; its
            // rows are written back locally and drive relisting.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]云集平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            try
            {
                DataTable dtResult = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                #region 调整不成功 后的SKU 重复调整3次
                int num = 3;
                // Up to three extra passes run while the previous pass returned pending SKUs; each
                // pass first writes their WebQuantity locally, then re-runs the full upload for
                // only those rows.
                while (dtResult.Rows.Count > 0 && num > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtResult.Rows.Count.ToString()));
                    int updateCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtResult);
                    dtResult = UploadStock(ref dtUploadSucceed, ref sb, dtResult);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtResult.Rows.Count.ToString()));
                    num--;
                }
                // SKUs still pending after the retries are only listed in the log by barcode.
                if (dtResult.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow drBarcode in dtResult.Rows)
                    {
                        sb.Append(drBarcode["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                #endregion

                #region 更新本地记录的WebQuantity
                if ((dtUploadSucceed.Rows.Count) > 0)
                {
                    // Runs once after all passes, so every successful SKU's quantity is stored
                    // locally in one call.
                    int updateCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                #endregion

                #region 自动上架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsStockScaleOption = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);

                    // Relisting requires at least one row in the first options table, and it reads
                    // AutoOnSale from the first row of the second table. An empty second table
                    // skips relisting.
                    if (dsStockScaleOption.Tables[0].Rows.Count > 0 && dsStockScaleOption.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsStockScaleOption.Tables[1].Rows[0]["AutoOnSale"]))
                    {                                                                                    //修改为使用云集自己SKU生成的WebBarcodeNum条形码进行自动上下架的判断
                        // AutoOnSale skips rows whose WebQuantity is 0 or less and returns only
                        // the barcodes that listed, which UpdateGoodsStatus then records locally.
                        DataTable dtWebGoodsNumInStock = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtWebGoodsNumInStock.Rows.Count.ToString()));

                        if (dtWebGoodsNumInStock.Rows.Count > 0)
                        {
                            DataTable dtOnsale = AutoOnSale(dtWebGoodsNumInStock);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtOnsale.Rows.Count.ToString()));

                            int i = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtOnsale);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                #endregion

                // Reached only when no step threw, so the saved time marks the last completed
                // sync.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.NewUploadStockSucceedTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed pre-sync order download, lands here; only the
                // message is logged, not the stack trace.
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return result;
        }
        #endregion

        #region 调整线上库存
        /// <summary>
        /// 调整线上库存
        /// </summary>
        /// <param name="dtUploadSucceed">出参，成功同步后的SKU信息</param>
        /// <param name="sb">日志信息</param>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Pending table returned to Upload, with the WebBarcodeNum, WebQuantity and Barcode
            // columns that Upload feeds back in on a retry pass.
            DataTable dtResult = new DataTable();   //记录同步库存后失败的sku
            dtResult.Columns.Add("WebBarcodeNum");
            dtResult.Columns.Add("WebQuantity");
            dtResult.Columns.Add("Barcode");

            //1.先订单下载
            Tool toolApi = new Tool();
            // Orders tied to these barcodes are downloaded before stock is read; a negative result
            // code throws and aborts the whole sync.
            ApiResult resultDownloadOrder = toolApi.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (resultDownloadOrder.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + resultDownloadOrder.Msg);
            }
            //2.下载实时订单
            OrderYunji orderYunji = new OrderYunji(_ksCustomerEx);
            string lastDownloadRealTimeOrderTimeStr = new KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.DownloadRealTimeOrderTime);
            // Real-time orders are fetched from the saved DownloadRealTimeOrderTime up to now;
            // with no saved time both ends are the current time.
            orderYunji.DownloadRealTimeOrder(string.IsNullOrEmpty(lastDownloadRealTimeOrderTimeStr) ? DateTime.Now : ConvertService.ConvertToDateTime(lastDownloadRealTimeOrderTimeStr), DateTime.Now);

            DataTable dtKSStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            // Local stock per SKU is adjusted by ReduceYunjiOrderOccupy before any comparison.
            dtKSStock = new KS2_RetailOrderProcess().ReduceYunjiOrderOccupy(_ksCustomerEx.KSCustomer_ID, dtKSStock);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtKSStock.Rows.Count.ToString()));
            int uploadStockComparisonMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, uploadStockComparisonMode));

            List<DataRow> needUploadStockDRs = new List<DataRow>();
            foreach (DataRow drKSStock in dtKSStock.Rows)
            {
                int quantity = ConvertService.ConvertToInt(drKSStock["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(drKSStock["LastSyncQuantity"]);
                // Mode 1 compares against the platform's WebQuantity; any other mode compares
                // against LastSyncQuantity.
                if (uploadStockComparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(drKSStock["WebQuantity"]);
                }
                // Negative stock is compared as 0, so e.g. Quantity -3 against a last value of 0
                // is skipped, while Quantity 5 against 3 is queued.
                quantity = (quantity < 0) ? 0 : quantity;

                if (quantity == lastSyncQuantity)
                    continue;

                needUploadStockDRs.Add(drKSStock);
            }

            #region 已经下架的SKU
            // Returns how many goods it sent for delisting; it does not change the list, so those
            // SKUs are still uploaded below.
            int itemDelisting = ItemDelisting(ref needUploadStockDRs);
            if (itemDelisting > 0)
            {
                sb.AppendLine(string.Format("[{0}]自动下架{1}件宝贝：宝贝的数量为0，自动下架", Utils.DateTimeNowString(), itemDelisting.ToString()));
            }
            #endregion

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), needUploadStockDRs.Count.ToString()));
            int successCount = 0;
            foreach (DataRow drNeedUpdateStoockSKU in needUploadStockDRs)
            {
                string barcode = ConvertService.ConvertToString(drNeedUpdateStoockSKU["Barcode"]);
                string webGoodsName = ConvertService.ConvertToString(drNeedUpdateStoockSKU["WebGoods_Name"]);
                string webGoodsNo = ConvertService.ConvertToString(drNeedUpdateStoockSKU["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(drNeedUpdateStoockSKU["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(drNeedUpdateStoockSKU["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(drNeedUpdateStoockSKU["WebQuantity"]);
                int webOrderOccucyQuantity = ConvertService.ConvertToInt(drNeedUpdateStoockSKU["WebOrderOccucyQuantity"]);//由于云集的库存数量为已经减去了占用数而线下查询库存没有减去占用数的需要指点减去占用数才得到库存值
                int quantity = ConvertService.ConvertToInt(drNeedUpdateStoockSKU["Quantity"]);

                // Quantity here is the raw value; the single-SKU UploadStock clamps it and adds
                // the occupied count.
                bool uploadSucceed = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webBarCodeNum, webOrderOccucyQuantity, quantity);
                if (uploadSucceed)
                {
                    DataRow dr = dtUploadSucceed.NewRow();
                    dr["WebBarcodeNum"] = webBarCodeNum;
                    // Both columns store the clamped local quantity, without the occupied count
                    // added for the platform call, so the next comparison in either mode matches
                    // it.
                    dr["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    dr["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    dr["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(dr);
                    successCount += 1;
                }
            }
            // Failures are derived as needed minus succeeded minus pending.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(),
                    successCount.ToString(),needUploadStockDRs.Count - successCount - dtResult.Rows.Count, dtResult.Rows.Count.ToString()));
            return dtResult;
        }
        #endregion

        #region 把已经下架的SKU移除需要更新库存的列表，并且设置为下架
        private int ItemDelisting(ref List<DataRow> rows)
        {
            #region 先获取需要自动下架的商品
            int itemDelistingCount = 0;
            string webGoodsNum;
            List<string> webGoodsNumList = new List<string>();
            // Per WebGoodsNum, keeps the first positive Quantity seen; until one appears each
            // later row overwrites the value, so a goods ends positive only if any of its rows is
            // positive.
            Dictionary<string, int> webGoodsNumCollct = new Dictionary<string, int>();
            foreach (DataRow row in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                if (webGoodsNumCollct.ContainsKey(webGoodsNum) && webGoodsNumCollct[webGoodsNum] > 0)
                {
                    continue;
                }
                webGoodsNumCollct[webGoodsNum] = ConvertService.ConvertToInt(row["Quantity"]);
            }
            // E.g. goods with rows 0 and 4 end at 4 and are kept; goods with rows 0 and -2 end at
            // -2 and become delisting candidates.
            foreach (KeyValuePair<string, int> item in webGoodsNumCollct)
            {

                if (item.Value > 0)
                {
                    continue;
                }
                webGoodsNumList.Add(item.Key);
            }
            #endregion

            #region 获取真正需要下架的商品
            if (webGoodsNumList.Count > 0)
            {
                DataTable dtWebGoodsNum = new DataTable();
                dtWebGoodsNum.Columns.Add("WebGoodsNum");
                dtWebGoodsNum.Columns.Add("WebBarcodeNum");

                // Every row of a candidate goods is sent with its WebBarcodeNum, and the DAL's
                // answer replaces the candidate list, so only goods it returns are delisted.
                foreach (DataRow row in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                    if (webGoodsNumList.Contains(webGoodsNum))
                    {
                        DataRow dr = dtWebGoodsNum.NewRow();
                        dr["WebGoodsNum"] = webGoodsNum;
                        dr["WebBarcodeNum"] = row["WebBarcodeNum"];
                        dtWebGoodsNum.Rows.Add(dr);
                    }
                }
                DataTable dtItemDelisting = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dtWebGoodsNum);
                webGoodsNumList.Clear();
                foreach (DataRow item in dtItemDelisting.Rows)
                {
                    webGoodsNumList.Add(ConvertService.ConvertToString(item["WebGoodsNum"]));
                }
            }
            #endregion

            #region 执行下架操作
            // Counts goods attempted; each call's true or false result is not added up.
            itemDelistingCount = webGoodsNumList.Count;

            if (itemDelistingCount > 0)
            {
                foreach (string item in webGoodsNumList)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, item);
                }
            }
            #endregion

            return itemDelistingCount;
        }
        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            // Barcode and name stay empty because delisting acts on a whole goods; WebGoods_No
            // carries the WebGoodsNum.
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = "";
            ks2_StockLog.FailMessage = "自动下架成功!";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = 0;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            ks2_StockLog.WebGoods_Name = "";
            ks2_StockLog.WebGoods_No = webGoodsNum;
            try
            {
                string result = string.Empty;
                // Status "1" is sent for delisting, while the single-goods AutoOnSale sends "0"
                // for listing.
                result = _apiClient.UpdateGoodsStatus(webGoodsNum, "1");

                JObject jsonJ = JsonConvert.DeserializeObject(result) as JObject;
                // A response fails when flag or code is off, or when it carries any sub_code or
                // sub_message even alongside success.
                if (ConvertService.ConvertToString(jsonJ["flag"]) != "success" || ConvertService.ConvertToString(jsonJ["code"]) != "000")
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "自动下架失败，原因：" + ConvertService.ConvertToString(jsonJ["message"]);
                    return false;
                }
                else if ((jsonJ["sub_code"] != null) || (jsonJ["sub_message"] != null))
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "自动下架失败，原因：" + ConvertService.ConvertToString(jsonJ["sub_message"]);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saved in finally, so the entry is written on every return path with whatever
                // outcome was set.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }
        #endregion

        #region 从线上获取SKU的库存
        /// <summary>
        /// 从线上获取SKU的库存
        /// </summary>
        /// <param name="webBarcodeNum">WebBarcodeNum</param>
        /// <returns>线上的库存</returns>
        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> webBarcodeNum)
        {
            // Maps each WebBarcodeNum to the qty of the first sku_inventorys entry in its
            // response; a repeated WebBarcodeNum keeps the later value, and a failed response
            // throws.
            Dictionary<string, int> dicQuantity = new Dictionary<string, int>();

            if (webBarcodeNum.Count <= 0)
                return dicQuantity;

            foreach (DataRow item in webBarcodeNum)
            {
                string result = _apiClient.GetGoodsQuantityDetail(ConvertService.ConvertToString(item["WebBarcodeNum"]));

                JObject jsonJ = JsonConvert.DeserializeObject(result) as JObject;
                if (ConvertService.ConvertToString(jsonJ["flag"]) == "success" && ConvertService.ConvertToString(jsonJ["code"]) == "000")
                {
                    JToken data = jsonJ["sku_inventorys"];
                    if (dicQuantity.Keys.Contains(ConvertService.ConvertToString(item["WebBarcodeNum"])))
                    {
                        dicQuantity[ConvertService.ConvertToString(item["WebBarcodeNum"])] = ConvertService.ConvertToInt(data[0]["qty"]);   
                    }
                    else
                    {
                        dicQuantity.Add(ConvertService.ConvertToString(item["WebBarcodeNum"]), ConvertService.ConvertToInt(data[0]["qty"]));  
                    }
                   
                }
                else
                {
                    throw new Exception("获取线上库存失败:" + ConvertService.ConvertToString(jsonJ["message"]));
                }
            }
            return dicQuantity;
        }
        #endregion

        #region 上传一个SKU的库存
        /// <summary>
        /// 上传一个SKU的库存
        /// </summary>
        /// <param name="ksCustomer_ID">店铺ID</param>
        /// <param name="barcode">条码</param>
        /// <param name="webGoods_Name">网络商品名字</param>
        /// <param name="webGoods_No">网络商品编号</param>
        /// <param name="webGoodsNum">网络编号确定唯一商品</param>
        /// <param name="webBarCodeNum">网络编号确定唯一SKU</param>
        /// <param name="webOrderOccucyQuantity">订单占用数量</param>
        /// <param name="quantity">数量</param>
        /// <returns></returns>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webOrderOccucyQuantity, int quantity)
        {
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "成功";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            // OnlineQuantity logs the occupied count, and UpdateQuantity logs the local quantity
            // before clamping.
            ks2_StockLog.OnlineQuantity = webOrderOccucyQuantity;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            ks2_StockLog.UpdateQuantity = quantity;
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;

            string result = string.Empty;
            try
            {
                #region 向云集系统传入库存数，云集系统更新库存数为“传入库存数 - 已占用库存数”
                //由于要向线上更新的库存 = 库存 + 线上已经占用数，
                // 先从SKU的总库存中减去已经和该SKU的商品条形码绑定的Sku收到占用数量的总和，
                // 再把减出来的结果数作为向线上传的数量，线上在进行库存收到扣减的时候，在进行已经占用数量的扣减
                if (quantity < 0)
                {
                    quantity = 0;
                }
                // E.g. local 10 with 3 occupied sends 13; local -2 with 3 occupied sends 0 + 3 =
                // 3.
                result = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity + webOrderOccucyQuantity);
                #endregion

                #region 处理返回json数据处理
                JObject jsonJ = JsonConvert.DeserializeObject(result) as JObject;

                // Success is judged on flag and code alone here; sub_code and sub_message are not
                // read.
                if ((ConvertService.ConvertToString(jsonJ["flag"]) != "success") || (ConvertService.ConvertToString(jsonJ["code"]) != "000"))
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "失败，原因：" + ConvertService.ConvertToString(jsonJ["message"]);
                    return false;
                }

                return true;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception becomes false, with the full exception text logged, so Upload's
                // loop moves on to the next SKU.
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // The log is saved synchronously here through a new DAL instance, while listing
                // changes use the async save.
                new Kingshop.Dal.KS2_StockLog().SaveStockLog(ks2_StockLog);
            }
        }
        #endregion

        /// <summary>
        /// 商品上架
        /// </summary>
        /// <param name="dtAutoOnSale">字段有 Barcode , WebGoods_Name, WebGoods_No, WebGoodsNum, WebQuantity, WebIID </param>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("Barcode");

            foreach (DataRow drAutoOnSale in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(drAutoOnSale["Barcode"]);
                string webGoodsName = ConvertService.ConvertToString(drAutoOnSale["WebGoods_Name"]);
                string webGoodsNo = ConvertService.ConvertToString(drAutoOnSale["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(drAutoOnSale["WebGoodsNum"]);
                int webQuantity = ConvertService.ConvertToInt(drAutoOnSale["WebQuantity"]);

                #region 若是库存为0可能商品已经删除 或则库存为0 不需要 上下架调整
                if (webQuantity <= 0)
                {
                    continue;
                }
                #endregion

                bool onSaleSucceed = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webQuantity);
                // Only barcodes that listed successfully are returned to Upload for the local
                // status update.
                if (onSaleSucceed)
                {
                    DataRow dr = dtResult.NewRow();
                    dr["Barcode"] = barcode;
                    dtResult.Rows.Add(dr);
                }
            }
            return dtResult;
        }
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "自动上架成功!";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = webQuantity;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;

            string result = string.Empty;
            try
            {
                // Status "0" is sent for listing; the response rules match ItemDelisting,
                // including failing on any sub_code or sub_message.
                result = _apiClient.UpdateGoodsStatus(webGoodsNum, "0");

                JObject jsonJ = JsonConvert.DeserializeObject(result) as JObject;
                if (ConvertService.ConvertToString(jsonJ["flag"]) != "success" || ConvertService.ConvertToString(jsonJ["code"]) != "000")
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jsonJ["message"]);
                    return false;
                }
                else if ((jsonJ["sub_code"] != null) || (jsonJ["sub_message"] != null))
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jsonJ["sub_message"]);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Logged in finally whatever the outcome.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }
    }
}
