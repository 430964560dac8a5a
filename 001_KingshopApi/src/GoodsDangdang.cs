/*
 * Downloads a customer's Dangdang items and their SKUs page by page, turning the XML responses
 * into online-goods rows that the data layer saves. Download refreshes the token first.
 * GetOnlineGoods then either fetches every item, or looks up item ids for the given barcodes,
 * fetches them in batches and afterwards drops rows whose barcode is not in the request.
 * FillOnlineGoods pages the item list and makes one SKU call per item, writing one row for an item
 * without SKUs or one row per SKU otherwise. An error element in a response is raised as an
 * exception, which ends the download with Code -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Api.Dangdang;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System.Xml;

namespace Kingshop.Api
{
    public class GoodsDangdang : IGoods
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsDangdang(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        public ApiResult Download(DataTable dtBarcode)
        {
            var result = new ApiResult();
            try
            {
                //下载之前先刷新Token，避免Token过期
                _apiClient.RefreshToken(_ksCustomerEx.KSCustomer_ID);

                // SaveOnlineGoods receives true only for a whole-catalogue download, that is, when
                // dtBarcode is null.
                var dtOnlineGoods = GetOnlineGoods(dtBarcode);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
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

        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable dt = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            if (dtBarcode == null)
            {
                /* 未指定下载条码，下载全部商品 */
                FillOnlineGoods(ref dt);
                return dt;
            }

            DataTable dtNumIId = _dalKS2_OnlineGoods.GetNumIdByBarcode(_ksCustomerEx.KSCustomer_ID, dtBarcode);//获取商城的OfferID 
            // Item ids are joined with ';' into batches of at most 20, and each batch becomes one
            // filter string for FillOnlineGoods.
            StringBuilder numIds = new StringBuilder();
            List<string> itemIDList = new List<string>();
            for (int i = 0; i < dtNumIId.Rows.Count; i++)
            {
                if (numIds.Length > 0) numIds.Append(";");
                var numId = ConvertService.ConvertToString(dtNumIId.Rows[i]["NumId"]);
                numIds.Append(numId);

                // A batch is flushed after every 20th id and after the last one. With 45 ids,
                // flushes happen at i = 19, 39 and 44, giving batches of 20, 20 and 5. With no ids
                // the list stays empty and no request is made.
                if (i != dtNumIId.Rows.Count - 1 && (i + 1) % 20 != 0)
                {
                    continue;
                }

                itemIDList.Add(numIds.ToString());
                numIds.Length = 0;
            }

            foreach (var itemIDStr in itemIDList)
            {
                FillOnlineGoods(ref dt, itemIDStr);
            }

            //去掉线下不存在的条码
            for (var index = dt.Rows.Count - 1; index >= 0; index--)
            {
                // Walking from the last row down lets RemoveAt delete rows without shifting rows
                // not yet checked. Quotes in the barcode are doubled so the Select filter stays
                // valid.
                DataRow[] rows = dtBarcode.Select(string.Format("BarCode='{0}'", ConvertService.ConvertToString(dt.Rows[index]["BarCode"]).Replace("'", "''")));
                if (rows.Length == 0)
                {
                    dt.Rows.RemoveAt(index);
                }
            }
            return dt;
        }

        /// <summary>
        /// The whole-catalogue path passes the default empty itemIDStr. pageTotal starts at 1 so
        /// the first page is always requested, and each response then replaces it with the real
        /// page count.
        /// </summary>
        private void FillOnlineGoods(ref DataTable dtOnlineGoods, string itemIDStr = "")
        {
            int pageNo = 1;
            int pageSize = 20;
            int pageTotal = 1;
            while (true)
            {
                if (pageNo > pageTotal)
                {
                    break;
                }
                var xmlStr = _apiClient.GetOnlineGoods(pageNo, pageSize, itemIDStr);
                DataSet dsItem = _apiClient.ReadXmlToDataSet(xmlStr);
                // The reply is parsed into a DataSet before this check. An <operation> element
                // marks an error reply, and its text becomes the exception message.
                if (xmlStr.Contains("<operation>"))
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(xmlStr);
                    throw new Exception(doc.SelectSingleNode("//operation").InnerText);

                }
                DataTable dt = dsItem.Tables["totalInfo"];
                DataTable dtItem = dsItem.Tables["ItemInfo"];
                // Reads the page count from the first totalInfo row. A count of 0 means nothing
                // matched, and the method returns without adding rows.
                pageTotal = ConvertService.ConvertToInt(dt.Rows[0]["pageTotal"]);
                if (pageTotal==0)
                {
                    return;
                }

                foreach (DataRow drItemInfo in dtItem.Rows)
                {
                    var itemID = ConvertService.ConvertToString(drItemInfo["itemID"]);
                    xmlStr = _apiClient.GetSkus(itemID);
                    DataSet dsSku = _apiClient.ReadXmlToDataSet(xmlStr);
                    // The SKU reply is treated as having SKU rows only when it yields at least
                    // three tables; in that case the SKU rows are read from the third table by
                    // index.
                    if (dsSku.Tables.Count < 3)
                    {
                        //没有Sku
                        DataRow sku = dsSku.Tables["ItemDetail"].Rows[0];

                        DataRow dr = dtOnlineGoods.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        var status = ConvertService.ConvertToString(sku["itemState"]);
                        // Only the exact state string shown maps to onsale; any other state,
                        // including an empty one, becomes instock.
                        dr["GoodsStatus"] = status == "可销售" ? "onsale" : "instock";
                        dr["WebGoods_Name"] = sku["itemName"];
                        dr["WebGoodsNum"] = sku["itemID"];
                        dr["Price"] = sku["unitPrice"];
                        dr["BarCode"] = sku["outerItemID"];
                        dr["WebQuantity"] = ConvertService.ConvertToInt(sku["stockCount"]);
                        // Without SKUs the row has no web barcode number, and it takes name,
                        // price, barcode and stock from the item detail itself.
                        dr["WebBarcodeNum"] = "";
                        dr["WebGoods_No"] = string.Empty;
                        dr["Heavy"] = 1;
                        dr["CanAutoOnSale"] = 0;
                        dtOnlineGoods.Rows.Add(dr);
                        continue;
                    }
                    foreach (DataRow drSku in dsSku.Tables[2].Rows)
                    {
                        DataRow dr = dtOnlineGoods.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        // With SKUs, status, name and item id come from the item-list row, while
                        // price, barcode, stock and subItemID come from each SKU row.
                        var status = ConvertService.ConvertToString(drItemInfo["itemState"]);
                        dr["GoodsStatus"] = status == "可销售" ? "onsale" : "instock";
                        dr["WebGoods_Name"] = drItemInfo["itemName"];
                        dr["WebGoodsNum"] = drItemInfo["itemID"];
                        dr["Price"] = drSku["unitPrice"];
                        dr["BarCode"] = drSku["outerItemID"];
                        dr["WebQuantity"] = ConvertService.ConvertToInt(drSku["stockCount"]);
                        dr["WebBarcodeNum"] = drSku["subItemID"];
                        dr["WebGoods_No"] = string.Empty;
                        dr["Heavy"] = 1;
                        dr["CanAutoOnSale"] = 0;
                        dtOnlineGoods.Rows.Add(dr);
                    }
                }

                pageNo++;
            }
        }
    }
}
