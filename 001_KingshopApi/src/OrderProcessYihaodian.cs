/*
 * Subclass of OrderProcess whose constructor only passes the customer record to the base.
 */
namespace Kingshop.Api
{
	public class OrderProcessYihaodian : OrderProcess
	{

		public OrderProcessYihaodian(Kingshop.Entity.KSCustomerEx ksCustomerEx)
			: base(ksCustomerEx)
		{

		}
	}
}
