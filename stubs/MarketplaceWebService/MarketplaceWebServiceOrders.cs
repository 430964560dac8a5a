// Stand-in for the Amazon MWS Orders client library (MarketplaceWebServiceOrders, not served by any registry): only the members this project calls.
using MarketplaceWebServiceOrders.Model;

namespace MarketplaceWebServiceOrders
{
    public interface MarketplaceWebServiceOrders
    {
        ListOrdersResponse ListOrders(ListOrdersRequest request);
        ListOrdersByNextTokenResponse ListOrdersByNextToken(ListOrdersByNextTokenRequest request);
        ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request);
    }

    public class MarketplaceWebServiceOrdersConfig
    {
        public string ServiceURL { get; set; }
    }

    public class MarketplaceWebServiceOrdersClient : MarketplaceWebServiceOrders
    {
        // The API version of the Orders section, sent with every action.
        private const string Version = "2011-01-01";
        private readonly string _userAgent;
        private readonly string _accessKey;
        private readonly string _secretKey;
        private readonly MarketplaceWebServiceOrdersConfig _config;

        public MarketplaceWebServiceOrdersClient(string applicationName, string applicationVersion, string accessKey, string secretKey, MarketplaceWebServiceOrdersConfig config)
        {
            _userAgent = applicationName + "/" + applicationVersion + " (Language=C#)";
            _accessKey = accessKey;
            _secretKey = secretKey;
            _config = config;
        }

        public ListOrdersResponse ListOrders(ListOrdersRequest request)
        {
            return Invoke<ListOrdersResponse>("ListOrders", request);
        }

        public ListOrdersByNextTokenResponse ListOrdersByNextToken(ListOrdersByNextTokenRequest request)
        {
            return Invoke<ListOrdersByNextTokenResponse>("ListOrdersByNextToken", request);
        }

        public ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request)
        {
            return Invoke<ListOrderItemsResponse>("ListOrderItems", request);
        }

        private T Invoke<T>(string action, object request) where T : new()
        {
            return global::MarketplaceWebService.MwsConnection.Invoke<T>(_config.ServiceURL, _userAgent, _accessKey, _secretKey, Version, action, request);
        }
    }
}
