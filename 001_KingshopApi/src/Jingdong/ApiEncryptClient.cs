/*
 * Posts JSON request bodies to a service whose base URL is read once from a private profile
 * setting when the client is constructed. The full address is that base, then "/api/kingshop/",
 * then the API name. GetCustomerOption builds a name/token body and passes it to
 * DoPostByJCloudService. DoPostByJCloudService returns the UTF-8 response text, logs it with the
 * request when it looks like an error, and logs and rethrows any exception.
 */
using Kingshop.Entity;
using System;
using System.Text;

namespace Kingshop.Api.Jingdong
{
    public class ApiEncryptClient
    {
        private readonly string JCloudServiceUrl;
        public ApiEncryptClient()
        {
            JCloudServiceUrl = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl");
        }

        public string GetCustomerOption(string token, string KeyName)
        {
            string param = "{\"name\":\"" + KeyName + "\",\"token\":\"" + token + "\"}";
            return DoPostByJCloudService(param, "GetCustomOption");
        }

        /// <summary>
        /// 向云服务接口提交请求
        /// </summary>
        /// <param name="data"></param>
        /// <param name="apiName">接口名</param>
        /// <returns></returns>
        public string DoPostByJCloudService(string data, string apiName)
        {
            string param = data;
            string result = string.Empty;
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    byte[] postByte = System.Text.Encoding.UTF8.GetBytes(param);
                    byte[] responseByte = wc.UploadData(JCloudServiceUrl + "/api/kingshop/" + apiName, "POST", postByte);

                    result = System.Text.Encoding.UTF8.GetString(responseByte);
                    // Only a response whose text begins exactly with this prefix is logged. In
                    // every case the text goes back to the caller unchanged, so callers must
                    // detect error bodies themselves.
                    if (result.StartsWith("{\"error_response\""))
                    {
                        CommonExtend.Log.SaveLog("DoPostByJCloudService", param + System.Environment.NewLine + result);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("DoPostByJCloudService", ex, param + System.Environment.NewLine + result);
                throw ex;
            }
        }


    }
}
