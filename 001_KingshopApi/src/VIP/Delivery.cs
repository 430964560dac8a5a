/*
 * Ships one Vipshop JIT X order for the stored customer. DeliverySend reads the warehouse code,
 * merged-order data and goods lines for a retail order from the database, puts every goods line
 * into a single package, and sends one ShipRequest through ApiClient. The response is mapped to an
 * ApiResult, and an upload log row is written whatever the outcome. The constructor creates the
 * ApiClient at once, so constructing a Delivery throws whenever ApiClient's constructor does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingshop.IApi;
using Kingshop.Entity;
using System.Data;
using Kingshop.Dal;
using CommonExtend;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using com.vip.vis.order.jit.service.JitXOrderInfo;

namespace Kingshop.Api.VIP
{ 
    public class Delivery : IDelivery
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private  ApiClient _apiClient;
        /// <summary>
        /// Reads delivery info and goods; the upload log in DeliverySend is written through a
        /// separate new instance.
        /// </summary>
        private KS2_Delivery ks2_RetailOrder = new KS2_Delivery();
        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 发货接口
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            // Code starts at 1 and stays 1 on success; only a response with no successful ship
            // sets it to -1.
            ApiResult packInfo = new ApiResult();
            packInfo.Code = 1;
            bool isSuccess = true;

            try
            {
                var LogisticsPlatformCode = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1].Select("PlatformID=17");
                string logisticsID = info.LogisticsID.ToLower();
                if(LogisticsPlatformCode.Length > 0)
                {
                    logisticsID = LogisticsPlatformCode[0]["PlatformCode"].ToString().ToLower();
                }

                string mergedSn = string.Empty;
                string mergedEOrderID = string.Empty;
                ///查询发货所需数据
                DataTable dt = ks2_RetailOrder.GetJITXDeliveryInfo(info.RetailOrderID);
                DataTable goods = ks2_RetailOrder.GetDeliveryGoods(info.RetailOrderID).Tables[0];
                string warehouseCode = "";
                // With no delivery-info row the warehouse code, merged SN and merged order IDs all
                // stay empty, and the ship is still sent.
                if (dt != null && dt.Rows.Count > 0)
                {
                    warehouseCode = ConvertService.ConvertToString(dt.Rows[0]["WarehouseCode"]);
                    mergedSn = ConvertService.ConvertToString(dt.Rows[0]["MergedSn"]).Trim(); //差异订单SN
                    mergedEOrderID = ConvertService.ConvertToString(dt.Rows[0]["MergedEOrderID"]).Trim();
                }
                ShipRequest request = new ShipRequest();
                request.SetVendor_id(CommonExtend.ConvertService.ConvertToInt(_ksCustomerEx.MarketID));

                Ship ship = new Ship();
                ship.SetDelivery_warehouse(warehouseCode);
                ship.SetOrder_sn(info.EOrderID);
                ship.SetTotal_package(1);

                List<string> tradeids;
                // The test is on MergedSn, but the list comes from MergedEOrderID split on commas
                // with empty entries dropped, e.g. "A,,B" gives ["A","B"]; with an empty MergedSn
                // no merged list is set.
                if (mergedSn.Length > 0)
                {
                    tradeids = mergedEOrderID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    ship.SetMerged_order_sns(tradeids);
                }

                //包裹
                List<Package> packages = new List<Package>();
                // One package, box number 1 and package number "1", holds all goods, matching the
                // total package count of 1 set above.
                Package package = new Package();
                package.SetBox_no(1);
                package.SetOqc_date(ConvertTimeStamp(DateTime.Now));
                package.SetTransport_no(info.ExpressNo);
                package.SetPackage_no("1");

                List<PackageDetail> packDetail = new List<PackageDetail>();
                foreach (DataRow goodsItem in goods.Rows)
                {
                    PackageDetail item = new PackageDetail();
                    item.SetBarcode(ConvertService.ConvertToString(goodsItem["BarCode"]).Trim());
                    item.SetQuantity(ConvertService.ConvertToInt(goodsItem["Quantity"]));
                    // Each detail line carries the merged SN as trade id, which is the empty
                    // string for an order that is not merged.
                    item.SetTrade_id(mergedSn);  
                    packDetail.Add(item);
                }
                package.SetDetails(packDetail);
                packages.Add(package);
                ship.SetPackages(packages);

                List<Ship> ships = new List<Ship>();
                ships.Add(ship);
                request.SetShips(ships);
                ShipResponse response = this._apiClient.DeliverySend(request);

                // One successful ship is enough, since the request holds exactly one.
                if (response.GetSuccess_num() >= 1)
                {
                    packInfo.Code = 1;
                }
                else
                {
                    // Only the first failure's message is kept; an empty failed list leaves Msg
                    // null but still sets -1.
                    List<ShipResult> errmsg = response.GetFailed_list();
                    if (errmsg.Count > 0)
                    {
                        packInfo.Msg = errmsg[0].GetMsg();
                    }
                    packInfo.Code = -1;
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Log.SaveLog("VIP.DeliverySend", "ksCustomerID:" + _ksCustomerEx.KSCustomer_ID + "Vendor_id:" + _ksCustomerEx.MarketID + " " + ex.ToString());
                packInfo.Msg = "ksCustomerID:" + _ksCustomerEx.KSCustomer_ID + "Vendor_id:" + _ksCustomerEx.MarketID + " " + ex.Message;
                // The exception is rethrown after logging, so the caller sees it while the finally
                // block still writes the upload log with the message set here.
                throw ex;
            }
            finally
            {
                //写本地记录
                var lg = new
                {
                    EOrderNumber = info.EOrderID,
                    LogisticsID = info.LogisticsID,
                    TrackingNumber = info.ExpressNo,
                    Msg = packInfo.Msg
                };

                string request = JsonConvert.SerializeObject(lg);
                // Runs on success, failure and exception alike; isSuccess is false in either of
                // the latter two.
                new Kingshop.Dal.KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, isSuccess, request, "SDK无返回(库存同步工具)");
            }

            return packInfo;
        }

        /// <summary>
        /// 运单号上传接口
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public void WaybillSend(DeliveryInfo info)
        {

        }

        /// <summary>
        /// Converts to UTC first, so a local time such as DateTime.Now gives the same count as its
        /// UTC equivalent; Convert.ToInt64 rounds the fractional seconds, e.g. 90.6 seconds after
        /// the epoch gives 91.
        /// </summary>
        public long ConvertTimeStamp(DateTime time)
        {
            return Convert.ToInt64((time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }

        /// <summary>
        /// 整单同一包裹发货
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            // Always reports code -500 with a not-supported message, without calling the platform.
            ApiResult apiResult = new ApiResult() { Code = -500, Msg = "不支持整单同一包裹发货" };
            return apiResult;
        }
    }
}
