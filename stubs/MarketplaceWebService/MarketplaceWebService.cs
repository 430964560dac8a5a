// Stand-in for the Amazon MWS Feeds and Reports client library (MarketplaceWebService, not served by any registry): only the members this project calls.
using System;
using System.IO;
using System.Security.Cryptography;
using MarketplaceWebService.Model;

namespace MarketplaceWebService
{
    public interface MarketplaceWebService
    {
        GetReportListResponse GetReportList(GetReportListRequest request);
        GetReportResponse GetReport(GetReportRequest request);
        RequestReportResponse RequestReport(RequestReportRequest request);
        SubmitFeedResponse SubmitFeed(SubmitFeedRequest request);
        GetFeedSubmissionResultResponse GetFeedSubmissionResult(GetFeedSubmissionResultRequest request);
        GetFeedSubmissionListResponse GetFeedSubmissionList(GetFeedSubmissionListRequest request);
    }

    public class MarketplaceWebServiceConfig
    {
        internal string UserAgent = "MarketplaceWebService";

        public string ServiceURL { get; set; }

        public void SetUserAgentHeader(string applicationName, string applicationVersion, string programmingLanguage, string[] attributePairs)
        {
            UserAgent = applicationName + "/" + applicationVersion + " (Language=" + programmingLanguage;
            for (int i = 0; i + 1 < attributePairs.Length; i += 2)
            {
                UserAgent += "; " + attributePairs[i] + "=" + attributePairs[i + 1];
            }
            UserAgent += ")";
        }
    }

    public class MarketplaceWebServiceClient : MarketplaceWebService
    {
        // The API version of the Feeds and Reports section, sent with every action.
        private const string Version = "2009-01-01";
        private readonly string _accessKey;
        private readonly string _secretKey;
        private readonly MarketplaceWebServiceConfig _config;

        public MarketplaceWebServiceClient(string accessKey, string secretKey, MarketplaceWebServiceConfig config)
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
            _config = config;
        }

        public MarketplaceWebServiceClient(string accessKey, string secretKey, string applicationName, string applicationVersion, MarketplaceWebServiceConfig config)
            : this(accessKey, secretKey, config)
        {
            config.SetUserAgentHeader(applicationName, applicationVersion, "C#", new string[0]);
        }

        public static string CalculateContentMD5(Stream content)
        {
            using (MD5 md5 = MD5.Create())
            {
                string hash = Convert.ToBase64String(md5.ComputeHash(content));
                content.Position = 0;
                return hash;
            }
        }

        public GetReportListResponse GetReportList(GetReportListRequest request)
        {
            return Invoke<GetReportListResponse>("GetReportList", request);
        }

        public GetReportResponse GetReport(GetReportRequest request)
        {
            return MwsConnection.Invoke<GetReportResponse>(_config.ServiceURL, _config.UserAgent, _accessKey, _secretKey, Version, "GetReport", request, output: request.Report);
        }

        public RequestReportResponse RequestReport(RequestReportRequest request)
        {
            return Invoke<RequestReportResponse>("RequestReport", request);
        }

        public SubmitFeedResponse SubmitFeed(SubmitFeedRequest request)
        {
            return MwsConnection.Invoke<SubmitFeedResponse>(_config.ServiceURL, _config.UserAgent, _accessKey, _secretKey, Version, "SubmitFeed", request, request.FeedContent, request.ContentMD5);
        }

        public GetFeedSubmissionResultResponse GetFeedSubmissionResult(GetFeedSubmissionResultRequest request)
        {
            return Invoke<GetFeedSubmissionResultResponse>("GetFeedSubmissionResult", request);
        }

        public GetFeedSubmissionListResponse GetFeedSubmissionList(GetFeedSubmissionListRequest request)
        {
            return Invoke<GetFeedSubmissionListResponse>("GetFeedSubmissionList", request);
        }

        private T Invoke<T>(string action, object request) where T : new()
        {
            return MwsConnection.Invoke<T>(_config.ServiceURL, _config.UserAgent, _accessKey, _secretKey, Version, action, request);
        }
    }
}
