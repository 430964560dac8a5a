// Stand-in for the Yihaodian open API SDK (Yhd.Api, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace Yhd.Api
{
    public class YhdClient
    {
        public YhdClient(string url, string appKey, string appSecret)
        {
        }

        public string sendByPost(string url, IDictionary<string, string> parameters, IDictionary<string, string> headers)
        {
            NameValueCollection form = new NameValueCollection();
            foreach (var p in parameters)
            {
                form.Add(p.Key, p.Value);
            }
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(url, form));
            }
        }
    }
}
