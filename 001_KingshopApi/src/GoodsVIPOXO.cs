/*
 * Downloads a VIP vendor's scheduled SKUs through VIPOXO.ApiClient into the shared online-goods
 * table and saves them through KS2_OnlineGoods. Download calls GetOnlineGoods, which requests
 * pages of 200 SKUs until the reply reports no next page, mapping each SKU to one row.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Data;
using vipapis;
using vipapis.inventory;
using Torvoza.Core;

namespace Kingshop.Api
{
    public class GoodsVIPOXO : IGoods
    {
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly VIPOXO.ApiClient _apiClient;

        public GoodsVIPOXO(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new VIPOXO.ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                // An empty or null table yields Code -1 with the "nothing downloaded" message
                // instead of a save.
                if (dtOnlineGoods!=null&&dtOnlineGoods.Rows.Count > 0)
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
            catch (Exception e)
            {
                result.Code = -1;
                result.Msg = e.Message;
                CommonExtend.Log.SaveLog("线上商品下载", e);
            }
            return result;
        }

        private DataTable GetOnlineGoods(DataTable dtBarCode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int page = 1;
            int pageSize = 200;
            while (true)
            {
                GetScheduleSkuListCriteria criteria = new GetScheduleSkuListCriteria();
                // RealUserId and MarketID must be integer strings, because int.Parse throws on
                // anything else; the criteria object is rebuilt for every page.
                criteria.SetVendor_id(int.Parse(_ksCustomerEx.RealUserId));
                criteria.SetCooperation_no(int.Parse(_ksCustomerEx.MarketID));
                criteria.SetBusiness_type(3);
                GetScheduleSkuListResult result = _apiClient.GetSkuList(criteria, page, pageSize);

                foreach (ScheduleSku sku in result.GetList())
                {
                    DataRow dataRow = dtOnlineGoods.NewRow();
                    dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    dataRow["Barcode"] = sku.GetBarcode();
                    dataRow["WebGoods_Name"] = sku.GetProduct_name();
                    dataRow["WebGoods_No"] = sku.GetSn();
                    // Selling status 1 maps to onsale and 0 to instock; any other value leaves
                    // GoodsStatus unset.
                    if (ConvertService.ConvertToInt(sku.GetSelling_status()) == 1)
                    {
                        dataRow["GoodsStatus"] = "onsale";
                    }
                    if (ConvertService.ConvertToInt(sku.GetSelling_status()) == 0)
                    {
                        dataRow["GoodsStatus"] = "instock";
                    }
                    // The product Sn fills both WebGoods_No and WebGoodsNum, and the barcode fills
                    // both Barcode and WebBarcodeNum.
                    dataRow["WebGoodsNum"] = sku.GetSn();
                    dataRow["WebBarcodeNum"] = sku.GetBarcode();
                    dtOnlineGoods.Rows.Add(dataRow);
                }
                // Paging follows the reply's Has_next flag rather than a total count.
                if (result.GetHas_next() == true)
                {
                    page = page + 1;
                }
                else
                {
                    break;
                }
            }
            return dtOnlineGoods;
        }
    }
}
