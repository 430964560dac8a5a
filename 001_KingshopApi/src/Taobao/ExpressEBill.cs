/*
 * Cancels an electronic waybill through the Taobao open platform, starting either from a retail
 * order ID or from a carrier code and waybill number. CaiNiao_CancelWayCode reads the order's
 * carrier, express number and shop from the database and applies two overrides. It then hands off
 * to CaiNiao_CancelWayBill, which loads the credentials of the shop set up for the waybill
 * service, calls the cancel API and parses its XML reply. On the cancel path, Code 0 means success
 * and -1 means failure.
 */
using System;
using System.Data;

using Kingshop.Entity;
using Kingshop.Dal;
using Torvoza.Kingshop.Api.TaoBao;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using CommonExtend;

namespace Kingshop.Api.Taobao
{
    /// <summary>
    /// 电子面单
    /// </summary>
    public class ExpressEBill
    {
        /// <summary>
        /// 菜鸟电子面单取消
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <returns></returns>
        public ApiResult CaiNiao_CancelWayCode(string RetailOrderID)
        {
            KS2_ExpressEBill exbll = new KS2_ExpressEBill();
            DataTable dt = exbll.CancelByOrderID(RetailOrderID);
            // CancelByOrderID's first row supplies the carrier, express number and shop. A null or
            // empty table returns a default ApiResult without any platform call.
            if (dt == null || dt.Rows.Count == 0) return new ApiResult();
            string Cp_code = dt.Rows[0]["CpCode"].ToString();
            string emsCpCode = ConvertService.ConvertToString(dt.Rows[0]["ExpressEBillCpCode"]);
            // A non-empty ExpressEBillCpCode takes precedence over the order's CpCode. For
            // example, CpCode "A" with ExpressEBillCpCode "B" cancels under "B".
            if (!string.IsNullOrEmpty(emsCpCode))
            {
                Cp_code = emsCpCode;
            }

            string Waybill_Code = dt.Rows[0]["ExpressNo"].ToString();

            string ksCustomer_id = dt.Rows[0]["KSCustomer_Id"].ToString();
            // The shop whose credentials are used defaults to KSCustomer_Id. When the table has an
            // ApplyKSCustomer_ID column whose value is non-blank after TrimEnd, that shop is used
            // instead. The column check lets this work when the query omits that column.
            if (dt.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string ApplyKSCustomer_ID = dt.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (ApplyKSCustomer_ID.Length > 0)
                {
                    ksCustomer_id = ApplyKSCustomer_ID;
                }
            }
            return CaiNiao_CancelWayBill(Cp_code, Waybill_Code, ksCustomer_id);
        }

        /// <summary>
        /// 菜鸟取消电子面单
        /// </summary>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybillCode">物流编号</param>
        /// <param name="Customer_Id">客户平台ID</param>
        /// <returns></returns>
        public ApiResult CaiNiao_CancelWayBill(string cpCode, string waybillCode, string Customer_Id)
        {
            ApiResult Res = new ApiResult();
            try
            {
                KS2_Customer BLLCustomer = new KS2_Customer();
                // Loads the shop settings for this customer. Without a row there are no
                // credentials, so the call fails with -1 before reaching the platform.
                DataTable dtSetCustomer = BLLCustomer.GetWaybillKS2Customer(Customer_Id, 1, "KS2_EExpressNo");
                if (dtSetCustomer == null || dtSetCustomer.Rows.Count == 0)
                {
                    Res.Code = -1;
                    Res.Msg = "未设置开启淘宝电子面单的店铺";
                    return Res;
                }
                string AppKey = dtSetCustomer.Rows[0]["AppKey"].ToString().TrimEnd();
                string AppSecret = dtSetCustomer.Rows[0]["AppSecret"].ToString().TrimEnd();
                string SessionKey = dtSetCustomer.Rows[0]["SessionKey"].ToString().TrimEnd();
                string sellerNo = dtSetCustomer.Rows[0]["SellerNo"].ToString().TrimEnd();
                string realUserId = dtSetCustomer.Rows[0]["RealUserId"].ToString().TrimEnd();
                // Trailing spaces are removed from each credential before the client is built with
                // PlatformID 1.
                ApiClient ApiClient = new ApiClient(new KSCustomerEx { AppKey = AppKey, AppSecret = AppSecret, SessionKey = SessionKey, SellerNo = sellerNo, RealUserId = realUserId, PlatformID = 1 });

                ResultString result = ApiClient.CancelWayCode(sellerNo, cpCode, waybillCode, SessionKey);

                // The raw reply is parsed as XML. CancelResult true gives Code 0; anything else
                // gives -1 with no message.
                Top.Api.Response.CainiaoWaybillIiCancelResponse response = new Top.Api.Parser.TopXmlParser<Top.Api.Response.CainiaoWaybillIiCancelResponse>().Parse(result.Result);

                Res.Code = response.CancelResult ? 0 : -1;
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error or a missing column, is logged and turned
                // into Code -1 with the message produced by ErrorProcess.
                Log.SaveLog("ExpressEBill.CaiNiao_CancelWayBill", ex.Message);
                string Msg = Torvoza.Kingshop.Api.Common.Common.ErrorProcess(ex.Message);
                Res.Code = -1;
                Res.Msg = Msg;
            }
            return Res;
        }
    }
}
