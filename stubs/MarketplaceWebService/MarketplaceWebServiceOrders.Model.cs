// Stand-in for the Amazon MWS Orders models (MarketplaceWebServiceOrders.Model, not served by any registry): only the members this project uses.
using System;
using System.Collections.Generic;

namespace MarketplaceWebServiceOrders.Model
{
    // Order states as the service writes them in OrderStatus.
    public enum OrderStatusEnum
    {
        Pending,
        Unshipped,
        PartiallyShipped,
        Shipped,
        Canceled,
        Unfulfillable
    }

    public class MarketplaceIdList
    {
        public List<string> Id { get; } = new List<string>();
    }

    public class ListOrdersRequest
    {
        public string SellerId { get; set; }
        public MarketplaceIdList MarketplaceId { get; set; }
        public DateTime? LastUpdatedAfter { get; set; }
        public DateTime? LastUpdatedBefore { get; set; }
    }

    public class ListOrdersResponse
    {
        public ListOrdersResult ListOrdersResult { get; set; }
    }

    public class ListOrdersResult
    {
        public OrderList Orders { get; set; }
        public string NextToken { get; set; }
    }

    public class ListOrdersByNextTokenRequest
    {
        public string SellerId { get; set; }
        public string NextToken { get; set; }
    }

    public class ListOrdersByNextTokenResponse
    {
        public ListOrdersResult ListOrdersByNextTokenResult { get; set; }
    }

    public class OrderList
    {
        public List<Order> Order { get; } = new List<Order>();
    }

    public class Order
    {
        public string AmazonOrderId { get; set; }
        public string BuyerName { get; set; }
        public OrderStatusEnum OrderStatus { get; set; }
        public Money OrderTotal { get; set; }
        public Address ShippingAddress { get; set; }
        public DateTime PurchaseDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }

    public class Money
    {
        public string Amount { get; set; }
    }

    public class Address
    {
        public string Name { get; set; }
        public string StateOrRegion { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string AddressLine1 { get; set; }
        public string PostalCode { get; set; }
        public string Phone { get; set; }
    }

    public class ListOrderItemsRequest
    {
        public string SellerId { get; set; }
        public string AmazonOrderId { get; set; }
    }

    public class ListOrderItemsResponse
    {
        public ListOrderItemsResult ListOrderItemsResult { get; set; }
    }

    public class ListOrderItemsResult
    {
        public OrderItemList OrderItems { get; set; }
    }

    public class OrderItemList
    {
        public List<OrderItem> OrderItem { get; } = new List<OrderItem>();
    }

    public class OrderItem
    {
        public string OrderItemId { get; set; }
        public string SellerSKU { get; set; }
        public string Title { get; set; }
        public int? QuantityOrdered { get; set; }
        public Money ItemPrice { get; set; }
    }
}
