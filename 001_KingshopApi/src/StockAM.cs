/*
 * Pushes the shop's locally computed stock for the micro-mall platform (AM) into local storage,
 * then moves products on sale or off sale when the shop's options allow it. Stock rows come from
 * the stock-sync data access class, and the online and auto flags come from a two-table options
 * query. Each row is saved, logged and possibly put on sale. Products that are candidates for
 * taking off sale are collected and checked only after all rows are saved, so the per-product
 * total reflects every saved SKU.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingshop.Entity;
using Kingshop.IApi;
using CommonExtend;

namespace Kingshop.Api
{
    public class StockAM : Stock, IStock
    {
        public StockAM(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {

        }

        /// <summary>
        /// Returns Code 1 on success or -1 with the exception message. The progress text in sb is
        /// written to the log in the finally block on either path.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]微商城平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // Uses the same barcode filter as the other platforms; each returned row is one
                // SKU with its product number, colour, size, length and computed quantity.
                DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
                sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

                DataSet ds = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                // Online handling runs only when the first options table has rows.
                bool isOnLine = ds.Tables[0].Rows.Count > 0;
                // An empty second options table, or a DBNull flag, counts as false.
                bool isAutoOnSale = ds.Tables[1].Rows.Count > 0 && ds.Tables[1].Rows[0]["AutoOnSale"] != DBNull.Value && Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoOnSale"]);
                bool isAutoLeaveSale = ds.Tables[1].Rows.Count > 0 && ds.Tables[1].Rows[0]["AutoLeaveSale"] != DBNull.Value && Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoLeaveSale"]);

                // Keyed by WebGoods_No so each product is checked for taking off sale only once,
                // however many SKUs it has.
                IDictionary<string, DataRow> webGoods = new Dictionary<string, DataRow>();

                if (dtStock.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtStock.Rows)
                    {
                        string webGoods_No = dr["WebGoods_No"].ToString();

                        string barCode = dr["Barcode"].ToString();

                        // Fields are passed as strings straight from the row; a DBNull column
                        // becomes an empty string through ToString.
                        _dalKS2_StockSync.SaveAMStock(dr["WebGoodsNum"].ToString(), dr["WebGoods_No"].ToString(), dr["ColorID"].ToString(), dr["Color"].ToString(), dr["Size"].ToString(), dr["Long"].ToString(), dr["Quantity"].ToString());

                        KS2_StockLog stockLog = new KS2_StockLog();
                        stockLog.Barcode = barCode;
                        stockLog.FailMessage = "成功";
                        stockLog.IsSuccess = true;
                        stockLog.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                        stockLog.LastUpdateTime = DateTime.Now;
                        // OnlineQuantity and UpdateQuantity both take the new Quantity, because
                        // this platform has no separate web figure to compare against; a
                        // non-integer Quantity throws here and aborts the remaining rows.
                        stockLog.OnlineQuantity = Convert.ToInt32(dr["Quantity"]);
                        stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
                        stockLog.UpdateQuantity = Convert.ToInt32(dr["Quantity"]);
                        stockLog.WebGoods_Name = dr["WebGoods_Name"].ToString();
                        stockLog.WebGoods_No = webGoods_No;
                        new Kingshop.Dal.KS2_StockLog().SaveStockLog(stockLog);

                        //在线状态

                        if (isOnLine && isAutoOnSale)
                            _dalKS2_StockSync.SaveAMOnLine(_ksCustomerEx.KSCustomer_ID, webGoods_No, barCode, dr["WebGoods_Name"].ToString(), dr["Quantity"].ToString(), IsAutoUpdate);
                        // Only the first row seen for a product is kept: with rows (A, B1) then
                        // (A, B2), the off-sale call later uses B1's barcode and name.
                        if (isOnLine && isAutoLeaveSale && !webGoods.ContainsKey(webGoods_No))
                        {
                            webGoods.Add(webGoods_No, dr);
                        }
                    }
                }
                // Runs after every SKU is saved, so GetAMProductStock sees the product's total; a
                // total of 0 or below takes it off sale.
                foreach (var item in webGoods)
                {
                    int stock = _dalKS2_StockSync.GetAMProductStock(item.Key);
                    if (stock <= 0)
                    {
                        var dr = item.Value;
                        _dalKS2_StockSync.SaveAMLeaveLine(_ksCustomerEx.KSCustomer_ID, item.Key, dr["Barcode"].ToString(), dr["WebGoods_Name"].ToString(), stock, IsAutoUpdate);
                    }
                }
                // The last-upload time is stored only when the whole run finishes without an
                // exception.
                new Kingshop.Dal.KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UploadStockTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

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

                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return apiResult;
        }
    }
}
