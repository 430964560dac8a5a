/*
 * Defines the JSON shapes, named through Newtonsoft.Json property attributes, for a request that
 * wraps one string and for customer software info that carries a list of per-shop platform
 * credential entries.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Kingshop.Api
{
    public class CustomerSoftInfoRequest
    {
        /// <summary>
        /// Serialized under the lowercase key apirequest; the class has only this one string, so
        /// any structured content travels inside it.
        /// </summary>
        [JsonProperty(PropertyName = "apirequest")]
        public string ApiRequest { get; set; }
    }

    public class CustomerSoftInfo
    {
        [JsonProperty(PropertyName = "customeruniqueid")]
        public string CustomerUniqueID { get; set; }

        [JsonProperty(PropertyName = "companyname")]
        public string CompanyName { get; set; }

        [JsonProperty(PropertyName = "myregentversion")]
        public string MyRegentVersion { get; set; }

        [JsonProperty(PropertyName = "kingshopfullversion")]
        public string KingshopFullVersion { get; set; }

        /// <summary>
        /// Stays null when the JSON omits the key; each entry describes one shop on one platform.
        /// </summary>
        [JsonProperty(PropertyName = "ks2_customerinfo")]
        public List<KS2_CustomerInfoRequest> KS2_CustomerInfo { get; set; }

        public class KS2_CustomerInfoRequest
        {
            [JsonProperty(PropertyName = "kscustomer_id")]
            public string KSCustomer_ID { get; set; }                   //客户编号

            [JsonProperty(PropertyName = "sellerno")]
            public string SellerNo { get; set; }                        //卖家编号

            /// <summary>
            /// An int property, so the JSON value must be a number, or a string Newtonsoft can
            /// convert to one.
            /// </summary>
            [JsonProperty(PropertyName = "platformid")]
            public int PlatformID { get; set; }                         //平台ID

            [JsonProperty(PropertyName = "appkey")]
            public string AppKey { get; set; }                          //AppKey

            [JsonProperty(PropertyName = "appsecret")]
            public string AppSecret { get; set; }                       //AppSecret

            [JsonProperty(PropertyName = "sessionkey")]
            public string SessionKey { get; set; }                      //SessionKey

            /// <summary>
            /// Nullable, so a missing or null expiry deserializes without error; RefreshKeyOverdue
            /// below works the same way.
            /// </summary>
            [JsonProperty(PropertyName = "sessionkeyoverdue")]
            public DateTime? SessionKeyOverdue { get; set; }            //SessionKey过期时间

            [JsonProperty(PropertyName = "refreshkey")]
            public string RefreshKey { get; set; }                      //RefreshKey

            [JsonProperty(PropertyName = "refreshkeyoverdue")]
            public DateTime? RefreshKeyOverdue { get; set; }            //RefreshKey过期时间
        }
    }
}
