// Stand-in for the Amazon MWS client libraries (MarketplaceWebService, MarketplaceWebServiceOrders; not served by any registry): the shared request signing, sending and reply parsing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MarketplaceWebService
{
    internal static class MwsConnection
    {
        // Sends one action: the request's properties become parameters (lists as Name.Item.1, Name.Item.2, ...), signed
        // with signature version 2 (HmacSHA256). The reply XML is read into T; an error reply throws with its Message.
        internal static T Invoke<T>(string serviceUrl, string userAgent, string accessKey, string secretKey, string version, string action, object request, Stream body = null, string contentMD5 = null, Stream output = null) where T : new()
        {
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
            AddParameters(parameters, "", request);
            parameters["Action"] = action;
            parameters["AWSAccessKeyId"] = accessKey;
            parameters["SignatureMethod"] = "HmacSHA256";
            parameters["SignatureVersion"] = "2";
            parameters["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            parameters["Version"] = version;
            Uri uri = new Uri(serviceUrl);
            string query = string.Join("&", parameters.Select(p => Escape(p.Key) + "=" + Escape(p.Value)));
            string path = uri.AbsolutePath.Length == 0 ? "/" : uri.AbsolutePath;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                string toSign = "POST\n" + uri.Host.ToLowerInvariant() + "\n" + path + "\n" + query;
                query += "&Signature=" + Escape(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign))));
            }
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(body == null ? serviceUrl : serviceUrl + "?" + query);
            web.Method = "POST";
            web.UserAgent = userAgent;
            web.ContentType = body == null ? "application/x-www-form-urlencoded; charset=utf-8" : "application/octet-stream";
            if (contentMD5 != null)
            {
                web.Headers["Content-MD5"] = contentMD5;
            }
            using (Stream send = web.GetRequestStream())
            {
                if (body == null)
                {
                    byte[] form = Encoding.UTF8.GetBytes(query);
                    send.Write(form, 0, form.Length);
                }
                else
                {
                    body.CopyTo(send);
                }
            }
            try
            {
                using (WebResponse reply = web.GetResponse())
                using (Stream stream = reply.GetResponseStream())
                {
                    if (output != null)
                    {
                        stream.CopyTo(output);
                        return new T();
                    }
                    string xml = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    T result = (T)Bind(XDocument.Parse(xml).Root, typeof(T));
                    if (result is Model.MwsResponse response)
                    {
                        response.Xml = xml;
                    }
                    return result;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                string xml = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                XElement message = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Message");
                throw new Exception(message != null ? message.Value : xml, ex);
            }
        }

        private static void AddParameters(IDictionary<string, string> parameters, string prefix, object value)
        {
            foreach (PropertyInfo p in value.GetType().GetProperties())
            {
                object v = p.GetValue(value);
                string name = prefix + p.Name;
                if (v == null || v is Stream)
                {
                    continue;
                }
                if (v is string)
                {
                    parameters[name] = (string)v;
                }
                else if (v is DateTime)
                {
                    parameters[name] = ((DateTime)v).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                }
                else if (v is IList)
                {
                    int i = 0;
                    foreach (object item in (IList)v)
                    {
                        parameters[name + "." + (++i)] = Convert.ToString(item, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    AddParameters(parameters, name + ".", v);
                }
            }
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value).Replace("!", "%21").Replace("*", "%2A").Replace("'", "%27").Replace("(", "%28").Replace(")", "%29");
        }

        // Each property is read from the child elements of the same name; a List<> property takes every such child.
        private static object Bind(XElement element, Type type)
        {
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            if (plain == typeof(string))
            {
                return element.Value;
            }
            if (plain.IsEnum)
            {
                return Enum.Parse(plain, element.Value);
            }
            if (plain == typeof(DateTime))
            {
                return XmlConvert.ToDateTime(element.Value, XmlDateTimeSerializationMode.Local);
            }
            if (plain.IsPrimitive)
            {
                return Convert.ChangeType(element.Value, plain, CultureInfo.InvariantCulture);
            }
            object result = Activator.CreateInstance(type);
            foreach (PropertyInfo p in type.GetProperties())
            {
                IEnumerable<XElement> children = element.Elements().Where(e => e.Name.LocalName == p.Name);
                if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    IList list = (IList)p.GetValue(result);
                    foreach (XElement child in children)
                    {
                        list.Add(Bind(child, p.PropertyType.GetGenericArguments()[0]));
                    }
                }
                else if (children.Any())
                {
                    p.SetValue(result, Bind(children.First(), p.PropertyType));
                }
            }
            return result;
        }
    }
}
