/*
 * Downloads a KaoLa store's items page by page, 40 per page, merges their SKUs into a
 * KS2_OnlineGoods table and saves it. Paging is driven by the client's result_next flag rather
 * than a count. The barcode table only decides the last argument passed to SaveOnlineGoods, not
 * which items are fetched. Errors are logged and reported as Code -1 in the returned ApiResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Torvoza.Core;
using Kingshop.IApi;
using CommonExtend;
using Kingshop.Api.KaoLa;

namespace Kingshop.Api
{
    public class GoodsKaoLa : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx = null;
        private readonly ApiClient apiClient = null;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        #region 构造函数
        public GoodsKaoLa(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            this.apiClient = new ApiClient(ksCustomerEx);
        }
        #endregion

        #region 下载商品

        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult _result = new ApiResult();
            int pageSize = 40;
            int pageIndex = 1;
            try
            {
                DataTable onlineGoods = new KS2_OnlineGoods().GetOnlineGoodsEmpty();

                // The loop ends on the first call whose result_next is false, and the list from
                // that call is not mapped.
                while (true)
                {
                    bool result_next;
                    var item_list = this.apiClient.GetOnlineGoodsList(pageIndex, pageSize, out result_next);
                    if (!result_next)
                    {
                        break;
                    }
                    ConvertDataRowOfOnline(onlineGoods, item_list);
                    pageIndex++;
                }

                if (onlineGoods != null && onlineGoods.Rows.Count > 0)
                {
                    new KS2_OnlineGoods().SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, onlineGoods, dtBarcode == null);
                    _result.Code = 1;
                }
                else
                {
                    _result.Code = -1;
                    _result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                _result.Code = -1;
                _result.Msg = ex.Message;

                Log.SaveLog("线上商品下载", ex);
            }

            return _result;
        }


        #endregion

        private void ConvertDataRowOfOnline(DataTable dtGoodsOnline, List<ItemBasic> item_list)
        {
            DataRow row = null;
            foreach (var item in item_list)
            {
                foreach (var itemSku in item.sku_list)
                {
                    var sku = itemSku.sku_key;
                    // Rows are keyed by sku_key: an existing row is updated in place, otherwise a
                    // new one is added, so a repeated SKU never produces a second row. A null key
                    // is looked up as an empty string, and quotes are doubled for the filter.
                    var rows = dtGoodsOnline.Select("WebBarcodeNum='" + (sku ?? string.Empty).Replace("'", "''") + "'");
                    if (rows.Length > 0)
                    {
                        row = rows[0];
                    }
                    else
                    {
                        row = dtGoodsOnline.NewRow();
                        dtGoodsOnline.Rows.Add(row);
                    }
                    row["KSCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;
                    row["WebGoods_No"] = item.Item_no;
                    row["WebGoods_Name"] = item.name;
                    row["WebGoodsNum"] = item.item_key;
                    row["Heavy"] = 0;

                    row["GoodsStatus"] = item.item_status;
                    row["CanAutoOnSale"] = 0;
                    row["BarCode"] = itemSku.barcode;
                    row["WebBarcodeNum"] = sku;
                    // For example, stock_cansale 8 and stock_freeze 2 give WebQuantity 10 and
                    // WebFreezeQty 2.
                    var qty = itemSku.stock_cansale + itemSku.stock_freeze;//线上库存 = 可售库存 + 保留库存!
                    row["WebQuantity"] = qty;
                    row["WebFreezeQty"] = itemSku.stock_freeze;

                }
            }
            // Marks every row, new or updated, as Unchanged before Download saves the table.
            dtGoodsOnline.AcceptChanges();
        }

    }
}
