// Stand-in for the VIP open platform SDK (vipapis.finance, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.finance
{
    public class GetOrderFinancialDataResponse
    {
        private List<OrderDetail> orders;

        public List<OrderDetail> GetOrders() => orders;
    }

    public class OrderDetail
    {
        private string order_id;
        private string barcode;
        private string product_name;
        private int? amount;
        private string price;
        private List<Promotion> promotions;

        public string GetOrder_id() => order_id;
        public string GetBarcode() => barcode;
        public string GetProduct_name() => product_name;
        public int? GetAmount() => amount;
        public string GetPrice() => price;
        public List<Promotion> GetPromotions() => promotions;
    }

    public class Promotion
    {
        private string promotion_name;
        private string discount_vendor_amount;

        public string GetPromotion_name() => promotion_name;
        public string GetDiscount_vendor_amount() => discount_vendor_amount;
    }

    public class FastServiceHelper
    {
        public class FastServiceClient : OspServiceClient
        {
            public GetOrderFinancialDataResponse getOrderFinancialData(int vendor_id, List<string> order_ids)
            {
                return Invoke<GetOrderFinancialDataResponse>(new { vendor_id, order_ids });
            }
        }
    }
}
