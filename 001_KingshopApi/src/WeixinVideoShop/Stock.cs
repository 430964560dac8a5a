/*
 * Pushes a merchant's local stock levels to the WeChat Channels shop and keeps the local sync
 * records in step. Upload drives a run: UploadStock downloads related orders, refreshes the token,
 * picks the SKUs whose computed stock differs from the chosen reference, delists products left
 * with no stock, sends each changed quantity, and adds every success to a table shared by
 * reference. Upload then writes those successes back, optionally puts in-stock products back on
 * sale, and stores the run time. Each platform call writes a KS2_StockLog entry, and the whole
 * run's text log is saved in a finally block. Any exception thrown during a run ends it with Code
 * -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Api.Interface;

namespace Kingshop.Api.WeixinVideoShop
{
    /// <summary>
    /// 微信视频号小店库存接口
    /// </summary>
    public class Stock : Kingshop.Api.Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Built from the merchant at construction; its KSCustomerEx is reassigned after every
        /// token refresh so that later calls go out with the customer object as it stands after the
        /// refresh.
        /// </summary>
        ApiClient _apiClient;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx">商家对象</param>
        public Stock(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 同步库存
        /// </summary>
        /// <returns>结果</returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();

            // Collects one row per SKU the platform accepted; UploadStock fills it through its ref
            // parameter, and Upload later hands it to UpdateWebQuantity and GetWebGoodsNumInStock.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            // Shared run log; every step appends to it and the finally block saves it even when
            // the run throws.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]微信视频号小店平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // 上传库存
                DataTable dtRemain = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Allows at most three more passes; each pass first writes the remaining rows' web
                // quantities locally, then re-uploads only those rows and replaces dtRemain with
                // the new leftovers.
                int uploadStockRepeatTimes = 3;
                while (dtRemain.Rows.Count > 0 && uploadStockRepeatTimes > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtRemain.Rows.Count.ToString()));
                    int updateCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtRemain);
                    dtRemain = UploadStock(ref dtUploadSucceed, ref sb, dtRemain);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtRemain.Rows.Count.ToString()));
                    uploadStockRepeatTimes--;
                }
                // Leftover barcodes are logged comma-separated, with a trailing comma, on a single
                // line.
                if (dtRemain.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtRemain.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine("");
                }

                // 修改本地数据库同步记录
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Stores the quantity just sent as both WebQuantity and LastSyncQuantity for
                    // each accepted SKU, so the next run compares against it.
                    int updateSucceedCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                // 是否自动上架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet ds = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Both tables are checked for rows before the flag is read from table 1.
                    if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0
                        && ConvertService.ConvertToBool(ds.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // Auto-listing only considers SKUs uploaded successfully in this run; the
                        // data layer narrows them to the products it reports as in stock.
                        DataTable dt = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                        if (dt.Rows.Count > 0)
                        {
                            // The token is refreshed again before the listing calls; a failure
                            // throws into the catch, and nothing here undoes the quantities
                            // already written above.
                            string refreshTokenRes = WeixinVideoShopEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);//事先刷新口令
                            if (refreshTokenRes != "成功")
                            {
                                throw new Exception(refreshTokenRes);
                            }
                            _apiClient.KSCustomerEx = _ksCustomerEx;
                            DataTable dtSot = AutoOnSale(dt);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtSot.Rows.Count.ToString()));
                            // Only barcodes whose listing call succeeded reach UpdateGoodsStatus.
                            int updateSotCout = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtSot);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                // Reached only when nothing above threw, so the stored upload time marks the last
                // run that completed.
                new Kingshop.Dal.KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UploadStockDateValue, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return apiResult;
        }

        /// <summary>
        /// 上传库存
        /// </summary>
        /// <param name="dtUploadSucceed">上传成功的条形码</param>
        /// <param name="sb">日志</param>
        /// <returns>剩余未处理的条形码</returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Returned to Upload as the set of SKUs to retry; UploadStock itself adds no rows to
            // it.
            DataTable dtRemain = new DataTable();
            dtRemain.Columns.Add("WebBarcodeNum");
            dtRemain.Columns.Add("WebQuantity");
            dtRemain.Columns.Add("Barcode");

            // 同步库存前，先下载订单
            Tool toolBll = new Tool();
            // Orders touching these barcodes are downloaded before stock is computed; a negative
            // Code throws and aborts the whole run through Upload's catch.
            ApiResult apiResult = toolBll.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }

            // 刷新令牌
            string refreshTokenRes = WeixinVideoShopEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
            if (refreshTokenRes != "成功")
            {
                throw new Exception(refreshTokenRes);
            }
            _apiClient.KSCustomerEx = _ksCustomerEx;


            // One row per SKU, carrying local Quantity, LastSyncQuantity, WebQuantity and the
            // platform identifiers used below.
            DataTable dt = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));

            // With mode 1 the new quantity is compared with the quantity last seen on the platform
            // (WebQuantity); with any other value it is compared with the quantity this code last
            // sent (LastSyncQuantity).
            int uploadStockComparisonMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine($"{_ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{uploadStockComparisonMode}");
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow item in dt.Rows)
            {
                int newQuantity = ConvertService.ConvertToInt(item["Quantity"]);
                int oldQuantity = ConvertService.ConvertToInt(item["LastSyncQuantity"]);
                if (uploadStockComparisonMode == 1)
                {
                    oldQuantity = ConvertService.ConvertToInt(item["WebQuantity"]);
                }

                // Clamping happens before the comparison, so Quantity -2 against a reference of 0
                // becomes 0 == 0 and is skipped, while Quantity 5 against 3 is queued.
                if (newQuantity < 0)
                {
                    //同步时数量为0
                    newQuantity = 0;
                }

                if (newQuantity == oldQuantity)
                {
                    continue;
                }
                rows.Add(item);
            }
            // Runs before any stock is sent; the list is passed by ref but left unchanged, so SKUs
            // of delisted products still get their quantity update below.
            int delistingItemCount = ItemDelisting(ref rows);
            if (delistingItemCount > 0)
            {
                sb.AppendLine($"[{Utils.DateTimeNowString()}]自动下架{delistingItemCount}件宝贝：宝贝的数量为0，自动下架");
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count.ToString()));
            int succssCount = 0;
            foreach (DataRow dr in rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int oldWebQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                int updateQuantity = ConvertService.ConvertToInt(dr["Quantity"]);

                bool flag = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, oldWebQuantity, updateQuantity);
                if (flag)
                {
                    // 成功
                    DataRow dataRow = dtUploadSucceed.NewRow();
                    dataRow["WebBarcodeNum"] = webBarCodeNum;
                    // The value stored is the quantity as sent, so a negative local stock is
                    // recorded as 0.
                    dataRow["WebQuantity"] = updateQuantity < 0 ? 0 : updateQuantity;
                    dataRow["LastSyncQuantity"] = updateQuantity < 0 ? 0 : updateQuantity;
                    dataRow["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(dataRow);
                    succssCount++;
                }
            }
            // The failure count is the remainder; e.g. 10 queued, 7 succeeded and 0 left to retry
            // logs 3 failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), succssCount.ToString(), (rows.Count - succssCount - dtRemain.Rows.Count).ToString(), dtRemain.Rows.Count.ToString()));
            return dtRemain;
        }

        /// <summary>
        /// 自动下架
        /// </summary>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            //自动下架
            int delistingItemCount = 0;
            string webGoodsNum;
            List<string> delistings = new List<string>();
            // Maps each product number to a single quantity: once any row of a product has a
            // positive Quantity that value sticks, otherwise the latest row overwrites it. A
            // product with SKU quantities 0 and 3 ends at 3; one with 0 and -1 ends at -1.
            Dictionary<string, int> goodsQuantity = new Dictionary<string, int>();
            foreach (DataRow dr in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                if (goodsQuantity.ContainsKey(webGoodsNum) && goodsQuantity[webGoodsNum] > 0)
                {
                    continue;
                }
                goodsQuantity[webGoodsNum] = ConvertService.ConvertToInt(dr["Quantity"]);
            }
            // Products with no positive changed SKU become delisting candidates.
            foreach (KeyValuePair<string, int> item in goodsQuantity)
            {
                if (item.Value > 0)
                {
                    continue;
                }
                delistings.Add(item.Key);
            }
            if (delistings.Count > 0)
            {
                //查询这些款号是否都没库存了
                DataTable dt = new DataTable();
                // Every changed row of each candidate product is sent, so the data layer can check
                // that product's remaining SKUs.
                dt.Columns.Add("WebGoodsNum");
                dt.Columns.Add("WebBarcodeNum");
                DataRow _row;
                foreach (DataRow dr in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                    if (!delistings.Contains(webGoodsNum))
                    {
                        continue;
                    }
                    _row = dt.NewRow();
                    _row["WebGoodsNum"] = webGoodsNum;
                    _row["WebBarcodeNum"] = dr["WebBarcodeNum"];
                    dt.Rows.Add(_row);
                }
                // Only product numbers returned here are delisted; the candidate list is replaced
                // by this result.
                DataTable dtWebGoodsNum = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dt);
                //调用接口自动下架
                delistings.Clear();
                foreach (DataRow dr in dtWebGoodsNum.Rows)
                {
                    delistings.Add(ConvertService.ConvertToString(dr["WebGoodsNum"]));
                }
                // The count is the number of delisting calls made, not the number that succeeded.
                delistingItemCount = delistings.Count;
            }
            if (delistingItemCount > 0)
            {
                foreach (string item in delistings)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, item);
                }
            }
            return delistingItemCount;
        }

        /// <summary>
        /// 自动下架
        /// </summary>
        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            // The log is keyed by product number (WebGoods_No) with no barcode, and it records an
            // online quantity of 0.
            KS2_StockLog stockLog = new KS2_StockLog
            {
                Barcode = "",
                FailMessage = "自动下架成功!",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = 0,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                WebGoods_Name = "",
                WebGoods_No = webGoodsNum
            };
            try
            {
                string res = string.Empty;
                res = _apiClient.ItemDeListing(webGoodsNum);

                // A reply that does not parse to a JSON object leaves jo null, and the indexer
                // then throws into the catch, so the call returns false.
                JObject jo = JsonConvert.DeserializeObject(res) as JObject;
                bool boolTag = ConvertService.ConvertToInt(jo["errcode"]) == 0;
                if (!boolTag)
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "同步库存失败，原因：" + jo["errcode"];
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // The log entry is saved through the asynchronous DAL call on both the success and
                // the failure path.
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// 上传（更新）库存
        /// </summary>
        /// <param name="ksCustomer_ID">商家编号</param>
        /// <param name="barcode">条形码</param>
        /// <param name="webGoods_Name">线上商品名称</param>
        /// <param name="webGoods_No">货号</param>
        /// <param name="webGoodsNum">线上商品编号</param>
        /// <param name="webBarCodeNum">线上条形码编号</param>
        /// <param name="webQuantity">旧库存</param>
        /// <param name="updateQuantity">新库存</param>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int updateQuantity)
        {
            // UpdateQuantity is captured before the clamp below, so a local -4 is logged as -4
            // while 0 is sent.
            KS2_StockLog stockLog = new KS2_StockLog
            {
                Barcode = barcode,
                FailMessage = "成功",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = webQuantity,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                UpdateQuantity = updateQuantity,
                WebGoods_Name = webGoods_Name,
                WebGoods_No = webGoods_No
            };
            try
            {
                if (updateQuantity < 0)
                {
                    updateQuantity = 0;
                }
                // A zero errcode in the JSON reply counts as success; any other value, or a reply
                // that is not a JSON object, returns false.
                string res = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, 3, updateQuantity);
                JObject jo = JsonConvert.DeserializeObject(res) as JObject;
                bool boolTag = ConvertService.ConvertToInt(jo["errcode"]) == 0;
                if (!boolTag)
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + jo["errcode"];
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Unlike the listing paths, this log is saved synchronously through a new DAL
                // instance.
                new Kingshop.Dal.KS2_StockLog().SaveStockLog(stockLog);
            }
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        /// <param name="dtAutoOnSale">自动上架的SKU</param>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dtSot = new DataTable();
            dtSot.Columns.Add("Barcode");

            foreach (DataRow item in dtAutoOnSale.Rows)
            {
                var barcode = ConvertService.ConvertToString(item["Barcode"]);
                var webGoods_Name = ConvertService.ConvertToString(item["WebGoods_Name"]);
                var webGoods_No = ConvertService.ConvertToString(item["WebGoods_No"]);
                var webGoodsNum = ConvertService.ConvertToString(item["WebGoodsNum"]);
                var webQuantity = ConvertService.ConvertToInt(item["WebQuantity"]);

                // Rows whose WebQuantity is zero or negative are not listed.
                if (webQuantity <= 0)
                {
                    continue;
                }
                // Each qualifying row makes its own listing call by product number, so a product
                // with several rows is listed once per row.
                var boolTag = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                if (boolTag)
                {
                    DataRow newDr = dtSot.NewRow();
                    newDr["Barcode"] = barcode;
                    dtSot.Rows.Add(newDr);
                }
            }
            return dtSot;
        }

        /// <summary>
        /// 上架
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            KS2_StockLog stockLog = new KS2_StockLog
            {
                Barcode = barcode,
                FailMessage = "自动上架成功!",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = webQuantity,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                WebGoods_Name = webGoods_Name,
                WebGoods_No = webGoods_No
            };
            try
            {
                // Listing is done for the whole product; success again means errcode 0 in the
                // reply.
                string res = _apiClient.ItemListing(webGoodsNum);
                JObject jo = JsonConvert.DeserializeObject(res) as JObject;
                bool boolTag = ConvertService.ConvertToInt(jo["errcode"]) == 0;
                if (!boolTag)
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动上架失败，原因：" + jo["errcode"];
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saved asynchronously whether the listing succeeded, failed or threw.
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
    }
}
