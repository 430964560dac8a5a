/*
 * Compares each barcode's JingDong CZ stock with the shop's local usable stock. Where they differ,
 * it pushes the local figure to the platform in batches. It then stores the platform quantities
 * locally and records the sync time. Local stock comes from KS2_StockSync.GetKSStock. Platform
 * stock is queried one barcode at a time, and every returned record is collected in dtS for
 * UpdateWebQuantity. A failure while querying one barcode is logged and that barcode is skipped.
 * Any other failure ends the run with Code -1, and the log is written in every case.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Core;
using Torvoza.Kingshop.Api.JingDongCZ;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;

namespace Kingshop.Api.JingDongCZ
{
    public class Stock : Kingshop.Api.Stock, IStock
    {
        public KSCustomerEx KSCustomerEx;

        public Stock(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            this.KSCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// dtBarcode limits the sync to the given barcodes; when it is null, every barcode from the
        /// local stock table is used.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Collects the platform quantity per SKU for UpdateWebQuantity, with the SKU used as
            // both the web and the local barcode.
            DataTable dtS = new DataTable();
            dtS.Columns.Add("WebBarcodeNum");
            dtS.Columns.Add("WebQuantity");
            dtS.Columns.Add("LastSyncQuantity");
            dtS.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[{Utils.DateTimeNowString()}]开始同步店铺[{KSCustomerEx.KSCustomer_ID}]京东仓直平台线上库存，参数：无");
            try
            {
                ApiClient Api = new ApiClient(KSCustomerEx.KSCustomer_ID, Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));
                KS2_StockSync OnlineStock = new KS2_StockSync();
                DataTable dt = OnlineStock.GetKSStock(KSCustomerEx.KSCustomer_ID, dtBarcode);

                List<long> barcodeList = new List<long>();
                if (dtBarcode != null)
                {
                    // Barcodes that convert to 0 are dropped, so they are never queried.
                    barcodeList = dtBarcode.Select().Select(s => UstomConvert.ToLong(s["BarCode"])).Where(s => s != 0).ToList();
                }
                else
                {
                    barcodeList = dt.AsEnumerable().Select(s => UstomConvert.ToLong(s["BarCode"])).Where(s => s != 0).ToList();
                }



                List<GoodsStockModel> updates = new List<GoodsStockModel>();
                foreach (var item in barcodeList)
                {
                    List<StockInfo1ResulModel> list = null;
                    try
                    {
                        // One query per barcode. An exception leaves list null, and the barcode is
                        // skipped after its failure is logged.
                        list = Api.QueryStockInfo(item, 0L, 1, 50);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"[{Utils.DateTimeNowString()}]获取店铺{KSCustomerEx.KSCustomer_ID}线上商品库存失败，跳过原因：{ex.Message}");
                    }
                    if (list != null && list.Count > 0)
                    {
                        var rows = dt.Select();
                        foreach (StockInfo1ResulModel stockInfo1 in list)
                        {
                            var row = dtS.NewRow();
                            row["WebBarcodeNum"] = stockInfo1.sku;
                            row["WebQuantity"] = stockInfo1.availableStockNum;
                            row["LastSyncQuantity"] = stockInfo1.availableStockNum;
                            row["Barcode"] = stockInfo1.sku;
                            dtS.Rows.Add(row);
                            // The local row is matched by comparing its WebBarcodeNum with the
                            // platform SKU as strings.
                            var dr = rows.FirstOrDefault(s => s["WebBarcodeNum"].ToString() == stockInfo1.sku.ToString());
                            if (dr != null)
                            {
                                // The local figure wins. For example, local usable 8 and platform
                                // available 5 queue an update setting the platform stock to 8 for
                                // that store.
                                if (UstomConvert.ToInt32(dr["UsableStockNum"]) != stockInfo1.availableStockNum)
                                {
                                    updates.Add(new GoodsStockModel()
                                    {
                                        sku = stockInfo1.sku,
                                        stockNum = UstomConvert.ToInt32(dr["UsableStockNum"]),
                                        storeId = stockInfo1.storeId
                                    });
                                }
                                // This only changes the in-memory local table; the saved
                                // quantities come from dtS.
                                dr["WebQuantity"] = stockInfo1.availableStockNum;
                            }
                        }
                        // The batch is checked after each barcode, so a pushed batch has at least
                        // 21 updates and can be larger when one barcode returns several records.
                        if (updates.Count > 20)
                        {
                            Api.UpdateALLStockInfo(updates);
                            updates.Clear();
                        }
                    }
                }
                // Pushes whatever is left after the last barcode.
                if (updates.Count > 0)
                {
                    Api.UpdateALLStockInfo(updates);
                    updates.Clear();
                }
                if (dtS.Rows.Count > 0)
                {
                    var successnum = _dalKS2_OnlineGoods.UpdateWebQuantity(KSCustomerEx.KSCustomer_ID, dtS);
                }

                KS2_Options dalkoption = new KS2_Options();
                // The sync time is saved only when the whole run got this far without an uncaught
                // exception.
                dalkoption.SaveOptions(KSCustomerEx.KSCustomer_ID, EOptionsKey.KingShopDownStock, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine($"[{Utils.DateTimeNowString()}]同步异常");
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine($"[{Utils.DateTimeNowString()}]结束同步");
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }
    }
}
