using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Kingshop.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingshop.Tests
{
    // Shared request code of the platform clients (001), each against a local server.
    [Collection("settings")]
    public class PlatformRequestTests
    {
        // PostService.GetSign signs JD, JuMei and Dangdang calls: MD5 of secret + sorted name/value pairs
        // (empty values kept as the bare name) + secret, upper-case.
        [Fact]
        public void PostServiceSignSortsThePairsBetweenTheSecret()
        {
            var data = new Dictionary<string, string> { { "v", "2.0" }, { "app_key", "k1" }, { "access_token", "" }, { "360buy_param_json", "{\"a\":1}" } };

            Assert.Equal(Hash.Md5("s1360buy_param_json{\"a\":1}access_tokenapp_keyk1v2.0s1").ToUpperInvariant(), PostService.GetSign(data, "s1"));
        }

        // PostService.GetJsonString builds the JSON of the Mogujie, WeiXuan, JD HuFu and Suning calls: a quote,
        // backslash or line break in a value (a receiver's address) is escaped.
        [Fact]
        public void PostServiceJsonEscapesTheValues()
        {
            string json = PostService.GetJsonString(new Dictionary<string, string> { { "address", "Room \"A\"\\1\n" }, { "name", "张三" } });

            Assert.Equal("Room \"A\"\\1\n", (string)JObject.Parse(json)["address"]);
            Assert.Equal("张三", (string)JObject.Parse(json)["name"]);
        }

        // PostService.DoPost: a url-encoded form; the reply is read in the given encoding (Dangdang: GBK);
        // a failed try is repeated.
        [Fact]
        public void PostServiceSendsTheFormRetriesAndDecodesTheReply()
        {
            using (var server = new LocalServer())
            {
                Encoding gbk = Encoding.GetEncoding("GBK");
                server.Reply = r => server.Requests.Count == 1 ? LocalServer.Text(500, "text/plain", "busy") : LocalServer.Text(200, "text/xml", "<r>当当</r>", gbk);

                string reply = PostService.DoPost(server.Url + "api", new Dictionary<string, string> { { "method", "dangdang.order.list" }, { "q", "a&b=c 中" } }, gbk, 2);

                Assert.Equal("<r>当当</r>", reply);
                Assert.Equal(2, server.Requests.Count);
                Request request = server.Requests[1];
                Assert.Equal("POST", request.Method);
                Assert.StartsWith("application/x-www-form-urlencoded", request.Headers["Content-Type"]);
                Dictionary<string, string> form = request.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => HttpUtility.UrlDecode(p[1]));
                Assert.Equal("a&b=c 中", form["q"]);
                Assert.Equal("dangdang.order.list", form["method"]);
            }
        }

        // JD data decryption: the cloud service of [URL] JCloudServiceUrl gets the JSON at /api/kingshop/NAME;
        // its reply (an error_response too) goes back to the caller; a failed call throws.
        [Fact]
        public void JingdongCloudServicePostsTheJsonToTheNamedApi()
        {
            using (var cloud = new LocalServer())
            using (new Settings("[URL]", "JCloudServiceUrl=" + cloud.Url.TrimEnd('/')))
            {
                cloud.Reply = r => LocalServer.Text(200, "application/json", "{\"error_response\":{\"code\":\"1\"}}");
                var client = new Kingshop.Api.Jingdong.ApiEncryptClient();

                Assert.Equal("{\"error_response\":{\"code\":\"1\"}}", client.GetCustomerOption("tok1", "JDKey"));
                Assert.Equal("/api/kingshop/GetCustomOption", cloud.Requests[0].Path);
                Assert.Equal("{\"name\":\"JDKey\",\"token\":\"tok1\"}", cloud.Requests[0].Body);
                Assert.Equal("application/json", cloud.Requests[0].Headers["Content-Type"]);

                cloud.Reply = r => LocalServer.Text(500, "text/plain", "error");
                Assert.ThrowsAny<Exception>(() => client.DoPostByJCloudService("{}", "DecryptValue"));
            }
        }

        // AiKuCun: every parameter but "body" goes in the query, "body" is the JSON payload; the sign is the
        // SHA-1 (lower-case hex) of the sorted name=value pairs joined by '&'.
        [Fact]
        public void AiKuCunRequestSplitsQueryAndBodyAndSignsTheSortedPairs()
        {
            using (var server = new LocalServer())
            {
                server.Reply = r => LocalServer.Text(200, "application/json", "{\"success\":true}");
                var data = new Dictionary<string, string> { { "timestamp", "1700000000" }, { "appid", "a1" }, { "body", "{\"pageNo\":1}" } };
                string sign = Kingshop.Api.AiKuCun.ApiClient.GetSign(data);
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    Assert.Equal(string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes("appid=a1&body={\"pageNo\":1}&timestamp=1700000000")).Select(b => b.ToString("x2"))), sign);
                }
                data.Add("sign", sign);

                Assert.Equal("{\"success\":true}", Kingshop.Api.AiKuCun.ApiClient.DoPost(server.Url + "openapi/order/list", data));

                Request request = server.Requests.Single();
                Assert.Equal("/openapi/order/list", request.Path);
                Assert.Equal(new[] { "a1", "1700000000", sign }, new[] { request.Query["appid"], request.Query["timestamp"], request.Query["sign"] });
                Assert.False(request.Query.ContainsKey("body"));
                Assert.Equal("{\"pageNo\":1}", request.Body);
            }
        }

        // Yunji (both API versions): parameters but "body" go in the query, "body" is the JSON payload, sent as
        // UTF-8 like the text its sign is computed over.
        [Fact]
        public void YunjiRequestSendsTheBodyAsUtf8()
        {
            using (var server = new LocalServer())
            {
                server.Reply = r => LocalServer.Text(200, "application/json", "{\"code\":\"000\"}");
                const string body = "{\"receiver_name\":\"张三\"}";
                var data = new Dictionary<string, string> { { "app_key", "k1" }, { "body", body } };

                Assert.Equal("{\"code\":\"000\"}", Kingshop.Api.Yunji.ApiClient.DoPost(server.Url + "open", data));
                Assert.Equal("{\"code\":\"000\"}", Kingshop.Api.Yunji.ApiClient_V3.DoPost(server.Url + "open", data));

                Assert.All(server.Requests, r => Assert.Equal(new[] { body, "k1" }, new[] { r.Body, r.Query["app_key"] }));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        // Restoring an order at the exchange service: POST {base}/api/CancelTask with the day's token and the order.
        [Fact]
        public void ExchangeRestorePostsTheOrderAndKeepsTheReply()
        {
            using (var server = new LocalServer())
            {
                const string json = "{\"shipOrId\":\"1\",\"status\":\"ok\",\"msg\":\"restored\"}";
                server.Reply = r => LocalServer.Text(200, "application/json", json);
                var client = new Kingshop.Api.Exchange.ExchangeClient(new Kingshop.Api.Exchange.ExchangeApiInfo { ExchangeBaseUrl = server.Url.TrimEnd('/') });

                Kingshop.Api.Exchange.ExchangeBaseResponse res = client.RestoreRetailOrder("R100");

                Assert.Equal("/api/CancelTask", server.Requests[0].Path);
                Assert.Equal("R100", server.Requests[0].Query["retailOrderID"]);
                Assert.Matches("^[0-9a-f]{32}$", server.Requests[0].Query["token"]);
                Assert.Equal(new[] { "1", "restored", json }, new[] { res.shipOrId, res.msg, res.CenterJson });
                Assert.ThrowsAny<Exception>(() => new Kingshop.Api.Exchange.ExchangeClient(new Kingshop.Api.Exchange.ExchangeApiInfo()));
            }
        }
    }
}
