using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Kingshop.Api.Taobao;
using Kingshop.Entity;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using Xunit;

namespace Kingshop.Tests
{
    // Taobao jobs (001 Taobao.ApiClient): every call goes to the RDS SOAP service of [URL] RDS with an MD5 Top
    // sign over the service method's parameters (ClientKey, SID and sign left out).
    [Collection("settings")]
    public class TaobaoApiTests
    {
        private const string Time = "yyyy-MM-dd HH:mm:ss";
        private static readonly DateTime From = new DateTime(2024, 5, 1, 8, 0, 0), To = new DateTime(2024, 5, 2, 9, 30, 0);
        private static readonly string Secret = (string)typeof(ApiClient).GetField("_signSecret", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static ApiClient Client()
        {
            return new ApiClient(new KSCustomerEx { KSCustomer_ID = "C1", SellerNo = "nick", SessionKeyOverdue = DateTime.Now.AddDays(30) });
        }

        private static string ZippedOrders()
        {
            var table = new DataTable("Trade");
            table.Columns.Add("Tid", typeof(string));
            table.Rows.Add("1001");
            var ds = new DataSet("Orders");
            ds.Tables.Add(table);
            var xml = new StringWriter();
            ds.WriteXml(xml, XmlWriteMode.WriteSchema);
            return Convert.ToBase64String(LocalServer.Gzip(xml.ToString()));
        }

        // The sign the service checks: over every simple parameter sent but sign, ClientKey and SID, dates as
        // "yyyy-MM-dd HH:mm:ss" and booleans as bool.ToString().
        private static void AssertSign(Request request)
        {
            Dictionary<string, string> call = request.Soap();
            var signed = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> p in call)
            {
                if (new[] { "SIGN", "CLIENTKEY", "SID" }.Contains(p.Key.ToUpperInvariant())) continue;
                signed[p.Key] = Regex.IsMatch(p.Value, @"^\d{4}-\d\d-\d\dT") ? XmlConvert.ToDateTime(p.Value, XmlDateTimeSerializationMode.Unspecified).ToString(Time)
                    : p.Value == "true" || p.Value == "false" ? bool.Parse(p.Value).ToString() : p.Value;
            }
            Assert.True(Hash.TopSign(signed, Secret) == call["sign"], request.SoapAction() + " is not signed over the parameters it sends");
        }

        private static Tuple<int, string, byte[]> TypedReply(Request r)
        {
            Type type = typeof(RegentRDSService).GetMethod(r.SoapAction()).ReturnType;
            string result = type == typeof(byte[]) ? ZippedOrders() : type == typeof(int) ? "3" : type == typeof(bool) ? "true" : "{\"Code\":0}";
            return LocalServer.Soap(r.SoapAction(), result);
        }

        // Every download, upload and shipping call of the Taobao jobs (the values all differ, so a value signed
        // in another parameter's place shows); zipped replies come back as the DataSet.
        [Fact]
        public void EveryTypedRdsCallIsSignedOverWhatItSends()
        {
            var calls = new List<Func<ApiClient, object>>
            {
                c => c.GetO2oOrdersCount("nick", "o2o", From, To), c => c.GetO2oOrders("nick", "o2o", From, To, 2, 50),
                c => c.GetOrdersCount("nick", From, To), c => c.GetOrders("nick", From, To, 2, 50, "sk"),
                c => c.GetOrdersLog("nick", From, To, 2, 50, "sk"), c => c.GetOrdersByTid("nick", "T1", "sk"),
                c => c.GetPurchaseOrdersCount("nick", From, To), c => c.GetPurchaseOrders("nick", From, To, 2, 50),
                c => c.GetPurchaseOrdersLog("nick", From, To, 2, 50), c => c.GetPurchaseOrdersByTid("nick", "T1"),
                c => c.GetJinxiaoOrdersCount("nick", From, To), c => c.GetJinxiaoOrdersLog("nick", From, To, 2, 50),
                c => c.GetJinxiaoOrdersByTid("nick", "T1"), c => c.GetRefundById("R1", "sk"), c => c.GetRDSRefundById("nick", "123", "sk"),
                c => c.GetPurchaseRefundById("F1", "sk"), c => c.GetTraderates("get", "seller", From, To, "sk", 2, 50),
                c => c.GetRDSRefundCount("nick", From, To, "WAIT"), c => c.GetRDSRefund("nick", From, To, 2, 50, "WAIT", "sk"),
                c => c.RpRefundsAgree("code", "[]", "sk"), c => c.RpRefundsGoodsAgree("R1", "n", "a", "p", "t", "m", "r", "ph", "v", "addr", "sk"),
                c => c.GetGoodsCount("nick"), c => c.GetGoods("nick", new DataTable("NumId"), 2, 50), c => c.GetGoodsByNumIId("N1"),
                c => c.GetFXGoods("nick", 2, 50, "sk"), c => c.GetFXGoodsAllFields("nick", 2, 50, "sk"), c => c.GetFXGoodsSKU("P1", "sk"),
                c => c.GetO2oGoods("o2o", 2, 50, "sk"), c => c.ItemListing("N1", 5, "sk"), c => c.ItemDelisting("N1", 0, "sk"),
                c => c.UpdateSkuStock("N1", "S1", 5, "sk"), c => c.UpdateFXSkuStock("P1", "p:1", 5, "sk"), c => c.UpdateO2oSkuStock("o2o", "I1", "S1", 5, "sk"),
                c => c.CodSend("T1", "SF", "SF1", "sk", true), c => c.OfflineSendQm("T1", "SF", "SF1", "sk", false, "f"),
                c => c.OfflineSendSubQm(11, "S1", 1, "SF", "SF1", "sk", "f"), c => c.WayBillIiGet("{\"a\":1}"),
                c => c.GetUserSeller("nick", "sk"), c => c.GetQrcode("t", "c", "n", "s", "ch", 200, "l"), c => c.WriteLoginLog("nick", "ck", "sid", true),
            };
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                rds.Reply = TypedReply;
                ApiClient client = Client();
                foreach (Func<ApiClient, object> call in calls)
                {
                    object result = call(client);
                    AssertSign(rds.Requests.Last());
                    if (result is DataSet) Assert.Equal("1001", ((DataSet)result).Tables["Trade"].Rows[0]["Tid"]);
                }
                Assert.Equal(calls.Count, rds.Requests.Count);
            }
        }

        // A shop whose authorization has expired is stopped; a shop row without the date (the waybill cancel's) is not.
        [Theory]
        [InlineData(-1, true)]
        [InlineData(null, false)]
        public void AShopWhoseAuthorizationHasExpiredIsStopped(int? days, bool stopped)
        {
            DateTime? overdue = days == null ? (DateTime?)null : DateTime.Now.AddDays(days.Value);
            Assert.Equal(stopped, Record.Exception(() => new ApiClient(new KSCustomerEx { KSCustomer_ID = "C1", SessionKeyOverdue = overdue })) != null);
        }

        // Stock upload: a CallAction with the values as JSON; the reply is read into a ResultString.
        [Fact]
        public void UpdateSkuStockSendsTheJsonActionAndReadsTheResult()
        {
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                rds.Reply = r => LocalServer.SoapText("CallAction", "{\"Code\":-1,\"Message\":\"sku not found\",\"Result\":\"\"}");

                ResultString result = Client().UpdateSkuStockWithResult("5001", "6001", 7, "sk1");

                Dictionary<string, string> call = rds.Requests[0].Soap();
                Assert.Equal("Stock.UpdateSkuStockWithResult", call["action"]);
                Assert.True(JToken.DeepEquals(JObject.Parse("{\"NumIid\":\"5001\",\"SkuId\":\"6001\",\"Quantity\":7,\"SessionKey\":\"sk1\"}"), JObject.Parse(call["jsonValue"])));
                AssertSign(rds.Requests[0]);
                Assert.Equal(-1, result.Code);
                Assert.Equal("sku not found", result.Message);
            }
        }

        // Taobao refund intents (agintentrefund): CallActionZip, the reply a zipped ResultDataSet.
        [Fact]
        public void GetIntentRefundDataReadsTheZippedResult()
        {
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                rds.Reply = r => LocalServer.Soap("CallActionZip", Convert.ToBase64String(LocalServer.Gzip("{\"Code\":0,\"Result\":{\"Refund\":[{\"RefundId\":\"R9\"}]}}")));

                ResultDataSet result = Client().GetIntentRefundData(From, To, "nick", 1, 100);

                Dictionary<string, string> call = rds.Requests[0].Soap();
                Assert.Equal("CallActionZip", rds.Requests[0].SoapAction());
                Assert.Equal("TmcTopic.GetIntentRefund", call["action"]);
                Assert.Equal(100, (int)JObject.Parse(call["jsonValue"])["PageSize"]);
                AssertSign(rds.Requests[0]);
                Assert.Equal("R9", result.Result.Tables["Refund"].Rows[0]["RefundId"]);
            }
        }

        // Listing-change notices go to [URL] ModifySkuNotifyUrl when it is set, not to the RDS.
        [Fact]
        public void ModifySkuNotifyUsesItsOwnConfiguredService()
        {
            using (var rds = new LocalServer())
            using (var notify = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url, "ModifySkuNotifyUrl=" + notify.Url))
            {
                notify.Reply = r => LocalServer.SoapText("CallAction", "{\"Code\":0,\"Result\":12}");

                ResultObject result = Client().GetModifySkuNotifyCount(From, To, "nick", "app1");

                Assert.Empty(rds.Requests);
                Assert.Equal("TmcTopic.GetModifySkuNotifyCount", notify.Requests[0].Soap()["action"]);
                Assert.Equal(12L, result.Result);
            }
        }
    }
}
