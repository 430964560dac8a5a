using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Kingshop.Tests
{
    // Waybill cancel requests of the carriers (001 ZTO, Yunda, SF ExpressEBill); the carrier URL comes from
    // the channel options, so the request goes to a local server.
    [Collection("settings")]
    public class WaybillTests
    {
        // ZTO: JSON body, x-appKey and x-datadigest = Base64(MD5(body + secret)).
        [Fact]
        public void ZtoRequestCarriesTheKeyAndTheBodyDigest()
        {
            using (var server = new LocalServer())
            {
                server.Reply = r => LocalServer.Text(200, "application/json", "{\"status\":true}");
                const string body = "{\"type\":\"1\",\"data\":\"ZT001\"}";

                string reply = new Kingshop.Api.ZTO.ExpressEBill().DoPost(new Kingshop.Api.ZTO.ZTOAPIInfo { AppKey = "zk", AppSecret = "zs" }, server.Url + "zto.open.cancelPreOrder", body);

                Request request = server.Requests[0];
                Assert.Equal("{\"status\":true}", reply);
                Assert.Equal(body, request.Body);
                Assert.Equal("zk", request.Headers["x-appKey"]);
                using (var md5 = MD5.Create())
                {
                    Assert.Equal(Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(body + "zs"))), request.Headers["x-datadigest"]);
                }
            }
        }

        // Yunda: the body from GetJsonString (a "{...}" value nested as an object), app-key, sign = md5(body + "_" + secret)
        // and req-time in milliseconds since 1970 (UTC).
        [Fact]
        public void YundaRequestCarriesTheSignAndTheTime()
        {
            using (var server = new LocalServer())
            {
                server.Reply = r => LocalServer.Text(200, "application/json", "{\"result\":true,\"code\":\"0000\"}");
                string body = Kingshop.Api.Yunda.ExpressEBill.GetJsonString(new Dictionary<string, string> { { "orderId", "YD1" }, { "extra", "{\"a\":1}" } });
                Assert.Equal("{\"orderId\":\"YD1\",\"extra\":{\"a\":1}}", body);

                new Kingshop.Api.Yunda.ExpressEBill().DoPost(new Kingshop.Api.Yunda.YundaAPIInfo { AppKey = "yk", AppSecret = "ys" }, server.Url + "cancelOrder", body);

                Request request = server.Requests[0];
                Assert.Equal(body, request.Body);
                Assert.Equal("yk", request.Headers["app-key"]);
                Assert.Equal(Hash.Md5(body + "_ys"), request.Headers["sign"]);
                long sent = long.Parse(request.Headers["req-time"]);
                Assert.InRange(sent, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }

        // SF (顺店通): MD5 (lower-case) of the sorted values joined, blank values left out.
        [Fact]
        public void SfSignJoinsTheSortedValues()
        {
            var data = new Dictionary<string, object> { { "timestamp", "1700000000000" }, { "appId", "sfapp" }, { "requestId", "" }, { "appSecret", "key9" } };

            Assert.Equal(Hash.Md5("1700000000000key9sfapp"), Kingshop.Api.SF.ExpressEBill.SFUnitedStoreGetSign(data));
        }
    }
}
