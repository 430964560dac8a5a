/*
 * Cancels an AiKuCun electronic waybill for a retail order. It reads the bill row recorded for the
 * order and takes the carrier code, preferring ExpressEBillCpCode when present. It also takes the
 * shop, preferring ApplyKSCustomer_ID when present. It then resolves the shop configured for
 * AiKuCun e-bills and asks ApiClient2 to cancel the waybill. The reply is mapped onto an ApiResult
 * that keeps its defaults on success.
 */
using System;
using System.Linq;
using System.Data;
using Kingshop.Entity;
using Kingshop.Dal;
using Torvoza.Kingshop.Api.AiKuCun;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.AiKuCun
{
    public class ExpressEBill
    {
        /// <summary>
        /// Platform ID passed to the customer lookup to find the shop set up for AiKuCun e-bills.
        /// </summary>
        private readonly int PlatformID = 30;//爱库存的ID
        private readonly KS2_Customer _dalKS2_Customer = new KS2_Customer();
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        //取消电子面单
        public Kingshop.Entity.ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            Kingshop.Entity.ApiResult objApiResult = new Kingshop.Entity.ApiResult();

            DataTable dtKS2_ExpressEBill = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            // When no bill row exists, the method returns a fresh ApiResult unchanged, so a
            // missing bill is not reported as an error.
            if (dtKS2_ExpressEBill == null || dtKS2_ExpressEBill.Rows.Count == 0)
            {
                return objApiResult;
            }

            string CpCode = dtKS2_ExpressEBill.Rows[0]["CpCode"].ToString();
            var CpCodeEBill = CommonExtend.ConvertService.ConvertToString(dtKS2_ExpressEBill.Rows[0]["ExpressEBillCpCode"]);
            // A non-empty ExpressEBillCpCode overrides the plain CpCode as the carrier code sent
            // for cancellation.
            if (!string.IsNullOrEmpty(CpCodeEBill))
            {
                CpCode = CpCodeEBill;
            }
            string eOrderID = dtKS2_ExpressEBill.Rows[0]["EOrderID"].ToString();
            string ExpressNo = dtKS2_ExpressEBill.Rows[0]["ExpressNo"].ToString();
            string shopID = dtKS2_ExpressEBill.Rows[0]["KSCustomer_Id"].ToString();
            // The column is optional; when present and non-blank after TrimEnd, it names the shop
            // that applied for the bill.
            if (dtKS2_ExpressEBill.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string ApplyKSCustomer_ID = dtKS2_ExpressEBill.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (ApplyKSCustomer_ID.Length > 0)
                {
                    shopID = ApplyKSCustomer_ID;
                }
            }

            DataTable dtCustomer = _dalKS2_Customer.GetWaybillKS2Customer(shopID, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
            if (dtCustomer == null || dtCustomer.Rows.Count == 0)
            {
                objApiResult.Code = -1;
                objApiResult.Msg = "未设置开爱库存电子面单的店铺";
                return objApiResult;
            }
            // The shop ID from the configured customer row replaces the earlier one, and
            // ApiClient2 is built from this ID alone.
            shopID = dtCustomer.Rows[0]["KSCustomer_Id"].ToString().TrimEnd();
            string appkey = dtCustomer.Rows[0]["AppKey"].ToString().TrimEnd();
            string appSecret = dtCustomer.Rows[0]["AppSecret"].ToString().TrimEnd();
            string sessionkey = dtCustomer.Rows[0]["SessionKey"].ToString().TrimEnd();
            string sellerno = dtCustomer.Rows[0]["SellerNo"].ToString().TrimEnd();
            string realUserId = dtCustomer.Rows[0]["RealUserId"].ToString().TrimEnd();


            //创建客户端
            var client = new ApiClient2(shopID);

            //  取消面单
            var response = client.CancelWayBillByAiKuCun(CpCode, ExpressNo);
            // Success requires all three checks: code "00000", message "成功" and success true. Any
            // mismatch yields -1 with the platform's code and message.
            if (response.code != "00000" || response.message != "成功" || !response.success)
            {
                objApiResult.Code = -1;
                objApiResult.Msg = "取消失败；" + "异常编码:" + (response.code) + " 异常详情:" + response.message;
            }

            return objApiResult;
        }
    }
}
