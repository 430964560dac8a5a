/*
 * Pushes a shop's locally computed SKU stock to the platform and keeps the local online-goods
 * table in step with it. Upload is the entry point and calls the batch UploadStock. That method
 * first pulls recent orders and computes stock net of pending orders. It then skips SKUs whose
 * value did not change, delists goods whose SKUs all reach zero, and pushes each remaining SKU
 * through the per-SKU overload. Successful pushes collect in a shared table that Upload writes
 * back to the database and then uses to relist goods when the shop's AutoOnSale option is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Torvoza.Core;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils = CommonExtend.Utils;
using Log = CommonExtend.Log;
using KS2_Options = Kingshop.Dal.KS2_Options;
using KS2_RetailOrderProcess = Kingshop.Dal.KS2_RetailOrderProcess;
using Kingshop.Api.Yunji;
namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 库存同步
    /// </summary>
    public class StockYunji_V3 : Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Built once per instance from the same customer record passed to the base class. Every
        /// platform request in this class goes through it.
        /// </summary>
        private readonly ApiClient_V3 _apiClient;

        public StockYunji_V3(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient_V3(ksCustomerEx);
        }

        /// <summary>
        /// 同步线上库存
        /// </summary>
        /// <returns></returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            // Collects every SKU pushed successfully across all passes. It is passed by ref into
            // UploadStock, so retry passes add to the same table rather than replacing it.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            
            // One log buffer for the whole run. It is passed by ref to every pass so that all
            // steps land in the single entry saved in the finally block.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]云集平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // First pass over the caller's barcodes. The returned table holds the SKUs left
                // for another try.
                DataTable dtTemp = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                //处理两次或以上还未处理好的sku
                int times = 3;
                // Retries at most three more times and stops early once no SKU is left. Before
                // each retry, the leftover rows' WebQuantity is saved through UpdateWebQuantity.
                while (dtTemp.Rows.Count > 0 && times > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtTemp.Rows.Count.ToString()));

                    int count1 = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtTemp);
                    dtTemp = UploadStock(ref dtUploadSucceed, ref sb, dtTemp);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtTemp.Rows.Count.ToString()));

                    times--;
                }
                // SKUs still left after the retries are only listed in the log. They get no
                // further attempt and no write-back.
                if (dtTemp.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtTemp.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                //更新OnlineGoods表上的WebQuantity
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Records the pushed quantities for all succeeded SKUs in one database call.
                    int c = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                //判断是否需要自动上架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsOptions = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Relisting needs both option tables to have rows and the first row of the
                    // second table to have AutoOnSale true. Otherwise the else branch only writes
                    // a log line.
                    if (dsOptions.Tables[0].Rows.Count > 0 && dsOptions.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsOptions.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        //计算要上架的数据
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            // Only goods that were relisted come back from AutoOnSale, and only
                            // those barcodes get their status updated.
                            DataTable dtAutoOnSale1 = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtAutoOnSale1.Rows.Count.ToString()));
                            //更新上架后的状态
                            int c = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSale1);

                        }

                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }

                }


                // Saved only when the run finishes without an exception, because the catch block
                // skips this line.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.LastSyncOnlineStockTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                apiResult.Code = 1;

            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends the run with Code -1 and the exception
                // message, including the order download failure thrown by UploadStock. Pushes
                // already sent are not undone, and if the exception came before the write-back
                // they are not recorded locally.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on success and on failure, so each call to Upload saves exactly one text
                // log.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return apiResult;
        }

        /// <summary>
        /// 同步库存
        /// </summary>
        /// <returns>没有更新的表</returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb,DataTable dtBarcode)
        {
            // Holds the SKUs to retry and is returned to Upload's loop. It uses the same three
            // columns that loop passes back in.
            DataTable dtReturn = new DataTable();
            dtReturn.Columns.Add("WebBarcodeNum");
            dtReturn.Columns.Add("WebQuantity");
            dtReturn.Columns.Add("Barcode");

            //因为租用的店小蜜，所以帮忙同步一次订单，防止在线库存为负
            Tool tool = new Tool();
            // Orders tied to these barcodes are downloaded before stock is computed. A negative
            // Code aborts the whole sync through Upload's catch.
            ApiResult result = tool.DownloadRelatedOrder(_ksCustomerEx,dtBarcode);
            if (result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
            }

            OrderYunji_V3 o = new OrderYunji_V3(_ksCustomerEx);
            string downloadStartTime = new KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID,EOptionsKey.LastDownloadApiOrderTime);
            // Pulls orders from the last recorded download time up to now. When no time was ever
            // saved, both ends are taken from DateTime.Now, so the window is nearly empty.
            o.DownloadRealTimeOrder(string.IsNullOrEmpty(downloadStartTime)? DateTime.Now : ConvertService.ConvertToDateTime(downloadStartTime), DateTime.Now);

            //计算要更新的数据
            DataTable dtValue = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID,dtBarcode);
            //减去未分配的Wait_R订单
            dtValue = new KS2_RetailOrderProcess().ReduceYunjiOrderOccupy(_ksCustomerEx.KSCustomer_ID, dtValue);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtValue.Rows.Count.ToString()));


            // Comparison mode from the shop options. The value 1 compares against the platform's
            // WebQuantity, and any other value compares against LastSyncQuantity.
            int model = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData( _ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, model));
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow dr in dtValue.Rows)
            {
                //目前库存量
                int stock = CommonExtend.ConvertService.ConvertToInt(dr["Quantity"]);
                //上次同步的库存量
                int lastSyncWebQuantity = CommonExtend.ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                //以线上库存量为比较标准
                if (model == 1)
                {
                    lastSyncWebQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }

                // Negative stock is compared as 0. For example, Quantity -3 against
                // LastSyncQuantity 0 gives 0 == 0, so the SKU is skipped, while Quantity 7 against
                // 5 is queued.
                if (stock < 0)
                {
                    stock = 0;
                }

                // Unchanged SKUs are dropped so that no request is sent for them.
                if (stock == lastSyncWebQuantity)
                {
                    continue;
                }
                rows.Add(dr);
            }

            //库存为0自动下架
            int delistedCount = ItemDelisting(ref rows);
            // Delisting runs before any stock push and only sees the changed rows. The rows are
            // not removed, so SKUs of delisted goods are still pushed below.
            if (delistedCount > 0)
            {
                sb.AppendLine(string.Format("[{0}]自动下架{1}件宝贝：宝贝的数量为0，自动下架", Utils.DateTimeNowString(), delistedCount.ToString()));
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count.ToString()));
            int ptodCount = 0;
            // Each changed SKU is pushed with its own request. A failure is logged by the overload
            // and is simply not added to dtUploadSucceed.
            foreach (System.Data.DataRow dr in rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoodsName = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoodsNo = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string webBarcodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                int wait_RCount = ConvertService.ConvertToInt(dr["WebOrderOccucyQuantity"]);
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                // The platform receives Quantity plus the pending count WebOrderOccucyQuantity,
                // while the row recorded locally keeps Quantity clamped at 0. For example,
                // Quantity 4 with occupancy 2 sends 6 and records 4; Quantity -5 with occupancy 2
                // sends 0 after clamping and records 0.
                bool isUploaded = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webBarcodeNum, webQuantity, quantity + wait_RCount);
                if (isUploaded)
                {
                    DataRow newRow = dtUploadSucceed.NewRow();
                    newRow["WebBarcodeNum"] = webBarcodeNum;
                    newRow["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    newRow["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    newRow["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(newRow);
                    ptodCount++;
                }
            }
            // The failure figure is derived as changed rows minus successes minus rows queued for
            // retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), ptodCount.ToString(), (rows.Count - ptodCount - dtReturn.Rows.Count).ToString(), dtReturn.Rows.Count.ToString()));
            return dtReturn;
        }

        /// <summary>
        /// Finds goods whose changed SKUs show no positive stock and confirms through the database
        /// which of them are at zero in every SKU. It then disables each confirmed goods on the
        /// platform. The returned count is the number confirmed, whether or not each platform call
        /// succeeded.
        /// </summary>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            int result = 0;
            string webGoodsNum;
            List<string> goodsNumList = new List<string>();
            //先计算主商品库存
            Dictionary<string, int> quantityDic = new Dictionary<string, int>();
            foreach (DataRow r in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                // Keeps, per goods number, the first positive SKU quantity seen, and lets later
                // rows overwrite a zero or negative value. For example, SKUs of goods G at 0, 5, 0
                // leave G at 5, so G is kept. Goods H with SKUs at 0, 0 stays at 0 and becomes a
                // candidate.
                if (quantityDic.ContainsKey(webGoodsNum) && quantityDic[webGoodsNum] > 0)
                {
                    continue;
                }
                quantityDic[webGoodsNum] = ConvertService.ConvertToInt(r["Quantity"]);
            }
            //主商品库存如果为0，则需要进一步计算是不是所有的SKU库存都为0
            foreach (KeyValuePair<string, int> kp in quantityDic)
            {
                if (kp.Value > 0)
                {
                    continue;
                }
                goodsNumList.Add(kp.Key);
            }
            
            if (goodsNumList.Count > 0)
            {
                // Lists every changed SKU of the candidate goods for the database check.
                DataTable dt = new DataTable();
                dt.Columns.Add("WebGoodsNum");
                dt.Columns.Add("WebBarcodeNum");
                foreach (var r in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                    if (goodsNumList.Contains(webGoodsNum))
                    {
                        DataRow dr = dt.NewRow();
                        dr["WebGoodsNum"] = webGoodsNum;
                        dr["WebBarcodeNum"] = r["WebBarcodeNum"];
                        dt.Rows.Add(dr);
                    }
                }
                //查找都为0的主商品
                DataTable dtValue = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dt);
                //下架的主商品库存
                goodsNumList.Clear();
                // The candidate list is replaced by what the database returns, so only confirmed
                // goods are counted and delisted.
                foreach (DataRow r in dtValue.Rows)
                {
                    goodsNumList.Add(ConvertService.ConvertToString(r["WebGoodsNum"]));
                }
                result = goodsNumList.Count;
            }
            
            //执行下架
            if (result > 0)
            {
                foreach (var q in goodsNumList)
                {
                    //通知云集自动下架
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, q);
                    
                }
            }
            
            return result;
        }

        /// <summary>
        /// Disables one goods on the platform. A stock log with OnlineQuantity 0 is always saved
        /// from the finally block.
        /// </summary>
        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            KS2_StockLog log = new KS2_StockLog();
            // Barcode stays empty because delisting acts on the whole goods, whose webGoodsNum is
            // stored as WebGoods_No.
            log.Barcode = "";
            log.FailMessage = "自动下架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = 0;
            // IsAutoUpdate only chooses the label written as the log's sync type.
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = "";
            log.WebGoods_No = webGoodsNum;

            try
            {
                string resultJsonStr = string.Empty;
                //是否启用  1停用 0启用
                resultJsonStr = _apiClient.UpdateGoodsStatus(webGoodsNum, "1");
                JObject resultJson = JsonConvert.DeserializeObject(resultJsonStr) as JObject;
                // Success needs flag "success" and code "000". Even then, a sub_code or
                // sub_message in the reply counts as failure.
                if (ConvertService.ConvertToString(resultJson["flag"]) != "success" || ConvertService.ConvertToString(resultJson["code"]) != "000")
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动下架失败，原因：" + ConvertService.ConvertToString(resultJson["message"]);
                    return false;
                }
                if (resultJson["sub_code"] != null || resultJson["sub_message"] != null)
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动下架失败，原因：" + ConvertService.ConvertToString(resultJson["sub_message"]);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                // Exceptions become a false result with the full exception text in the log. This
                // includes a reply that does not parse to an object, which leaves resultJson null.
                log.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> webBarcodeNum)
        {
            string res = string.Empty;
            try
            {
                Dictionary<string, int> retDic = new Dictionary<string, int>();
                if (webBarcodeNum.Count > 0)
                {
                    foreach (var barcode in webBarcodeNum)
                    {
                        res = _apiClient.GetGoodsQuantityDetail(ConvertService.ConvertToString(barcode["WebBarcodeNum"]));
                        JObject json = JsonConvert.DeserializeObject(res) as JObject;
                        if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                        {
                            JToken webQuantity = json["data"]["sku_inventorys"];
                            if (retDic.Keys.Contains(ConvertService.ConvertToString(barcode["WebBarcodeNum"])))
                            {
                                retDic[ConvertService.ConvertToString(barcode["WebBarcodeNum"])] = ConvertService.ConvertToInt(webQuantity[0]["qty"]);
                            }
                            else
                            {
                                retDic.Add(ConvertService.ConvertToString(barcode["WebBarcodeNum"]),ConvertService.ConvertToInt(webQuantity[0]["qty"]));
                            }
                        }
                        else
                        {
                            throw new Exception("获取线上库存失败:" + ConvertService.ConvertToString(json["message"]));
                        }
                    }
                    
                }

                return retDic;
            }
            catch (Exception)
            {
                throw new Exception("获取线上库存失败:" + res);
            }
        }

        /// <summary>
        /// Pushes one SKU's quantity and logs the attempt whatever the outcome. UpdateQuantity in
        /// the log keeps the value as passed in, while the request sends the clamped one.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum,
                                string webBarCodeNum,int webQuantity, int quantity)
        {
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;

            string res = string.Empty;
            try
            {
                //云集的库存不允许同步为负
                if (quantity < 0)
                {
                    quantity = 0;
                }
                res = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity);
                JObject json = JsonConvert.DeserializeObject(res) as JObject;
                // Unlike the goods-status calls, only flag and code decide success here. The
                // failure reason is taken from sub_message.
                if (ConvertService.ConvertToString(json["flag"]) != "success" || ConvertService.ConvertToString(json["code"]) != "000")
                {
                    log.IsSuccess = false;
                    log.FailMessage = "失败，原因：" + ConvertService.ConvertToString(json["sub_message"]);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saved synchronously here, whereas the goods-status logs use SaveStockLogAsync.
                new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
            }
        }

        /// <summary>
        /// Relists each row with a positive WebQuantity and returns the barcodes of the rows that
        /// succeeded. Upload passes those barcodes to UpdateGoodsStatus.
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Barcode");
            string barcode;
            string webGoodsName;
            string webGoodsNo;
            string webGoodsNum;
            int webQuantity;
            bool isSuccess;
            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                barcode = ConvertService.ConvertToString(dr["Barcode"]);
                webGoodsName = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                webGoodsNo = ConvertService.ConvertToString(dr["WebGoods_No"]);
                webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);

                // Rows with zero or negative quantity are skipped with no platform call and no
                // log.
                if (webQuantity <= 0)
                {
                    continue;
                }
                isSuccess = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webQuantity);
                if (isSuccess)
                {
                    DataRow newRow = dt.NewRow();
                    newRow["Barcode"] = barcode;
                    dt.Rows.Add(newRow);
                }
            }
            return dt;
        }

        /// <summary>
        /// Enables one goods on the platform with status "0". Success follows the same flag, code
        /// and sub-field rules as delisting, and the log is saved asynchronously in every case.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            //上架成功就记录日志
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "自动上架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;

            string res = string.Empty;
            try
            {
                //是否启用  1停用 0启用
                res = _apiClient.UpdateGoodsStatus(webGoodsNum, "0");
                JObject json = JsonConvert.DeserializeObject(res) as JObject;
                if (ConvertService.ConvertToString(json["flag"]) != "success" || ConvertService.ConvertToString(json["code"]) != "000")
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(json["message"]);
                    return false;
                }
                if (json["sub_code"] != null || json["sub_message"] != null)
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(json["sub_message"]);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }


    }
}
