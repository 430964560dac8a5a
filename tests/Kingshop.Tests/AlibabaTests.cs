using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Kingshop.Api.Alibaba;
using Kingshop.Entity;
using Xunit;

namespace Kingshop.Tests
{
    // 1688 (Alibaba) jobs: every API call is relayed through the KingshopWS SOAP service of [URL] AliRDSUrl,
    // with the 1688 URL and the signed form as its parameters.
    [Collection("settings")]
    public class AlibabaTests
    {
        private const string Gateway = "https://gw.open.1688.com/openapi/";

        private static KSCustomerEx Shop()
        {
            return new KSCustomerEx { KSCustomer_ID = "C2", SellerNo = "seller1", AppKey = "k1", AppSecret = "s1", SessionKey = "refresh1" };
        }

        private static Dictionary<string, string> Form(Request request)
        {
            return request.Soap()["postData"].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => HttpUtility.UrlDecode(p[1]));
        }

        private static string Api(Request request)
        {
            return request.Soap()["url"];
        }

        private static Tuple<int, string, byte[]> Relay(string json)
        {
            return LocalServer.SoapText("GetPostResult", json);
        }

        private static string Order(int id)
        {
            return "{\"baseInfo\":{\"id\":" + id + ",\"statusStr\":\"waitsellersend\",\"totalAmount\":\"38.5\"},\"nativeLogistics\":{\"contactPerson\":\"王五\",\"mobile\":\"139\"},"
                + "\"productItems\":[{\"productID\":\"P1\",\"specId\":\"S1\",\"quantity\":4,\"itemAmount\":30.00,\"price\":8}]}";
        }

        // Order download: the token is refreshed once, then pages of 20 are read until the reported total.
        [Fact]
        public void OrderDownloadRefreshesTheTokenAndReadsAllPages()
        {
            using (var relay = new LocalServer())
            using (new Settings("[URL]", "AliRDSUrl=" + relay.Url))
            {
                relay.Reply = r => Api(r).Contains("getToken") ? Relay("{\"access_token\":\"AT1\"}")
                    : Relay("{\"totalRecord\":45,\"result\":[" + Order(int.Parse(Form(r)["page"])) + "]}");

                List<OrderModel> orders = new ApiClient(Shop()).GetOrderList(new DateTime(2024, 5, 1), new DateTime(2024, 5, 2), "waitsellersend");

                Assert.Equal(Gateway + "param2/1/system.oauth2/getToken/k1", Api(relay.Requests[0]));
                Dictionary<string, string> token = Form(relay.Requests[0]);
                Assert.Equal(new[] { "refresh_token", "refresh1", "s1" }, new[] { token["grant_type"], token["refresh_token"], token["client_secret"] });
                Assert.Equal("Torvoza", relay.Requests[0].Soap()["accessToken"]);
                Assert.Equal(4, relay.Requests.Count);
                Assert.Equal(new[] { "1", "2", "3" }, relay.Requests.Skip(1).Select(r => Form(r)["page"]));
                Dictionary<string, string> page = Form(relay.Requests[1]);
                Assert.Equal(new[] { "AT1", "seller1", "waitsellersend", "20240501000000000+0800" }, new[] { page["access_token"], page["sellerMemberId"], page["orderStatus"], page["modifyStartTime"] });
                Assert.Equal(new long[] { 1, 2, 3 }, orders.Select(o => o.Id));
                Assert.Equal("waitsellersend", orders[0].Status);
                Assert.Equal("王五", orders[0].ContactPerson);
                Assert.Equal(38.5m, orders[0].TotalAmount);
                Assert.Equal(7.5m, orders[0].OrderEntries[0].DiscountPrice);
            }
        }

        // Stock upload sends the change (target - online) and the SKU id without its "offer-" prefix. Every call
        // carries _aop_signature: HMAC-SHA1 (key AppSecret) of the API path + AppKey and the sorted name/value pairs.
        [Fact]
        public void StockUploadSendsTheSignedChangeForTheSku()
        {
            using (var relay = new LocalServer())
            using (new Settings("[URL]", "AliRDSUrl=" + relay.Url))
            {
                relay.Reply = r => Relay(Api(r).Contains("getToken") ? "{\"access_token\":\"AT1\"}" : "{\"success\":true}");

                string result = new ApiClient(Shop()).UpdateSkuStock("777", "777-888", 5, 8);

                Assert.Equal("{\"success\":true}", result);
                Assert.Equal(Gateway + "param2/1/com.alibaba.product/alibaba.product.modifyStock/k1", Api(relay.Requests[1]));
                Assert.Equal("[{\"productId\":\"777\",\"productAmountChange\":-3,\"skuStocks\":[{\"skuId\":\"888\",\"stockChange\":\"-3\"}]}]", Form(relay.Requests[1])["productStockChange"]);
                foreach (Request request in relay.Requests)
                {
                    Dictionary<string, string> form = Form(request);
                    string signed = Api(request).Substring(Gateway.Length) + string.Concat(form.Where(p => p.Key != "_aop_signature")
                        .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + p.Value));
                    using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes("s1")))
                    {
                        Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", ""), form["_aop_signature"]);
                    }
                }
            }
        }

        [Fact]
        public void AnExpiredRefreshTokenStopsTheShop()
        {
            using (var relay = new LocalServer())
            using (new Settings("[URL]", "AliRDSUrl=" + relay.Url))
            {
                relay.Reply = r => Relay("{\"error\":\"invalid_grant\",\"error_description\":\"refreshToken expired\"}");

                Exception ex = Assert.ThrowsAny<Exception>(() => new ApiClient(Shop()));

                Assert.Contains("SessionKey", ex.Message);
                Assert.Single(relay.Requests);
            }
        }

        // A reply without "result" (e.g. a gateway error) stops the download instead of reading no orders.
        [Fact]
        public void AnOrderReplyWithoutResultStopsTheDownload()
        {
            using (var relay = new LocalServer())
            using (new Settings("[URL]", "AliRDSUrl=" + relay.Url))
            {
                relay.Reply = r => Relay(Api(r).Contains("getToken") ? "{\"access_token\":\"AT1\"}" : "{\"errorCode\":\"gw.QosAppFrequencyLimit\"}");

                Assert.ThrowsAny<Exception>(() => new ApiClient(Shop()).GetOrderList(DateTime.Today, DateTime.Now, null));

                Assert.False(Form(relay.Requests[1]).ContainsKey("orderStatus"));
            }
        }

        // The gateway's "remote interface invoke timeout" is retried (after a second).
        [Fact]
        public void AGatewayTimeoutIsRetried()
        {
            using (var relay = new LocalServer())
            using (new Settings("[URL]", "AliRDSUrl=" + relay.Url))
            {
                relay.Reply = r => Relay(relay.Requests.Count == 1 ? "{\"code\":\"500\",\"message\":\"remote interface invoke timeout.\"}" : "{\"access_token\":\"AT2\"}");

                new ApiClient(Shop());

                Assert.Equal(2, relay.Requests.Count);
            }
        }
    }
}
