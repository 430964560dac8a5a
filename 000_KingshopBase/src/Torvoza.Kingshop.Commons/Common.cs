using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CommonExtend;

namespace Torvoza.Kingshop.Commons
{
    public static class Common
    {
        // Reads key in [KingshopAutoSyncService] of KingshopAutoSync.ini; defaultValue when absent or empty.
        public static string GetSettingsValue(string key, string defaultValue = "")
        {
            string value = Utils.ReadFromPrivateProfile("KingshopAutoSync", "KingshopAutoSyncService", key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public static string GetSettingsValue(ConfigSettingsEnums key, string defaultValue = "")
        {
            return GetSettingsValue(key.ToString(), defaultValue);
        }

        public static string PostHttpResponse(string url, string data, int timeout, string contentType = "application/json",
            Dictionary<string, string> headers = null, string requestEncoding = "UTF-8", string responseEncoding = "UTF-8")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = timeout;
            request.ContentType = contentType;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            byte[] body = Encoding.GetEncoding(requestEncoding).GetBytes(data ?? string.Empty);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(responseEncoding)))
            {
                return reader.ReadToEnd();
            }
        }

        // The session key counts as expired offsetMinutes before SessionKeyOverdue; a missing date is not known to be past.
        public static void ThrowIsAuthorizationExpired(string ksCustomer_ID, DateTime? sessionKeyOverdue, double offsetMinutes = 1)
        {
            if (sessionKeyOverdue != null && sessionKeyOverdue.Value.AddMinutes(-offsetMinutes) <= DateTime.Now)
            {
                throw new Exception("[" + ksCustomer_ID + "]授权已过期，请重新授权");
            }
        }

        // DES (CBC) with the UTF-8 key and IV, Base64 text.
        public static string Encode(string text, string key, string iv)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            using (DES des = DES.Create())
            using (ICryptoTransform transform = des.CreateEncryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decode(string text, string key, string iv)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            using (DES des = DES.Create())
            using (ICryptoTransform transform = des.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
            {
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static void SetThreadPoolConfig(int minWorkerThreads, int minCompletionPortThreads, int maxWorkerThreads, int maxCompletionPortThreads)
        {
            ThreadPool.SetMinThreads(minWorkerThreads, minCompletionPortThreads);
            ThreadPool.SetMaxThreads(maxWorkerThreads, maxCompletionPortThreads);
        }

        // Queues action on the thread pool and adds an event to events that is set when it ends.
        public static void ThreadPoolQueueUserWorkItem(Action<object> action, ref List<ManualResetEvent> events)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            events.Add(done);
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    action(state);
                }
                finally
                {
                    done.Set();
                }
            });
        }
    }
}
