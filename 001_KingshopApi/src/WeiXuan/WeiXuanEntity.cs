/*
 * Refreshes a customer's stored authorization when its recorded expiry is less than two days away,
 * and defines serializable shapes for order, item, consignee and promotion data. RefreshToken
 * reads the authorization row and asks the client for new tokens using the stored refresh key. It
 * turns each token field in the reply into a Code/Data row and hands the rows to
 * KS2_Customer.RefreshToken. Expiry counts in the reply pass through GetDateTimeForSeconds before
 * saving. The refresh method returns the same success text on every path, so failures show up only
 * in the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Kingshop.Entity;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Kingshop.Dal;

namespace Kingshop.Api.WeiXuan
{
    /// <summary>
    /// 微选开放平台公共方法
    /// </summary>
    internal class WeiXuanEntity
    {
        /// <summary>
        /// Only the first row of the authorization query is read. Nothing happens when there are no
        /// rows, no SessionKeyOverdue column, or two or more days left. A blank refresh key or a
        /// non-success status code is logged rather than thrown, and the caller still receives '成功'
        /// in every case.
        /// </summary>
        internal static string RefreshToken(string Ks_CustomerID, KSCustomerEx apiInfo)
        {
            ApiClient client = new ApiClient(apiInfo);
            //查询微选授权信息
            DataTable dt = new KS2_Customer().GetCustomerRefresh(Ks_CustomerID);
            if (dt.Rows.Count > 0)
            {
                //授权时间小于2天的才刷新
                if (dt.Columns.Contains("SessionKeyOverdue"))
                {
                    DateTime time = ConvertService.ConvertToDateTime(dt.Rows[0]["SessionKeyOverdue"]);
                    // A past expiry gives a negative span, so it also refreshes. For example, an
                    // expiry 36 hours away gives 1.5 days and refreshes, while one 3 days away
                    // does not.
                    if ((time - DateTime.Now).TotalDays < 2)
                    {
                        string refresh_token = ConvertService.ConvertToString(dt.Rows[0]["RefreshKey"]);
                        if (!string.IsNullOrEmpty(refresh_token))
                        {
                            // Each row pairs a field name in Code with its new value in Data. Only
                            // fields present in the reply get a row, so a partial reply updates
                            // only those fields.
                            DataTable updateControl = new DataTable();
                            updateControl.Columns.Add("Code");
                            updateControl.Columns.Add("Data");
                            var Response = client.RefreshSessionKeyOverdue(refresh_token);
                            JObject jsonRes = JsonConvert.DeserializeObject(Response) as JObject;
                            //授权失效返回参数
                            if (jsonRes["statusCode"] != null && ConvertService.ConvertToString(jsonRes["statusCode"]) != "0000000")
                            {
                                CommonExtend.Log.SaveLog("WeiXuanEntity(RefreshToken)", "刷新授权时间失败:" + jsonRes["statusCode"] + jsonRes["errorMsg"]);
                                return "成功";
                            }
                            if (jsonRes["access_token"] != null)
                            {
                                updateControl.Rows.Add(new object[] { "sessionkey", ConvertService.ConvertToString(jsonRes["access_token"]) });
                            }
                            if (jsonRes["access_expires_in"] != null)
                            {
                                updateControl.Rows.Add(new object[] { "access_expires_in", GetDateTimeForSeconds(ConvertService.ConvertToInt(jsonRes["access_expires_in"])) });//过期时间
                            }
                            if (jsonRes["refresh_token"] != null)
                            {
                                updateControl.Rows.Add(new object[] { "refresh_token", ConvertService.ConvertToString(jsonRes["refresh_token"]) });
                            }
                            if (jsonRes["refresh_expires_in"] != null)
                            {
                                updateControl.Rows.Add(new object[] { "refresh_expires_in", GetDateTimeForSeconds(ConvertService.ConvertToInt(jsonRes["refresh_expires_in"])) });//过期时间
                            }
                            // This runs even when the reply held none of the four token fields, in
                            // which case an empty table is passed.
                            new KS2_Customer().RefreshToken(Ks_CustomerID, updateControl);//更新授权时间
                        }
                        else
                        {
                            CommonExtend.Log.SaveLog("WeiXuanEntity(RefreshToken)", "刷新授权时间失败:RefreshKey为空");
                            return "成功";
                        }
                    }
                }
            }
            return "成功";
        }
        /// <summary>
        /// 时间戳转化为时间
        /// </summary>
        /// <param name="Seconds"></param>
        /// <returns></returns>
        private static DateTime GetDateTimeForSeconds(int Seconds)
        {
            // Seconds are added to the Unix epoch with an unspecified DateTimeKind. For example,
            // 7200 becomes the epoch plus two hours and 172800 the epoch plus two days.
            DateTime dt = new DateTime(1970, 1, 1);
            return dt.AddSeconds(Seconds);
        }
    }
    /// <summary>
    /// This is the receiver block of an order. Every field, mobile number and zip code included, is
    /// held as text.
    /// </summary>
    [Serializable]
    public class WeiXuanConsigneeInfo
    {
        public string receiverAddress { get; set; }
        public string receiverArea { get; set; }
        public string receiverCity { get; set; }
        public string receiverMobile { get; set; }
        public string receiverName { get; set; }
        public string receiverPhone { get; set; }
        public string receiverProvince { get; set; }
        public string receiverZip { get; set; }
    }

    /// <summary>
    /// Every field, prices and quantity included, is a string, so callers must parse any numbers
    /// themselves.
    /// </summary>
    [Serializable]
    public class WeiXuanItemDetailInfo
    {
        public string img { get; set; }

        public string imgUrl { get; set; }

        public string itemCode { get; set; }

        public string itemId { get; set; }

        public string itemOrderId { get; set; }

        public string nowPrice { get; set; }

        public string number { get; set; }

        public string orderStatus { get; set; }

        public string price { get; set; }

        public string refundStatus { get; set; }

        public string skuCode { get; set; }

        public string skuId { get; set; }

        public string title { get; set; }
    }

    /// <summary>
    /// Only number is typed as int; amounts, times and statuses stay strings. Items, consignee and
    /// promotions nest the other classes of this file.
    /// </summary>
    [Serializable]
    public class WeiXuanOrderInfo
    {
        public string buyerAccountId { get; set; }

        public string buyerName { get; set; }

        public string buyerUserId { get; set; }

        public string createdStr { get; set; }

        public string isRate { get; set; }

        public string buyerComment { get; set; }

        public string sellerComment { get; set; }

        public List<WeiXuanItemDetailInfo> itemOrderInfos { get; set; }

        public WeiXuanConsigneeInfo consigneeInfo { get; set; }

        public List<WeiXuanPromotion> promotionInfo { get; set; }

        public int number { get; set; }

        public string orderStatus { get; set; }

        public string orderTags { get; set; }

        public string payOrderId { get; set; }

        public string payTimeStr { get; set; }

        public string platformPromotionAmount { get; set; }

        public string promotionAmount { get; set; }

        public string receiveTimeStr { get; set; }

        public string sellerAccountId { get; set; }

        public string sellerName { get; set; }

        public string sellerUserId { get; set; }

        public string shipExpense { get; set; }

        public string shipExpressId { get; set; }

        public string shipExpressName { get; set; }

        public string shipTimeStr { get; set; }

        public string shipType { get; set; }

        public string shopOrderId { get; set; }

        public string shopOrderPrice { get; set; }

        public string shopOrderType { get; set; }

        public string shopPromotionAmount { get; set; }

        public string stageStatus { get; set; }
    }

    [Serializable]
    public class WeiXuanPromotion
    {
        public string PromoName { get; set; }

        public string PromoPrice { get; set; }
    }
}
