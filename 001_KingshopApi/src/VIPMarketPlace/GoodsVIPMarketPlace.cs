/*
 * Downloads the customer's marketplace listings into the local online-goods table. GetOnlineGoods
 * pages through products filtered by audit status "13", fetches each product's detail, and
 * MapMainInfoToOnlineGoodsDataTable adds one row per SKU with that SKU's stock. Download saves the
 * collected rows through KS2_OnlineGoods. Upload and DownLoadGoodsRelate throw
 * NotSupportedException, and DownLoadO2oGoods does nothing.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using vipapis.marketplace.inventory;
using vipapis.marketplace.product;

namespace Kingshop.Api.VIPMarketPlace
{
    public class GoodsVIPMarketPlace : Kingshop.IApi.IGoods
    {
        public GoodsVIPMarketPlace(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;

            // Unlike Delivery, the ApiClient is built here, so an authorization failure surfaces
            // when this object is constructed.
            _apiClient = new ApiClient(ksCustomerEx);

        }
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// 客户端
        /// </summary>
        private readonly ApiClient _apiClient;

        private readonly Kingshop.Dal.KS2_OnlineGoods _dalKS2_OnlineGoods = new Kingshop.Dal.KS2_OnlineGoods();

        /// <summary>
        /// dtBarcode is never read; only whether it is null is passed to SaveOnlineGoods.
        /// </summary>
        public Kingshop.Entity.ApiResult Download(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            try
            {
                #region 获取线上商品

                DataTable dtOnlineGoods = GetOnlineGoods();
                // Saving happens only when at least one row was collected; an empty download
                // returns -1 and leaves stored data untouched.
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {

                    //保存数据
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    apiResult.Code = 1;
                }
                else
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "未下载到任何商品信息";
                }

                #endregion 获取线上商品                

            }
            catch (Exception ex)
            {
                // Errors from paging, detail or stock calls end here, are logged, and are returned
                // as -1 rather than rethrown. Any rows gathered so far are not saved.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上商品下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// Starts at page 1 with 50 per page and keeps requesting while the response reports
        /// has_next. For example, if pages 1 and 2 report it and page 3 does not, three listing
        /// requests are made. A null response stops the loop.
        /// </summary>
        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int page = 1;
            int page_size = 50;
            bool hasNext = false;
            do
            {
                // The empty shelf status is left out of the request by ApiClient.GetProducts, so
                // products in any shelf state are listed.
                vipapis.marketplace.product.GetProductsResponse response = _apiClient.GetProducts(
                       "", "13", page, page_size
                    );
                if (response != null && response.GetHas_next() == true)
                {
                    hasNext = true;
                    page = page + 1;
                }
                else
                {
                    hasNext = false;
                }

                if (response != null && response.GetProducts().Count > 0)
                {
                    List<vipapis.marketplace.product.Product> paui = response.GetProducts();
                    foreach (vipapis.marketplace.product.Product productpaui in paui)
                    {

                        #region 获取商品详情并插入到KS2_OnlineGoods中

                        // Products without an SPU id are skipped, since the detail lookup needs
                        // it.
                        if (!string.IsNullOrEmpty(productpaui.GetSpu_id()))
                        {
                            vipapis.marketplace.product.ProductDetail detail = _apiClient.GetProductById(productpaui.GetSpu_id());
                            MapMainInfoToOnlineGoodsDataTable(productpaui.GetShelf_status(), detail, ref dtOnlineGoods);
                        }

                        #endregion
                    }
                }


            } while (hasNext);

            return dtOnlineGoods;
        }

        /// <summary>
        /// Adds one row per SKU and makes one stock request per SKU. Shelf status "1" maps to
        /// onsale with CanAutoOnSale 0, and "0" maps to instock with CanAutoOnSale 1. Any other
        /// value leaves both columns unset.
        /// </summary>
        private void MapMainInfoToOnlineGoodsDataTable(string shelf_status, vipapis.marketplace.product.ProductDetail pdetail, ref DataTable dtOnlineGoods)
        {


            try
            {
                // A null detail or a product with no SKUs adds no rows.
                if (pdetail != null && pdetail.GetSkus() != null && pdetail.GetSkus().Count > 0)
                {
                    List<vipapis.marketplace.product.SkuDetail> skus = pdetail.GetSkus();
                    foreach (vipapis.marketplace.product.SkuDetail sdetail in skus)
                    {
                        vipapis.marketplace.inventory.GetSkuStockResponse rstock = _apiClient.GetSkuStock(sdetail.GetSku_id());
                        DataRow dataRow = dtOnlineGoods.NewRow();
                        dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        dataRow["WebGoods_No"] = pdetail.GetOuter_spu_id();
                        dataRow["WebGoods_Name"] = pdetail.GetTitle();
                        dataRow["WebGoodsNum"] = pdetail.GetSpu_id();
                        dataRow["Barcode"] = sdetail.GetOuter_sku_id();
                        dataRow["WebBarcodeNum"] = sdetail.GetSku_id();
                        dataRow["Properties"] = pdetail.GetProd_props();
                        if (shelf_status == "1")
                        {
                            dataRow["GoodsStatus"] = "onsale";
                            dataRow["CanAutoOnSale"] = 0;
                        }
                        else if (shelf_status == "0")
                        {
                            dataRow["GoodsStatus"] = "instock";
                            dataRow["CanAutoOnSale"] = 1;
                        }
                        if (rstock != null && rstock.GetSku_stocks() != null && rstock.GetSku_stocks().Count > 0)
                        {
                            // Only the first stock entry is used, and a null leaving_stock becomes
                            // 0. With no stock entries, WebQuantity stays unset.
                            dataRow["WebQuantity"] = rstock.GetSku_stocks()[0].GetLeaving_stock() != null ? rstock.GetSku_stocks()[0].GetLeaving_stock().Value : 0;
                        }
                        dtOnlineGoods.Rows.Add(dataRow);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("商品信息转换", ex);
                // Rethrown with its stack, reaching Download's catch, which turns it into a -1
                // result.
                throw;
            }
        }

        public Kingshop.Entity.ApiResult DownLoadGoodsRelate()
        {
            // Goods relations cannot be downloaded through this client.
            throw new NotSupportedException();
        }

        public void DownLoadO2oGoods(string O2oCustomerID)
        {

        }

        public ApiResult Upload(DataTable dtGoods)
        {
            // Pushing goods to the marketplace is not supported through this class.
            throw new NotSupportedException();
        }
    }
}
