// Stand-in for the VIP open platform SDK (vipapis.marketplace.product, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.marketplace.product
{
    public class GetProductRequest
    {
        private string shelf_status;
        private string audit_status;
        private int? page;
        private int? limit;

        public void SetShelf_status(string value) => shelf_status = value;
        public void SetAudit_status(string value) => audit_status = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
    }

    public class GetProductsResponse
    {
        private bool? has_next;
        private List<Product> products;

        public bool? GetHas_next() => has_next;
        public List<Product> GetProducts() => products;
    }

    public class Product
    {
        private string spu_id;
        private string shelf_status;

        public string GetSpu_id() => spu_id;
        public string GetShelf_status() => shelf_status;
    }

    public class ProductDetail
    {
        private string spu_id;
        private string outer_spu_id;
        private string title;
        private string prod_props;
        private List<SkuDetail> skus;

        public string GetSpu_id() => spu_id;
        public string GetOuter_spu_id() => outer_spu_id;
        public string GetTitle() => title;
        public string GetProd_props() => prod_props;
        public List<SkuDetail> GetSkus() => skus;
    }

    public class SkuDetail
    {
        private string sku_id;
        private string outer_sku_id;

        public string GetSku_id() => sku_id;
        public string GetOuter_sku_id() => outer_sku_id;
    }

    public class OffShelfProduct
    {
        private List<string> spu_ids;
        private int? off_shelf_reason;

        public void SetSpu_ids(List<string> value) => spu_ids = value;
        public void SetOff_shelf_reason(int? value) => off_shelf_reason = value;
    }

    public class OnShelfProduct
    {
        private List<string> spu_ids;

        public void SetSpu_ids(List<string> value) => spu_ids = value;
    }

    // Fields are protected so that the serializer finds them in the same-shaped subclass too.
    public class OffShelfResponse
    {
        protected Dictionary<string, bool?> op_results;
        protected Dictionary<string, ShelfResult> shelf_results;

        public Dictionary<string, bool?> GetOp_results() => op_results;
        public Dictionary<string, ShelfResult> GetShelf_results() => shelf_results;
    }

    public class OnShelfResponse : OffShelfResponse
    {
    }

    public class ShelfResult
    {
        private string result_message;

        public string GetResult_message() => result_message;
    }

    public class ProductServiceHelper
    {
        public class ProductServiceClient : OspServiceClient
        {
            public GetProductsResponse getProducts(GetProductRequest request)
            {
                return Invoke<GetProductsResponse>(new { request });
            }

            public ProductDetail getProductById(string spu_id)
            {
                return Invoke<ProductDetail>(new { spu_id });
            }

            public OffShelfResponse offShelf(OffShelfProduct request)
            {
                return Invoke<OffShelfResponse>(new { request });
            }

            public OnShelfResponse onShelf(OnShelfProduct request)
            {
                return Invoke<OnShelfResponse>(new { request });
            }

            public SkuDetail getSkuById(string sku_id)
            {
                return Invoke<SkuDetail>(new { sku_id });
            }
        }
    }
}
