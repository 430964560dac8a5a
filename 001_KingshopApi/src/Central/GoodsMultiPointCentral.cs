/*
 * Downloads a shop's online goods for every online area it has stock rows for, and saves them in
 * one batch. Download calls GetOnlineGoods, which reads the distinct OnlineArea_ID values from the
 * shop's KS2_OnlineStock rows. For each area it asks ApiClient for the goods count and then the
 * goods list, and maps each item to a row of the multi-point goods table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingshop.Dal;
using Kingshop.Entity;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.Central
{
    public class GoodsMultiPointCentral : Kingshop.IApi.IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsMultiPointCentral(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 系统管理 -> 线上商品下载
        /// </summary>
        /// <param name="dtBarcode">商品条码表</param>
        /// <returns></returns>
        public ApiResult Download(System.Data.DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();

            try
            {
                DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                // Code is set to 1 only when rows were built. Whether dtBarcode was null is passed
                // to the save as a flag.
                if (dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveMultiPointOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }

                // With no rows, Code is left as constructed; a value of 0 becomes -1 with a "no
                // goods downloaded" message.
                if (result.Code == 0)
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

        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable tb = _dalKS2_OnlineGoods.GetMultiPointOnlineGoodsEmpty();

            DataTable dtArea = FgsCommon.GetCustomTableColumns("KS2_OnlineStock", "KSCustomer_ID", _ksCustomerEx.KSCustomer_ID, "DISTINCT OnlineArea_ID")
                .Tables[0];
            foreach (DataRow dr in dtArea.Rows)
            {
                string OnlineArea_ID = ConvertService.ConvertToString(dr["OnlineArea_ID"]);

                int goodsCount = _apiClient.GetGoodsCount(OnlineArea_ID, 1);
                // Areas reporting zero goods are skipped without requesting a list.
                if (goodsCount == 0) continue;
                List<GoodsDataItem> l = _apiClient.GetGoodsList(goodsCount, OnlineArea_ID, 1);
                foreach (GoodsDataItem item in l)
                {
                    DataRow newRow = tb.NewRow();

                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["OnlineArea_ID"] = OnlineArea_ID;
                    newRow["Barcode"] = item.sku;
                    newRow["WebGoods_No"] = item.goodsNo;
                    newRow["WebGoods_Name"] = item.title;
                    // heavy arrives as an untyped object and is converted to an int for the Heavy
                    // column.
                    newRow["Heavy"] = ConvertService.ConvertToInt(item.heavy);

                    newRow["WebGoodsNum"] = item.extGoodsNo;
                    newRow["WebBarcodeNum"] = item.extSku;

                    // A missing stock quantity is stored as 0.
                    newRow["WebQuantity"] = item.stockQuantity.GetValueOrDefault();
                    newRow["GoodsStatus"] = item.status;
                    // A null listTime is stored as DBNull.
                    if (item.listTime == null)
                    {
                        newRow["ListTime"] = DBNull.Value;
                    }
                    else
                    {
                        newRow["ListTime"] = item.listTime;
                    }
                    // This is true for any status other than "onsale". For example, "onsale" gives
                    // false, while any other value or null gives true.
                    newRow["CanAutoOnSale"] = (item.status == "onsale" ? 0 : 1) == 1;

                    tb.Rows.Add(newRow);
                }
            }
            return tb;
        }
    }
}
