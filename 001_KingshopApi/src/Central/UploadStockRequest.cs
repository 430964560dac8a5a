/*
 * Describes the body for pushing stock to a central service for one shop and warehouse, with one
 * entry per SKU and optional time-staged quantities.
 */
using System.Collections.Generic;
using CommonExtend;

namespace Kingshop.Api.Central
{
	public class UploadStockRequest
	{
		public string platformCode { get; set; }

		public string platformChannelNo { get; set; }

		public string shopNo { get; set; }

		/// <summary>
		/// Optional query conditions sent alongside the stock entries.
		/// </summary>
		public List<DynamicDataRequest> searchData { get; set; }

		public List<StockData> stockData { get; set; }

		public string type { get; set; }
		public string warehouseNo { get; set; }


		/// <summary>
		/// One SKU's stock. oldQuantity carries the previous figure alongside the new quantity.
		/// </summary>
		public class StockData
		{
			public string sku { get; set; }

			public string goodsNo { get; set; }

			public int quantity { get; set; }

			public decimal price { get; set; }

			public string barcode { get; set; }

			public string biddingNo { get; set; }

			public int oldQuantity { get; set; }

			public string status { get; set; }

			public string skuType { get; set; }

			/// <summary>
			/// Optional stages, each pairing a time value with the stock quantity that applies at
			/// that stage.
			/// </summary>
			public List<multiTimeStocks> multiTimeStocksData { get; set; }
		}

		public class multiTimeStocks
		{
			public decimal timeEffect { get; set; }

			public int stepStockQuantity { get; set; }
		}
	}
}
