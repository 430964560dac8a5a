/*
 * Wraps the Yougou open platform's HTTP API for one seller account. The order-list, order-detail,
 * inventory-query and stock-update calls each build their own parameter dictionary and pass it to
 * ExecuteApi. ExecuteApi merges in the common parameters, signs the whole set with GetSign and
 * posts it to the fixed endpoint. The KSCustomerEx given to the constructor is the only shared
 * state; it supplies the app key, app secret and seller number for every request. Order calls
 * parse the JSON reply with Json.NET into the response classes declared below, which bind by
 * property name. The inventory calls return the raw reply string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Security;
using System.Xml.Serialization;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.Yougou
{
    /// <summary>
    /// One instance serves one customer's credentials and keeps no other mutable state, so each
    /// public call is an independent signed POST.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Read on every request: AppKey is sent as app_key, AppSecret only feeds the signature,
        /// and SellerNo goes to Tool.CallApiSuccess.
        /// </summary>
        readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Endpoint for every method; the method name travels as a form parameter rather than in
        /// the path.
        /// </summary>
        readonly string APIURL = "http://open.yougou.com/api.sc";
        /// <summary>
        /// Platform label passed to Tool.CallApiSuccess together with the seller number and method
        /// name.
        /// </summary>
        readonly string _platformName = "优购";

        /// <summary>
        /// The customer object is stored as given and is only dereferenced later, on each request.
        /// </summary>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 获取订单列表
        /// </summary>
        public yougou_order_increment_query_response GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode,
            int pageIndex, int pageSize)
        {
            // Raw reply from yougou.order.increment.query, signed and posted by ExecuteApi.
            string res = GetOrdersStr(timeFrom, timeTo, statusCode, pageIndex, pageSize);
            // The reply is expected to be a JSON object whose root property names the response.
            // That wrapper is unwrapped before binding so the response class lines up with its
            // inner fields: code, message, paging values and items.
            JObject jo = JsonConvert.DeserializeObject(res) as JObject;
            JToken ko = jo["yougou_order_increment_query_response"];
            // Json.NET binds by property name and ignores the Xml attributes, so the JSON "items"
            // array lands directly in the List<item> property.
            var rsp_query_orders = ko.ToObject<yougou_order_increment_query_response>();
            return rsp_query_orders;
        }

        /// <summary>
        /// 获取订单详情
        /// </summary>
        public yougou_order_get_response GetOrderInfo(string eOrderID)
        {
            // Raw reply from yougou.order.get for one sub-order number.
            string res = GetOrderStr(eOrderID);

            JObject jo = JsonConvert.DeserializeObject(res) as JObject;
            JToken ko = jo["yougou_order_get_response"];
            var rsp_query_orders = ko.ToObject<yougou_order_get_response>();
            // The order lines are bound by hand because the JSON key is "items" while the property
            // is item_details, and Json.NET does not use the XmlArray name. Checking code "200"
            // and both nested tokens leaves item_details null for failed calls or for replies
            // without lines.
            if (rsp_query_orders.code == "200" && ko["item"] != null && ko["item"]["items"] != null)
            {
                // When the JSON holds an item object, ToObject has already created
                // rsp_query_orders.item, so this assignment has a target.
                rsp_query_orders.item.item_details = ko["item"]["items"].ToObject<List<iteminfo>>();
            }
            return rsp_query_orders;
        }

        /// <summary>
        /// 优购订单详情API调用
        /// </summary>
        /// <param name="eOrderID">订单号</param>
        string GetOrderStr(string eOrderID)
        {
            string method = "yougou.order.get";
            // The only business parameter is the sub-order number; ExecuteApi adds the common ones
            // and the signature.
            IDictionary<string, string> paramDic = new Dictionary<string, string>
            {
                { "order_sub_no", eOrderID },                //子订单号
            };
            string res = ExecuteApi(method, paramDic);
            return res;
        }

        /// <summary>
        /// 优购订单列表API调用
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <param name="statusCode">订单状态</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        string GetOrdersStr(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            string method = "yougou.order.increment.query";
            // Both bounds use the 24-hour "yyyy-MM-dd HH:mm:ss" format, so 14:05:09 is sent as
            // 14:05:09. statusCode is passed unchanged; a null value stays in the dictionary and
            // adds only its key to the signature.
            IDictionary<string, string> paramDic = new Dictionary<string, string>
            {
                { "start_modified", timeFrom.ToString("yyyy-MM-dd HH:mm:ss") },     //开始时间
                { "end_modified", timeTo.ToString("yyyy-MM-dd HH:mm:ss")},          //结束时间
                { "order_status", statusCode },                                     //订单状态
                { "page_index", pageIndex.ToString() },                             //页码
                { "page_size", pageSize.ToString() },                               //页大小
            };
            string res = ExecuteApi(method, paramDic);
            return res;
        }

        /// <summary>
        /// 优购自有商品调用API
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        /// <param name="productNo">优购商品编号</param>
        public string GetOnlineGoods(int pageIndex, int pageSize, string productNo)
        {
            string method = "yougou.inventory.query";
            IDictionary<string, string> paramDic = new Dictionary<string, string>
            {
                { "page_index", pageIndex.ToString() },               //页码
                { "page_size", pageSize.ToString() }                  //页大小
            };

            // product_no is added only when given, so an empty filter is left out of both the
            // request and the signature instead of being sent as an empty value.
            if (!string.IsNullOrEmpty(productNo))
            {
                paramDic.Add("product_no", productNo);
            }

            // The reply is returned unparsed; callers interpret the JSON themselves.
            string res = ExecuteApi(method, paramDic);
            return res;
        }

        /// <summary>
        /// 更新SKU库存
        /// </summary>
        /// <param name="barcode">商家条码，在优购对应财务编码</param>
        /// <param name="quantity">购数量变化之后的total库存</param>
        /// <param name="quantityOld">商品(SKU)旧的库存解析</param>
        public string UpdateSkuStock(string barcode, int quantity, int quantityOld)
        {
            // update_type stays 1, so the platform receives a change in stock rather than a new
            // total.
            string method = "yougou.inventory.update";
            // The quantity sent is the new total minus the old one. For example, quantity 10 with
            // quantityOld 7 sends "3", quantity 5 with quantityOld 8 sends "-3", and equal values
            // send "0".
            IDictionary<string, string> paramDic = new Dictionary<string, string>
            {
                { "third_party_code", barcode },               //商家条码，正是在优购对应的"财务编码"。
                { "update_type", "1" },                   //库存更新方式：1：原子增量方式  2：绝对量方式。
                { "quantity", (quantity - quantityOld).ToString() },                  //库存更新数量：如果是原子增量方式，quantity代表增减数量；如果是绝对量方式，quantity代表库存绝对量。
            };
            string res = ExecuteApi(method, paramDic);
            return res;
        }

        /// <summary>
        /// 请求优购平台
        /// </summary>
        /// <param name="method">方法名</param>
        /// <param name="data">参数</param>
        private string ExecuteApi(string method, IDictionary<string, string> data)
        {
            // Common parameters sent with every call. The timestamp is the local clock in the same
            // 24-hour format, and format json is the reason the order methods parse JSON.
            IDictionary<string, string> paramDic = new Dictionary<string, string>
            {
                { "method", method },
                { "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "app_key", _ksCustomerEx.AppKey },
                { "sign_method", "md5" },
                { "app_version", "1.0" },
                { "format", "json" }
            };

            // Caller parameters are merged with Add, so a caller key equal to a common key such as
            // "method" throws ArgumentException rather than overriding it. When data is null, only
            // the common set is sent.
            if (data != null)
            {
                foreach (KeyValuePair<string, string> item in data)
                {
                    paramDic.Add(item.Key, item.Value);
                }
            }
            // The signature covers every common and caller parameter. It is computed before "sign"
            // is added, so the sign value is never part of its own input.
            string sign = GetSign(paramDic, _ksCustomerEx.AppSecret);
            paramDic.Add("sign", sign);
            // Called before the POST, so it has already run even if the request then fails.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            // The full dictionary, sign included, is posted to APIURL. The null and 3 arguments
            // are passed through to PostService.DoPost as they are, and its reply body is returned
            // unchanged.
            string body = PostService.DoPost(APIURL, paramDic,null,3);
            return body;

        }

        /// <summary>
        /// 计算接口签名
        /// </summary>
        private string GetSign(IDictionary<string, string> data, string secret)
        {
            // Parameters are re-sorted by key with the default string comparer, so the signature
            // does not depend on the order in which they were inserted.
            IDictionary<string, string> sortedData = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> en = sortedData.GetEnumerator();
            // The secret is prepended with no separator, and a null secret becomes empty. For
            // example, secret "S" with a=1 and b=2 gives the string "Sa1b2", which is then hashed.
            StringBuilder sb = new StringBuilder(secret ?? "");
            while (en.MoveNext())
            {
                string key = en.Current.Key;
                string value = en.Current.Value;
                // Empty keys are skipped. A null value appends nothing, so only its key is
                // included.
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(key).Append(value);
                }
            }

            // FormsAuthentication returns the MD5 digest as uppercase hex; lowercasing it gives
            // the 32-character lowercase string that is sent.
            string sign = FormsAuthentication.HashPasswordForStoringInConfigFile(sb.ToString(), "MD5").ToLower();
            return sign;
        }
    }

    /// <summary>
    /// 订单详情
    /// </summary>
    [Serializable]
    public class item
    {
        /// <summary>
        /// 商品总数
        /// </summary>
        [XmlElement("product_total_quantity")]
        public string product_total_quantity { get; set; }
        /// <summary>
        /// 规范市名称
        /// </summary>
        [XmlElement("city_name")]
        public string city_name { get; set; }

        ///<summary>
        /// 订单明细
        /// </summary>
        [XmlArray("item_details")]
        [XmlArrayItem(typeof(iteminfo), ElementName = "item")]
        public List<iteminfo> item_details { get; set; }

        ///<summary>
        /// Online支付交易时间（格式12345678）
        /// </summary>
        [XmlElement("online_pay_time")]
        public string online_pay_time { get; set; }

        ///<summary>
        ///  订单状态名称
        /// </summary>
        [XmlElement("order_status_name")]
        public string order_status_name { get; set; }

        ///<summary>
        /// 规范市编码
        /// </summary>
        [XmlElement("city")]
        public string city { get; set; }

        ///<summary>
        /// 订单单号
        /// </summary>
        [XmlElement("id")]
        public string id { get; set; }

        ///<summary>
        /// 手机号码
        /// </summary>
        [XmlElement("mobile_phone")]
        public string mobile_phone { get; set; }

        ///<summary>
        /// 规范区编码
        /// </summary>
        [XmlElement("area")]
        public string area { get; set; }

        ///<summary>
        /// 收货人
        /// </summary>
        [XmlElement("consignee_name")]
        public string consignee_name { get; set; }

        ///<summary>
        ///  规范区名称
        /// </summary>
        [XmlElement("area_name")]
        public string area_name { get; set; }

        ///<summary>
        /// 规范省编码
        /// </summary>
        [XmlElement("province")]
        public string province { get; set; }

        ///<summary>
        /// 原始订单单号
        /// </summary>
        [XmlElement("original_order_no")]
        public string original_order_no { get; set; }

        ///<summary>
        ///  仓库编码
        /// </summary>
        [XmlElement("warehouse_code")]
        public string warehouse_code { get; set; }

        ///<summary>
        ///实际邮费
        /// </summary>
        [XmlElement("actual_postage")]
        public string actual_postage { get; set; }

        ///<summary>
        ///  订单修改时间字段（格式 2017-03-11 12:12:01）
        /// </summary>
        [XmlElement("modify_time")]
        public string modify_time { get; set; }

        ///<summary>
        /// 物流公司
        /// </summary>
        [XmlElement("logistics_name")]
        public string logistics_name { get; set; }

        ///<summary>
        /// 发货时间
        /// </summary>
        [XmlElement("ship_time")]
        public string ship_time { get; set; }

        ///<summary>
        /// 物流公司编码
        /// </summary>
        [XmlElement("logistics_code")]
        public string logistics_code { get; set; }

        ///<summary>
        /// 支付方式编码
        /// </summary>
        [XmlElement("payment")]
        public string payment { get; set; }

        ///<summary>
        /// 邮政编码
        /// </summary>
        [XmlElement("zipcode")]
        public string zipcode { get; set; }

        ///<summary>
        /// 固定电话
        /// </summary>
        [XmlElement("constact_phone")]
        public string constact_phone { get; set; }

        ///<summary>
        /// 会员登录名
        /// </summary>
        [XmlElement("buyer_name")]
        public string buyer_name { get; set; }

        ///<summary>
        /// 实付金额
        /// </summary>
        [XmlElement("order_pay_total_amont")]
        public string order_pay_total_amont { get; set; }

        ///<summary>
        /// 折扣金额
        /// </summary>
        [XmlElement("discount_amount")]
        public string discount_amount { get; set; }

        ///<summary>
        /// 订单状态
        /// </summary>
        [XmlElement("order_status")]
        public string order_status { get; set; }

        ///<summary>
        /// 买家备注
        /// </summary>
        [XmlElement("message")]
        public string message { get; set; }

        ///<summary>
        ///  规范省名称
        /// </summary>
        [XmlElement("province_name")]
        public string province_name { get; set; }

        ///<summary>
        /// 邮箱
        /// </summary>
        [XmlElement("email")]
        public string email { get; set; }

        ///<summary>
        ///  子订单号
        /// </summary>
        [XmlElement("order_sub_no")]
        public string order_sub_no { get; set; }

        ///<summary>
        ///  支付方式名称
        /// </summary>
        [XmlElement("payment_name")]
        public string payment_name { get; set; }

        ///<summary>
        /// 下单时间（格式12345678）
        /// </summary>
        [XmlElement("create_time")]
        public string create_time { get; set; }

        ///<summary>
        /// 详细地址
        /// </summary>
        [XmlElement("consignee_address")]
        public string consignee_address { get; set; }

        ///<summary>
        /// 会员名
        /// </summary>
        [XmlElement("member_name")]
        public string member_name { get; set; }

        ///<summary>
        /// 优惠券抵用金额，包含金额2、3、4
        /// </summary>
        [XmlElement("coupon_pref_amount")]
        public string coupon_pref_amount { get; set; }

        ///<summary>
        /// 优惠券抵用金额【无门槛】
        /// </summary>
        [XmlElement("coupon_pref_amount5")]
        public string coupon_pref_amount5 { get; set; }

    }

    /// <summary>
    /// 订单详情列表
    /// </summary>
    [Serializable]
    public class iteminfo
    {
        /// <summary>
        /// 商品图片
        /// </summary>
        [XmlElement("commodity_image")]
        public string commodity_image { get; set; }

        /// <summary>
        /// 商品折扣优惠金额
        /// </summary>
        [XmlElement("prod_discount_amount")]
        public string prod_discount_amount { get; set; }

        /// <summary>
        ///商品规格信息（格式:颜色：红色; 尺码：L;) 
        /// </summary>
        [XmlElement("commodity_specification_str")]
        public string commodity_specification_str { get; set; }

        /// <summary>
        ///优购商品SKU编号 (优购商品编号+两位尺码编号)
        /// </summary>
        [XmlElement("prod_no")]
        public string prod_no { get; set; }

        /// <summary>
        ///商品数量 
        /// </summary>
        [XmlElement("commodity_num")]
        public string commodity_num { get; set; }

        /// <summary>
        ///  级别编码
        /// </summary>
        [XmlElement("level_code")]
        public string level_code { get; set; }

        /// <summary>
        ///  优购商品编号
        /// </summary>
        [XmlElement("commodity_no")]
        public string commodity_no { get; set; }

        ///<summary>
        /// 商品客户支付总金额
        /// </summary>
        [XmlElement("prod_total_amt")]
        public string prod_total_amt { get; set; }

        ///<summary>
        /// 优惠后单价
        /// </summary>
        [XmlElement("prod_unit_price")]
        public string prod_unit_price { get; set; }

        ///<summary>
        /// 单个商品重量
        /// </summary>
        [XmlElement("commodity_weight")]
        public string commodity_weight { get; set; }

        ///<summary>
        /// 优购商品名称
        /// </summary>
        [XmlElement("prod_name")]
        public string prod_name { get; set; }

        ///<summary>
        /// 商品款式 0:普通款 1:积分款  3:优惠券款 (2、4也是优惠卷款)
        /// </summary>
        [XmlElement("commodityType")]
        public int commodityType { get; set; }
    }

    /// <summary>
    /// Reply wrapper for yougou.order.get, filled by Json.NET from the unwrapped root object. Code
    /// "200" is what GetOrderInfo checks before copying the order lines into item.item_details.
    /// </summary>
    [Serializable]
    public class yougou_order_get_response
    {
        ///<summary>
        /// 状态编码 200表示调用成功
        /// </summary>
        [XmlElement("code")]
        public string code { get; set; }

        ///<summary>
        /// 返回描述
        /// </summary>
        [XmlElement("message ")]
        public string message { get; set; }

        /// <summary>
        /// 订单基本信息
        /// </summary>
        public item item { get; set; }
    }

    /// <summary>
    /// Reply wrapper for yougou.order.increment.query. The paging values and the total count arrive
    /// as strings and need parsing before any page arithmetic.
    /// </summary>
    [Serializable]
    public class yougou_order_increment_query_response
    {
        ///<summary>
        /// 状态编码 200表示调用成功
        /// </summary>
        [XmlElement("code")]
        public string code { get; set; }

        ///<summary>
        /// 返回描述
        /// </summary>
        [XmlElement("message ")]
        public string message { get; set; }
        ///<summary>
        ///页码
        ///</summary>
        [XmlElement("page_index")]
        public string page_index { get; set; }
        ///<summary>
        ///页大小
        ///</summary>
        [XmlElement("page_size")]
        public string page_size { get; set; }
        ///<summary>
        ///记录总数
        ///</summary>
        [XmlElement("total_count")]
        public string total_count { get; set; }
        /// <summary>
        /// Json.NET fills this from the JSON "items" array by property name. Each entry's own
        /// item_details is bound only if that entry's JSON carries a key of that name.
        /// </summary>
        [XmlArray("items")]
        [XmlArrayItem(typeof(item), ElementName = "item")]
        public List<item> items { get; set; }

    }
}
