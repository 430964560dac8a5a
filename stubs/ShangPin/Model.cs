// Stand-in for the ShangPin open API SDK models (com.shangpin.openapi.api.sdk.model, not served by any registry): only the members this project uses.
using System.Collections.Generic;

namespace com.shangpin.openapi.api.sdk.model
{
    public class ApiResponse<T>
    {
        public int ResponseCode { get; set; }
        public string ResponseMsg { get; set; }
        public T Response { get; set; }
    }

    public class SopProductSkuPageQuery
    {
        public string startTime { get; set; }
        public string endTime { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    public class SopProductSkuPage
    {
        public int Total { get; set; }
        public List<SopProductSku> SopProductSkuIces { get; set; }
    }

    public class SopProductSku
    {
        public string ProductModel { get; set; }
        public string SopProductName { get; set; }
        public string GrossWeight { get; set; }
        public string ProductNo { get; set; }
        public List<SopSku> SopSkuIces { get; set; }
    }

    public class SopSku
    {
        public string SkuNo { get; set; }
        public string BarCode { get; set; }
        public string UpdateTime { get; set; }
    }

    public class CommodityInfo
    {
        public string Starttime { get; set; }
        public string Endtime { get; set; }
        public List<string> ProductNos { get; set; }
    }

    public class SopSkuInventory
    {
        public string SkuNo { get; set; }
        public int InventoryQuantity { get; set; }
    }

    public class Supply
    {
        public int PriceStatus { get; set; }
        public string SkuNos { get; set; }
    }

    public class SopSkuPriceApply
    {
        public string SkuNo { get; set; }
        public int PriceStatus { get; set; }
        public decimal SupplyPrice { get; set; }
    }

    public class StockInfo
    {
        public string SkuNo { get; set; }
        public int InventoryQuantity { get; set; }
    }

    public class PurchaseOrderQueryDto
    {
        public string UpdateTimeBegin { get; set; }
        public string UpdateTimeEnd { get; set; }
        public List<int> DetailStatus { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    public class PurchaseOrderInfo
    {
        public string purchaseOrderNo { get; set; }
    }

    public class PurchaseOrderDetailPage
    {
        public int Total { get; set; }
        public List<PurchaseOrderDetail> PurchaseOrderDetails { get; set; }
    }

    public class PurchaseOrderDetail
    {
        public string SopPurchaseOrderNo { get; set; }
        public string SopPurchaseOrderDetailNo { get; set; }
        public string SkuNo { get; set; }
        public string SkuPrice { get; set; }
        public int DetailStatus { get; set; }
        public string WarehouseNo { get; set; }
        public string WarehouseName { get; set; }
        public string WarehouseContactPerson { get; set; }
        public string WarehouseAddress { get; set; }
        public string WarehousePost { get; set; }
        public string WarehouseContactMobile { get; set; }
        public string DateStart { get; set; }
        public string DateEnd { get; set; }
    }

    public class DeliveryOrderAdd
    {
    }

    public class ReturnOrderQueryDto
    {
        public string UpdateTimeBegin { get; set; }
        public string UpdateTimeEnd { get; set; }
        public List<int> ReturnOrderStatus { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    public class ReturnOrderPage
    {
        public int Total { get; set; }
        public List<ReturnOrder> ReturnOrders { get; set; }
    }

    public class ReturnOrder
    {
        public string SopReturnOrderNo { get; set; }
        public string SopDeliveryOrderNo { get; set; }
        public string SendOutTime { get; set; }
        public string ReturnRemark { get; set; }
        public string LogisticsOrderNo { get; set; }
        public string LogisticsName { get; set; }
    }
}
