/*
 * Holds the base URL, app key and app secret for the exchange API.
 */
namespace Kingshop.Api.Exchange
{
    public class ExchangeApiInfo
    {
        public string ExchangeBaseUrl { get; set; }
        public string ExchangeAppKey { get; set; }
        public string ExchangeAppSecret { get; set; }
    }
}
