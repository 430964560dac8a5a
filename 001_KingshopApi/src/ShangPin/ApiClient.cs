/*
 * Wraps the SDK's SpClient calls for one seller account, passing that account's app key and secret
 * on every request. Listing methods page through results or split SKU and goods-number lists into
 * batches, and append each page or batch to one list; the other public methods update stock, push
 * a delivery order or fetch one purchase order. Every call is preceded by Tool.CallApiSuccess with
 * the seller number, platform label and endpoint path. All calls except the single-order lookup
 * wait one minute and retry once when the response code is 18. Public methods then turn a failed
 * response into an Exception carrying the code and message.
 */
using com.shangpin.openapi.api.sdk.client;
using com.shangpin.openapi.api.sdk.model;
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CommonExtend;

namespace Kingshop.Api.ShangPin
{
    /// <summary>
    /// An instance holds only read-only settings and the customer entity, so its methods keep no
    /// state between calls and can be used in any order.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Supplies SellerNo for Tool.CallApiSuccess and the AppKey/AppSecret pair sent with every
        /// SDK call; the constructor stores it unchecked, so a null here fails on the first
        /// request.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Base address passed as the host argument of every SpClient call.
        /// </summary>
        private readonly string _host = "http://open.shangpin.com:8080";
        /// <summary>
        /// Used both as the page size for the paged goods listing and as the batch size for SKU
        /// inventory and price lookups.
        /// </summary>
        private readonly int _goodsPageSize = 200;
        /// <summary>
        /// Sent as the purchase-order page size and also used in the paging loop's stop test, so
        /// both uses must stay the same value.
        /// </summary>
        private readonly int _orderPageSize = 20;
        /// <summary>
        /// Sent as the return-order page size and also used in that paging loop's stop test.
        /// </summary>
        private readonly int _returnOrderPageSize = 20;

        /// <summary>
        /// Platform label passed to every Tool.CallApiSuccess call in this class.
        /// </summary>
        private readonly string _platformName = "尚品";

        public ApiClient(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        #region 获取线上商品信息

        /// <summary>
        /// 获取线上商品信息
        /// </summary>
        /// <returns></returns>
        public List<SopProductSku> GetOnlineGoodsAll()
        {
            List<SopProductSku> onlineGoods = new List<SopProductSku>();
            int pageIndex = 1;
            //总记录数
            int total = 0;
            // The first page is fetched before the loop so its Total can bound the paging; the
            // first pass consumes it without advancing pageIndex.
            ApiResponse<SopProductSkuPage> apiPageList = GetOnlineGoodsByPage(pageIndex);
            total = apiPageList.Response.Total;

            // Example with Total 450 and page size 200: pages 1, 2 and 3 are fetched, and the loop
            // stops because 3 * 200 is not below 450. With Total 0 only page 1 is fetched.
            do
            {
                // A null reference means the previous page has been consumed, so the next page
                // number is requested; only the first pass skips this.
                if (apiPageList == null)
                {
                    pageIndex++;
                    apiPageList = GetOnlineGoodsByPage(pageIndex);
                }

                // Page helpers return failed responses as they are; the check happens here, after
                // any retry on code 18.
                if (apiPageList.ResponseCode != 0)
                {
                    throw new System.Exception(string.Format("获取线上商品信息异常，API返回“{0}”值，返回异常信息：{1}。", apiPageList.ResponseCode.ToString(), apiPageList.ResponseMsg));
                }

                if (apiPageList.Response.SopProductSkuIces != null && apiPageList.Response.SopProductSkuIces.Count > 0)
                {
                    onlineGoods.AddRange(apiPageList.Response.SopProductSkuIces);
                }

                // Clearing the reference is what makes the next pass request a new page rather
                // than reprocess this one.
                apiPageList = null;
            }
            while (pageIndex * this._goodsPageSize < total);

            return onlineGoods;
        }

        /// <summary>
        /// 获取SKU库存信息
        /// </summary>
        /// <param name="skuNoList">SKU编码集合 index从0开始，最大200</param>
        /// <returns></returns>
        public List<SopSkuInventory> GetSkuInventory(List<string> skuNoList)
        {
            List<SopSkuInventory> skuInventory = new List<SopSkuInventory>();

            // Example with 450 SKUs: batches cover indexes 0-199, 200-399 and 400-449, one
            // FindStock call each. An empty list makes no call and returns an empty list.
            int startIndex = 0;
            int index = this._goodsPageSize;
            while (startIndex < skuNoList.Count && index > 0)
            {
                // Shrinks the last batch to the items left so GetRange never reads past the end of
                // the list.
                if (skuNoList.Count < startIndex + index)
                {
                    index = skuNoList.Count - startIndex;
                }
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/stock/findinfo");
                ApiResponse<List<SopSkuInventory>> response = com.shangpin.openapi.api.sdk.client.SpClient.FindStock(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, skuNoList.GetRange(startIndex, index).ToArray());
                // On code 18 the same batch is requested again after a one-minute pause; a second
                // failure falls through to the exception below.
                if (response.ResponseCode == 18)
                {
                    System.Threading.Thread.Sleep(1000 * 60);
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/stock/findinfo");
                    response = com.shangpin.openapi.api.sdk.client.SpClient.FindStock(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, skuNoList.GetRange(startIndex, index).ToArray());
                }

                if (response.ResponseCode != 0)
                {
                    throw new Exception(string.Format("获取线上商品库存信息异常，API返回“{0}”值，返回异常信息：{1}。", response.ResponseCode.ToString(), response.ResponseMsg));
                }

                // Results are appended in batch order, so the output follows the order of the
                // input batches.
                skuInventory.AddRange(response.Response);

                // Advances by the size actually requested, which is what ends the loop once every
                // SKU has been sent.
                startIndex += index;
            }

            return skuInventory;
        }

        /// <summary>
        /// 通过SKU编码 获取线上SKU库存信息
        /// </summary>
        /// <param name="skuNo"></param>
        /// <returns></returns>
        public int GetSkuInventoryBySkuNo(string skuNo)
        {
            try
            {
                List<string> skuNoList = new List<string>();
                skuNoList.Add(skuNo);
                List<SopSkuInventory> skuInventory = GetSkuInventory(skuNoList);
                // The single SKU goes through the batch lookup as a one-item list, and the first
                // returned entry's InventoryQuantity is converted to int with ConvertToInt.
                return skuInventory[0].InventoryQuantity.ConvertToInt();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the conversion propagates to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// 获取SKU价格信息 根据SKU编码
        /// </summary>
        /// <param name="skuNoList">SKU编码集合 index从0开始，LENGTH最大200</param>
        /// <returns></returns>
        public List<SopSkuPriceApply> GetSkuPriceApply(List<string> skuNoList)
        {
            List<SopSkuPriceApply> skuPriceApply = new List<SopSkuPriceApply>();

            // One query object is reused for every batch; only SkuNos changes between calls, while
            // PriceStatus stays 1 for all of them.
            Supply queryDto = new Supply();
            queryDto.PriceStatus = 1;

            int startIndex = 0;
            int index = this._goodsPageSize;
            while (startIndex < skuNoList.Count && index > 0)
            {
                if (skuNoList.Count < startIndex + index)
                {
                    index = skuNoList.Count - startIndex;
                }
                // The batch is sent as one comma-separated string rather than a list, e.g.
                // ["A1","B2"] becomes "A1,B2".
                queryDto.SkuNos = ListToStr(skuNoList.GetRange(startIndex, index));
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/supply/findinfo");
                ApiResponse<List<SopSkuPriceApply>> apiPriceList = com.shangpin.openapi.api.sdk.client.SpClient.FindPrice(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
                if (apiPriceList.ResponseCode == 18)
                {
                    System.Threading.Thread.Sleep(1000 * 60);
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/supply/findinfo");
                    apiPriceList = com.shangpin.openapi.api.sdk.client.SpClient.FindPrice(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
                }

                if (apiPriceList.ResponseCode != 0)
                {
                    throw new Exception(string.Format("获取线上商品价格信息异常，API返回“{0}”值，返回异常信息：{1}。", apiPriceList.ResponseCode.ToString(), apiPriceList.ResponseMsg));
                }

                skuPriceApply.AddRange(apiPriceList.Response);

                startIndex += index;
            }

            return skuPriceApply;
        }

        /// <summary>
        /// Liststring转成以逗号分隔的string
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private string ListToStr(List<string> list)
        {
            // Joins the items with commas and no spaces; an empty list yields an empty string.
            StringBuilder sb = new StringBuilder();

            foreach (string s in list)
            {
                // The comma goes before every item except the first, so the result has no leading
                // or trailing separator.
                if (sb.Length == 0)
                {
                    sb.Append(s);
                }
                else
                {
                    sb.Append("," + s);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 根据页码获取线上商品信息
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        private ApiResponse<SopProductSkuPage> GetOnlineGoodsByPage(int pageIndex)
        {
            SopProductSkuPageQuery queryDto = new SopProductSkuPageQuery();
            // Empty start and end times are sent, so the listing is not narrowed by time;
            // PageIndex starts at 1 because the callers start there.
            queryDto.startTime = "";
            queryDto.endTime = "";
            queryDto.PageIndex = pageIndex;
            queryDto.PageSize = this._goodsPageSize;

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/commodity/findinfobypage");
            ApiResponse<SopProductSkuPage> apiPageList = com.shangpin.openapi.api.sdk.client.SpClient.FindCommodityByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            // Returns the retried response without checking its code; GetOnlineGoodsAll does that
            // check.
            if (apiPageList.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/commodity/findinfobypage");
                apiPageList = com.shangpin.openapi.api.sdk.client.SpClient.FindCommodityByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            }

            return apiPageList;
        }

        /// <summary>
        /// 根据货号获取线上商品信息（50条一次）
        /// </summary>
        /// <param name="dt">该商品所有货号</param>
        /// <returns></returns>
        public List<SopProductSku> GetOnlineGoodsByNos(DataTable dt)
        {
            List<SopProductSku> list = new List<SopProductSku>();
            // Example with 120 rows: calls are made after rows 50, 100 and 120, with 50, 50 and 20
            // goods numbers. An empty table makes no call and returns an empty list.
            int rows = dt.Rows.Count;
            int processed = 0;
            List<string> webGoodsNums = new List<string>();
            ApiResponse<List<SopProductSku>> apiList;
            foreach (DataRow dr in dt.Rows)
            {
                webGoodsNums.Add(dr["WebGoodsNum"].ToString());
                processed++;
                // Sends a batch when it reaches 50 numbers or when the last row has been added, so
                // a short final batch is not lost.
                if (processed == rows || webGoodsNums.Count == 50)
                {
                    apiList = GetOnlineGoodsByNos(webGoodsNums);
                    if (apiList.ResponseCode != 0)
                    {
                        throw new System.Exception(string.Format("获取线上商品信息异常，API返回“{0}”值，返回异常信息：{1}。", apiList.ResponseCode.ToString(), apiList.ResponseMsg));
                    }
                    list.AddRange(apiList.Response);
                    // Clearing after each call starts the next batch empty while the same list
                    // object is reused.
                    webGoodsNums.Clear();
                }
            }
            return list;
        }

        /// <summary>
        /// Sends one batch of goods numbers to FindCommodity with empty time bounds and the usual
        /// code-18 retry, returning the response unchecked.
        /// </summary>
        private ApiResponse<List<SopProductSku>> GetOnlineGoodsByNos(List<string> nos)
        {
            CommodityInfo queryDto = new CommodityInfo();
            queryDto.Starttime = "";
            queryDto.Endtime = "";
            queryDto.ProductNos = nos;
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/commodity/findinfo");
            ApiResponse<List<SopProductSku>> apiList = com.shangpin.openapi.api.sdk.client.SpClient.FindCommodity(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            if (apiList.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/commodity/findinfo");
                apiList = com.shangpin.openapi.api.sdk.client.SpClient.FindCommodity(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            }
            return apiList;
        }

        #endregion

        #region 获取采购信息

        /// <summary>
        /// 根据时间获取采购单信息
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public List<PurchaseOrderDetail> GetPurchaseOrder(DateTime? startTime, DateTime? endTime, out int total)
        {
            List<PurchaseOrderDetail> list = new List<PurchaseOrderDetail>();

            string startTimeStr = "";
            if (startTime.HasValue)
            {
                // Missing bounds stay empty strings; given bounds are formatted like 2024-03-05
                // 14:07:09 for UpdateTimeBegin and UpdateTimeEnd.
                startTimeStr = startTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            string endTimeStr = "";
            if (endTime.HasValue)
            {
                endTimeStr = endTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Detail statuses 1 through 6 are sent with every page request.
            List<int> detailStatus = new List<int>();
            detailStatus.Add(1);
            detailStatus.Add(2);
            detailStatus.Add(3);
            detailStatus.Add(4);
            detailStatus.Add(5);
            detailStatus.Add(6);
            int pageIndex = 1;

            //总记录数
            int pageTotal = 0;

            ApiResponse<PurchaseOrderDetailPage> apiPageList = GetPurchaseOrder(startTimeStr, endTimeStr, detailStatus, pageIndex);
            pageTotal = apiPageList.Response.Total;
            // The out value is the Total reported by the first page, which can exceed the returned
            // list's length when duplicates are skipped below.
            total = pageTotal;

            do
            {
                if (apiPageList == null)
                {
                    pageIndex++;
                    apiPageList = GetPurchaseOrder(startTimeStr, endTimeStr, detailStatus, pageIndex);
                }

                if (apiPageList.ResponseCode != 0)
                {
                    throw new System.Exception(string.Format("获取尚品采购信息异常，API返回“{0}”值，返回异常信息：{1}。", apiPageList.ResponseCode.ToString(), apiPageList.ResponseMsg));
                }

                if (apiPageList.Response.PurchaseOrderDetails != null && apiPageList.Response.PurchaseOrderDetails.Count > 0)
                {
                    foreach (PurchaseOrderDetail item in apiPageList.Response.PurchaseOrderDetails)
                    {
                        // Skips a detail already collected with the same order number and detail
                        // number, so each pair appears once even if pages overlap; the check scans
                        // the whole list for each item.
                        if (list.Exists(m => m.SopPurchaseOrderNo == item.SopPurchaseOrderNo && m.SopPurchaseOrderDetailNo == item.SopPurchaseOrderDetailNo)) { continue; }
                        list.Add(item);
                    }
                }

                apiPageList = null;
            }
            while (pageIndex * this._orderPageSize < pageTotal);

            return list;
        }

        /// <summary>
        /// 根据页码获取采购单信息
        /// </summary>
        /// <param name="startTimeStr"></param>
        /// <param name="endTimeStr"></param>
        /// <param name="detailStatus"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        private ApiResponse<PurchaseOrderDetailPage> GetPurchaseOrder(string startTimeStr, string endTimeStr, List<int> detailStatus, int pageIndex)
        {
            PurchaseOrderQueryDto queryDto = new PurchaseOrderQueryDto();
            queryDto.UpdateTimeBegin = startTimeStr;
            queryDto.UpdateTimeEnd = endTimeStr;
            queryDto.DetailStatus = detailStatus;
            queryDto.PageIndex = pageIndex;
            queryDto.PageSize = this._orderPageSize;
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/findporderbypage");
            ApiResponse<PurchaseOrderDetailPage> apiurchase = com.shangpin.openapi.api.sdk.client.SpClient.FindPOrderByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            if (apiurchase.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/findporderbypage");
                apiurchase = com.shangpin.openapi.api.sdk.client.SpClient.FindPOrderByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            }

            return apiurchase;
        }

        /// <summary>
        /// 根据采购单号获取采购单信息
        /// </summary>
        /// <returns></returns>
        public List<PurchaseOrderDetail> GetPurchaseOrder(string orderNo)
        {
            PurchaseOrderInfo queryDto = new PurchaseOrderInfo();
            queryDto.purchaseOrderNo = orderNo;
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/findporder");
            // This lookup has no code-18 retry; any non-zero code throws at once.
            ApiResponse<PurchaseOrderDetailPage> apiurchase = com.shangpin.openapi.api.sdk.client.SpClient.FindPOrder(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            if (apiurchase.ResponseCode != 0)
            {
                throw new System.Exception(string.Format("获取采购信息异常，API返回“{0}”值，返回异常信息：{1}。", apiurchase.ResponseCode.ToString(), apiurchase.ResponseMsg));
            }
            return apiurchase.Response.PurchaseOrderDetails;
        }
        #endregion

        #region 更新库存信息
        /// <summary>
        /// 更新库存信息
        /// </summary>
        /// <param name="skuNo"></param>
        /// <param name="inventoryQuantity"></param>
        /// <returns></returns>
        public bool UpdateStock(string skuNo, int inventoryQuantity)
        {
            StockInfo stock = new StockInfo();
            stock.SkuNo = skuNo;
            stock.InventoryQuantity = inventoryQuantity;
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/stock/update");
            ApiResponse<bool> response = com.shangpin.openapi.api.sdk.client.SpClient.UpdateStock(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, stock);
            if (response.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/stock/update");
                response = com.shangpin.openapi.api.sdk.client.SpClient.UpdateStock(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, stock);
            }
            // Success is judged by the boolean Response rather than the code, so a true return
            // value is the only outcome that does not throw.
            if (!response.Response)
            {
                throw new System.Exception(string.Format("更新库存信息失败，API返回“{0}”值，返回异常信息：{1}。", response.ResponseCode.ToString(), response.ResponseMsg));
            }
            return response.Response;
        }
        #endregion

        #region 发货
        /// <summary>
        /// 推送发货信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string CreateDeliveryOrder(DeliveryOrderAdd request)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/createdeliveryorder");
            ApiResponse<string> response = com.shangpin.openapi.api.sdk.client.SpClient.CreateDeliveryOrder(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, request);
            if (response.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/createdeliveryorder");
                response = com.shangpin.openapi.api.sdk.client.SpClient.CreateDeliveryOrder(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, request);
            }
            if (response.ResponseCode != 0)
            {
                throw new System.Exception(string.Format("推送发货信息失败，API返回“{0}”值，返回异常信息：{1}。", response.ResponseCode.ToString(), response.ResponseMsg));
            }
            // Returns the string the API sends back on success.
            return response.Response;
        }
        #endregion

        #region 获取退货退款信息
        /// <summary>
        /// 根据时间获取返货单信息
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public List<ReturnOrder> GetReturnOrder(DateTime? startTime, DateTime? endTime)
        {
            List<ReturnOrder> list = new List<ReturnOrder>();

            string startTimeStr = "";
            if (startTime.HasValue)
            {
                startTimeStr = startTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            string endTimeStr = "";
            if (endTime.HasValue)
            {
                endTimeStr = endTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Return-order statuses 1 and 2 are sent with every page request.
            List<int> returnOrderStatus = new List<int>();
            returnOrderStatus.Add(1);
            returnOrderStatus.Add(2);
            int pageIndex = 1;

            //总记录数
            int pageTotal = 0;

            ApiResponse<ReturnOrderPage> apiPageList = GetReturnOrder(startTimeStr, endTimeStr, returnOrderStatus, pageIndex);
            // Read from the first page before the loop, as in the purchase-order paging; with the
            // page size of 20 a Total of 45 fetches pages 1, 2 and 3.
            pageTotal = apiPageList.Response.Total;

            do
            {
                if (apiPageList == null)
                {
                    pageIndex++;
                    apiPageList = GetReturnOrder(startTimeStr, endTimeStr, returnOrderStatus, pageIndex);
                }

                if (apiPageList.ResponseCode != 0)
                {
                    throw new System.Exception(string.Format("获取返货单信息异常，API返回“{0}”值，返回异常信息：{1}。", apiPageList.ResponseCode.ToString(), apiPageList.ResponseMsg));
                }

                if (apiPageList.Response.ReturnOrders != null && apiPageList.Response.ReturnOrders.Count > 0)
                {
                    // Unlike the purchase-order paging, return orders are appended without
                    // removing duplicates.
                    list.AddRange(apiPageList.Response.ReturnOrders);
                }

                apiPageList = null;
            }
            while (pageIndex * this._returnOrderPageSize < pageTotal);

            return list;
        }

        /// <summary>
        /// 根据页码获取返货单信息
        /// </summary>
        /// <param name="startTimeStr"></param>
        /// <param name="endTimeStr"></param>
        /// <param name="returnOrderStatus"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        private ApiResponse<ReturnOrderPage> GetReturnOrder(string startTimeStr, string endTimeStr, List<int> returnOrderStatus, int pageIndex)
        {
            ReturnOrderQueryDto queryDto = new ReturnOrderQueryDto();
            queryDto.UpdateTimeBegin = startTimeStr;
            queryDto.UpdateTimeEnd = endTimeStr;
            queryDto.ReturnOrderStatus = returnOrderStatus;
            queryDto.PageIndex = pageIndex;
            queryDto.PageSize = this._returnOrderPageSize;
            // Same pattern as the purchase-order page helper: one call, a one-minute wait and
            // single retry on code 18, and the response returned unchecked.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/finddorderbypage");
            ApiResponse<ReturnOrderPage> apiReturn = com.shangpin.openapi.api.sdk.client.SpClient.FindROrderByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            if (apiReturn.ResponseCode == 18)
            {
                System.Threading.Thread.Sleep(1000 * 60);
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, "/purchase/finddorderbypage");
                apiReturn = com.shangpin.openapi.api.sdk.client.SpClient.FindROrderByPage(this._host, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, DateTime.Now, queryDto);
            }

            return apiReturn;
        }
        #endregion
    }
}
