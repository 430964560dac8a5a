/*
 * Carries an exchange call's result: shipment or order ID, status, message and CenterJson payload.
 */
namespace Kingshop.Api.Exchange
{
    public class ExchangeBaseResponse
    {
        public string shipOrId { get; set; }
        public string status { get; set; }
        public string msg { get; set; }
        public string CenterJson { get; set; }
    }
}
