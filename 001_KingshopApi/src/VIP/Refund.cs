/*
 * Downloads VIP return-to-vendor orders for one shop and stores them. Download picks a time window
 * from a saved option. GetOnlineRefund then pages through the platform for each send warehouse and
 * fills the header and goods tables of an empty DataSet. GetRefundOrderDetail adds the goods lines
 * and has FillPrice price them in batches per PO. Goods rows then get style data from
 * OrderProcessVIP's barcode cache before the DataSet is saved. The window's end is stored as the
 * next start only when no warehouse failed, so a failed window is fetched again on the next run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using vipapis.delivery;
using Warehouse = vipapis.common.Warehouse;

namespace Kingshop.Api.VIP
{
    public class Refund : Kingshop.IApi.IRefund
    {
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Used only to fill the goods style columns; its barcode cache lives as long as this
        /// object.
        /// </summary>
        private readonly OrderProcessVIP _orderProcess;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        private KS2_Options dalKS2_Options = new KS2_Options();

        public Refund(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessVIP(ksCustomerEx);
        }

        public ApiResult Download()
        {
            ApiResult result = new ApiResult();
            StringBuilder strLog = new StringBuilder();
            try
            {
                DataSet postOffice;

                int downloadCount;
                bool allWarehouses;

                // The window starts at the end of the last fully successful run, or three days
                // back when no time is stored. For example, a 10:00 run with no option covers the
                // three days up to 10:00.
                string timeFrom = dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2PackageVIPLastStartTime);
                if (string.IsNullOrWhiteSpace(timeFrom))
                {
                    timeFrom = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss");
                }
                string timeTo = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                strLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]VIP平台退款单,开始时间：{2} 结束时间:{3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom, timeTo));

                postOffice = GetOnlineRefund(timeFrom, timeTo, out allWarehouses);
                downloadCount = 0;
                // Nothing is filled or saved when no header row was collected.
                if (postOffice != null && postOffice.Tables["JItReturnInfo"].Rows.Count > 0)
                {
                    ///填充退货货品的款式等信息
                    _orderProcess.FillBarcodeInfo(postOffice.Tables["JItReturnInfoGoods"]);
                    //保存到数据库
                    try
                    {
                        _dalKS2_OnlineRefund.SaveJitRefundOrder(postOffice);
                    }
                    finally
                    {
                        // CreateRenotice runs even when saving throws. That exception then reaches
                        // the outer catch, Code becomes -1, and the window end is not stored.
                        _dalKS2_OnlineRefund.CreateRenotice(_ksCustomerEx.KSCustomer_ID);
                    }
                    downloadCount = postOffice.Tables["JItReturnInfo"].Rows.Count;
                }
                strLog.AppendLine(string.Format("[{0}]共下载{1}个退供单", Utils.DateTimeNowString(), downloadCount));

                // Not saved after a per-warehouse failure, which GetOnlineRefund logs and
                // reports through allWarehouses, so the window is retried for every warehouse.
                if (allWarehouses)
                {
                    dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2PackageVIPLastStartTime, timeTo);
                }

                // Code 1 means the run finished, even when some warehouses failed and were only
                // logged.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                strLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                strLog.AppendLine(ex.Message);
                strLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                strLog.AppendLine();
                strLog.AppendLine();
                // The log is written once per run, whether it succeeded or failed.
                Log.SaveLog(strLog.ToString());
            }
            return result;
        }


        /// <summary>
        /// Collects refunds from every send warehouse into one DataSet whose schema comes from the
        /// data layer. A warehouse code that Enum.TryParse cannot read as a Warehouse value is
        /// skipped without clearing allWarehouses. An exception for one warehouse is logged, clears
        /// allWarehouses and moves on to the next warehouse, keeping the rows already added.
        /// </summary>
        private DataSet GetOnlineRefund(string timeFrom, string timeTo, out bool allWarehouses)
        {
            allWarehouses = true;
            DataSet result = _dalKS2_OnlineRefund.GetJITOnlinRefundEmpty();

            DataTable dtSendWare = _dalKS2_OnlineRefund.GetAllSendWareHouse();

            var dtRefundOrder = result.Tables["JItReturnInfo"];

            foreach (DataRow drSendWare in dtSendWare.Rows)
            {
                string sendWareCode = ConvertService.ConvertToString(drSendWare["SendWareCode"]);

                Warehouse warehouse;
                if (!Enum.TryParse(sendWareCode, out warehouse))
                {
                    continue;
                }

                try
                {
                    var size = 60;
                    //计算页数
                    var totalPageSize = _apiClient.GetRefundOrderList(warehouse, timeFrom, timeTo, 1, 1).GetTotal() ?? 0;
                    var pageCount = totalPageSize % size == 0 ? totalPageSize / size : (totalPageSize / size) + 1;
                    // Pages are fetched from the last down to the first.
                    while (pageCount > 0)
                    {
                        vipapis.vreturn.GetReturnInfoResponse refundResponse = _apiClient.GetRefundOrderList(warehouse, timeFrom, timeTo, pageCount, size);
                        foreach (var refund in refundResponse.GetReturnInfos())
                        {
                            //主单信息
                            DataRow drv = dtRefundOrder.NewRow();

                            drv["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                            drv["VendorID"] = _ksCustomerEx.MarketID;
                            drv["ReturnSn"] = refund.GetReturn_sn();
                            drv["WarehouseCode"] = refund.GetWarehouse();
                            drv["ReturnType"] = refund.GetReturn_type();
                            drv["PayType"] = refund.GetPay_type();
                            drv["Consignee"] = refund.GetConsignee();
                            drv["Country"] = refund.GetCountry();
                            drv["State"] = refund.GetState();
                            drv["City"] = refund.GetCity();
                            drv["Region"] = refund.GetRegion();
                            drv["Town"] = refund.GetTown();
                            drv["Address"] = refund.GetAddress();
                            drv["PostCode"] = refund.GetPostcode();
                            drv["Telephone"] = refund.GetTelephone();
                            drv["Mobile"] = refund.GetMobile();
                            drv["ToEmail"] = refund.GetTo_email();
                            drv["CcEmail"] = refund.GetCc_email();
                            drv["SelfReference"] = refund.GetSelf_reference();
                            // A header row is kept only when the detail call reports goods.
                            // Otherwise the return is logged and dropped, although its detail
                            // fetch has already run.
                            bool success = GetRefundOrderDetail(result.Tables["JItReturnInfoGoods"], refund.GetReturn_sn(), warehouse, drv);
                            if (success)
                            {
                                dtRefundOrder.Rows.Add(drv);
                            }
                            else
                            {
                                Log.SaveLog(string.Format("下载{0}店铺[{2}]退供单失败，送货仓库【{1}】，原因：线上未返回货品信息", _ksCustomerEx.KSCustomer_ID, sendWareCode, refund.GetReturn_sn()), "");
                            }
                        }
                        pageCount--;
                    }
                }
                catch (Exception ex)
                {
                    Log.SaveLog(string.Format("下载{0}店铺退供单失败，送货仓库【{1}】", _ksCustomerEx.KSCustomer_ID, sendWareCode), ex.ToString());
                    allWarehouses = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the goods lines of one return to dtRefundDetail and copies the out time, case count
        /// and SKU count onto the header row. It returns true whenever the platform reports a total
        /// above zero, even if no delivery entry matched refundNo.
        /// </summary>
        private bool GetRefundOrderDetail(DataTable dtRefundDetail, string refundNo, Warehouse warehouse, DataRow drOrder)
        {
            vipapis.vreturn.GetReturnDetailResponse refundDetail = _apiClient.GetRefundOrderDetail(warehouse, refundNo);
            if (refundDetail.GetTotal() > 0)
            {
                foreach (var detail in refundDetail.GetReturnDeliveryInfos())
                {
                    // Entries for other returns are skipped; the return numbers are compared after
                    // trimming.
                    if (detail.GetReturn_sn().Trim() != refundNo.Trim())
                    {
                        continue;
                    }
                    drOrder["OutTime"] = detail.GetOut_time();
                    drOrder["TotalCases"] = detail.GetTotal_cases();
                    drOrder["TotalSkus"] = detail.GetTotal_skus();
                    foreach (var delivery in detail.GetDelivery_list())
                    {
                        DataRow drd = dtRefundDetail.NewRow();

                        drd["ReturnSn"] = refundNo;
                        drd["VipPoOrderID"] = delivery.GetPo_no();
                        drd["Grade"] = delivery.GetGrade();
                        drd["WebGoodsName"] = delivery.GetProduct_name();
                        drd["BarCode"] = delivery.GetBarcode();
                        drd["Quantity"] = delivery.GetQty();
                        drd["BoxNo"] = delivery.GetBox_no();
                        dtRefundDetail.Rows.Add(drd);
                    }

                    // The scan covers the whole detail table, so lines of earlier returns that
                    // still lack a price are priced again here with this return's out time. A
                    // DBNull value reads as an empty string, so newly added rows qualify.
                    var detailNoPrice = dtRefundDetail.Rows.Cast<DataRow>().Where(a => string.IsNullOrWhiteSpace(a["UnitPrice"].ToString()) || string.IsNullOrWhiteSpace(a["NotTaxPrice"].ToString())).ToArray();
                    // Barcodes are batched per PO because each price request carries one PO. A
                    // batch is sent when it reaches 150 and the rest after the group, so 320
                    // barcodes in one PO go as 150, 150 and 20. Clearing the list after each group
                    // keeps POs from mixing.
                    var detailNoPriceGroup = detailNoPrice.GroupBy(a => a["VipPoOrderID"].ToString());
                    var listBarCodes = new List<string>();
                    foreach (var prices in detailNoPriceGroup)
                    {
                        foreach (var price in prices)
                        {
                            listBarCodes.Add(price["BarCode"].ToString());
                            if (listBarCodes.Count() >= 150)
                            {
                                FillPrice(dtRefundDetail, listBarCodes, prices.Key, detail.GetOut_time());
                                listBarCodes.Clear();
                            }
                        }
                        if (listBarCodes.Count > 0)
                        {
                            FillPrice(dtRefundDetail, listBarCodes, prices.Key, detail.GetOut_time());
                            listBarCodes.Clear();
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the platform for prices of the given barcodes under one PO, effective at the
        /// return's out time. It writes the market price to UnitPrice and the unit price to
        /// NotTaxPrice on every detail row with that PO and barcode. A failed request is logged and
        /// leaves the rows unpriced, so a later return's scan may price them.
        /// </summary>
        private void FillPrice(DataTable dtDetail, List<string> lsBarCode, string po_No,string RefundTime)
        {
            GetSkuPriceResponse rep;
            GetSkuPriceRequest req = new GetSkuPriceRequest();
            req.SetBarcodes(lsBarCode);
            // The vendor ID is the shop's MarketID converted to an integer.
            req.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID));
            req.SetPo_no(po_No);
            req.SetEffective_time(RefundTime);
            try
            {
                rep = _apiClient.GetBarCodePrice(req);
            }
            catch (Exception ex)
            {
                Log.SaveLog(string.Format("获取{0}店铺退供单价格失败，Po单号【{1}】", _ksCustomerEx.KSCustomer_ID, po_No), ex.ToString());
                return;
            }

            foreach (PriceInfo priceInfo in rep.GetPrice_list())
            {
                DataRow[] drRefunds = dtDetail.Select("VipPoOrderID='" + (po_No ?? string.Empty).Replace("'", "''") + "' AND BarCode='" + (priceInfo.GetBarcode() ?? string.Empty).Replace("'", "''") + "'");
                foreach (DataRow drRefund in drRefunds)
                {
                    drRefund["UnitPrice"] = priceInfo.GetActual_market_price();
                    drRefund["NotTaxPrice"] = priceInfo.GetActual_unit_price();
                }
            }
        }
    }

}
