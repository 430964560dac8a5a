// Stand-in for the Amazon MWS Orders client library (MarketplaceWebServiceOrders, not served by any registry): only the members this project calls.
using System;
using MarketplaceWebServiceOrders.Model;

namespace MarketplaceWebServiceOrders
{
    public interface MarketplaceWebServiceOrders
    {
        ListOrdersResponse ListOrders(ListOrdersRequest request);
        ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request);
    }

    public class MarketplaceWebServiceOrdersConfig
    {
        public string ServiceURL { get; set; }
    }

    public class MarketplaceWebServiceOrdersClient : MarketplaceWebServiceOrders
    {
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

        public ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request)
        {
            return Invoke<ListOrderItemsResponse>("ListOrderItems", request);
        }

        // The service URL ends in the API version (".../Orders/2011-01-01"), which is sent as the Version parameter.
        private T Invoke<T>(string action, object request) where T : new()
        {
            string version = _config.ServiceURL.TrimEnd('/').Substring(_config.ServiceURL.TrimEnd('/').LastIndexOf('/') + 1);
            return global::MarketplaceWebService.MwsConnection.Invoke<T>(_config.ServiceURL, _userAgent, _accessKey, _secretKey, version, action, request);
        }
    }
}
