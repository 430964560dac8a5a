/*
 * Wraps a seller's marketplace web service account for order, listing-report and feed calls,
 * taking every credential and ID from the KSCustomerEx given to the constructor. GetOrderList and
 * GetOrderItemList build an Orders client on each call and retry failures, waiting longer when the
 * service reports throttling. GetOnlineGoodsAll finds or requests a merchant listings report,
 * downloads it into a text file under the AmazonData folder, parses the tab-separated file into a
 * string-typed DataTable and deletes the file. UploadSku goes the other way: it writes rows to a
 * tab-separated price and quantity file and submits it as a feed, whose outcome the two
 * feed-submission methods return as XML. Each service call is preceded by Tool.CallApiSuccess with
 * the seller number, platform name and operation name.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using System.Collections.Generic;

using MarketplaceWebService;
using MarketplaceWebService.Model;
using MarketplaceWebServiceOrders;
using MarketplaceWebServiceOrders.Model;


using Kingshop.Entity;
using CommonExtend;
using Torvoza.Kingshop.Commons;


namespace Kingshop.Api.Amazon
{
    public class ApiClient
    {
        #region DefinedValue

        /// <summary>
        /// Source of every account value used here: SessionKey goes out as the seller or merchant
        /// ID, MarketID as the marketplace ID, AppKey and AppSecret build each client, and SellerNo
        /// is passed to Tool.CallApiSuccess.
        /// </summary>
        readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Folder for downloaded reports and generated feed files, set once in the constructor and
        /// shared by all file-handling methods.
        /// </summary>
        private readonly string _amzDataDirectory;

        /// <summary>
        /// Base service address; order calls append the Orders path to it, while report and feed
        /// calls use it unchanged.
        /// </summary>
        private readonly string APIURL = "https://mws.amazonservices.com.cn/";
        /// <summary>
        /// _appName names the Orders client, while _appName2 goes into the report and feed clients
        /// and their user-agent headers.
        /// </summary>
        private readonly string _appName = "TorvozaMWSAPIInterface";
        private readonly string _appName2 = "TorvozaAmazonApiApp";
        private readonly string _appVer = "1.0";

        /// <summary>
        /// Platform name passed to every Tool.CallApiSuccess call.
        /// </summary>
        private readonly string _platformName = "亚马逊";

        #endregion

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;

            // No separator is inserted, so the folder lands inside the base directory only if that
            // path already ends with one.
            _amzDataDirectory = CommonExtend.Utils.GetBaseDirectory() + "AmazonData";

            // Created up front because the report and feed methods write files into this folder
            // without checking that it exists.
            if (!Directory.Exists(_amzDataDirectory))
            {
                Directory.CreateDirectory(_amzDataDirectory);
            }
        }

        /// <summary>
        /// Returns the orders last updated between timeFrom and the possibly clamped timeTo in the
        /// customer's marketplace, merging every page into the first page's list.
        /// </summary>
        public OrderList GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            //当系统今天时间小于{结束时间}3分钟时，将{结束时间}设置为系统当前时间-3分钟（亚马逊接口限制）
            if ((DateTime.Now.Subtract(timeTo).TotalMinutes) < 3)
            {
                // Example: at 10:00 a timeTo of 09:59 is 1 minute back, so it becomes 09:57; a
                // future timeTo gives a negative difference and is clamped the same way.
                timeTo = DateTime.Now.AddMinutes(-3);
            }

            MarketplaceWebServiceOrdersConfig mwsConfig = new MarketplaceWebServiceOrdersConfig();
            mwsConfig.ServiceURL = APIURL + "Orders/2011-01-01";

            //request body
            ListOrdersRequest listOrderRequest = new ListOrdersRequest();
            listOrderRequest.SellerId = _ksCustomerEx.SessionKey;
            listOrderRequest.MarketplaceId = new MarketplaceIdList();
            listOrderRequest.MarketplaceId.Id.Add(_ksCustomerEx.MarketID);

            listOrderRequest.LastUpdatedAfter = timeFrom;
            listOrderRequest.LastUpdatedBefore = timeTo;

            MarketplaceWebServiceOrders.MarketplaceWebServiceOrders sample = new MarketplaceWebServiceOrdersClient(_appName, _appVer, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, mwsConfig);
            OrderList orderList = null;

            // Attempt budget: a throttled failure costs 1 and waits 61 seconds, any other failure
            // costs 2 and waits 1 second. Traced: three throttles go 3→2→1→0, so the third throws;
            // two other errors go 3→1→-1, so the second throws.
            int retryCount = 3;

            do
            {
                try
                {
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "ListOrders");
                    ListOrdersResponse listOrderResponse = sample.ListOrders(listOrderRequest);
                    // Later pages are fetched with the next token and appended to the first page.
                    orderList = listOrderResponse.ListOrdersResult.Orders;
                    string nextToken = listOrderResponse.ListOrdersResult.NextToken;
                    while (!String.IsNullOrEmpty(nextToken))
                    {
                        ListOrdersByNextTokenRequest nextRequest = new ListOrdersByNextTokenRequest();
                        nextRequest.SellerId = _ksCustomerEx.SessionKey;
                        nextRequest.NextToken = nextToken;
                        Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "ListOrdersByNextToken");
                        ListOrdersByNextTokenResponse nextResponse = sample.ListOrdersByNextToken(nextRequest);
                        // A retry re-runs the whole try block and reassigns orderList from a fresh
                        // first page, so pages from a failed attempt are not carried over.
                        orderList.Order.AddRange(nextResponse.ListOrdersByNextTokenResult.Orders.Order);
                        nextToken = nextResponse.ListOrdersByNextTokenResult.NextToken;
                    }
                    // Zero ends the do-while after a full successful pass over all pages.
                    retryCount = 0;
                }
                catch (Exception er)
                {
                    TimeSpan time;
                    // Throttling is recognised only by this exact exception message; every other
                    // failure takes the shorter wait and the larger cost.
                    if (er.Message == "Request is throttled")
                    {
                        time = new TimeSpan(0, 1, 1);
                        retryCount--;
                    }
                    else
                    {
                        time = new TimeSpan(0, 0, 1);
                        retryCount -= 2;
                    }
                    if (retryCount <= 0)
                    {
                        // A bare throw rethrows the caught exception with its stack trace once the
                        // budget reaches zero or below.
                        throw;
                    }
                    Thread.Sleep(time);
                }
            } while (retryCount > 0);
            return orderList;
        }
        /// <summary>
        /// Fetches the line items of one order by its marketplace order ID, using the same retry
        /// scheme as GetOrderList except that a throttled call waits 2 seconds. Only the first
        /// response page is read; NextToken is not followed.
        /// </summary>
        public List<OrderItem> GetOrderItemList(string eOrderID)
        {
            MarketplaceWebServiceOrdersConfig mwsConfig = new MarketplaceWebServiceOrdersConfig();
            mwsConfig.ServiceURL = APIURL + "Orders/2011-01-01";
            MarketplaceWebServiceOrders.MarketplaceWebServiceOrders sample = new MarketplaceWebServiceOrdersClient(_appName, _appVer, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, mwsConfig);

            ListOrderItemsRequest Itemrequest = new ListOrderItemsRequest();
            Itemrequest.SellerId = _ksCustomerEx.SessionKey;
            Itemrequest.AmazonOrderId = eOrderID;

            List<OrderItem> itemList = null;

            int retryCount = 3;

            do
            {
                try
                {
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "ListOrderItems");
                    ListOrderItemsResponse listOrderItemResponse = sample.ListOrderItems(Itemrequest);
                    OrderItemList oderItemList = listOrderItemResponse.ListOrderItemsResult.OrderItems;
                    itemList = oderItemList.OrderItem;
                    retryCount = 0;
                }
                catch (Exception er)
                {
                    TimeSpan time;
                    if (er.Message == "Request is throttled")
                    {
                        time = new TimeSpan(0, 0, 2);
                        retryCount--;
                    }
                    else
                    {
                        time = new TimeSpan(0, 0, 1);
                        retryCount -= 2;
                    }
                    if (retryCount <= 0)
                    {
                        throw;
                    }
                    Thread.Sleep(time);
                }
            } while (retryCount > 0);
            return itemList;
        }

        /// <summary>
        /// Column names come from the file's first line and every column is typed string. Returns
        /// null when no file exists or the file is empty. The file is deleted after a successful
        /// read, so the next call downloads the report again.
        /// </summary>
        public DataTable GetOnlineGoodsAll()
        {
            string fileName = WriteOnlineGoodsToFile();

            if (!File.Exists(fileName)) return null;

            //读文本文件到Dt
            DataTable dt = new DataTable();
            // The true argument makes the reader detect the encoding from a byte order mark.
            using (StreamReader sr = new StreamReader(fileName, true))
            {
                string line;
                if ((line = sr.ReadLine()) == null)
                {
                    return null;
                }
                string[] fildTitles = line.Trim().Split('\t');
                foreach (string vFild in fildTitles)
                {
                    dt.Columns.Add(vFild, typeof(string));
                }
                while ((line = sr.ReadLine()) != null)
                {
                    // Values fill columns by position, so a line with fewer values than headers
                    // leaves the remaining columns DBNull.
                    string[] rowValues = line.Trim().Split('\t');
                    DataRow dr = dt.NewRow();
                    int i = 0;
                    foreach (string vValue in rowValues)
                    {
                        dr[i] = vValue;
                        i++;
                    }
                    dt.Rows.Add(dr);
                }
            }
            File.Delete(fileName);
            return dt;
        }

        /// <summary>
        /// Picks the first listings report from GetReportList, or, when that list is empty, the ID
        /// returned by RequestReport. It downloads that report to Report[id].txt unless the file
        /// already exists, in which case the existing file is reused as is.
        /// </summary>
        private string WriteOnlineGoodsToFile()
        {
            string fileName = string.Empty;

            MarketplaceWebServiceConfig tConfig = new MarketplaceWebServiceConfig();
            tConfig.ServiceURL = APIURL;
            GetReportListRequest tRequest = new GetReportListRequest();
            tRequest.Merchant = _ksCustomerEx.SessionKey;
            tRequest.ReportTypeList = new TypeList();
            tRequest.ReportTypeList.Type.Add("_GET_MERCHANT_LISTINGS_DATA_");

            MarketplaceWebService.MarketplaceWebService tService = new MarketplaceWebServiceClient(_ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, _appName2, _appVer, tConfig);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "GetReportList");
            GetReportListResponse tResponse = tService.GetReportList(tRequest);

            string reportId;
            if (tResponse.GetReportListResult.ReportInfo.Count > 0)
            {
                reportId = tResponse.GetReportListResult.ReportInfo[0].ReportId;
            }
            else
            {
                reportId = RequestReport();
            }
            // Example: with a reportId of 12345 the path is the data folder followed by
            // \Report[12345].txt.
            fileName = String.Format("{0}\\Report[{1}].txt", _amzDataDirectory, reportId);

            if (!File.Exists(fileName))
            {
                GetReportRequest request = new GetReportRequest();
                request.Merchant = _ksCustomerEx.SessionKey;
                request.ReportId = reportId;

                // GetReport writes the report body into this stream, and the using block closes
                // the file even if the call throws.
                using (FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate))
                {
                    request.Report = fs;
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "GetReport");
                    GetReportResponse response = tService.GetReport(request);
                }
            }

            return fileName;
        }

        /// <summary>
        /// Asks the service to generate a listings report covering 1990-01-01 up to now and returns
        /// the ID of that request rather than of a finished report.
        /// </summary>
        private string RequestReport()
        {
            string appKey = _ksCustomerEx.AppKey;
            string appSecret = _ksCustomerEx.AppSecret;
            string marketPlaceID = _ksCustomerEx.MarketID;
            string merchantID = _ksCustomerEx.SessionKey;

            MarketplaceWebServiceConfig tConfig = new MarketplaceWebServiceConfig();
            tConfig.ServiceURL = APIURL;
            tConfig.SetUserAgentHeader(_appName2, _appVer, "C#", new String[] { "Platform", "Windows" });

            // Create list report request
            RequestReportRequest tRequest = new RequestReportRequest();
            tRequest.Merchant = merchantID;
            tRequest.MarketplaceIdList = new IdList();
            tRequest.MarketplaceIdList.Id.Add(marketPlaceID);

            tRequest.StartDate = DateTime.Parse("1990-01-01 0:00:00");
            tRequest.EndDate = DateTime.Now;

            tRequest.ReportType = "_GET_MERCHANT_LISTINGS_DATA_";

            MarketplaceWebService.MarketplaceWebService tService = new MarketplaceWebServiceClient(appKey, appSecret, tConfig);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "RequestReport");
            RequestReportResponse tResponse = tService.RequestReport(tRequest);

            return tResponse.RequestReportResult.ReportRequestInfo.ReportRequestId;
        }

        /// <summary>
        /// Builds a price-and-inventory flat file: three fixed header lines, then one tab-separated
        /// line per row built from the Barcode, Price and Quantity columns, so dt must contain all
        /// three. A new GUID names each file so that separate uploads do not overwrite each other.
        /// </summary>
        private string WriteSkuInfoToFile(DataTable dt)
        {
            string fileName = String.Format("{0}\\Report[{1}].txt", _amzDataDirectory, CommonExtend.Utils.NewGuid());

            // The \r\n breaks split this into a template line, a line of display column names and
            // the sku/price/quantity field names the feed expects.
            string title = "TemplateType=PriceInventory\tVersion=2012.0703\t本行内容只供卓越亚马逊使用，请不要对本行进行修改或删除。\r\nSKU\t商品价格\t数量\r\nsku\tprice\tquantity";

            using (StreamWriter sw = File.CreateText(fileName))
            {
                sw.WriteLine(title);
                sw.Flush();
                sw.Close();
            }

            // Reopened in append mode so the data rows follow the header written above.
            using (StreamWriter sw = File.AppendText(fileName))
            {
                string value;
                foreach (DataRow dr in dt.Rows)
                {
                    value = dr["Barcode"].ToString() + "\t" + dr["Price"].ToString() + "\t" + dr["Quantity"].ToString();
                    sw.WriteLine(value);
                }
                sw.Flush();
                sw.Close();
            }
            return fileName;
        }

        /// <summary>
        /// Loads the whole file into memory and submits it as a feed of the given type. The MD5 of
        /// the content is computed from the same stream and sent with it so the service can check
        /// what it received.
        /// </summary>
        private void UploadFile(string feedType, string fileName)
        {
            MarketplaceWebServiceConfig tConfig = new MarketplaceWebServiceConfig();
            tConfig.ServiceURL = APIURL;
            tConfig.SetUserAgentHeader(_appName2, _appVer, "C#", new String[] { "Platform", "Windows" });

            SubmitFeedRequest tRequest = new SubmitFeedRequest();
            byte[] fileBytes = File.ReadAllBytes(fileName);
            // The false argument makes this MemoryStream read-only.
            tRequest.FeedContent = new MemoryStream(fileBytes, false);
            tRequest.ContentMD5 = MarketplaceWebServiceClient.CalculateContentMD5(tRequest.FeedContent);
            tRequest.Merchant = _ksCustomerEx.SessionKey;
            tRequest.MarketplaceIdList = new IdList();
            tRequest.MarketplaceIdList.Id.Add(_ksCustomerEx.MarketID);
            tRequest.FeedType = feedType;

            MarketplaceWebService.MarketplaceWebService tService = new MarketplaceWebServiceClient(_ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, tConfig);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "SubmitFeed");
            SubmitFeedResponse tResponse = tService.SubmitFeed(tRequest);
            string reqID = tResponse.ToXML();
        }

        /// <summary>
        /// Writes dt to a temporary file, submits it as a flat-file listings feed and then deletes
        /// the file; if the upload throws, the delete is skipped and the file stays in the data
        /// folder.
        /// </summary>
        public void UploadSku(DataTable dt)
        {
            string fileName = WriteSkuInfoToFile(dt);
            string feedType = "_POST_FLAT_FILE_LISTINGS_DATA_";
            UploadFile(feedType, fileName);
            File.Delete(fileName);
        }

        /// <summary>
        /// Returns the processing report for one feed submission as the response's XML text.
        /// </summary>
        public string GetFeedSubmissionResult(string feedSubmissionId)
        {
            MarketplaceWebServiceConfig tConfig = new MarketplaceWebServiceConfig();
            tConfig.ServiceURL = APIURL;
            tConfig.SetUserAgentHeader(_appName2, _appVer, "C#", new String[] { "Platform", "Windows" });

            GetFeedSubmissionResultRequest tRequest = new GetFeedSubmissionResultRequest();
            tRequest.Merchant = _ksCustomerEx.SessionKey;
            tRequest.FeedSubmissionId = feedSubmissionId;

            MarketplaceWebService.MarketplaceWebService tService = new MarketplaceWebServiceClient(_ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, tConfig);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "GetFeedSubmissionResult");
            GetFeedSubmissionResultResponse tResponse = tService.GetFeedSubmissionResult(tRequest);
            string result = tResponse.ToXML();
            return result;
        }

        /// <summary>
        /// Returns feed submission status as XML; a null or empty submissionId sends no ID list, so
        /// the request is not restricted to any single submission.
        /// </summary>
        public string GetFeedSubmissionList(string submissionId)
        {
            MarketplaceWebServiceConfig tConfig = new MarketplaceWebServiceConfig();
            tConfig.ServiceURL = APIURL;
            tConfig.SetUserAgentHeader(_appName2, _appVer, "C#", new String[] { "Platform", "Windows" });

            GetFeedSubmissionListRequest tRequest = new GetFeedSubmissionListRequest();
            tRequest.Merchant = _ksCustomerEx.SessionKey;
            if (!String.IsNullOrEmpty(submissionId))
            {
                tRequest.FeedSubmissionIdList = new IdList();
                tRequest.FeedSubmissionIdList.Id.Add(submissionId);
            }
            MarketplaceWebService.MarketplaceWebService tService = new MarketplaceWebServiceClient(_ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, tConfig);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "GetFeedSubmissionList");
            GetFeedSubmissionListResponse tResponse = tService.GetFeedSubmissionList(tRequest);
            string result = tResponse.ToXML();
            return result;
        }
    }
}
