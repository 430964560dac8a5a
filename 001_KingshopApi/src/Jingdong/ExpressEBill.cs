/*
 * Cancels the electronic-waybill binding for one retail order. UnBindAlphaWayBill looks up the
 * order's express record and reads the customer ID and carrier code from its first row. It then
 * loads key values for that customer and calls UnBind, which builds an ApiClient from the stored
 * customer record and forwards the call. Success returns Code 0. An exception returns Code -1 with
 * the order ID prefixed to the message, and an order with no express record returns Code -1 with
 * an empty message.
 */
using Kingshop.Dal;
using System;

namespace Kingshop.Api.Jingdong
{
    public class ExpressEBill
    {
        public Kingshop.Entity.ApiResult UnBindAlphaWayBill(string userNo, string retailOrderID)
        {
            Kingshop.Entity.ApiResult result = new Kingshop.Entity.ApiResult() { Code = -1, Msg = "" };
            string appKey = "";
            string appSecret = "";
            string sessionKey = "";
            string strExpressNo = "";
            string customer_ExpressAccount = "";
            // The lookup takes a one-column table of order IDs, so a single row is filled to query
            // this one order.
            System.Data.DataTable dtOrder = new System.Data.DataTable();
            dtOrder.Columns.Add("RetailOrderID", typeof(string));
            dtOrder.Rows.Add(retailOrderID);

            Kingshop.Dal.KS2_ExpressEBill dalKs2_ExpressEBill = new Kingshop.Dal.KS2_ExpressEBill();
            Kingshop.Dal.KS2_Customer dalcust = new Kingshop.Dal.KS2_Customer();
            System.Data.DataTable dtOrderSend = dalKs2_ExpressEBill.SelectExpressInfoByOrderID(dtOrder);
            if (dtOrderSend != null && dtOrderSend.Rows.Count > 0)
            {
                try
                {
                    System.Data.DataRow row = dtOrderSend.Rows[0];
                    string ksCustomer_ID = CommonExtend.ConvertService.ConvertToString(row["KSCustomer_ID"]);
                    string cpCode = CommonExtend.ConvertService.ConvertToString(row["JDCpCode"]);

                    // Fills appKey, appSecret and sessionKey by ref for this customer; UnBind then
                    // passes these keys to the API client.
                    dalcust.GetAlphaWaybillKey(ksCustomer_ID, ref appKey, ref appSecret, ref sessionKey, ref strExpressNo, ref customer_ExpressAccount);
                    string extOrderId = "";
                    extOrderId = retailOrderID;
                    // The retail order ID itself serves as the external order ID.
                    this.UnBind(userNo, appKey, appSecret, sessionKey, ksCustomer_ID, cpCode, extOrderId);
                    result.Code = 0;
                    return result;
                }
                catch (Exception ex)
                {
                    result.Code = -1;
                    result.Msg = retailOrderID + ex.Message;
                }
            }
            return result;
        }
        public void UnBind(string userNo, string appKey, string appSecret, string sessionKey, string ksCustomerID, string providerCode, string Orderid)
        {
            ApiClient apiClient = CreateJingDongApiClient(ksCustomerID);
            apiClient.UnBind(Orderid, providerCode, userNo, appKey, appSecret, sessionKey);
        }

        /// <summary>
        /// Builds a new ApiClient on each call from the customer record loaded by ID.
        /// </summary>
        public ApiClient CreateJingDongApiClient(string ksCustomer_ID)
        {
            Kingshop.Dal.KS2_Customer ks2BllCust = new KS2_Customer();
            Kingshop.Entity.KSCustomerEx ks2modelCust = ks2BllCust.GetKS2Customer(ksCustomer_ID);

            return new ApiClient(ks2modelCust);
        }

    }
}
