/*
 * Wraps the Dangdang open platform REST API for one store. Each public query builds its business
 * parameters and passes them to ExecuteApi, which adds the shared system parameters, signs them
 * with the store secret, posts them with GBK encoding and returns the raw XML text;
 * ReadXmlToDataSet can then turn that text into a DataSet. RefreshToken works on its own path: it
 * reads the stored session expiry for a customer from the database and, when less than two days
 * remain, calls the OAuth token endpoint and writes the returned values back through KS2_Customer.
 * Every call reads its credentials from the KSCustomerEx given to the constructor, so SessionKey,
 * AppKey, AppSecret and SellerNo must be set before any request.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;

namespace Kingshop.Api.Dangdang
{
    public class ApiClient
    {
        /// <summary>
        /// Source of the session key, app key, secret and seller number for every request, held for
        /// the client's whole lifetime.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        readonly string APIURL = "http://api.open.dangdang.com/openapi/rest";
        /// <summary>
        /// The same GBK encoding is used to post requests and, in ReadXmlToDataSet, to turn
        /// response text back into bytes, so both directions agree.
        /// </summary>
        readonly Encoding _encoding = Encoding.GetEncoding("GBK");
        /// <summary>
        /// Passed to Tool.CallApiSuccess so each call is recorded under this platform name.
        /// </summary>
        private readonly string _platformName = "当当";


        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        #region 订单
        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOrders(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            // Filters by a last-modified window plus the status code "os" and pages with "p"; both
            // times are formatted to the second exactly as given, with no time zone conversion.
            string method = "dangdang.orders.list.get";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("lastModifyTime_start", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("lastModifyTime_end", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("os", statusCode);
            dic.Add("pageSize", pageSize.ToString());
            dic.Add("p", pageIndex.ToString());

            var jo = ExecuteApi(method, dic);

            return jo;
        }

        /// <summary>
        /// 获取所有配送方式(黑白物流)
        /// </summary>
        /// <returns></returns>
        public string GetExpressList()
        {
            // No business parameters are needed, but the empty dictionary still goes through the
            // same signing and posting path.
            string method = "dangdang.shop.codExpress.getExpressList";

            Dictionary<string, string> dic = new Dictionary<string, string>();

            var jo = ExecuteApi(method, dic);

            return jo;
        }

        /// <summary>
        ///  获取订单详情
        /// </summary>
        /// <param name="orderCode"></param>
        /// <returns></returns>
        public string GetOrderByOrderCode(string orderCode)
        {
            // Uses the list method rather than the details method, filtered only by the order code
            // "o", so the reply has the list layout; GetOrderDetail below returns the details
            // layout for the same code.
            string method = "dangdang.orders.list.get";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("o", orderCode);

            var jo = ExecuteApi(method, dic);

            return jo;
        }

        public string GetOrderDetail(string orderCode)
        {
            string method = "dangdang.order.details.get";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("o", orderCode);

            var jo = ExecuteApi(method, dic);

            return jo;
        }
        #endregion

        #region 获取商品详情
        /// <summary>
        /// 获取所有可供渠道销售的WMS商品的数量
        /// </summary>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize, string itemIDStr = "")
        {
            string method = "dangdang.items.list.get";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            // A fixed "its" value of 9999 is always sent; the "it" filter is added only when
            // itemIDStr is non-empty, so by default no item filter reaches the API.
            dic.Add("its", "9999");
            dic.Add("pageSize", pageSize.ToString());
            dic.Add("p", pageIndex.ToString());
            if (!string.IsNullOrEmpty(itemIDStr))
            {
                dic.Add("it", itemIDStr);
            }
            string jo = ExecuteApi(method, dic);
            return jo;
        }

        /// <summary>
        /// 获取SKU货品详情
        /// </summary>
        /// <param name="itemId">货品的id。查询货品列表API获得</param>
        /// <returns></returns>
        public string GetSkus(string itemId)
        {
            string method = "dangdang.item.get";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("it", itemId);

            var jo = ExecuteApi(method, dic);

            return jo;
        }
        
        #endregion

        #region 更新商品

        /// <summary>
        /// 更新SKU库存
        /// </summary>
        /// <param name="barcode">店铺外部商品条码</param>
        /// <returns></returns>
        public string UpdateSkuStock(string barcode,int quantity)
        {
            string method = "dangdang.item.stock.update";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            // The store's own barcode is sent as "oit" and the quantity as "stk" unchanged, so
            // zero or negative values are passed straight through.
            dic.Add("oit", barcode);
            dic.Add("stk", quantity.ToString());

            var jo = ExecuteApi(method, dic);

            return jo;
        }
        #endregion

        /// <summary>
        /// Shared request path for every API method: build system parameters, sign, merge business
        /// data, post, then retry according to the kind of error found in the reply.
        /// </summary>
        private string ExecuteApi(string method, IDictionary<string, string> data)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("method", method);
            param.Add("session", _ksCustomerEx.SessionKey);
            param.Add("app_key", _ksCustomerEx.AppKey);
            // The timestamp uses local time and is part of the signed set, so the signature
            // differs on every call.
            param.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            param.Add("v", "1.0");
            param.Add("format", "xml");
            param.Add("sign_method", "md5");

            // The signature is computed over the seven system parameters only, because business
            // data is merged afterwards; moving the merge above this line would change what is
            // signed.
            string sign = PostService.GetSign(param, _ksCustomerEx.AppSecret);
            sign = sign.ToUpper();
            param.Add("sign", sign);

            // Dictionary.Add throws ArgumentException if a business key repeats a system key such
            // as "method" or "sign".
            if (data != null)
            {
                foreach (var item in data)
                {
                    param.Add(item.Key, item.Value);
                }
            }

            // Recorded before the post, so the count covers attempts whether or not they later
            // succeed.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            string xmlResult = PostService.DoPost(APIURL, param, _encoding, 3);
            // Errors are detected by substring search in the XML, and the three branches below
            // pick a retry pattern by the message text.
            if (xmlResult.Contains("<errorMessage>") || xmlResult.Contains("<Error>"))
            {
                if (xmlResult.Contains("SHOP访问API一分钟频次超限"))
                {
                    // Rate-limit replies get up to three more posts, each after a 30-second sleep,
                    // so the calling thread can block for up to 90 seconds.
                    int reCount = 3;
                    while (reCount > 0 && xmlResult.Contains("SHOP访问API一分钟频次超限"))
                    {
                        TimeSpan ts1 = new TimeSpan(0, 0, 30);
                        Thread.Sleep(ts1);
                        xmlResult = PostService.DoPost(APIURL, param, _encoding, 3);
                        reCount = reCount - 1;
                    }
                }
                else if (xmlResult.Contains("500"))
                {
                    // Any error reply containing "500" anywhere gets up to five more posts, one
                    // second apart.
                    int reCount = 5;
                    while (reCount > 0 && xmlResult.Contains("500"))
                    {
                        TimeSpan ts1 = new TimeSpan(0, 0, 1);
                        Thread.Sleep(ts1);
                        xmlResult = PostService.DoPost(APIURL, param, _encoding, 3);
                        reCount = reCount - 1;
                    }
                }
                else
                {
                    // All other errors get a single repost after one second.
                    TimeSpan ts1 = new TimeSpan(0, 0, 1);
                    Thread.Sleep(ts1);
                    xmlResult = PostService.DoPost(APIURL, param, _encoding, 3);
                }
            }
            // The text of the last attempt is returned whether or not it still holds an error, so
            // callers must check it themselves.
            return xmlResult;
        }

        public DataSet ReadXmlToDataSet(string xmlStr)
        {
            DataSet ds = new DataSet();
            // The string is turned back into GBK bytes, the encoding the request path used, before
            // DataSet.ReadXml parses it.
            byte[] buffer = _encoding.GetBytes(xmlStr);
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                ds.ReadXml(stream);
            }
            return ds;
        }


        #region 刷新SessionKey和SessionKey有效期

        /// <summary>
        /// The parameters travel in the query string built by SplicingRequestParameter; the post
        /// has no form data or encoding, and the raw JSON reply is returned.
        /// </summary>
        private string RefreshSessionKeyOverdue(string refresh_token)
        {
            //url
            string url = "http://oauth.dangdang.com/token";

            //参数
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("appId", _ksCustomerEx.AppKey);
            data.Add("grantType", "token");
            data.Add("refreshToken", refresh_token);

            string result = PostService.DoPost(url + SplicingRequestParameter(data), null, null, 3);
            return result;

        }

        /// <summary>
        /// Every path returns "成功", including failures, because exceptions are logged and swallowed
        /// below, so callers cannot tell from the result whether a refresh happened.
        /// </summary>
        public string RefreshToken(string Ks_CustomerID)
        {
            try
            {
                var dt = new KS2_Customer().GetCustomerRefresh(Ks_CustomerID);
                if (dt.Rows.Count > 0)
                {
                    if (dt.Columns.Contains("SessionKeyOverdue"))
                    {
                        DateTime overdue = ConvertService.ConvertToDateTime(dt.Rows[0]["SessionKeyOverdue"]);
                        // Refreshes only when fewer than two days remain: an expiry 1.5 days away,
                        // or one already past (a negative value), triggers it; one 3 days away
                        // does nothing.
                        if ((overdue - DateTime.Now).TotalDays < 2)
                        {
                            //刷新token
                            string refresh_token = ConvertService.ConvertToString(dt.Rows[0]["RefreshKey"]);
                            // With no stored refresh key the method returns at once and the
                            // session key is left as it is.
                            if (!string.IsNullOrEmpty(refresh_token))
                            {
                                // Collects Code/Data pairs for KS2_Customer.RefreshToken; a row is
                                // added only for a field present in the reply, so the update gets
                                // whatever subset came back.
                                DataTable ddt = new DataTable();
                                ddt.Columns.Add("Code");
                                ddt.Columns.Add("Data");
                                string refreshResult = RefreshSessionKeyOverdue(refresh_token);
                                // Invalid JSON throws here, and a non-object reply leaves jsonRef
                                // null so the next line throws; both end in the catch below.
                                var jsonRef = Newtonsoft.Json.JsonConvert.DeserializeObject(refreshResult) as JObject;

                                if (jsonRef["accessToken"] != null)
                                {
                                    ddt.Rows.Add("sessionkey", ConvertService.ConvertToString(jsonRef["accessToken"]));
                                }
                                if (jsonRef["expires_in"] != null)
                                {
                                    long accessTicket;
                                    // A numeric expires_in goes through the long overload of
                                    // ConvertToDateTime, and any other value is passed as the
                                    // token itself.
                                    if (long.TryParse(jsonRef["expires_in"].ToString(), out accessTicket))
                                    {
                                        ddt.Rows.Add("access_expires_in", ConvertService.ConvertToDateTime(accessTicket));
                                    }
                                    else
                                    {
                                        ddt.Rows.Add("access_expires_in", ConvertService.ConvertToDateTime(jsonRef["expires_in"]));
                                    }

                                }
                                if (jsonRef["refresh_token"] != null)
                                {
                                    ddt.Rows.Add("refresh_token", ConvertService.ConvertToString(jsonRef["refresh_token"]));
                                }
                                if (jsonRef["re_expires_time"] != null)
                                {
                                    long refreshTicket;
                                    // Same split for re_expires_time, except that the non-numeric
                                    // case passes the token's string form.
                                    if (long.TryParse(jsonRef["re_expires_time"].ToString(), out refreshTicket))
                                    {
                                        ddt.Rows.Add("refresh_expires_in", ConvertService.ConvertToDateTime(refreshTicket));
                                    }
                                    else
                                    {
                                        ddt.Rows.Add("refresh_expires_in", ConvertService.ConvertToDateTime(jsonRef["re_expires_time"].ToString()));
                                    }
                                }
                                new KS2_Customer().RefreshToken(Ks_CustomerID, ddt);
                            }
                            else
                            {
                                return "成功";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; it is not rethrown, and the "成功" result follows.
                CommonExtend.Log.SaveLog("DangDang.RefreshToken", ex.ToString());
            }

            return "成功";
        }

        #endregion


        /// <summary>
        /// Builds a query string: the first pair gets "?" and later ones "&amp;", and values are
        /// URL-encoded while keys are not. For example, appId=a and grantType=token give
        /// "?appId=a&amp;grantType=token", and an empty dictionary gives "".
        /// </summary>
        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            StringBuilder builder = new StringBuilder();

            foreach (var kv in data)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                else
                {
                    builder.Append("?");
                }
                builder.Append(kv.Key);
                builder.Append("=");
                builder.Append(HttpUtility.UrlEncode(kv.Value));
            }

            return builder.ToString();
        }
    }
}
