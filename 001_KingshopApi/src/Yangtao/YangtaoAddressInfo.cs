/*
 * Serializable address fragment with province, city and a field named country.
 */
namespace Kingshop.Api.Yangtao
{
    using System;

    [Serializable]
    public class YangtaoAddressInfo
    {
        public string province { get; set; }

        public string city { get; set; }

        public string country { get; set; }
    }
}
