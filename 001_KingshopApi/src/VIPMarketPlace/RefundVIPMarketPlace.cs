/*
 * Downloads after-sale return records for one shop from the marketplace platform and saves them as
 * online refund rows. Download wraps GetOnlineRefund, which pages through the last 20 days of
 * after-sale orders. For each return-type order it fetches the detail and the SKUs, filling a
 * table shaped like the KS2_OnlineRefund storage. Download then saves that table in one call and
 * writes a timestamped log. Both methods use the ApiClient and DAL instance created per object
 * from the shop's KSCustomerEx.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Text;
using vipapis.marketplace;
using System.Data;
using vipapis.marketplace.product;
using vipapis.marketplace.asc;
using vipapis.marketplace.inventory;

namespace Kingshop.Api.VIPMarketPlace
{
    /// <summary>
    /// 唯品会MP平台退款单API
    /// </summary>
    public class RefundVIPMarketPlace : IRefund
    {
        /// <summary>
        /// 店铺信息
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// 订单
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// 数据层：电商退款信息
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// 构造函数
        /// </summary>
        public RefundVIPMarketPlace(KSCustomerEx ksCustomerEx)
        {
            // The shop record supplies both the API client's credentials and the KSCustomer_ID
            // stamped on every downloaded row.
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 提供电商退款下载接口服务
        /// </summary>
        /// <returns></returns>
        public ApiResult Download()
        {
            // Code 1 means success and -1 means an exception. The log text built in sb is saved in
            // finally whatever the outcome.
            ApiResult result = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]唯品会MarketPlace平台退款单", CommonExtend.Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                DataTable dtOnlineRefund = GetOnlineRefund();
                int num = 0;
                // Saving is skipped when nothing was downloaded, and num stays 0. Otherwise num
                // counts product rows, not after-sale orders.
                if (dtOnlineRefund != null && dtOnlineRefund.Rows.Count > 0)
                {
                    _dalKS2_OnlineRefund.SaveOnlineRefund(dtOnlineRefund);
                    num = dtOnlineRefund.Rows.Count;
                }
                sb.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), num));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// 构造退款单列表数据结构:KS2_OnlineRefund对应的表结构
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineRefund()
        {
            // Starts from an empty table with the storage schema, so rows can be filled by column
            // name and saved as-is.
            DataTable dt = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            // The window is always the last 20 days up to now, so repeated runs fetch the same
            // records again while they stay within that window.
            DateTime startDate = DateTime.Now.AddDays(-20.0);
            DateTime endDate = DateTime.Now;
            int currentPage = 1;
            int pageSize = 50;
            bool hasNext = false;
            do
            {
                // Each page asks for 50 records. hasNext and currentPage are updated before the
                // page is processed, and the loop stops after a page whose has_next is false or
                // null.
                vipapis.marketplace.asc.GetAscsResponse response = _apiClient.GetAscs(startDate, endDate, "", currentPage, pageSize);
                // A null response or a null list ends the download early, but the rows already
                // gathered from earlier pages are still returned.
                if (response == null)
                {
                    return dt;
                }
                if (response.GetHas_next() != null && response.GetHas_next().Value)
                {
                    hasNext = true;
                    currentPage++;
                }
                else
                {
                    hasNext = false;
                }
                List<Asc> ascs = response.GetAscs();
                if (ascs == null)
                {
                    return dt;
                }
                foreach (Asc a in ascs)
                {
                    // Only after-sale orders with a brief, a non-empty number and type 1 are
                    // expanded; all others are skipped.
                    if (a.GetAsc_brief() == null
                        || string.IsNullOrEmpty(a.GetAsc_brief().GetAsc_sn())
                        || (a.GetAsc_brief().GetAsc_type() == null || a.GetAsc_brief().GetAsc_type() != 1))
                    {
                        continue;
                    }
                    // Each kept order costs one detail call, plus one SKU lookup per product in
                    // it.
                    GetAscInfoResponse info = _apiClient.GetAscInfo(a.GetAsc_brief().GetAsc_sn());
                    TransportInfo transport = info.GetTransport_info();
                    AscBrief brief = info.GetAsc_brief();
                    List<AscProduct> products = info.GetAsc_products();
                    if (products != null && products.Count > 0)
                    {
                        foreach (AscProduct product in products)
                        {
                            DataRow row = dt.NewRow();
                            row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                            row["RefundId"] = product.GetAsc_product_id();
                            row["EOrderID"] = brief.GetOrder_id();
                            row["Num"] = product.GetQuantity();
                            row["SkuId"] = product.GetSku_id();
                            // When the SKU lookup returns null, BarCode and EOrderGoodsID stay
                            // unset. Otherwise EOrderGoodsID is "vipmp" + order ID + outer SKU ID;
                            // for example, order 1001 with SKU X9 gives vipmp1001X9.
                            SkuDetail temp = _apiClient.GetSkuById(product.GetSku_id());
                            if (temp != null)
                            {
                                row["BarCode"] = temp.GetOuter_sku_id();
                                row["EOrderGoodsID"] = "vipmp" + brief.GetOrder_id() + temp.GetOuter_sku_id();
                            }
                            row["Status"] = product.GetAsc_product_status();
                            // Created and Modified both take the after-sale time.
                            row["Created"] = ConvertService.ConvertToDateTime(brief.GetAsc_time());
                            row["Modified"] = ConvertService.ConvertToDateTime(brief.GetAsc_time());
                            // RefundFee is the unit price times the quantity, e.g. 12.50 × 3 =
                            // 37.50.
                            row["RefundFee"] = ConvertService.ConvertToDecimal(product.GetPrice()) * ConvertService.ConvertToInt(product.GetQuantity());
                            if (transport != null)
                            {
                                // CompanyName joins the carrier code and carrier name with no
                                // separator.
                                row["CompanyName"] = transport.GetCarriers_code() + transport.GetCarrier();
                                row["ExpressNo"] = transport.GetTransport_no();
                            }
                            row["Reason"] = info.GetReturn_reason();
                            row["Description"] = info.GetRemark();
                            dt.Rows.Add(row);
                        }
                    }
                }
            } while (hasNext);
            return dt;
        }
    }
}
