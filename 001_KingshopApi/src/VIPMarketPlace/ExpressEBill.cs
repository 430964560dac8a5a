/*
 * Cancels the marketplace e-waybill attached to a retail order. It loads the waybill row for the
 * order, picks the carrier code and the shop whose settings apply, and reads that shop's
 * marketplace credentials, sender address and sender contact. With these it builds an ApiClient
 * for platform 35 and calls its CancelWayBill, copying a negative result into the returned
 * ApiResult.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Data;
using System.Linq;
using vipapis.marketplace.delivery;

namespace Kingshop.Api.VIPMarketPlace
{
    public class ExpressEBill
    {
        private readonly Kingshop.Dal.KS2_Customer _dalKS2_Customer = new Kingshop.Dal.KS2_Customer();

        /// <summary>
        /// 取消唯品会MarketPlace电子面单
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <param name="UserNo"></param>
        /// <returns></returns>
        public Kingshop.Entity.ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            // When no waybill row exists, this default ApiResult is returned untouched, so having
            // nothing to cancel is not treated as an error here.
            ApiResult result = new ApiResult();
            Kingshop.Dal.KS2_ExpressEBill dalKS2_ExpressEBill = new KS2_ExpressEBill();
            DataTable dt = dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0)
            {
                return result;
            }
            // CpCode is replaced by ExpressEBillCpCode whenever the latter is non-empty.
            string CpCode = dt.Rows[0]["CpCode"].ToString();
            string ExpressEBillCpCode = CommonExtend.ConvertService.ConvertToString(dt.Rows[0]["ExpressEBillCpCode"]);
            if (!string.IsNullOrEmpty(ExpressEBillCpCode))
            {
                CpCode = ExpressEBillCpCode;
            }
            string EOrderID = dt.Rows[0]["EOrderID"].ToString();
            string ExpressNo = dt.Rows[0]["ExpressNo"].ToString();
            string KSCustomer_Id = dt.Rows[0]["KSCustomer_Id"].ToString();
            // ApplyKSCustomer_ID is read only if the column exists. After trimming trailing
            // spaces, a non-empty value replaces the shop id, which then decides the credentials,
            // sender address and contact used below.
            if (dt.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string ApplyKSCustomer_ID = dt.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if ((ApplyKSCustomer_ID.Length > 0))
                {
                    KSCustomer_Id = ApplyKSCustomer_ID;
                }
            }
            // The platform number 35 and the setting name are passed to the lookup as they stand.
            // No matching shop ends the call with -1.
            DataTable tbl = this._dalKS2_Customer.GetWaybillKS2Customer(KSCustomer_Id,35, "KS2_ISOpenVIPMarketPlaceExpressEBill");
            if (tbl == null || tbl.Rows.Count == 0)
            {
                result.Code = -1;
                result.Msg = "未设置开启唯品会MP电子面单的店铺";
                return result;
            }
            // The sender address is the first waybill address matching shop, carrier code and
            // ShippingBranchCode. Single quotes in each value are doubled before being embedded in
            // the SQL text.
            string fromAddr = CommonExtend.ConvertService.ConvertToString(Torvoza.Common.Dal.Commons.GetScalar("SELECT TOP 1 A.[Address] from KS2_WaybillAddress A WHERE A.KSCustomer_ID = '" + KSCustomer_Id.Replace("'", "''") + "' AND A.CpCode = '" + CpCode.Replace("'", "''") + "' AND A.BranchCode = '" + dt.Rows[0]["ShippingBranchCode"].ToString().Replace("'", "''") + "'"));
            DataRow row = Torvoza.Common.Dal.Commons.GetTableData("KS2_Customer", "SendPerson,SendMobile"," AND KSCustomer_Id = '"+ KSCustomer_Id.Replace("'", "''") + "'").Tables[0].Rows[0];
            string AppKey = tbl.Rows[0]["AppKey"].ToString().TrimEnd();
            string AppSecret = tbl.Rows[0]["AppSecret"].ToString().TrimEnd();
            string SessionKey = tbl.Rows[0]["SessionKey"].ToString().TrimEnd();
            string SellerNo = tbl.Rows[0]["SellerNo"].ToString().TrimEnd();
            string RealUserId = tbl.Rows[0]["RealUserId"].ToString().TrimEnd();
            // The client is built from the waybill shop's trimmed credentials with PlatformID 35,
            // so its constructor looks up the API URL for that platform id.
            ApiClient apiClient = new ApiClient(new KSCustomerEx
            {
                AppKey = AppKey,
                AppSecret = AppSecret,
                SessionKey = SessionKey,
                SellerNo = SellerNo,
                RealUserId = RealUserId,
                PlatformID = 35
            });
            // The carrier code goes in as the logistics id, and the shop's sender person, mobile
            // and address fill the name, phone and address fields.
            Torvoza.Core.Result responseresult = apiClient.CancelWayBill(retailOrderID,EOrderID,CpCode,ExpressNo, row["SendPerson"].ToString(), row["SendMobile"].ToString(), fromAddr);

            // Only a negative code is copied over; a successful cancel returns the default
            // ApiResult.
            if (responseresult.Code < 0)
            {
                result.Code = responseresult.Code;
                result.Msg =responseresult.Message;
            }
            return result;
        }
    }
}
