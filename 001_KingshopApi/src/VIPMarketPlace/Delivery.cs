/*
 * Ships a local retail order to the marketplace. DeliverySend reads the order and its goods from
 * the database, builds a ShipRequest with one ShipInfo holding one package of all goods rows, and
 * sends it through a lazily created ApiClient. The reply is reduced to an ApiResult, and an upload
 * log row is written in the finally block on every exit. WaybillSend does nothing, and
 * WholeOrderDelivery refuses every request with code -500.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using vipapis.marketplace.delivery;

namespace Kingshop.Api.VIPMarketPlace
{
    /// <summary>
    /// 唯品会发货
    /// 主要通过（vipapis.marketplace.delivery ）这个命名空间下的类进行发货
    /// </summary>
    public class Delivery : IDelivery
    {
        /// <summary>
        /// Holds the whole customer record passed to the constructor; it is only used to build the
        /// ApiClient.
        /// </summary>
        private Kingshop.Entity.KSCustomerEx ksCustomer_ID;
        #region 构造函数
        public Delivery(Kingshop.Entity.KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }


        /// <summary>
        /// VIPMarketPlace客户端
        /// </summary>
        private ApiClient _apiClient;

        /// <summary>
        /// Creates the ApiClient on first use, so its authorization check runs only when
        /// DeliverySend reaches the ship call, after both database lookups have passed.
        /// </summary>
        private ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                    _apiClient = new ApiClient(ksCustomer_ID);

                return _apiClient;
            }
        }

        #endregion 构造函数


        /// <summary>
        /// 操作申通发货（以快递单形式进行发货操作）
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult DeliverySend(Kingshop.Entity.DeliveryInfo info)
        {
            KS2_Delivery _dalDelivery = new KS2_Delivery();

            // Code 1 is the success value. Only the failure branches and the catch block change
            // it.
            ApiResult apiResult = new ApiResult { Code = 1, Msg = "" };
            bool isSplit = false;

            bool uploadSuccess = true;
            ShipRequest shipRequest = null;
            ShipResponse shipResponse = null;

            try
            {
                #region 参数

                // Only the first matching order row is read, to decide whether the order was
                // split.
                DataTable dtRetailOrder = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);

                if (dtRetailOrder.Rows.Count == 0)
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "找不到符合的订单";
                    CommonExtend.Log.SaveLog("唯品会MarketPlace.DeliverySend", apiResult.Msg);
                    return apiResult;
                }
                else
                {
                    // A non-empty SplitRetailOrderID marks a split order. That changes where the
                    // carrier goes in the request below.
                    if (!string.IsNullOrEmpty(Torvoza.Core.ConvertService.ConvertToString(dtRetailOrder.Rows[0]["SplitRetailOrderID"])))
                    {
                        //订单是拆分订单
                        isSplit = true;
                    }
                }

                // Goods are filtered by both the retail order and the platform order number, and
                // the first table of the result set is used.
                DataTable RetailOrderGoods = _dalDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID).Tables[0];

                if (!(RetailOrderGoods.Rows.Count > 0))
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "未找到可以同步的货品";
                    CommonExtend.Log.SaveLog("唯品会MarketPlace.DeliverySend", apiResult.Msg);
                    return apiResult;
                }
                #endregion 参数

                #region 发货单参数整理
                //整理参数
                shipRequest = new ShipRequest();
                List<ShipInfo> setShips = new List<ShipInfo>();
                ShipInfo shipInfo = new ShipInfo();
                setShips.Add(shipInfo);
                //VIPMarket个人商家每次对一个订单只能一个包裹发货，不允许一个订单多个包裹发货。

                //订单包裹类型(1:一个订单一个包裹发货，2：一个订单多个包裹发货，3：一个订单一个包裹发多商品)
                shipInfo.SetOrder_id(info.EOrderID);
                shipInfo.SetPackage_type(1);
                List<ShipPackage> shipPackages = new List<ShipPackage>();
                ShipPackage shipPackage = new ShipPackage();
                shipPackages.Add(shipPackage);
                shipPackage.SetTransport_no(info.ExpressNo);
                // For a whole order, carrier code and name go on the ShipInfo. For a split order,
                // only the carrier code goes on the package and no carrier name is sent.
                if (!isSplit)
                {
                    //以下为非拆分订单传
                    shipInfo.SetCarrier_code(info.LogisticsID);
                    shipInfo.SetCarrier_name(info.LogisticsName);
                }
                else
                {
                    //以下为拆分订单传
                    shipPackage.SetCarrier_code(info.LogisticsID);
                }
                List<ShipPackageProduct> shipPackageProductlist = new List<ShipPackageProduct>();
                ShipPackageProduct shipPackageProduct;
                #region 货品
                foreach (DataRow dt in RetailOrderGoods.Rows)
                {
                    // Each goods row becomes one product line in the single package. The SKU id is
                    // read from the SkuPropertiesName column and the amount from Quantity. Rows
                    // repeating the same SKU are not merged.
                    shipPackageProduct = new ShipPackageProduct();
                    //VIPMarket个人商家每次对一个订单只能一个包裹发货，不允许一个订单多个包裹发货。
                    shipPackageProduct.SetSku_id(Torvoza.Core.ConvertService.ConvertToString(dt["SkuPropertiesName"]));
                    shipPackageProduct.SetAmount(Torvoza.Core.ConvertService.ConvertToInt(dt["Quantity"]));
                    shipPackageProductlist.Add(shipPackageProduct);
                }
                #endregion 货品

                shipPackage.SetPackage_product_list(shipPackageProductlist);

                shipInfo.SetPackages(shipPackages);

                shipRequest.SetShips(setShips);
                shipResponse = apiClient.Delivery(shipRequest);
                // Because && binds tighter than ||, a non-null response counts as success when
                // success_num is above 0 or fail_num is at most 0. For example, success 1 and fail
                // 1 is success, success 0 and fail 0 is success, and success 0 and fail 2 is
                // failure. A null response is always failure.
                if (shipResponse != null && shipResponse.GetSuccess_num() > 0 || (shipResponse != null && shipResponse.GetFail_num() <= 0))
                {

                    uploadSuccess = true;
                }
                else
                {
                    uploadSuccess = false;
                    apiResult.Code = -1;
                    // The message is taken from the first failure entry only when fail_num is
                    // positive and fail data exists; otherwise the code is -1 with an empty
                    // message.
                    if (shipResponse != null && shipResponse.GetFail_num() != null && shipResponse.GetFail_num() > 0 && shipResponse.GetFail_data() != null && shipResponse.GetFail_data().Count > 0)
                    {
                        apiResult.Msg = shipResponse.GetFail_data()[0].GetResult_desc();
                    }

                }
                #endregion 发货单参数整理
                // The finally block below runs on every exit, including the two early returns
                // above and the rethrow in the catch.
                return apiResult;

            }
            catch (Exception ex)
            {
                // After logging, the exception is rethrown, so callers receive it instead of this
                // ApiResult. The finally block still records the upload as failed.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                uploadSuccess = false;
                CommonExtend.Log.SaveLog("唯品会MarketPlace.DeliverySend", ex);


                throw ex;

            }
            finally
            {
                #region 日志
                // The log stores only the order number, carrier and tracking number, not the full
                // ship request, together with the serialized response, which may be null.
                dynamic logrequest = new { EOrderID = info.EOrderID, LogisticsID = info.LogisticsID, ExpressNo = info.ExpressNo };
                string requestUploadApiLog = Newtonsoft.Json.JsonConvert.SerializeObject(logrequest);
                Kingshop.Dal.KS2_Delivery deliveryLogDal = new KS2_Delivery();

                deliveryLogDal.InsertOrderStatusUploadLog(info.EOrderID, uploadSuccess, Newtonsoft.Json.JsonConvert.SerializeObject(requestUploadApiLog), Newtonsoft.Json.JsonConvert.SerializeObject(shipResponse));
                #endregion 日志
            }


        }

        /// <summary>
        /// 操作申通，上传电子面单
        /// </summary>
        /// <param name="info"></param>
        public void WaybillSend(Kingshop.Entity.DeliveryInfo info)
        {


        }

        /// <summary>
        /// 出现单包裹整包任意商品发货异常
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {

            //VIPMarkerPlace 的API不支持往接口发送的时候 快递单号是相同的情况
            ApiResult re = new ApiResult
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货"
            };
            // Returned without calling the platform, so every order gets code -500.
            return re;

        }
    }

}
