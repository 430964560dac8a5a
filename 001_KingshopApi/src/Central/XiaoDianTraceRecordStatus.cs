using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Kingshop.Api.Central
{
    // Sent by name, e.g. "ERP_TRANSFER".
    [JsonConverter(typeof(StringEnumConverter))]
    public enum XiaoDianTraceRecordStatus
    {
        ERP_TRANSFER,
        CONFIRM
    }
}
