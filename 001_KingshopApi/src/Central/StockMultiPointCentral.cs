/*
 * Pushes computed stock for one customer's online goods to a central service. Upload is the entry
 * point. It delegates to the private UploadStock, which first downloads orders related to the
 * barcodes and then reads computed stock. For each online stock area, it sends the rows in batches
 * of 100 through the batch overload. Rows from accepted batches are collected in dtUploadSucceed,
 * and Upload then writes them back as the new web quantities and records the sync time. One text
 * log built in sb is saved on every path.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Utils = CommonExtend.Utils;

namespace Kingshop.Api.Central
{
	public class StockMultiPointCentral : Stock, Kingshop.IApi.IStock
	{
		/// <summary>
		/// Created once per instance from the same customer record passed to the base class.
		/// </summary>
		private readonly ApiClient _apiClient;

		public StockMultiPointCentral(KSCustomerEx ksCustomerEx)
			: base(ksCustomerEx)
		{
			this._apiClient = new ApiClient(ksCustomerEx);
		}

		public ApiResult Upload(System.Data.DataTable dtBarcode)
		{
			ApiResult o = new ApiResult();

			// Collects one row per SKU in an accepted batch. UpdateWebQuantity reads it
			// afterwards.
			System.Data.DataTable dtUploadSucceed = new System.Data.DataTable();
			dtUploadSucceed.Columns.Add("WebBarcodeNum");
			dtUploadSucceed.Columns.Add("WebQuantity");
			dtUploadSucceed.Columns.Add("LastSyncQuantity");
			dtUploadSucceed.Columns.Add("Barcode");

			StringBuilder sb = new StringBuilder();
			sb.AppendLine(string.Format(
				"[{0}]开始同步[{1}]中台[{2}]平台线上库存，参数：无",
				CommonExtend.Utils.DateTimeNowString(), this._ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode));

			try
			{

				// A failure in the order download or in reading stock throws out of here and is
				// handled by the catch below.
				DataTable dtNoMapping = this.UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
				if (dtNoMapping.Rows.Count > 0)
				{
					sb.Append("未处理条形码：");
					foreach (DataRow dr in dtNoMapping.Rows)
					{
						sb.Append(dr["Barcode"]);
						sb.Append(",");
					}

					sb.AppendLine();
				}

				if (dtUploadSucceed.Rows.Count > 0)
				{
					// Web quantities are written back only when at least one batch succeeded.
					int succeedcount = this._dalKS2_OnlineGoods.UpdateWebQuantity(this
						._ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
				}

				// The sync time is saved whenever no exception occurred, even if every batch
				// failed.
				new KS2_Options().SaveOptions(this._ksCustomerEx.KSCustomer_ID, EOptionsKey.StockSynchroTime,
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

				// Code 1 means the run completed. Failed batches only show up in the log and the
				// per-SKU stock log, not in this result.
				o.Code = 1;
			}
			catch (Exception ex)
			{
				o.Code = -1;
				o.Msg = ex.Message;
				sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
				sb.AppendLine(ex.Message);
				sb.AppendLine(ex.StackTrace);
			}
			finally
			{
				// The log is saved in finally, so it is kept on both the success and the exception
				// path.
				sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
				Log.SaveLog("线上库存同步", sb.ToString());
			}

			return o;
		}

		private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
		{
			DataTable barcodeNoMapping = new DataTable();
			barcodeNoMapping.Columns.Add("WebBarcodeNum");
			barcodeNoMapping.Columns.Add("WebQuantity");
			barcodeNoMapping.Columns.Add("Barcode");
			Tool tool = new Tool();
			// Orders touching these barcodes are downloaded first. A negative Code aborts the
			// whole sync before any stock is sent.
			ApiResult apiResult = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
			if (apiResult.Code < 0)
			{
				throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
			}
			DataTable dt = _dalKS2_StockSync.GetKSMultiPointStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
			// Each distinct online area of this customer is processed separately, and its id is
			// passed as the shop number of the batch call.
			DataTable dtArea = FgsCommon.GetCustomTableColumns("KS2_OnlineStock", "KSCustomer_ID", _ksCustomerEx.KSCustomer_ID,
				"DISTINCT OnlineArea_ID").Tables[0];
			foreach (DataRow drArea in dtArea.Rows)
			{
				string onlineArea_ID = ConvertService.ConvertToString(drArea["OnlineArea_ID"]);
				// Single quotes are doubled for the DataTable.Select filter. For example, A'B
				// becomes 'A''B', and a null id matches ''.
				DataRow[] dataRows = dt.Select("OnlineArea_ID = '" + (onlineArea_ID ?? string.Empty).Replace("'", "''") + "'");
				sb.AppendLine(string.Format("[{0}]线上库存单位[{1}]计算出{2}个SKU的库存", CommonExtend.Utils.DateTimeNowString(),
					onlineArea_ID, dataRows.Length.ToString()));
				List<DataRow> uploadRows = new List<DataRow>();

				foreach (DataRow dr in dataRows)
				{

					int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
					int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);

					if (quantity < 0)
					{
						quantity = 0;
					}
					// Every row of the area is queued, with no check against the previously synced
					// quantity.
					uploadRows.Add(dr);
				}

				sb.AppendLine(string.Format("[{0}]线上库存单位[{1}]计算出{2}个需要同步库存的SKU",
					CommonExtend.Utils.DateTimeNowString(), onlineArea_ID, uploadRows.Count.ToString()));


				int countAll = 0;
				int index = 0;
				int batchSize = 100;
				// Example: 250 rows give three passes, with index 0, 1 and 2 sending 100, 100 and
				// 50 rows.
				while (index * batchSize < uploadRows.Count)
				{
					List<DataRow> uploadRowsTemp = uploadRows.Skip(index * batchSize).Take(batchSize).ToList();

					// A failed batch is not retried. Its rows are left out of dtUploadSucceed, so
					// their web quantity stays unchanged.
					bool result = UploadStock(onlineArea_ID, uploadRowsTemp);
					if (result)
					{
						foreach (DataRow dataRow in uploadRowsTemp)
						{
							DataRow r = dtUploadSucceed.NewRow();
							r["WebBarcodeNum"] = ConvertService.ConvertToString(dataRow["WebBarcodeNum"]);
							// Reads Quantity after the batch call has clamped negatives to 0 in
							// the same DataRow, so the stored web and last-sync quantities match
							// what was sent.
							r["WebQuantity"] = ConvertService.ConvertToInt(dataRow["Quantity"]);
							r["LastSyncQuantity"] = ConvertService.ConvertToInt(dataRow["Quantity"]);
							r["Barcode"] = ConvertService.ConvertToString(dataRow["Barcode"]);
							dtUploadSucceed.Rows.Add(r);
							countAll++;
						}
					}


					index++;
				}

				// Failures are counted as the queued rows minus the successes minus the rows in
				// the no-mapping table.
				sb.AppendLine(string.Format("[{0}]线上库存单位[{1}]成功{2}个，失败{3}个", CommonExtend.Utils.DateTimeNowString(),
					onlineArea_ID, countAll.ToString(), (uploadRows.Count - countAll - barcodeNoMapping.Rows.Count).ToString()));

			}


			return barcodeNoMapping;
		}

		#region UploadStock


		/// <summary>
		/// Sends one batch with status 1 and reports success as a bool. A response whose "code" is
		/// present and not "0" counts as failure. A response with no "code" counts as success. Any
		/// exception, including a reply that is not a JSON object (the as-cast gives null and the
		/// indexer throws), also yields false. Whatever the outcome, the finally block queues one
		/// stock-log row per SKU.
		/// </summary>
		private bool UploadStock(string shopNo, List<DataRow> uploadRowsTemp)
		{

			KS2_StockLog stockLog = new KS2_StockLog();
			stockLog.FailMessage = "成功";
			stockLog.IsSuccess = true;
			stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
			string response = string.Empty;
			string json = string.Empty;

			try
			{
				// Writes 0 into the caller's DataRow itself, so the success table and the stock
				// log later see 0 rather than the negative value.
				foreach (DataRow dr in uploadRowsTemp) //脱库同步不允许小于0的库存
				{
					if (ConvertService.ConvertToInt(dr["Quantity"]) < 0)
					{
						dr["Quantity"] = 0;
					}
				}
				int status = 1;
				response = _apiClient.UploadStock(uploadRowsTemp, shopNo, out json, status);
				var jobj = Newtonsoft.Json.JsonConvert.DeserializeObject(response) as Newtonsoft.Json.Linq.JObject;
				if (jobj["code"] != null && jobj["code"].ToString() != "0")
				{
					stockLog.IsSuccess = false;
					stockLog.FailMessage = response;
					CommonExtend.Log.SaveLog("库存同步异常ex：", stockLog.FailMessage);
					return false;
				}


				return true;

			}
			catch (Exception ex)
			{
				stockLog.IsSuccess = false;
				stockLog.FailMessage = "失败，原因：" + ex;
				CommonExtend.Log.SaveLog("库存同步异常ex：", stockLog.FailMessage
					+ Environment.NewLine + " 请求json:" + json);
				return false;
			}
			finally
			{
				// The whole batch shares one outcome and one message. Each row is logged with its
				// online and sent quantities.
				DataTable logDt = _dalKS2_StockLog.GetTempTable();
				foreach (DataRow dr in uploadRowsTemp)
				{
					DataRow drNewLog = logDt.NewRow();
					logDt.Rows.Add(drNewLog);
					drNewLog["FailMessage"] = stockLog.FailMessage;
					drNewLog["IsSuccess"] = stockLog.IsSuccess;
					drNewLog["SyncType"] = stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
					drNewLog["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
					drNewLog["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
					drNewLog["LastUpdateTime"] = DateTime.Now;
					drNewLog["OnlineQuantity"] = ConvertService.ConvertToInt(dr["WebQuantity"]);
					drNewLog["UpdateQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
					drNewLog["WebGoods_Name"] = ConvertService.ConvertToString(dr["WebGoods_Name"]);
					drNewLog["WebGoods_No"] = ConvertService.ConvertToString(dr["WebGoods_No"]);
				}
				_dalKS2_StockLog.SaveStockLogAsync(logDt);
			}
		}

		private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name,
			string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
		{

			KS2_StockLog stockLog = new KS2_StockLog();
			stockLog.Barcode = barcode;
			stockLog.FailMessage = "成功";
			stockLog.IsSuccess = true;
			stockLog.KSCustomer_ID = ksCustomer_ID;
			stockLog.LastUpdateTime = DateTime.Now;
			stockLog.OnlineQuantity = webQuantity;
			stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
			stockLog.UpdateQuantity = quantity;
			stockLog.WebGoods_Name = webGoods_Name;
			stockLog.WebGoods_No = webGoods_No;
			string response = string.Empty;
			string json = string.Empty;

			try
			{
				if (quantity < 0) //脱库同步不允许小于0的库存
				{
					quantity = 0;
				}
				if (this._ksCustomerEx.PlatformID == 18)
				{
					response = _apiClient.UploadStockVM(webGoods_Name, webBarCodeNum, quantity, out json);
				}
				else
					response = _apiClient.UploadStock(barcode, quantity, out json);
				var jobj = Newtonsoft.Json.JsonConvert.DeserializeObject(response) as Newtonsoft.Json.Linq.JObject;
				if (jobj["code"] != null && jobj["code"].ToString() != "0")
				{
					stockLog.IsSuccess = false;
					stockLog.FailMessage = response + " 请求json:" + json;
					return false;
				}

				return true;

			}
			catch (Exception ex)
			{
				stockLog.IsSuccess = false;
				stockLog.FailMessage = "失败，原因：" + ex + Environment.NewLine
					+ " 请求json:" + json;
				return false;
			}
			finally
			{
				_dalKS2_StockLog.SaveStockLogAsync(stockLog);
			}
		}

		#endregion

	} // end of class StockMultiPointCentral
} // end of namespace Kingshop.Api.Central
