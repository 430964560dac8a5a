/*
 * Maps a JSON reply of code, message and data, where data is kept as a plain string rather than a
 * nested object.
 */
using Newtonsoft.Json;

namespace Kingshop.Api
{
    public class CustomerSoftInfoResult
    {
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }
    }
}
