using System;
using System.Data;
using CommonExtend;
using Kingshop.Api.XiaoHongShu;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;

namespace Kingshop.Api
{
    public class GoodsXiaoHongShu : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly XhsClient2 _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsXiaoHongShu(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
        }

        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
                int pageSize = 50;
                int pageNo = 1;
                while (true)
                {
                    GoodDetailListModel page = _apiClient.GetOnSaleBaseGoods(pageNo, pageSize);
                    if (page == null || page.data == null || page.data.Count == 0)
                    {
                        break;
                    }
                    foreach (GoodDetailModel goods in page.data)
                    {
                        if (goods.sku == null)
                        {
                            continue;
                        }
                        DataRow dr = dtOnlineGoods.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        dr["WebGoods_No"] = goods.item?.articleNo ?? "";
                        dr["WebGoods_Name"] = goods.item?.name ?? goods.sku.name;
                        dr["WebGoodsNum"] = goods.sku.id;
                        dr["Heavy"] = (goods.item?.shippingGrossWeight ?? 0) / 1000.0;
                        dr["GoodsStatus"] = goods.sku.buyable ? "onsale" : "instock";
                        dr["CanAutoOnSale"] = goods.sku.buyable ? 0 : 1;
                        dr["BarCode"] = goods.sku.barcode;
                        dr["WebBarcodeNum"] = goods.sku.id;
                        dr["WebQuantity"] = goods.sku.stock;
                        dr["Price"] = goods.sku.price / 100.0;
                        dtOnlineGoods.Rows.Add(dr);
                    }
                    if (pageNo * pageSize >= page.total)
                    {
                        break;
                    }
                    pageNo++;
                }

                if (dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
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
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
    }
}
