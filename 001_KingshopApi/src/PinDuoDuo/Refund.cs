/*
 * Downloads Pinduoduo after-sales (refund) records for one shop into the KS2_OnlineRefund table.
 * GetOnlineRefund starts from the last saved sync time, or 20 days back when none is stored, and
 * walks to now in 30-minute windows. It pages through each window with ApiClient.GetRefundList and
 * maps every refund into a row of an empty table shaped by the data layer. Download then updates
 * the status of matching existing refunds, saves the new rows and logs a summary. The sync time is
 * saved only after every window has been read without error.
 */
using System;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Kingshop.Api.PinDuoDuo
{
    public class Refund:IRefund
    {
        /// <summary>
        /// KS2_OnlineRefund数据层
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// KSCustomer信息
        /// </summary>
        private readonly KSCustomerEx KSCustomerEx;

        

        /// <summary>
        /// KS2_Options数据层
        /// </summary>
        private  KS2_Options dalKS2_Options = new KS2_Options();
        public Refund(KSCustomerEx ksCustomerEx)
        {
            this.KSCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 下载退款单
        /// </summary>
        /// <returns></returns>
        public ApiResult Download()
        {
            // Errors are caught here and reported through Code -1 and Msg instead of being
            // rethrown; the log is saved in the finally block either way.
            ApiResult result = new ApiResult();
            StringBuilder LogBuider = new StringBuilder();
            LogBuider.AppendLine($"{Utils.DateTimeNowString()}开始下载店铺{KSCustomerEx.KSCustomer_ID}拼多多平台退款单");
            try
            {
                DataTable dtOnlineRefund = GetOnlineRefund();
                // Runs before the row-count check, so it is called even when no refunds were
                // downloaded.
                _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dtOnlineRefund, KSCustomerEx.PlatformID); //把已同意，已完成的退款单的子单号对应的退款单置为退款完成
                int intSum = 0;
                if (dtOnlineRefund != null && dtOnlineRefund.Rows.Count > 0)
                {
                    _dalKS2_OnlineRefund.SaveOnlineRefund(dtOnlineRefund);
                    intSum = dtOnlineRefund.Rows.Count;
                }
                LogBuider.AppendLine($"[{Utils.DateTimeNowString()}]共下载{intSum}个退款单");
                result.Code = 1;
            }
            catch(Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                LogBuider.AppendFormat($"{Utils.DateTimeNowString()} 拼多多退款单下载异常");
                LogBuider.AppendLine(ex.Message);
                LogBuider.AppendLine(ex.StackTrace);
                
            }
            finally
            {
                Log.SaveLog(LogBuider.ToString());
            }
            return result;
        }

        private DataTable GetOnlineRefund()
        {
            // Starts from an empty table with the refund table's columns, so every row built below
            // has the columns SaveOnlineRefund expects.
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();

            ApiClient PddApi = new ApiClient(KSCustomerEx);
            string LastUpdateTime = dalKS2_Options.GetOptions(KSCustomerEx.KSCustomer_ID, EOptionsKey.PddRefundLast);//最后更新时间
            // dEnd is fixed here, before any request, so refunds updated while the download runs
            // fall into the next run's range.
            DateTime d = DateTime.Now.AddDays(-20);
            DateTime dEnd = DateTime.Now;
            bool isLastSaved = false;
            //判断是否是上次下载时间之后的数据
            if (!string.IsNullOrWhiteSpace(LastUpdateTime) && LastUpdateTime.ConvertToDateTime().HasValue)
            {
                // Backs off one minute from the saved time so this run's first window overlaps the
                // previous run instead of leaving a gap.
                d = LastUpdateTime.ConvertToDateTime().Value.AddMinutes(-1);
                isLastSaved = true;
            }

            // Example: a saved time of 10:00 and now 11:05 give windows 9:59–10:29, 10:29–10:59
            // and 10:59–11:29; the last window may end after dEnd.
            while (d <= dEnd)//拼多多最大只允许获取30分钟内的数据
            {
                int pageIndex = 1;
                int pageSize = 30;
                var totalCount = int.MaxValue;
                DateTime dNext = d.AddMinutes(30);//拼多多最大只允许获取30分钟内的数据
                // Stops once the pages read cover the total. Example: with a total of 75 and a page
                // size of 30, pages 1 to 3 are read.
                while ((pageIndex - 1) * pageSize < totalCount)
                {
                    // The window bounds go as Unix timestamps from ConvertTimeStamp; the first two
                    // arguments are always 1 and 3.
                    string result = PddApi.GetRefundList(1, 3, d.ConvertTimeStamp(), dNext.ConvertTimeStamp(), pageIndex, pageSize);
                    var jsonObj = JsonConvert.DeserializeObject<JObject>(result);
                    try
                    {
                        // error_response marks a call-level failure; it is logged with the raw
                        // reply here, then logged again by the catch below before being rethrown.
                        if (jsonObj["error_response"] != null)
                        {
                            Log.SaveLog("下载退款退货单异常,异常返回信息：" + result);
                            throw new Exception($"下载退款退货单异常{jsonObj["error_response"]["error_code"].ConvertToString()}{jsonObj["error_response"]["error_msg"].ConvertToString()}");

                        }
                        if (jsonObj["refund_increment_get_response"]["error_code"].ConvertToInt() != 0)
                        {
                            throw new Exception(
                                $"error_code:{jsonObj["refund_increment_get_response"]["error_code"].ConvertToString()};" +
                                $"error_msg:{jsonObj["refund_increment_get_response"]["error_msg"].ConvertToString()};" +
                                $"sub_code:{jsonObj["refund_increment_get_response"]["sub_code"].ConvertToString()};" +
                                $"sub_msg:{jsonObj["refund_increment_get_response"]["sub_msg"].ConvertToString()};");
                        }
                        // A total of zero ends this window at once, so no empty page is processed.
                        totalCount = jsonObj["refund_increment_get_response"]?["total_count"].ConvertToInt() ?? 0;
                        if (totalCount == 0)
                        {
                            break;
                        }
                        // Each refund becomes one row, with numeric and date fields converted
                        // through ConvertToInt, ConvertToDecimal and ConvertToDateTime.
                        jsonObj["refund_increment_get_response"]["refund_list"].ToList().ForEach(x =>
                        {
                            DataRow drOnlineRefund = dtOnlineRefund.NewRow();
                            drOnlineRefund["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                            drOnlineRefund["Status"] = x["after_sales_status"].ConvertToString();
                            drOnlineRefund["CompanyName"] = x["shipping_name"]?.ToString();//发货物流公司
                            drOnlineRefund["Reason"] = x["after_sale_reason"]?.ToString();
                            drOnlineRefund["Created"] = x["created_time"].ToString().ConvertToDateTime();//申请时间
                            drOnlineRefund["Barcode"] = x["outer_id"]?.ToString();//外部系统商品编码（商家商品编码）
                            drOnlineRefund["Num"] = x["goods_number"].ToString().ConvertToInt();//商品数量
                            drOnlineRefund["Price"] = x["goods_price"].ToString().ConvertToDecimal();//商品售价（元）
                            drOnlineRefund["RefundId"] = x["id"]?.ToString();//售后编号
                            drOnlineRefund["TotalFee"] = x["order_amount"].ToString().ConvertToDecimal();//总金额
                            drOnlineRefund["EOrderID"] = x["order_sn"]?.ToString();//订单编号
                            drOnlineRefund["RefundFee"] = x["refund_amount"].ToString().ConvertToDecimal();//退款金额
                            drOnlineRefund["SkuId"] = x["sku_id"]?.ToString();//sku_id
                            drOnlineRefund["ExpressNo"] = x["tracking_number"]?.ToString();//发货物流单
                            drOnlineRefund["Modified"] = x["updated_time"].ToString().ConvertToDateTime();//更新时间
                            // The goods key is the order number followed by the sku id; for
                            // example "A1" and "99" give "A199".
                            drOnlineRefund["EOrderGoodsID"] = x["order_sn"]?.ToString() + x["sku_id"]?.ToString();
                            dtOnlineRefund.Rows.Add(drOnlineRefund);
                        });
                        // The page number advances only after a page has been parsed and mapped.
                        pageIndex++;
                    }
                    catch (Exception ex)
                    {
                        Log.SaveLog("退款单json解析异常:"+ ex.Message+",JSON信息:"+result);
                        // Any failure ends the whole download, so the sync time below is not saved
                        // and the next run fetches the same range again.
                        throw ex;
                    }
                }

                d = dNext;
            }
            // Stores the fixed end time dEnd, not the time the loop finished.
            dalKS2_Options.SaveOptions(KSCustomerEx.KSCustomer_ID, EOptionsKey.PddRefundLast, dEnd.ToString("yyyy-MM-dd HH:mm:ss"));
            return dtOnlineRefund;
        }
        /// <summary>
        /// 售后状态枚举 2待商家处理 10退款成功 13退款关闭
        /// </summary>
        public enum PDDRefundStatus
        {
            /// <summary>
            /// 2
            /// </summary>
            WAIT_SELLER_AGREE = 2,
            /// <summary>
            /// 10
            /// </summary>
            SUCCESS = 10,
            /// <summary>
            /// 13
            /// </summary>
            CLOSED = 13
        }
    }
}
