// Stand-in for the Amazon MWS Feeds and Reports models (MarketplaceWebService.Model, not served by any registry): only the members this project uses.
using System;
using System.Collections.Generic;
using System.IO;

namespace MarketplaceWebService.Model
{
    public class MwsResponse
    {
        internal string Xml;

        public string ToXML()
        {
            return Xml;
        }
    }

    public class IdList
    {
        public List<string> Id { get; } = new List<string>();
    }

    public class TypeList
    {
        public List<string> Type { get; } = new List<string>();
    }

    public class GetReportListRequest
    {
        public string Merchant { get; set; }
        public TypeList ReportTypeList { get; set; }
    }

    public class GetReportListResponse
    {
        public GetReportListResult GetReportListResult { get; set; }
    }

    public class GetReportListResult
    {
        public List<ReportInfo> ReportInfo { get; } = new List<ReportInfo>();
    }

    public class ReportInfo
    {
        public string ReportId { get; set; }
    }

    public class GetReportRequest
    {
        public string Merchant { get; set; }
        public string ReportId { get; set; }
        public Stream Report { get; set; }
    }

    public class GetReportResponse
    {
    }

    public class RequestReportRequest
    {
        public string Merchant { get; set; }
        public IdList MarketplaceIdList { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ReportType { get; set; }
    }

    public class RequestReportResponse
    {
        public RequestReportResult RequestReportResult { get; set; }
    }

    public class RequestReportResult
    {
        public ReportRequestInfo ReportRequestInfo { get; set; }
    }

    public class ReportRequestInfo
    {
        public string ReportRequestId { get; set; }
    }

    public class SubmitFeedRequest
    {
        public Stream FeedContent { get; set; }
        public string ContentMD5 { get; set; }
        public string Merchant { get; set; }
        public IdList MarketplaceIdList { get; set; }
        public string FeedType { get; set; }
    }

    public class SubmitFeedResponse : MwsResponse
    {
    }

    public class GetFeedSubmissionResultRequest
    {
        public string Merchant { get; set; }
        public string FeedSubmissionId { get; set; }
    }

    public class GetFeedSubmissionResultResponse : MwsResponse
    {
    }

    public class GetFeedSubmissionListRequest
    {
        public string Merchant { get; set; }
        public IdList FeedSubmissionIdList { get; set; }
    }

    public class GetFeedSubmissionListResponse : MwsResponse
    {
    }
}
