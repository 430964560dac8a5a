/*
 * Retrieves and transforms sensitive receiver data for platform orders. GetOrderSensit requests
 * data for all given order IDs through ApiClientHuFu in one comma-joined call and returns the
 * nested order list, throwing when the code is not "0000". EncryptValue and DecryptValue construct
 * an az from the session key and a list of orderSensitiveInfo, serialize it to JSON, and post it
 * through ApiEncryptClient under the matching API name. They return the orderSensitiveInfo list
 * read from the CryptResponse. The other classes are data shapes, four of which receive these
 * responses.
 */
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingshop.Api.Jingdong
{
    public class OrderDecrypt
    {
        private ApiClientHuFu _apiClientHuFu;
        private ApiEncryptClient _apiClientEncrypt;
        private readonly KSCustomerEx _ksCustomerEx;
        public OrderDecrypt(KSCustomerEx ksCustomerEx)
        {
            _apiClientHuFu = new ApiClientHuFu(ksCustomerEx);
            _apiClientEncrypt = new ApiEncryptClient();
            _ksCustomerEx = ksCustomerEx;
        }

        public List<orderSensitiveInfo> GetOrderSensit(List<string> orderids, string sessionKey)
        {
            try
            {
                // All IDs go in a single call, joined with commas; an empty list sends an empty
                // string.
                GetSensitiveDataResponse response = _apiClientHuFu.GetSensitiveData(string.Join(",", orderids));
                // Any code other than "0000" becomes an exception carrying code and message, which
                // the catch logs and rethrows.
                if (response.code != "0000")
                {
                    throw new Exception(response.code + ":" + response.msg);
                }
                // Returns the nested list as received; num is not checked against its length.
                return response.orderSensitiveInfo.orderList;
            }
            catch (Exception exp)
            {
                Log.SaveLog("OrderDecrypt.GetOrderSensit", exp);
                throw exp;
            }
        }
        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> orderIds, string sessionKey)
        {
            az<string, List<orderSensitiveInfo>> azh =
                  new az<string, List<orderSensitiveInfo>>(sessionKey, orderIds);
            string par = JsonConvert.SerializeObject(azh);
            // An error body is returned by DoPostByJCloudService rather than thrown. It
            // deserializes with orderSensitiveInfo left null, so the caller receives null in that
            // case, and code and msg are never inspected.
            string value = _apiClientEncrypt.DoPostByJCloudService(par, "EncryptValue");
            CryptResponse response = JsonConvert.DeserializeObject<CryptResponse>(value);
            return response.orderSensitiveInfo;
        }

        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orderIds, string sessionKey)
        {
            az<string, List<orderSensitiveInfo>> azh =
                   new az<string, List<orderSensitiveInfo>>(sessionKey, orderIds);
            string par = JsonConvert.SerializeObject(azh);
            // Same flow as EncryptValue; only the API name differs.
            string value = _apiClientEncrypt.DoPostByJCloudService(par, "DecryptValue");
            CryptResponse response = JsonConvert.DeserializeObject<CryptResponse>(value);
            return response.orderSensitiveInfo;
        }
    }


    /// <summary>
    /// Shape read by GetOrderSensit: code "0000" is the only value treated as success, and
    /// orderSensitiveInfo wraps the returned list.
    /// </summary>
    public class GetSensitiveDataResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public SensitiveDataResponseList  orderSensitiveInfo { get; set; }
    }


    /// <summary>
    /// num travels with the list but is not read by the code above.
    /// </summary>
    public class SensitiveDataResponseList
    {
        public int num { get; set; }
        public List<orderSensitiveInfo> orderList { get; set; }
    }


    /// <summary>
    /// One order's receiver fields keyed by orders_no. The same type is the result of
    /// GetOrderSensit and both the input and output of EncryptValue and DecryptValue.
    /// </summary>
    public class orderSensitiveInfo
    {
        public string orders_no { get; set; }
        public string receiver_province { get; set; }
        public string receiver_city { get; set; }
        public string receiver_district { get; set; }
        public string receiver_address { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_telephone { get; set; }
        public string pin { get; set; }
    }


    /// <summary>
    /// Holds each receiver contact field in several forms side by side (plain, encrypted and partly
    /// starred), plus province, city, county and oaid.
    /// </summary>
    [Serializable]
    public class consignee_info
    {
        /// <summary>
        /// 收货人
        /// </summary>
        public string fullname { get; set; }
        /// <summary>
        /// 收获地址
        /// </summary>
        public string full_address { get; set; }
        /// <summary>
        /// 固定电话
        /// </summary>
        public string telephone { get; set; }
        /// <summary>
        /// 移动电话
        /// </summary>
        public string mobilephone { get; set; }
        /// <summary>
        /// 省
        /// </summary>
        public string province { get; set; }
        /// <summary>
        /// 市
        /// </summary>
        public string city { get; set; }
        /// <summary>
        /// 区县
        /// </summary>
        public string county { get; set; }
        /// <summary>
        /// 收件人手机密文
        /// </summary>
        public string ReceiverMobileEncrypt { get; set; }
        /// <summary>
        /// 密文电话
        /// </summary>
        public string ReceiverPhoneEncrypt { get; set; }
        /// <summary>
        /// 收货人含*手机
        /// </summary>
        public string ReceiverMobileStringIndex { get; set; }
        /// <summary>
        /// 含*电话
        /// </summary>
        public string ReceiverPhoneStringIndex { get; set; }
        /// <summary>
        /// 地址密文
        /// </summary>
        public string ReceiverAddressEncrypt { get; set; }
        /// <summary>
        /// 收货人密文
        /// </summary>
        public string ReceiverNameEncrypt { get; set; }
        /// <summary>
        /// 含*收货人
        /// </summary>
        public string ReceiverNameStringIndex { get; set; }
        /// <summary>
        /// 带*地址
        /// </summary>
        public string ReceiverAddressStringIndex { get; set; }
        /// <summary>
        /// 混淆电话
        /// </summary>
        public string mix_telephone { get; set; }
        /// <summary>
        /// 混淆移动电话
        /// </summary>
        public string mix_mobilephone { get; set; }
        /// <summary>
        /// 解密密钥ID
        /// </summary> 
        public string oaid { get; set; }
    }

    /// <summary>
    /// Discount rows keyed by order_id and sku_id; coupon_price is a string, so amounts must be
    /// parsed before any arithmetic.
    /// </summary>
    [Serializable]
    public class coupon_detail_list
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string order_id { get; set; }
        /// <summary>
        /// 商品ID
        /// </summary>
        public string sku_id { get; set; }
        /// <summary>
        /// 优惠券类型1、京东优惠券 2、网站优惠券 3、店铺优惠券
        /// </summary>
        public string coupon_type { get; set; }
        /// <summary>
        /// 优惠券的优惠金额
        /// </summary>
        public string coupon_price { get; set; }
    }

    /// <summary>
    /// Order line fields where prices, points and totals are all strings, so arithmetic on them
    /// requires parsing first.
    /// </summary>
    [Serializable]
    public class item_info_list
    {
        /// <summary>
        /// 商品ID
        /// </summary>
        public string sku_id { get; set; }
        /// <summary>
        /// 自定义商品编码
        /// </summary>
        public string outer_sku_id { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string sku_name { get; set; }
        /// <summary>
        /// 京东价格（单价）
        /// </summary>
        public string jd_price { get; set; }
        /// <summary>
        /// 返点积分
        /// </summary>
        public string gift_point { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string ware_id { get; set; }
        /// <summary>
        /// 商品总金额（件数*单价）
        /// </summary>
        public string item_total { get; set; }
        /// <summary>
        /// 京东货号
        /// </summary>
        public string product_no { get; set; }
    }

    /// <summary>
    /// 加解密接口返回参数
    /// </summary>
    public class CryptResponse
    {
        /// <summary>
        /// 交易结果码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 交易信息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 订单信息
        /// </summary>
        public List<orderSensitiveInfo> orderSensitiveInfo { get; set; }
    }
    
}
