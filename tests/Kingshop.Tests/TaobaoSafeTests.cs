using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using Kingshop.Entity;
using Kingshop.Safe.Api.TaoBao;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingshop.Tests
{
    // Taobao data encryption (003): ApiEncryptClient through the RDS SOAP service named by [URL] RDS.
    [Collection("settings")]
    public class TaobaoSafeTests
    {
        private static string Reply(object datas)
        {
            return JsonConvert.SerializeObject(new { Code = 0, Message = "", Result = JsonConvert.SerializeObject(new { Datas = datas }) });
        }

        [Fact]
        public void EncryptSendsSignedActionAndTakesOnlyTheFilledCipherTexts()
        {
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                rds.Reply = r => LocalServer.SoapText("CallAction", Reply(new[] { new { OrderNo = "T1", ReceiverName = "~n~", ReceiverMobile = "~m~", ReceiverAddress = "", BuyerNick = "~b~" } }));
                var infos = new List<orderSensitiveInfo>
                {
                    new orderSensitiveInfo { OrderNo = "T1 ", ReceiverName = "张三", ReceiverMobile = "13800000000", ReceiverAddress = "杭州", BuyerNick = "" },
                    new orderSensitiveInfo { OrderNo = "T2", ReceiverName = "李四" },
                };

                List<orderSensitiveInfo> result = new ApiEncryptClient().Encrypt("sk1", infos);

                Dictionary<string, string> call = rds.Requests[0].Soap();
                Assert.Equal("CallAction", rds.Requests[0].SoapAction());
                Assert.Contains(">" + RDSSoapHeader.GetHeader().UserNo + "<", rds.Requests[0].Body);
                Assert.Equal("Commons.EncryptValue", call["action"]);
                JObject json = JObject.Parse(call["jsonValue"]);
                Assert.Equal("sk1", (string)json["SessionKey"]);
                Assert.Equal("13800000000", (string)json["Datas"][0]["ReceiverMobile"]);
                string secret = (string)typeof(ApiEncryptClient).GetField("_signSecret", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(Hash.TopSign(new Dictionary<string, string> { { "action", call["action"] }, { "jsonValue", call["jsonValue"] }, { "timeStap", call["timeStap"] } }, secret), call["sign"]);
                Assert.Equal(new[] { "~n~", "~m~", "杭州", "" }, new[] { result[0].ReceiverName, result[0].ReceiverMobile, result[0].ReceiverAddress, result[0].BuyerNick });
                Assert.Equal("李四", result[1].ReceiverName);
            }
        }

        // A Taobao order (OrderProcessTaobao) keeps a receiver field as cipher text when isEncryptData knows it by its
        // format: phone $<digits>$<Base64>$<version>$, the others ~<Base64>~[<search index>~]<version>~.
        [Theory]
        [InlineData("$138$8SPcn5YcviStk1oP01BhNg==$1$", "phone", true)]
        [InlineData("~8SPcn5YcviStk1oP01BhNg==~3Xn5~1~", "simple", true)]
        [InlineData("~8SPcn5YcviStk1oP01BhNg==~1~", "phone", false)]
        [InlineData("~张三~1~", "simple", false)]
        public void CipherTextIsKnownByItsTypesFormat(string data, string type, bool cipher)
        {
            Assert.Equal(cipher, Kingshop.Safe.Controller.TaoBaoSafeController.isEncryptData(data, type));
        }

        // Decrypt and Search: a value that comes back unchanged (any case) was not decrypted and is blanked.
        [Theory]
        [InlineData("Decrypt", "Commons.DecryptValue")]
        [InlineData("Search", "Commons.SearchValue")]
        public void DecryptTakesPlainTextsAndBlanksUnchangedValues(string method, string action)
        {
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                rds.Reply = r => LocalServer.SoapText("CallAction", Reply(new[] { new { OrderNo = "T1", ReceiverName = "张三", ReceiverMobile = "~ENC~" } }));
                var infos = new List<orderSensitiveInfo> { new orderSensitiveInfo { OrderNo = "T1", ReceiverName = "~n~", ReceiverMobile = "~enc~" } };

                var client = new ApiEncryptClient();
                List<orderSensitiveInfo> result = method == "Decrypt" ? client.Decrypt("sk1", infos) : client.Search("sk1", infos);

                Assert.Equal(action, rds.Requests[0].Soap()["action"]);
                Assert.Equal("张三", result[0].ReceiverName);
                Assert.Equal("", result[0].ReceiverMobile);
            }
        }

        [Fact]
        public void DecryptKeepsTheDataWhenTheServiceIsNotFoundAndThrowsOnOtherFailures()
        {
            using (var rds = new LocalServer())
            using (new Settings("[URL]", "RDS=" + rds.Url))
            {
                var infos = new List<orderSensitiveInfo> { new orderSensitiveInfo { OrderNo = "T1", ReceiverName = "~n~" } };
                rds.Reply = r => LocalServer.Text(404, "text/html", "<html>not found</html>");
                Assert.Equal("~n~", new ApiEncryptClient().Decrypt("sk1", infos)[0].ReceiverName);

                rds.Reply = r => LocalServer.Text(503, "text/html", "<html>down</html>");
                Assert.ThrowsAny<Exception>(() => new ApiEncryptClient().Decrypt("sk1", infos));
            }
        }
    }
}
