using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Kingshop.Tests
{
    // Tests that rewrite KingshopAutoSync.ini or swap Console.Out run one at a time.
    [CollectionDefinition("settings", DisableParallelization = true)]
    public class SettingsCollection
    {
    }

    // Writes the settings file of the test folder; Dispose puts the old one back.
    public sealed class Settings : IDisposable
    {
        private static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KingshopAutoSync.ini");
        private readonly string _saved;

        public Settings(params string[] lines)
        {
            _saved = File.Exists(Path) ? File.ReadAllText(Path) : null;
            File.WriteAllText(Path, string.Join(Environment.NewLine, lines));
        }

        public void Dispose()
        {
            if (_saved == null) File.Delete(Path); else File.WriteAllText(Path, _saved);
        }
    }

    public class Request
    {
        public string Method, Path, Body;
        public WebHeaderCollection Headers;
        public Dictionary<string, string> Query = new Dictionary<string, string>();

        private XElement SoapCall()
        {
            return XDocument.Parse(Body).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        }

        // The simple parameters of a SOAP call, by element name.
        public Dictionary<string, string> Soap()
        {
            return SoapCall().Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value);
        }

        public string SoapAction()
        {
            return SoapCall().Name.LocalName;
        }
    }

    // A web server on 127.0.0.1 (random port) that records each request and answers with Reply.
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<Request> Requests = new List<Request>();
        public readonly string Url;
        public Func<Request, Tuple<int, string, byte[]>> Reply = r => Text(200, "text/plain", "");

        public LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                var request = new Request { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Headers = (WebHeaderCollection)context.Request.Headers };
                foreach (string key in context.Request.QueryString.AllKeys) request.Query[key] = context.Request.QueryString[key];
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
                Tuple<int, string, byte[]> reply;
                lock (Requests)
                {
                    Requests.Add(request);
                    reply = Reply(request);
                }
                context.Response.StatusCode = reply.Item1;
                context.Response.ContentType = reply.Item2;
                context.Response.OutputStream.Write(reply.Item3, 0, reply.Item3.Length);
                context.Response.Close();
            }
        }

        public static Tuple<int, string, byte[]> Text(int status, string contentType, string body, Encoding encoding = null)
        {
            return Tuple.Create(status, contentType, (encoding ?? Encoding.UTF8).GetBytes(body));
        }

        // The SOAP reply of method with result (already XML text).
        public static Tuple<int, string, byte[]> Soap(string method, string result)
        {
            return Text(200, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + method + "Response xmlns=\"http://www.torvoza.com/\"><" + method + "Result>" + result + "</" + method + "Result></" + method + "Response></soap:Body></soap:Envelope>");
        }

        public static Tuple<int, string, byte[]> SoapText(string method, string text)
        {
            return Soap(method, SecurityElement.Escape(text));
        }

        public static byte[] Gzip(string text)
        {
            var result = new MemoryStream();
            using (var zip = new GZipStream(result, CompressionMode.Compress)) { var bytes = Encoding.UTF8.GetBytes(text); zip.Write(bytes, 0, bytes.Length); }
            return result.ToArray();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public static class Hash
    {
        public static string Md5(string text)
        {
            using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        // The Taobao TOP md5 sign: secret + sorted name/value pairs (empty values left out) + secret, upper-case hex.
        public static string TopSign(IDictionary<string, string> values, string secret)
        {
            return Md5(secret + string.Concat(values.Where(p => !string.IsNullOrEmpty(p.Value)).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + p.Value)) + secret).ToUpperInvariant();
        }
    }
}
