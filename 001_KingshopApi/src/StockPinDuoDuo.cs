/*
 * Pushes a shop's local stock counts to the online platform and keeps the local record of online
 * quantities in step. Upload refreshes the access token, then UploadStock downloads related
 * orders, picks the SKUs whose stock differs from a compare value, may set goods with no stock off
 * sale, and sends each SKU's quantity through the API client. Accepted SKUs are gathered in a
 * table that Upload owns and passes by reference, and a shared StringBuilder collects the text
 * log. Upload then writes the accepted quantities back, may put in-stock goods on sale, and stamps
 * the last-update time. The text log is saved at the end, and every platform call also writes its
 * own stock log entry.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using CommonExtend;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.Entity;

namespace Kingshop.Api
{
    /// <summary>
    /// 拼多多店铺库存同步
    /// </summary>
    public class StockPinDuoDuo : Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Built once per instance from the customer settings; every stock, status and detail
        /// request in this class goes through it.
        /// </summary>
        private readonly PinDuoDuo.ApiClient _apiClient;

        public StockPinDuoDuo(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            _apiClient = new PinDuoDuo.ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Runs one full sync pass for the barcodes in dtBarcode. It returns Code 1 on success, or
        /// -1 with the exception message. An exception from the token refresh, the order download
        /// or data access ends the pass where it is thrown, so later steps such as the write-back
        /// and the time stamp are skipped.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // UploadStock appends a row here for each SKU the platform accepts, on every pass.
            // These rows then drive the local write-back and the on-sale check.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]拼多多平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // The token refresh comes first, so it precedes every platform request made below.
                PinDuoDuo.PinDuoDuoEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                DataTable dtReTry = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Up to three further passes run while rows remain to retry. Each pass first
                // stores the WebQuantity of the retry rows locally, then re-sends only those rows.
                int maxTryNum = 3;
                while (dtReTry.Rows.Count > 0 && maxTryNum > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtReTry.Rows.Count));
                    int updateRows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtReTry);
                    dtReTry = UploadStock(ref dtUploadSucceed, ref sb, dtReTry);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtReTry.Rows.Count));
                    maxTryNum--;
                }
                // Barcodes still pending after the retries are only listed in the log, each
                // followed by a comma; they do not affect the result code.
                if (dtReTry.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtReTry.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                // Writes the sent quantities back, so the next comparison in UploadStock starts
                // from them.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int updateRows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                //自动上下架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsStockScaleOption = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto on-sale runs only when both option tables have rows and the first row
                    // of the second table has AutoOnSale true. Otherwise the log notes that it is
                    // not needed.
                    if (dsStockScaleOption.Tables[0].Rows.Count > 0 && dsStockScaleOption.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsStockScaleOption.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            // The table is replaced by the barcodes that actually went on sale, so
                            // UpdateGoodsStatus receives only those.
                            dtAutoOnSale = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count));
                            int updateStatusRows = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSale);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }


                Kingshop.Dal.KS2_Options ksOption = new Kingshop.Dal.KS2_Options();
                // Stamps the pass time as a yyyy-MM-dd HH:mm:ss string. This line is reached only
                // when nothing above threw.
                ksOption.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UpdateStockLastTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));


                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
            }

            finally
            {
                // The finally block saves the text log whether the pass succeeded or threw.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                CommonExtend.Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        //返回待重新同步的数据
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // dtUploadSucceed and sb belong to Upload and are only appended to here. The returned
            // table is what Upload's retry loop re-sends.
            DataTable dtReTry = new DataTable();
            dtReTry.Columns.Add("WebBarcodeNum");
            dtReTry.Columns.Add("WebQuantity");
            dtReTry.Columns.Add("Barcode");

            Tool tool = new Tool();
            // Related orders are downloaded before the stock is read. A negative code throws,
            // which Upload's catch turns into Code -1, and the pass stops.
            ApiResult apiResult = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }
            // Each stock row supplies the Quantity, LastSyncQuantity, WebQuantity and web
            // identifiers read below.
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);

            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count));

            Kingshop.Dal.KS2_Options ksOpt = new Kingshop.Dal.KS2_Options();
            // Mode 1 compares each SKU against its online quantity WebQuantity; any other value
            // compares against LastSyncQuantity.
            int comparisonMode = ConvertService.ConvertToInt(ksOpt.GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine($"{this._ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{comparisonMode}");

            // rows holds only the SKUs whose stock differs from the compare value, and it feeds
            // both delisting and the uploads.
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int currentQuantity = ConvertService.ConvertToInt(dr["Quantity"]);//当前库存
                int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);//上次同步的库存

                if (comparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);//线上库存
                }

                // A negative stock is compared as 0, matching the 0 that is uploaded. Example:
                // Quantity -3 against a compare value of 0 gives 0 == 0, so the row is skipped;
                // Quantity 5 against 2 keeps the row.
                if (currentQuantity < 0)
                {
                    currentQuantity = 0;
                }

                if (currentQuantity == lastSyncQuantity)
                    continue;

                rows.Add(dr);
            }
            DataSet options = this._dalKS2_StockSync.GetStockScaleOptions(this._ksCustomerEx.KSCustomer_ID);
            bool notAutoSaleOff = false;
            // NotAutoSaleOff is read only when a second table exists with a row and that column.
            // Otherwise delisting stays on.
            if (ConvertService.ConvertToInt(options?.Tables.Count) > 1 && options.Tables[1].Rows.Count > 0 && options.Tables[1].Columns.Contains("NotAutoSaleOff"))
            {
                notAutoSaleOff = ConvertService.ConvertToBool(options.Tables[1].Rows[0]["NotAutoSaleOff"]);
            }
            if (notAutoSaleOff == false)
            {
                // Delisting changes only the goods status and does not filter rows, so delisted
                // goods still get their quantity uploaded below.
                int delistingRows = ItemDelisting(ref rows);
                if (delistingRows > 0)
                {
                    sb.AppendLine(string.Format("[{0}]自动下架{1}件宝贝：宝贝的数量为0，自动下架", Utils.DateTimeNowString(), delistingRows));
                }
            }


            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count));
            int uploadSuccessfulRows = 0;
            foreach (DataRow dr in rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                // WebQuantity goes only into the stock log's online-quantity field; the upload
                // itself sends Quantity.
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                bool booResult = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (booResult)
                {
                    DataRow rowSucceed = dtUploadSucceed.NewRow();
                    rowSucceed["WebBarcodeNum"] = webBarCodeNum;
                    // Both the online and last-synced values record the quantity read from the
                    // stock table, a negative one as the 0 sent, so the next mode-1 or mode-0
                    // comparison starts from it.
                    rowSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(rowSucceed);
                    uploadSuccessfulRows++;
                }
            }
            // The failure count is the rows that were neither accepted nor queued for retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), uploadSuccessfulRows, rows.Count - uploadSuccessfulRows - dtReTry.Rows.Count, dtReTry.Rows.Count));
            return dtReTry;
        }

        /// <summary>
        /// Finds goods (WebGoodsNum) whose changed SKUs all have a Quantity at or below 0, and lets
        /// GetNoQuantityWebGoodsNum narrow that list. Each remaining goods is then set off sale.
        /// The method returns how many goods were sent off sale, not how many of those calls
        /// succeeded.
        /// </summary>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            int delistingRows = 0;
            string webGoodsNum;
            List<string> noQuantityGoodsNum = new List<string>();
            Dictionary<string, int> noQuantityRows = new Dictionary<string, int>();
            foreach (DataRow dr in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                // Once a goods has a positive quantity it is kept; until then each later row
                // overwrites it. Example: goods A with SKUs at 0 then 4 ends at 4 and stays on
                // sale, while goods B with SKUs at 0 and -2 ends at -2 and is flagged.
                if (noQuantityRows.ContainsKey(webGoodsNum) && noQuantityRows[webGoodsNum] > 0)
                {
                    continue;
                }

                noQuantityRows[webGoodsNum] = ConvertService.ConvertToInt(dr["Quantity"]);
            }
            foreach (KeyValuePair<string, int> row in noQuantityRows)
            {
                if (row.Value > 0)
                    continue;
                noQuantityGoodsNum.Add(row.Key);
            }
            if (noQuantityGoodsNum.Count > 0)
            {
                DataTable noQuantityDr = new DataTable();
                noQuantityDr.Columns.Add("WebGoodsNum");
                noQuantityDr.Columns.Add("WebBarcodeNum");
                // Every row of each flagged goods goes into the table with its SKU, so each goods
                // is passed along with all of its SKUs from rows.
                foreach (DataRow dr in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                    if (noQuantityGoodsNum.Contains(webGoodsNum))
                    {
                        DataRow temp = noQuantityDr.NewRow();
                        temp["WebGoodsNum"] = webGoodsNum;
                        temp["WebBarcodeNum"] = dr["WebBarcodeNum"];
                        noQuantityDr.Rows.Add(temp);
                    }
                }
                DataTable dt = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, noQuantityDr);
                // The list is rebuilt from the data layer's answer, so only the goods it returns
                // are delisted and counted.
                noQuantityGoodsNum.Clear();
                foreach (DataRow dr in dt.Rows)
                {
                    noQuantityGoodsNum.Add(ConvertService.ConvertToString(dr["WebGoodsNum"]));
                }
                delistingRows = noQuantityGoodsNum.Count;
            }


            if (delistingRows > 0)
            {
                foreach (string goodsNumStr in noQuantityGoodsNum)
                {
                    // The bool result is ignored here; the callee records each outcome in the
                    // stock log.
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, goodsNumStr);
                }
            }
            return delistingRows;
        }

        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            // Sets one goods off sale with status "0" and logs the outcome. The log entry starts
            // as a success, and each failure branch overwrites IsSuccess and FailMessage before
            // returning.
            KS2_StockLog model = new KS2_StockLog();
            model.Barcode = "";
            model.FailMessage = "自动下架成功!";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = new DateTime?(DateTime.Now);
            model.OnlineQuantity = 0;
            model.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            model.WebGoods_Name = "";
            model.WebGoods_No = webGoodsNum;
            try
            {
                string invokeResult = string.Empty;
                invokeResult = _apiClient.UpdateGoodsStatus(webGoodsNum, "0");
                // A body that is not a JSON object leaves jsonResult null, so the indexer below
                // throws and the catch records the failure.
                JObject jsonResult = JsonConvert.DeserializeObject(invokeResult) as JObject;
                // A missing success node means failure. error_response supplies the code and
                // message when present; otherwise a fixed message is logged.
                if (jsonResult["goods_sale_status_set_response"] == null)
                {
                    if (jsonResult["error_response"] == null)
                    {
                        model.IsSuccess = false;
                        model.FailMessage = "自动下架失败，原因：既不包含结点goods_sale_status_set_response，也不包含结点error_response";
                        return false;
                    }
                    model.IsSuccess = false;
                    model.FailMessage = "自动下架失败，原因：" + ConvertService.ConvertToString(jsonResult["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jsonResult["error_response"]["error_msg"]);
                    return false;
                }

                // Even when the success node is present, an is_success of false still counts as a
                // failure.
                bool success = ConvertService.ConvertToBool(jsonResult["goods_sale_status_set_response"]["is_success"]);
                if (!success)
                {
                    model.IsSuccess = false;
                    model.FailMessage = "自动下架失败，原因：接口返回失败标志";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // This runs after every return and after the catch, so each call hands one entry
                // to the stock log.
                this._dalKS2_StockLog.SaveStockLogAsync(model);
            }
        }

        /// <summary>
        /// Looks up the current platform quantity of each SKU in the rows. It sends one detail
        /// request per distinct WebGoodsNum and keeps only the SKU ids found in both. Example: rows
        /// for SKUs 11 and 12 of goods A and SKU 21 of goods B make two requests; a SKU absent from
        /// its returned sku_list is left out of the result. Unlike the upload paths, any error here
        /// throws.
        /// </summary>
        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> webBarcodeNum)
        {
            Dictionary<string, int> onlineQuantity = new Dictionary<string, int>();
            var webGoodsNums = webBarcodeNum.Select(m => ConvertService.ConvertToString(m["WebGoodsNum"])).Distinct().ToArray();
            if (webGoodsNums.Length == 0)
                return onlineQuantity;
            Dictionary<string, int> skuQuantity = new Dictionary<string, int>();
            foreach (string wId in webGoodsNums)
            {
                string invokeResult = _apiClient.GetGoodsDetail(wId);
                JObject jsonResult = JsonConvert.DeserializeObject(invokeResult) as JObject;
                // An error can come back as a top-level error_response or as a non-zero error_code
                // inside the detail node. Both cases throw with every code and message available.
                if (jsonResult["goods_detail_get_response"] == null)
                {
                    if (jsonResult["error_response"] == null)
                    {
                        throw new Exception("既不包含结点goods_detail_get_response，也不包含结点error_response");
                    }
                    throw new Exception(ConvertService.ConvertToString(jsonResult["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jsonResult["error_response"]["error_msg"]));
                }

                if (ConvertService.ConvertToInt(jsonResult["goods_detail_get_response"]["error_code"]) != 0)
                {
                    throw new Exception("error_code:" + ConvertService.ConvertToString(jsonResult["goods_detail_get_response"]["error_code"]) +
                        ";error_msg:" + ConvertService.ConvertToString(jsonResult["goods_detail_get_response"]["error_msg"]) +
                        ";sub_code:" + ConvertService.ConvertToString(jsonResult["goods_detail_get_response"]["sub_code"]) +
                        ";sub_msg:" + ConvertService.ConvertToString(jsonResult["goods_detail_get_response"]["sub_msg"]) + ";");
                }

                if (jsonResult["goods_detail_get_response"]["sku_list"] == null)
                    throw new Exception("不包含结点“sku_list”");
                JToken results = jsonResult["goods_detail_get_response"]["sku_list"];
                foreach (JToken jt in results)
                {
                    // sku_id is trimmed before it is used as a key, and a later duplicate
                    // overwrites an earlier one. The WebBarcodeNum from the rows is matched as it
                    // is.
                    skuQuantity[ConvertService.ConvertToString(jt["sku_id"]).Trim()] = ConvertService.ConvertToInt(jt["quantity"]);
                }
            }
            foreach (DataRow dr in webBarcodeNum)
            {
                string skuId = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                if (skuQuantity.ContainsKey(skuId))
                    onlineQuantity[skuId] = skuQuantity[skuId];
            }
            return onlineQuantity;
        }

        /// <summary>
        /// Sends one SKU's quantity and logs the outcome. It returns false instead of throwing, so
        /// one failed SKU does not stop the pass.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            KS2_StockLog model = new KS2_StockLog();
            model.Barcode = barcode;
            model.FailMessage = "成功";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = new DateTime?(DateTime.Now);
            model.OnlineQuantity = webQuantity;
            model.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            model.UpdateQuantity = quantity;
            model.WebGoods_Name = webGoods_Name;
            model.WebGoods_No = webGoods_No;

            string invokeResult = string.Empty;
            try
            {
                // UpdateQuantity in the log was set from the original Quantity before this clamp,
                // while the platform receives 0 for any negative value.
                if (quantity < 0) quantity = 0; //库存不能为负数
                invokeResult = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity);
                JObject jsonResult = JsonConvert.DeserializeObject(invokeResult) as JObject;
                // Same response check as in delisting, with goods_quantity_update_response as the
                // success node.
                if (jsonResult["goods_quantity_update_response"] == null)
                {
                    if (jsonResult["error_response"] == null)
                    {
                        model.IsSuccess = false;
                        model.FailMessage = "失败，原因：既不包含结点goods_quantity_update_response，也不包含结点error_response";
                        return false;
                    }
                    model.IsSuccess = false;
                    model.FailMessage = "失败，原因：" + ConvertService.ConvertToString(jsonResult["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jsonResult["error_response"]["error_msg"]);
                    return false;
                }
                bool success = ConvertService.ConvertToBool(jsonResult["goods_quantity_update_response"]["is_success"]);
                if (!success)
                {
                    model.IsSuccess = false;
                    model.FailMessage = "失败，原因：接口返回失败标志";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // This path saves the log synchronously through a fresh data object, whereas the
                // status calls use SaveStockLogAsync.
                Kingshop.Dal.KS2_StockLog log = new Kingshop.Dal.KS2_StockLog();
                log.SaveStockLog(model);
            }
        }


        /// <summary>
        /// Puts goods on sale one row at a time and returns a single-column table of the barcodes
        /// that succeeded. Rows with a WebQuantity of 0 or below are skipped, so they never appear
        /// in the result.
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add("Barcode");
            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                if (webQuantity <= 0)
                    continue;

                bool booResult = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                if (booResult)
                {
                    DataRow newRow = resultTable.NewRow();
                    newRow["Barcode"] = barcode;
                    resultTable.Rows.Add(newRow);
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Same flow as the delisting call but with status "1". OnlineQuantity records the
        /// WebQuantity of the row being put on sale.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            KS2_StockLog model = new KS2_StockLog();
            model.Barcode = barcode;
            model.FailMessage = "自动上架成功!";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = new DateTime?(DateTime.Now);
            model.OnlineQuantity = webQuantity;
            model.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            model.WebGoods_Name = webGoods_Name;
            model.WebGoods_No = webGoods_No;
            string invokeResult = string.Empty;
            try
            {
                invokeResult = _apiClient.UpdateGoodsStatus(webGoodsNum, "1");
                JObject jsonResult = JsonConvert.DeserializeObject(invokeResult) as JObject;
                if (jsonResult["goods_sale_status_set_response"] == null)
                {
                    if (jsonResult["error_response"] == null)
                    {
                        model.IsSuccess = false;
                        model.FailMessage = "自动上架失败，原因：既不包含结点goods_sale_status_set_response，也不包含结点error_response";
                        return false;
                    }
                    model.IsSuccess = false;
                    model.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jsonResult["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jsonResult["error_response"]["error_msg"]);
                    return false;
                }

                bool success = ConvertService.ConvertToBool(jsonResult["goods_sale_status_set_response"]["is_success"]);
                if (!success)
                {
                    model.IsSuccess = false;
                    model.FailMessage = "自动上架失败，原因：接口返回失败标志";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                this._dalKS2_StockLog.SaveStockLogAsync(model);
            }
        }

    }
}
