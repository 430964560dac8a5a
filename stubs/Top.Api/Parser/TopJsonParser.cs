// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Top.Api.Parser
{
    public class TopJsonParser<T> where T : TopResponse
    {
        public T Parse(string body)
        {
            JToken root = JToken.ReadFrom(new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None });
            JObject wrapper = root as JObject;
            // The reply is { "xxx_response": { ... } } or { "error_response": { ... } }.
            if (wrapper != null && wrapper.Count == 1 && wrapper.Properties().First().Name.EndsWith("_response"))
            {
                root = wrapper.Properties().First().Value;
            }
            T response = (T)Map(root, typeof(T)) ?? (T)Activator.CreateInstance(typeof(T));
            response.Body = body;
            return response;
        }

        internal static object Map(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                // Lists come wrapped: "orders": { "order": [ ... ] }; one item may stand alone.
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                JObject listWrapper = token as JObject;
                if (listWrapper != null && listWrapper.Count == 1)
                {
                    token = listWrapper.Properties().First().Value;
                }
                foreach (JToken itemToken in token is JArray ? (IEnumerable<JToken>)token : new[] { token })
                {
                    object item = Map(itemToken, itemType);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
                return list;
            }
            JValue value = token as JValue;
            if (type == typeof(string))
            {
                return value != null ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsPrimitive)
            {
                string text = value != null ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : null;
                return string.IsNullOrEmpty(text) ? null : Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            JObject obj = token as JObject;
            if (obj == null)
            {
                return null;
            }
            object result = Activator.CreateInstance(type);
            foreach (PropertyInfo property in type.GetProperties())
            {
                if (!property.CanWrite)
                {
                    continue;
                }
                JsonPropertyAttribute named = property.GetCustomAttribute<JsonPropertyAttribute>();
                string key = named != null ? named.PropertyName : property.Name.ToLowerInvariant();
                // Wire names are snake_case: "buyer_nick" fills BuyerNick.
                JProperty field = obj.Properties().FirstOrDefault(p => named != null ? p.Name == key : p.Name.Replace("_", "").ToLowerInvariant() == key);
                object fieldValue = field == null ? null : Map(field.Value, property.PropertyType);
                if (fieldValue != null)
                {
                    property.SetValue(result, fieldValue);
                }
            }
            return result;
        }
    }
}
