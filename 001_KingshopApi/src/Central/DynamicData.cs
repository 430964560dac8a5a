/*
 * Carries id and value-list pairs between the central API's extended data and its request filters.
 * ConvertExtendedDataToDynamicData parses ExtendedData entries into DynamicData, and
 * GetListDynamicDataRequest copies DynamicData into the DynamicDataRequest shape used as
 * searchData in the request classes. Both return an empty list for a null input.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.Central
{
    public class DynamicData
    {
        public string id { get; set; }
        public string[] value { get; set; }
    }

    public class DynamicDataRequest
    {
        public DynamicDataRequest()
        { }

        /// <summary>
        /// Copies the id and the array reference, so the request shares the same value array as the
        /// model.
        /// </summary>
        public DynamicDataRequest(DynamicData model)
        {
            this.id = model.id;
            this.value = model.value;
        }

        public static List<DynamicDataRequest> GetListDynamicDataRequest(List<DynamicData> list)
        {
            List<DynamicDataRequest> l = new List<DynamicDataRequest>();

            if (list == null)
            {
                return l;
            }

            foreach (DynamicData item in list)
            {
                l.Add(new DynamicDataRequest(item));
            }

            return l;
        }

        public string id { get; set; }
        public string[] value { get; set; }

        public static List<DynamicData> ConvertExtendedDataToDynamicData(List<ExtendedData> list)
        {
            List<DynamicData> l = new List<DynamicData>();

            if (list == null)
            {
                return l;
            }

            foreach (ExtendedData item in list)
            {
                string[] values;
                try
                {
                    // Each value is tried as a JSON array of strings, e.g. ["a","b"] gives
                    // {"a","b"}. Text that is not valid JSON, or JSON that is not an array, throws
                    // and is caught below.
                    JArray array = (JArray)JsonConvert.DeserializeObject(item.value);
                    values = array.ToObject<string[]>();
                }
                catch
                {
                    // The fallback keeps the raw string as a one-element array, so abc gives
                    // {"abc"}.
                    values = new string[] { item.value };
                }

                l.Add(new DynamicData() { id = item.id, value = values });
            }

            return l;
        }
    }
}
