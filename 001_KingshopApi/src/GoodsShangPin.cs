/*
 * Downloads a shop's goods through the ShangPin SDK and saves them as one row per SKU.
 * GetOnlineGoods chooses between a lookup by the given numbers and a full listing. The conversion
 * step fetches stock and supply price for all SKUs in one batch each before building rows.
 * Failures are caught in Download and returned as Code -1 with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.IApi;
using Kingshop.Api.ShangPin;

using com.shangpin.openapi.api.sdk;
using com.shangpin.openapi.api.sdk.model;

namespace Kingshop.Api
{
    public class GoodsShangPin : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="ksCustomerEx">店铺信息</param>
        public GoodsShangPin(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                // Each product in the list carries its SKUs. Rows are built and saved only when at
                // least one product came back.
                List<SopProductSku> list = GetOnlineGoods(dtBarcode);
                if (list.Count > 0)
                {
                    DataTable dt = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
                    SopProductSkuToOnLineGoodsData(list, ref dt);

                    // The last argument is true only for a full download with no barcode table.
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
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private List<SopProductSku> GetOnlineGoods(DataTable dtBarcode)
        {
            // A barcode table switches to a lookup by the numbers it holds; null fetches all
            // goods.
            if (dtBarcode != null)
            {
                return _apiClient.GetOnlineGoodsByNos(dtBarcode);
            }
            else
            {
                return _apiClient.GetOnlineGoodsAll();
            }
        }
        /// <summary>
        /// SopProductSku转换为在线商品数据集
        /// </summary>
        /// <param name="list"></param>
        /// <param name="dt"></param>
        private void SopProductSkuToOnLineGoodsData(List<SopProductSku> list, ref DataTable dt)
        {
            // Both lists start empty, so the Find calls below still work when no batch request is
            // made.
            List<SopSkuInventory> listInventory = new List<SopSkuInventory>();
            List<SopSkuPriceApply> listPriceApply = new List<SopSkuPriceApply>();
            if (list.Count > 0)
            {
                List<string> skuNoList = new List<string>();
                // Collects every SKU number across all products. For example, products with 3 and
                // 2 SKUs give 5 numbers, one inventory request and one price request.
                list.ForEach(m => m.SopSkuIces.ForEach(sm => skuNoList.Add(sm.SkuNo)));
                listInventory = _apiClient.GetSkuInventory(skuNoList);
                listPriceApply = _apiClient.GetSkuPriceApply(skuNoList);
            }

            foreach (SopProductSku item in list)
            {
                foreach (SopSku subItem in item.SopSkuIces)
                {
                    DataRow dr = dt.NewRow();
                    dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dr["WebGoods_No"] = item.ProductModel;
                    dr["WebGoods_Name"] = item.SopProductName;
                    dr["Heavy"] = item.GrossWeight;
                    dr["WebGoodsNum"] = item.ProductNo;
                    dr["BarCode"] = subItem.BarCode;
                    dr["WebBarcodeNum"] = subItem.SkuNo;
                    // Status and the auto on-sale flag are fixed values for every row, not read
                    // from the SDK.
                    dr["GoodsStatus"] = "onsale";
                    dr["CanAutoOnSale"] = 1;
                    dr["ListTime"] = subItem.UpdateTime;
                    //库存数量
                    SopSkuInventory skuInventory = listInventory.Find(sku => sku.SkuNo == subItem.SkuNo);
                    if (skuInventory != null)
                    {
                        dr["WebQuantity"] = skuInventory.InventoryQuantity;
                    }
                    else
                    {
                        dr["WebQuantity"] = 0;
                    }

                    //价格
                    SopSkuPriceApply priceApply = listPriceApply.Find(sku => sku.SkuNo == subItem.SkuNo && sku.PriceStatus == 1);
                    if (priceApply != null)
                    {
                        dr["Price"] = priceApply.SupplyPrice;
                    }
                    else
                    {
                        dr["Price"] = 0;
                    }

                    dt.Rows.Add(dr);
                }
            }
        }
    }
}
