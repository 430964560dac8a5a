// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Top.Api.Parser
{
    public class TopXmlParser<T> where T : TopResponse
    {
        public T Parse(string body)
        {
            // The root element is <xxx_response> or <error_response>; its children are the fields.
            XElement root = XElement.Parse(body);
            T response = (T)TopJsonParser<T>.Map(ToJson(root), typeof(T)) ?? (T)Activator.CreateInstance(typeof(T));
            response.Body = body;
            return response;
        }

        private static JToken ToJson(XElement element)
        {
            if (!element.HasElements)
            {
                return new JValue(element.Value);
            }
            JObject obj = new JObject();
            foreach (IGrouping<string, XElement> group in element.Elements().GroupBy(e => e.Name.LocalName))
            {
                obj[group.Key] = group.Count() == 1 ? ToJson(group.First()) : new JArray(group.Select(ToJson));
            }
            return obj;
        }
    }
}
