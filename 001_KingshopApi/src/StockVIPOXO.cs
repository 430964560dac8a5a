/*
 * Pushes computed stock quantities for one shop's SKUs to the OXO inventory service and records
 * the outcome. Upload is the entry point: it calls the private batch UploadStock, which downloads
 * related orders, reads computed stock rows, drops unchanged or area-less rows, and sends each
 * remaining row through the per-SKU UploadStock overload. Rows the service accepts gather in one
 * shared table, and Upload writes that table back to the online-goods records at the end. Each
 * per-SKU attempt saves its own stock log entry. The run's single text log is saved in Upload's
 * finally block, so it is written on success and on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using com.vip.vop.omni.inventory;
using CommonExtend;
using Kingshop.Api.VIPOXO;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using Utils = CommonExtend.Utils;

namespace Kingshop.Api
{
    /// <summary>
    /// The DAL objects, _ksCustomerEx and IsAutoUpdate used below are not declared here and come
    /// from the base Stock class.
    /// </summary>
    public class StockVIPOXO : Stock, IStock
    {
        /// <summary>
        /// Built from the same customer record as the base class and used for every inventory call
        /// this instance makes.
        /// </summary>
        private readonly ApiClient _apiClient;

        public StockVIPOXO(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when the run finishes without an exception, and Code -1 with the
        /// exception message otherwise. A single SKU that fails does not change the code; it shows
        /// only in the stock logs and the text log. dtBarcode limits which barcodes are handled and
        /// is passed to both the order download and the stock query.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult=new ApiResult();

            // Collects every SKU the service accepted, across the first pass and any retries. Its
            // four columns are what UpdateWebQuantity receives at the end.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]OXO平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            try
            {
                var dtStock = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // While the batch method hands back pending rows, up to three more passes run.
                // Each pass first writes the pending rows through UpdateWebQuantity and then
                // uploads only those rows again.
                var uploadCount = 3;
                while (dtStock.Rows.Count > 0 && uploadCount > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
                    //更新上次操作数据
                    _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtStock);

                    dtStock = UploadStock(ref dtUploadSucceed, ref sb, dtStock);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

                    uploadCount--;
                }

                // Barcodes still pending after the retries are logged as a comma-separated list
                // that ends with a trailing comma.
                if (dtStock.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtStock.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // Only accepted SKUs are written here, so a failed upload leaves that SKU's stored
                // web quantity unchanged.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                // The last-upload time is saved only when no exception got this far, so a run that
                // throws keeps the previous timestamp.
                Kingshop.Dal.KS2_Options osOptions = new KS2_Options();
                osOptions.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastUploadStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                CommonExtend.Log.SaveLog("线上库存同步", sb.ToString());
            }

            return apiResult;
        }


        /// <summary>
        /// One pass: refresh orders, compute stock, pick changed rows, upload each one, and append
        /// every success to dtUploadSucceed. Rows are only ever appended to that table, so retries
        /// add to the same table. The returned table has the pending-row shape that Upload loops
        /// on.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtStock = new DataTable();
            dtStock.Columns.Add("WebBarcodeNum");
            dtStock.Columns.Add("WebQuantity");
            dtStock.Columns.Add("Barcode");

            //上传订单前先下载订单
            Tool okTool = new Tool();
            // Orders are downloaded before stock is read. A negative result code aborts the pass
            // with an exception, which Upload catches and reports as Code -1.
            ApiResult apiResult = okTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }

            //获取线上商品的库存
            DataTable dtKSStock = _dalKS2_StockSync.GetOnlineCustomerStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtKSStock.Rows.Count.ToString()));

            List<DataRow> listStock = new List<DataRow>();
            foreach (DataRow row in dtKSStock.Rows)
            {
                int ksQTY = ConvertService.ConvertToInt(row["Quantity"]);
                int qlOldQTY = ConvertService.ConvertToInt(row["LastWebQty"]);
                if (ksQTY < 0)
                {
                    ksQTY = 0;
                }
                // A negative computed quantity is compared as 0, so -3 against a LastWebQty of "0"
                // is skipped. The skip also needs LastWebQty to be non-empty, so a SKU with no
                // recorded web value is uploaded even when the two convert to the same number.
                if (ksQTY == qlOldQTY && !string.IsNullOrEmpty(ConvertService.ConvertToString(row["LastWebQty"])))
                {
                    continue;
                }

                // Rows without an area are dropped because Area_ID is the only area code the
                // request sends.
                if (string.IsNullOrEmpty(ConvertService.ConvertToString(row["Area_ID"])))
                {
                    continue;
                }

                listStock.Add(row);
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), listStock.Count.ToString()));

            //上传库存
            int uploadSuccess = 0;
            // Clone copies the stock table's columns without its rows. Only accepted SKUs are
            // added, so SaveLastStockRecord receives just those.
            DataTable dtStockL = dtKSStock.Clone();
            foreach (DataRow row in listStock)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string webBarcodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(row["LastWebQty"]);
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);
                string Area_ID = ConvertService.ConvertToString(row["Area_ID"]);

                bool isSuccess = UploadStock(_ksCustomerEx.KSCustomer_ID,Area_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarcodeNum,
                    webQuantity,
                    quantity);

                if (isSuccess)
                {
                    DataRow rowSucceed = dtUploadSucceed.NewRow();
                    rowSucceed["WebBarcodeNum"] = webBarcodeNum;
                    // Stored quantities are clamped to 0 like the value that was sent, so a
                    // computed -3 is saved as 0.
                    rowSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(rowSucceed);

                    uploadSuccess++;
                    DataRow rowL = dtStockL.NewRow();
                    rowL["Barcode"] = ConvertService.ConvertToString(row["Barcode"]);
                    rowL["KSCustomer_ID"] = ConvertService.ConvertToString(row["KSCustomer_ID"]);
                    rowL["Area_ID"] = ConvertService.ConvertToString(row["Area_ID"]);
                    rowL["Quantity"] = quantity < 0 ? 0 : quantity;
                    dtStockL.Rows.Add(rowL);
                }
            }
            _dalKS2_StockSync.SaveLastStockRecord(dtStockL);

            // The failed count is candidates minus successes minus pending rows. For example, 10
            // candidates, 7 accepted and 0 pending log 7 successes and 3 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                Utils.DateTimeNowString(),
                uploadSuccess.ToString(),
                (listStock.Count - uploadSuccess - dtStock.Rows.Count).ToString(),
                dtStock.Rows.Count.ToString()));

            return dtStock;
        }


        /// <summary>
        /// Returns true only when UpdateStoreInventory returns without throwing. Any exception,
        /// such as one from parsing a non-numeric RealUserId or MarketID, returns false and puts
        /// the exception text in the log entry.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string Area_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarcodeNum,
            int webQuantity, int quantity)
        {
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "成功";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = webQuantity;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            // UpdateQuantity keeps the quantity as passed, before the clamp below, so a computed
            // -3 is logged as -3 while 0 is sent.
            ks2_StockLog.UpdateQuantity = quantity;
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;

            string result = string.Empty;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }

                List<string> area_code = new List<string>();
                area_code.Add(Area_ID);

                InventoryUpdateRequest inventoryUpdateRequest = new InventoryUpdateRequest();
                inventoryUpdateRequest.SetVendor_id(int.Parse(_ksCustomerEx.RealUserId));
                inventoryUpdateRequest.SetCooperation_no(int.Parse(_ksCustomerEx.MarketID));
                //商品条形码
                inventoryUpdateRequest.SetBarcode(barcode);
                //商品库存
                inventoryUpdateRequest.SetQuantity(quantity);
                //Area_codes	stockRequest查询反回的值
                inventoryUpdateRequest.SetArea_codes(area_code);
                // Each request gets a fresh batch number: the first 19 of the 32 hex digits of a
                // new GUID.
                inventoryUpdateRequest.SetBatch_no(Guid.NewGuid().ToString("N").Substring(0, 19));
                _apiClient.UpdateStoreInventory(inventoryUpdateRequest);
                return true;
            }
            catch (Exception ex)
            {
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // This runs after the return value is fixed, so one log entry is saved per
                // attempt. When the call failed, the catch has already set IsSuccess and
                // FailMessage.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }
    }
}
