// Stand-in for the VIP open platform SDK (vipapis.marketplace.inventory, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.marketplace.inventory
{
    public class GetSkuStockRequest
    {
        private string sku_id;

        public void SetSku_id(string value) => sku_id = value;
    }

    public class GetSkuStockResponse
    {
        private List<SkuStock> sku_stocks;

        public List<SkuStock> GetSku_stocks() => sku_stocks;
    }

    public class SkuStock
    {
        private int? leaving_stock;

        public int? GetLeaving_stock() => leaving_stock;
    }

    public class UpdateSkuStockRequest
    {
        private string sku_id;
        private int? quantity;

        public void SetSku_id(string value) => sku_id = value;
        public void SetQuantity(int? value) => quantity = value;
    }

    public class UpdateSkuStockResponse
    {
        private bool? success;

        public bool? GetSuccess() => success;
    }

    public class InventoryServiceHelper
    {
        public class InventoryServiceClient : OspServiceClient
        {
            public GetSkuStockResponse getSkuStock(GetSkuStockRequest request)
            {
                return Invoke<GetSkuStockResponse>(new { request });
            }

            public UpdateSkuStockResponse updateSkuStock(UpdateSkuStockRequest request)
            {
                return Invoke<UpdateSkuStockResponse>(new { request });
            }
        }
    }
}
