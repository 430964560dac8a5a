/*
 * Adds Taobao authorization checks and two JSON-route wrappers to ApiClient. A customer counts as
 * expired by comparing its session expiry, minus an offset in days, with the current time. Each
 * wrapper reports the platform API name before sending its payload through GetResultString.
 */
using System;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Torvoza.Json;
using CommonExtend;
using Top.Api.Util;

namespace Kingshop.Api.Taobao
{
    partial class ApiClient
    {
        private static bool IsAuthorizationExpired_TAOBAO(Kingshop.Entity.KSCustomerEx kSCustomerEx, double offsetDay = 1)
        {
            // An empty customer id counts as expired, while a missing expiry date counts as never
            // expiring.
            if (string.IsNullOrEmpty(kSCustomerEx.KSCustomer_ID)) return true;
            if (!kSCustomerEx.SessionKeyOverdue.HasValue) return false;
            // Expiry is reached once now is offsetDay or less before the expiry time. With expiry
            // at 12:00 and offsetDay 1, 11:59 the day before passes and 12:00 that day fails.
            if (kSCustomerEx.SessionKeyOverdue.Value.AddDays(-offsetDay) > DateTime.Now) return false;
            return true;
        }

        private static void ThrowIsAuthorizationExpired_TAOBAO(Kingshop.Entity.KSCustomerEx kSCustomerEx, double offsetDay = 1)
        {
            if (IsAuthorizationExpired_TAOBAO(kSCustomerEx, offsetDay))
            {
                throw new Exception("[" + kSCustomerEx.KSCustomer_ID + "]授权已过期，请重新授权");
            }
        }

        /// <summary>
        /// 获取商品促销规则
        /// </summary>
        /// <param name="ItemId">商品ID</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString GetGoodPromotionRule(string ItemId, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.item.promotion.rule.get");
            return GetResultString("Stock.GetGoodPromotionRule", new { ItemId, SessionKey });
        }

        /// <summary>
        /// 云栈-取消获取电子面单号
        /// </summary>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybillCode">要取消的运单号，可以使用”API-获取物流服务商电子面单信息“的返回的运单号</param>
        /// <param name="SessionKey"></param>
        /// <returns></returns>
        public ResultString CancelWayCode(string sellerNo, string cpCode, string waybillCode, string SessionKey)
        {
            // Reports under the sellerNo argument, not under the stored customer's SellerNo.
            Tool.CallApiSuccess(sellerNo, _platformName, "cainiao.waybill.ii.cancel");
            return GetResultString("ExpressEBill.WayBillIiCancel", new { SessionKey, cpCode, waybillCode });
        }
    }
}
