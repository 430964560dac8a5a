/*
 * Downloads a Taobao seller's online goods through ApiClient, flattens every SKU into a row of the
 * empty online-goods table from KS2_OnlineGoods, and saves the rows through that DAL. Download is
 * the entry point: it runs the normal-sales path (paged JSON item replies) and, for distribution
 * customers, the distribution path (paged XML product replies, or per-product SKU calls when
 * barcodes are given). Which paths run is fixed in the constructor from the customer's
 * DownloadCompany option. A null barcode table means "all goods"; a non-null one restricts both
 * the request and the rows kept to those barcodes. The quantity and barcode lookups reuse the same
 * client and parsers for a single product.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using CommonExtend;
using Kingshop.Api.Taobao;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Top.Api.Domain;
using Top.Api.Parser;
using Top.Api.Response;

#endregion

namespace Kingshop.Api
{
    public class GoodsTaobao : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        private readonly ApiClient _apiClient;
        /// <summary>
        /// These three flags are set once in the constructor and decide which download paths
        /// Download runs; the jinxiao flag is read but no method here checks it.
        /// </summary>
        private readonly bool _isDownloadNormaOrder = false;
        private readonly bool _isDownloadDistributionOrder = false;
        private readonly bool _isDownloadJinxiaoOrder = false;

        public GoodsTaobao(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);

            KS2_Options dalKS2Options = new KS2_Options();
            // Each flag is true when the option text contains the matching label anywhere, so one
            // option string can turn on several paths at once.
            string options = dalKS2Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.DownloadCompany);
            _isDownloadDistributionOrder = options.Contains("分销订单");
            _isDownloadJinxiaoOrder = options.Contains("经销商订单");
            _isDownloadNormaOrder = options.Contains("正常销售订单");
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            // Code is only ever set to 1 by a successful save; if it is still 0 after both
            // branches, the call reports that nothing was downloaded.
            ApiResult result = new ApiResult();
            //1.获取商品数据
            try
            {
                // The normal-sales branch saves only when at least one row came back, so an empty
                // result leaves Code unchanged for the distribution branch and the final check.
                if (_isDownloadNormaOrder)
                {
                    DataTable dtOnlineGoods = this.GetOnlineGoods(dtBarcode);
                    if (dtOnlineGoods.Rows.Count > 0)
                    {
                        //2.保存到线上商品表
                        _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                        result.Code = 1;
                    }
                }
                // The distribution branch needs both the customer's IsFenXiao flag and the option;
                // unlike the normal branch, it saves and sets Code to 1 even when the table is
                // empty.
                if (_ksCustomerEx.IsFenXiao && _isDownloadDistributionOrder)
                {
                    DataTable dtFXGoods = this.GetOnlineFenxiaoGoods(dtBarcode);
                    // The last argument is true only when the normal branch did not save anything
                    // and this is a full download. For example, with normal sales turned on and
                    // rows saved, it is false here even when dtBarcode is null.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtFXGoods, (result.Code != 1) && (dtBarcode == null));
                    result.Code = 1;
                }
                if (result.Code == 0)
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception exp)
            {
                result.Code = -1;
                result.Msg = exp.Message;
                Log.SaveLog("线上商品下载", exp);
            }
            return result;
        }

        public IDictionary<string, int> GetOnlineQuantity(string webGoodsNum)
        {
            IDictionary<string, int> ret = new Dictionary<string, int>();
            // The client takes the product id as a one-row table with a NumId column, the same
            // shape GetNumIdByBarcode supplies in GetOnlineGoods; page 1 with size 1 asks for just
            // this product.
            DataTable dt = new DataTable();
            dt.Columns.Add("NumId");
            DataRow dr = dt.NewRow();
            dr["NumId"] = webGoodsNum;
            dt.Rows.Add(dr);
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            DataSet ds1 = _apiClient.GetGoods(_ksCustomerEx.SellerNo, dt, 1, 1);
            foreach (DataRow row in ds1.Tables[0].Rows)
            {
                TopJsonParser<ItemGetResponse> topJsonParser = new TopJsonParser<ItemGetResponse>();
                ItemGetResponse response = topJsonParser.Parse(row["jdp_response"].ToString());

                if (response.Item == null)
                {
                    continue;
                }
                if (response.Item.Skus == null)
                {
                    continue;
                }
                foreach (
                    Sku sku in response.Item.Skus)
                {
                    // Keys are SkuId strings and values are stock counts; a repeated SkuId would
                    // make Add throw.
                    ret.Add(sku.SkuId.ToString(), (int)sku.Quantity);
                }
            }
            return ret;
        }

        public IDictionary<string, int> GetOnlineFenxiaoQuantity(string webGoodsNum)
        {
            IDictionary<string, int> ret = new Dictionary<string, int>();
            var list = GetFenxiaoSkuList(webGoodsNum);
            foreach (var item in list)
            {
                // Distribution SKUs are keyed by their Properties text rather than a numeric id,
                // matching what the distribution rows store in WebBarcodeNum; duplicate Properties
                // values would make Add throw.
                ret.Add(item.Properties, (int)item.Quantity);
            }
            return ret;
        }

        #region 私有方法
        /// <summary>
        /// 下载线上商品（正常销售商品）
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            // The Properties column is filled only if the table from the DAL defines it.
            bool hasProperties = dtOnlineGoods.Columns.Contains("Properties");
            // The total that stops paging is either the store's goods count or, when barcodes are
            // given, the number of barcode rows. With zero, the empty table returns at once
            // without calling GetGoods.
            int count = (dtBarcode == null ? _apiClient.GetGoodsCount(_ksCustomerEx.SellerNo) : dtBarcode.Rows.Count);
            if (count == 0)
            {
                return dtOnlineGoods;
            }
            DataTable dtName = null;
            if (dtBarcode != null)
            {
                // With barcodes, the request is narrowed to the product ids the DAL maps from
                // them; dtName stays null for a full download.
                dtName = _dalKS2_OnlineGoods.GetNumIdByBarcode(this._ksCustomerEx.KSCustomer_ID, dtBarcode);
            }
            int pageNo = 1;
            int pageSize = 50;
            while (true)
            {
                DataSet ds = _apiClient.GetGoods(_ksCustomerEx.SellerNo, dtName, pageNo, pageSize);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    TopJsonParser<ItemGetResponse> topJsonParser = new TopJsonParser<ItemGetResponse>();
                    ItemGetResponse response = topJsonParser.Parse(row["jdp_response"].ToString());

                    if (response.Item == null)
                    {
                        continue;
                    }
                    if (response.Item.Skus == null)
                    {
                        continue;
                    }
                    foreach (
                        Sku sku in response.Item.Skus)
                    {
                        if (dtBarcode != null)
                        {
                            //仅筛选需要的条码
                            if (dtBarcode.Select(string.Format("Barcode='{0}'", (sku.OuterId ?? string.Empty).Replace("'", "''"))).Length <= 0)
                            {
                                continue;
                            }
                        }
                        DataRow dataRow = dtOnlineGoods.NewRow();
                        dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        dataRow["Barcode"] = sku.OuterId;
                        dataRow["WebGoods_No"] = response.Item.OuterId;
                        dataRow["WebGoods_Name"] = response.Item.Title;
                        dataRow["Heavy"] = 0;
                        dataRow["WebGoodsNum"] = response.Item.NumIid;
                        dataRow["WebBarcodeNum"] = sku.SkuId;
                        dataRow["WebQuantity"] = sku.Quantity;
                        dataRow["Price"] = sku.Price;
                        if (response.Item.ListTime == null)
                            dataRow["ListTime"] = DBNull.Value;
                        else
                            dataRow["ListTime"] = response.Item.ListTime;

                        dataRow["GoodsStatus"] = response.Item.ApproveStatus;

                        // A product already on sale is flagged as not auto-onsale; any other
                        // status, such as instock, is flagged true.
                        if (response.Item.ApproveStatus == "onsale")
                        {
                            dataRow["CanAutoOnSale"] = false;
                        }
                        else
                        {
                            dataRow["CanAutoOnSale"] = true;
                        }


                        // IsGongxiao is true only when the item's IsFenxiao value is 3.
                        dataRow["IsGongxiao"] = (response.Item.IsFenxiao == 3);
                        if (hasProperties)
                        {
                            dataRow["Properties"] = sku.Properties;
                        }
                        dtOnlineGoods.Rows.Add(dataRow);
                    }
                }
                // Paging stops once pageNo * pageSize reaches count. For example, count 120 with
                // size 50: after page 1 (50 < 120) and page 2 (100 < 120) it continues, and after
                // page 3 (150) it stops.
                if ((pageNo * pageSize) < count)
                {
                    ++pageNo;
                }
                else
                {
                    break;
                }
            }
            return dtOnlineGoods;
        }

        /// <summary>
        /// 下载线上商品（仅下载分销商品）
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable GetOnlineFenxiaoGoods(DataTable dtBarcode)
        {
            DataTable dtOnlineGoods;
            // Without barcodes every distribution product is paged through; with barcodes, each
            // mapped product id is fetched on its own and its SKUs are filtered.
            if (dtBarcode == null)
            {
                dtOnlineGoods = this.GetOnlineFenxiaoGoodsAll();
            }
            else
            {
                dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
                DataTable dtName = null;
                if (dtBarcode != null)
                {
                    dtName = _dalKS2_OnlineGoods.GetFenxiaoNumIdByBarcode(this._ksCustomerEx.KSCustomer_ID, dtBarcode);
                }
                // dtName comes from GetFenxiaoNumIdByBarcode; rows with an empty NumId are
                // skipped, and each remaining id costs one SKU request.
                foreach (DataRow item in dtName.Rows)
                {
                    string Pid = ConvertService.ConvertToString(item["NumId"]);
                    if (string.IsNullOrEmpty(Pid))
                        continue;
                    var list = GetFenxiaoSkuList(Pid);
                    AppendFenxiaoSkuToDataTable(list, Pid, dtBarcode, ref dtOnlineGoods);
                }
            }
            return dtOnlineGoods;
        }

        private DataTable GetOnlineFenxiaoGoodsAll()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int page = 1;
            int pageSize = 30;

            // count comes from TotalResults on page 1 only, and retry counts timeout retries for
            // the current page.
            int count = 0;
            int retry = 0;
            while (true)
            {
                var xml = _apiClient.GetFXGoodsAllFields(_ksCustomerEx.SellerNo, page, pageSize, _ksCustomerEx.SessionKey);
                // An empty reply ends paging and keeps whatever rows were already collected.
                if (string.IsNullOrEmpty(xml))
                {
                    break;
                }
                TopXmlParser<FenxiaoProductsGetResponse> parser = new TopXmlParser<FenxiaoProductsGetResponse>();
                FenxiaoProductsGetResponse response = parser.Parse(xml);
                if (response.IsError)
                {
                    // Only the remote-connection timeout is retried, up to 3 times per page with a
                    // 3-second pause and the same page number. Any other error, or a fourth
                    // timeout, is logged and thrown to Download.
                    if (response.SubErrCode == "isp.top-remote-connection-timeout" && retry < 3)
                    {
                        retry++;
                        Thread.Sleep(3000);
                        continue;
                    }
                    string err = "ErrMsg:" + response.ErrMsg + Environment.NewLine +
                                 "SubErrMsg:" + response.SubErrMsg;
                    Log.SaveLog("GoodsTaobao.GetOnlineFenxiaoGoodsAll", err);
                    throw new Exception("下载淘宝分销商品异常，详情请查看日志！");
                }
                // A page with no products ends the loop even if TotalResults promised more.
                if (response.Products == null || response.Products.Count == 0)
                {
                    break;
                }
                if (page == 1)
                {
                    count = Convert.ToInt32(response.TotalResults);
                }
                foreach (FenxiaoProduct product in response.Products)
                {
                    if (product.Skus == null)
                    {
                        continue;
                    }
                    foreach (FenxiaoSku sku in product.Skus)
                    {
                        DataRow dataRow = dtOnlineGoods.NewRow();
                        dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        dataRow["Barcode"] = sku.OuterId;
                        dataRow["WebGoods_No"] = string.Empty;
                        dataRow["WebGoods_Name"] = sku.Name;
                        dataRow["Heavy"] = 0;
                        // The product Pid goes into WebGoodsNum and the SKU Properties text into
                        // WebBarcodeNum, the same keys GetOnlineFenxiaoQuantity returns.
                        dataRow["WebGoodsNum"] = product.Pid.ToString();
                        dataRow["WebBarcodeNum"] = sku.Properties;
                        dataRow["WebQuantity"] = sku.Quantity;
                        dataRow["Price"] = sku.StandardPrice;
                        dataRow["ListTime"] = DBNull.Value;
                        // Product status "up" maps to onsale; every other value maps to instock.
                        dataRow["GoodsStatus"] = product.Status == "up" ? "onsale" : "instock";
                        dataRow["CanAutoOnSale"] = false;
                        dataRow["IsFenxiao"] = true;
                        dtOnlineGoods.Rows.Add(dataRow);
                    }
                }
                // Paging uses the same rule as GetOnlineGoods with size 30. For example,
                // TotalResults 70 gives pages 1, 2 and 3, and the retry counter is cleared before
                // each new page.
                if ((page * pageSize) < count)
                {
                    ++page;
                    retry = 0;
                }
                else
                {
                    break;
                }
            }
            return dtOnlineGoods;
        }

        private List<FenxiaoSku> GetFenxiaoSkuList(string pid)
        {
            List<FenxiaoSku> ret = new List<FenxiaoSku>();
            // An empty reply gives an empty list, so the caller adds no rows; an error reply is
            // logged and thrown instead.
            var xml = _apiClient.GetFXGoodsSKU(pid, _ksCustomerEx.SessionKey);
            if (string.IsNullOrEmpty(xml))
            {
                return ret;
            }
            TopXmlParser<FenxiaoProductSkusGetResponse> parser = new TopXmlParser<FenxiaoProductSkusGetResponse>();
            FenxiaoProductSkusGetResponse response = parser.Parse(xml);
            if (response.IsError)
            {
                string err = "ErrMsg:" + response.ErrMsg + Environment.NewLine +
                                 "SubErrMsg:" + response.SubErrMsg;
                Log.SaveLog("GoodsTaobao.GetFenxiaoSkuList", err);
                throw new Exception("下载淘宝分销商品SKU异常，详情请查看日志！");
            }
            // The Skus list from the reply is passed back as-is, or the empty list when it is null.
            ret = response.Skus ?? ret;
            return ret;
        }

        /// <summary>
        /// Unlike the full distribution download, these rows carry an empty GoodsStatus and take
        /// the product id from the pid argument. dtOnlineGoods is passed by ref but only has rows
        /// added.
        /// </summary>
        private void AppendFenxiaoSkuToDataTable(List<FenxiaoSku> list, string pid, DataTable dtBarcode, ref DataTable dtOnlineGoods)
        {
            bool hasBarcode = dtBarcode != null;
            foreach (FenxiaoSku sku in list)
            {
                if (hasBarcode)
                {
                    //仅筛选需要的条码
                    if (dtBarcode.Select(string.Format("Barcode='{0}'", (sku.OuterId ?? string.Empty).Replace("'", "''"))).Length <= 0)
                    {
                        continue;
                    }
                }
                DataRow dataRow = dtOnlineGoods.NewRow();
                dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                dataRow["Barcode"] = sku.OuterId;
                dataRow["WebGoods_No"] = string.Empty;
                dataRow["WebGoods_Name"] = sku.Name;
                dataRow["Heavy"] = 0;
                dataRow["WebGoodsNum"] = pid;
                dataRow["WebBarcodeNum"] = sku.Properties;
                dataRow["WebQuantity"] = sku.Quantity;
                dataRow["Price"] = sku.StandardPrice;
                dataRow["ListTime"] = DBNull.Value;
                dataRow["GoodsStatus"] = string.Empty;
                dataRow["CanAutoOnSale"] = false;
                dataRow["IsFenxiao"] = true;
                dtOnlineGoods.Rows.Add(dataRow);
            }
        }
        #endregion 私有方法


        public string GetBarcodeBySkuID(string num_iid, string skuID)
        {
            string result = string.Empty;
            try
            {
                // Only the first returned row is parsed; a null data set, no rows, no SKUs or no
                // matching SkuId all leave the empty string.
                DataSet dsGoods = _apiClient.GetGoodsByNumIId(num_iid);
                if (dsGoods != null && dsGoods.Tables[0].Rows.Count > 0)
                {
                    DataRow row = dsGoods.Tables[0].Rows[0];
                    TopJsonParser<ItemGetResponse> topJsonParser = new TopJsonParser<ItemGetResponse>();
                    ItemGetResponse response = topJsonParser.Parse(row["jdp_response"].ToString());
                    if (response.Item.Skus == null)
                    {
                        return result;
                    }
                    foreach (
                        Sku sku in response.Item.Skus)
                    {
                        // The numeric SkuId is compared as text with skuID, and the first match's
                        // OuterId, the barcode, is returned.
                        if (sku.SkuId.ToString() == skuID)
                        {
                            result = sku.OuterId;
                            break;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Log.SaveLog("GoodsTaobao.GetBarcodeBySkuID", exp);
            }
            return result;
        }
    }
}
