/*
 * Downloads a customer's goods from the JingDong service and saves them as rows through the
 * online-goods data layer. With no barcode table, Download pulls the full catalogue: every bound
 * brand crossed with every third-level category, paged in three sale-status lists. With a barcode
 * table, it fetches only the goods listed there. GetOnlineGoods fills one row per goods without
 * SKUs, or one per SKU that has an item number. Download then hands the table to SaveOnLineGoods,
 * flagging whether it was a full download.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using Torvoza.Kingshop.Api.JingDongCZ;
using Torvoza.Kingshop.NewDal;
using Torvoza.Common.Dal;

namespace Kingshop.Api.JingDongCZ
{
    public class Goods : Kingshop.IApi.IGoods
    {
        /// <summary>
        /// Supplies KSCustomer_ID both for the ApiClient and for stamping each result row.
        /// </summary>
        public KSCustomerEx KSCustomerEx;
        private readonly KS2_OnlineGoodsRelate _dalKS2_OnlineGoodsRelate = new KS2_OnlineGoodsRelate();
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public Goods(KSCustomerEx ksCustomerEx)
        {
            KSCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// Returns Code 1 only when at least one row was fetched and saved. With zero rows nothing
        /// is saved and Code keeps ApiResult's default.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult res = new ApiResult();
            try
            {
                DataTable dt = GetOnlineGoods(dtBarcode);
                if (dt != null && dt.Rows.Count > 0)
                {
                    res.Code = 1;
                    // The second argument is true only for a full download (dtBarcode null).
                    _dalKS2_OnlineGoods.SaveOnLineGoods(dt, dtBarcode == null);
                }
                return res;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("线上商品下载", ex);
                // The exception is logged and then rethrown, so callers still see the failure.
                throw;
            }
        }


        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            // The table is created by the same data-layer object that later saves it, so the
            // columns filled below must exist in that schema.
            var resultTbale = _dalKS2_OnlineGoods.CreateOnlineGoodsTB();
            Torvoza.Kingshop.Api.JingDongCZ.ApiClient api = new Torvoza.Kingshop.Api.JingDongCZ.ApiClient(KSCustomerEx.KSCustomer_ID, CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));

            // A null dtBarcode selects the full download; otherwise only the WebGoods_No values in
            // dtBarcode are fetched.
            if (dtBarcode == null)
            {
                //获取绑定关系
                var brands = api.FindBrands();
                // Missing brands or categories abort the whole download before any goods are
                // queried.
                if (brands == null || brands.Count == 0)
                {
                    throw new Exception("没有获取到用户绑定的品牌");
                }
                var mappings = api.FindUserCategory3();
                if (mappings == null || mappings.Count == 0)
                {
                    throw new Exception("没有获取到三级分类");
                }

                // Each brand/category pair is paged on its own, with page and the three status
                // flags reset to their start values.
                foreach (Brands brand in brands)
                {
                    foreach (Category3 mapping in mappings)
                    {
                        var page = 1;
                        // Each flag turns false after its status first returns an empty page, and
                        // that status is not queried again for this pair.
                        var havePool = true;
                        var haveSell = true;
                        var haveDownSell = true;
                        // The loop ends only when a page yields no goods from all statuses still
                        // active.
                        while (true)
                        {
                            var ggoods = new List<GoodsResultModel>();
                            if (havePool)
                            {
                                //待添加
                                var noCreatedGoods = api.FindGoods(1, brand.id.ToString(), mapping.code, (page - 1) * 50, 50);
                                if (noCreatedGoods != null && noCreatedGoods.Count > 0)
                                {
                                    ggoods.AddRange(noCreatedGoods);
                                }
                                else
                                {
                                    havePool = false;
                                }
                            }
                            if (haveSell)
                            {
                                var onlineGoods = api.FindGoods(0, brand.id.ToString(), mapping.code, (page - 1) * 50, 50);
                                if (onlineGoods != null && onlineGoods.Count > 0)
                                {
                                    ggoods.AddRange(onlineGoods);
                                }
                                else
                                {
                                    haveSell = false;
                                }
                            }
                            if (haveDownSell)
                            {
                                var stopGoods = api.FindGoods(2, brand.id.ToString(), mapping.code, (page - 1) * 50, 50);
                                if (stopGoods != null && stopGoods.Count > 0)
                                {
                                    ggoods.AddRange(stopGoods);
                                }
                                else
                                {
                                    haveDownSell = false;
                                }
                            }
                            if (ggoods != null && ggoods.Count > 0)
                            {
                                foreach (GoodsResultModel good in ggoods)
                                {
                                    // Each listed good is fetched again by id to get its SKU list,
                                    // so this costs one extra request per good.
                                    var currentGood = api.FindGoodsbyId(good.ware_id);
                                    // Goods without SKUs get a single row whose WebGoodsNum,
                                    // WebBarcodeNum and Barcode all come from wareId.
                                    if (currentGood.skuList == null || currentGood.skuList.Count == 0)
                                    {
                                        var rowGoods = resultTbale.NewRow();
                                        rowGoods["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                                        rowGoods["WebGoodsNum"] = currentGood.wareId;
                                        rowGoods["WebGoods_Name"] = currentGood.name;
                                        rowGoods["WebBarcodeNum"] = currentGood.wareId;
                                        // sale_state 1 maps to "onsale"; every other value maps to
                                        // "instock".
                                        rowGoods["GoodsStatus"] =good.sale_state == 1 ? "onsale" : "instock";
                                        rowGoods["Barcode"] = currentGood.wareId;
                                        rowGoods["WebGoods_No"] = good.ware_id;
                                        resultTbale.Rows.Add(rowGoods);
                                    }
                                    else
                                    {
                                        foreach (var sku in currentGood.skuList)
                                        {
                                            // SKUs with an empty or null itemNum produce no row,
                                            // so goods whose SKUs all lack one add nothing.
                                            if (string.IsNullOrEmpty(sku.itemNum))
                                            {
                                                continue;
                                            }
                                            DataRow row = resultTbale.NewRow();
                                            row["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                                            row["WebGoodsNum"] = sku.itemNum;
                                            row["WebGoods_Name"] = currentGood.name;
                                            row["WebBarcodeNum"] = sku.skuId;
                                            row["GoodsStatus"] = good.sale_state == 1 ? "onsale" : "instock";
                                            row["Barcode"] = sku.skuId;
                                            row["WebGoods_No"] = good.ware_id;
                                            resultTbale.Rows.Add(row);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                            page++;
                        }
                    }
                }
            }
            else
            {
                // Rows are grouped by WebGoods_No, so duplicate entries in dtBarcode cause one
                // lookup each, not one per row.
                foreach (var group in dtBarcode.Select().GroupBy(s => s["WebGoods_No"].ToString()))
                {
                    var currentGood = api.FindGoodsbyId(group.Key);

                    if (currentGood.skuList == null || currentGood.skuList.Count == 0)
                    {
                        var rowGoods = resultTbale.NewRow();
                        rowGoods["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                        rowGoods["WebGoodsNum"] = currentGood.wareId;
                        rowGoods["WebGoods_Name"] = currentGood.name;
                        rowGoods["WebBarcodeNum"] = currentGood.wareId;
                        // This path has no sale state to read, so it always marks rows "onsale".
                        rowGoods["GoodsStatus"] = "onsale";
                        rowGoods["Barcode"] = currentGood.wareId;
                        // WebGoods_No comes from the fetched record's wareId, not from the ware_id
                        // of a list entry as in the full download.
                        rowGoods["WebGoods_No"] = currentGood.wareId;
                        resultTbale.Rows.Add(rowGoods);
                    }
                    else
                    {
                        foreach (var sku in currentGood.skuList)
                        {
                            if (string.IsNullOrEmpty(sku.itemNum))
                            {
                                continue;
                            }
                            DataRow row = resultTbale.NewRow();
                            row["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                            row["WebGoodsNum"] = sku.itemNum;
                            row["WebGoods_Name"] = currentGood.name;
                            row["WebBarcodeNum"] = sku.skuId;
                            row["GoodsStatus"] = "onsale";
                            row["Barcode"] = sku.skuId;
                            row["WebGoods_No"] = currentGood.wareId;
                            resultTbale.Rows.Add(row);
                        }
                    }
                }
            }
            return resultTbale;
        }
    }
}
