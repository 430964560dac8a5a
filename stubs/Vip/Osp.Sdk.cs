// Stand-in for the VIP open platform SDK core (Osp.Sdk, not served by any registry): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Osp.Sdk.Context;

namespace Osp.Sdk.Context
{
    public static class Factory
    {
        private static readonly InvocationContext Instance = new InvocationContext();

        // One context is shared by every caller; each service call uses what it holds at that moment.
        public static InvocationContext GetInstance()
        {
            return Instance;
        }
    }

    public class InvocationContext
    {
        internal string AppKey;
        internal string AppSecret;
        internal string AccessToken;
        internal string AppURL;
        internal int ConnectTimeOut = 100000;

        public void SetAppKey(string appKey)
        {
            AppKey = appKey;
        }

        public void SetAppSecret(string appSecret)
        {
            AppSecret = appSecret;
        }

        public void SetAccessToken(string accessToken)
        {
            AccessToken = accessToken;
        }

        public void SetAppURL(string appURL)
        {
            AppURL = appURL;
        }

        public void SetConnectTimeOut(int milliseconds)
        {
            ConnectTimeOut = milliseconds;
        }
    }
}

namespace Osp.Sdk.Api
{
    // Base of the generated XxxServiceHelper.XxxServiceClient classes. The service name is the helper's namespace and
    // name less "Helper" (e.g. vipapis.jitx.JitXService), the method name is the calling method's. The arguments go as a
    // JSON object named as the parameters; the system parameters are signed with HMAC-MD5 under the app secret.
    public abstract class OspServiceClient
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        protected T Invoke<T>(object args, [CallerMemberName] string method = null)
        {
            InvocationContext context = Factory.GetInstance();
            Type helper = GetType().DeclaringType;
            SortedDictionary<string, string> query = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "service", helper.Namespace + "." + helper.Name.Substring(0, helper.Name.Length - "Helper".Length) },
                { "method", method },
                { "version", "1.0.0" },
                { "timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "format", "json" },
                { "appKey", context.AppKey },
                { "accessToken", context.AccessToken }
            };
            string body = JsonConvert.SerializeObject(args, Settings);
            using (HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(context.AppSecret ?? "")))
            {
                string plain = string.Concat(query.Select(p => p.Key + p.Value)) + body;
                query["sign"] = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(plain))).Replace("-", "");
            }
            string url = context.AppURL + "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value ?? "")));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = context.ConnectTimeOut;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            string reply;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    reply = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                reply = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            JObject json = JObject.Parse(reply);
            if ((string)json["returnCode"] != "0")
            {
                throw new Exception((string)json["returnCode"] + ": " + (string)json["returnMessage"]);
            }
            JToken result = json["result"];
            return result == null || result.Type == JTokenType.Null ? default(T) : result.ToObject<T>(JsonSerializer.Create(Settings));
        }

        // The model classes keep their values in fields named as the wire fields (order_sn, ...).
        private class FieldContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (type.IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    return base.CreateProperties(type, memberSerialization);
                }
                return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(f =>
                {
                    JsonProperty property = CreateProperty(f, memberSerialization);
                    property.Readable = true;
                    property.Writable = true;
                    return property;
                }).ToList();
            }
        }
    }
}
