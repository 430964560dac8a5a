/*
 * Holds one process-wide Central access token in a static settable property.
 */
using Kingshop.Api.Central;

namespace Kingshop.Api
{
    public static class CommonGlobal
    {
        public static AccessToken CentralAccessToken { get; set; }
    }
}
