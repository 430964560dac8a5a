/*
 * Holds request bodies for reporting retail order status to a central service, either for one
 * whole order or for an online order split into several retail orders.
 */
using CommonExtend;
using Kingshop.IApi;

namespace Kingshop.Api.Central
{
	public class UpdateStatusRequest
	{
		public string platformCode { get; set; }

		public string platformChannelNo { get; set; }

		public string retailOrderId { get; set; }

		public string orderStatus { get; set; }
	}

	/// <summary>
	/// Links one online order id to several retail orders.
	/// </summary>
	public class UpdateStatusSplitRequest
	{
		public string platformCode { get; set; }

		public string platformChannelNo { get; set; }

		public string orderId { get; set; }

		public System.Collections.Generic.List<SplitData> splitData { get; set; }
	}

	/// <summary>
	/// Each split entry names one retail order and the online sub-order lines and quantities it
	/// covers.
	/// </summary>
	public class SplitData
	{
		public string retailOrderId { get; set; }
		public System.Collections.Generic.List<GoodsDetailData> goodsDetailData { get; set; }
	}

	public class GoodsDetailData
	{
		public string subOnlineOrderId { get; set; }

		public string sku { get; set; }

		public int quantity { get; set; }
	}

} // end of namespace
