/*
 * Converts downloaded online orders into rows of in-memory temporary tables, saves them in batches
 * through the data layer, and maps platform status, refund, payment, invoice and logistics codes
 * to local values. Saving starts at SaveAndClearRetailOrder or SaveByList. These fetch the
 * temp-table DataSet, pass each order through InsertIntoDs, bulk-insert the set under one guid,
 * move it into the main tables with SaveByTemp, and then write the batch's gift records.
 * InsertIntoDs first filters out orders it will not import, then reshapes goods lines in a fixed
 * order: goods-number barcode fill, combination split, barcode correspondence, suite split,
 * payment sharing, promotion gifts, and barcode detail fill. Per-instance row caches grow for the
 * life of the object, and _dtGivenContent gathers gifts until the batch is saved. The two static
 * promotion caches are shared by every instance until ClearRPromoCache empties them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Threading.Tasks;
using Kingshop.Entity;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using CommonExtend;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingshop.Api
{
    /// <summary>
    /// 线上订单数据下载处理类
    /// </summary>
    public class OrderProcess
    {
        /// <summary>
        /// The shop this instance works for. Its KSCustomer_ID and PlatformID scope every option
        /// lookup, data query, log entry and platform rule in the class.
        /// </summary>
        protected readonly KSCustomerEx _ksCustomerEx;
        private readonly KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        protected readonly Kingshop.Dal.KS2_EOrderDownloadLog _dalKS2_EOrderDownloadLog = new Kingshop.Dal.KS2_EOrderDownloadLog();
        private readonly KS2_RPromoEx _dalKS2_RPromoEx = new KS2_RPromoEx();
        /// <summary>
        /// Static and shared by all instances: holds the effective promotion DataSet under the key
        /// "KS2_RPromoEx", filled on first use in ExecRPromo. It stays as loaded until
        /// ClearRPromoCache is called.
        /// </summary>
        private static DataCache<DataSet> _dataCache = new DataCache<DataSet>(false);
        /// <summary>
        /// Static cache of promotion condition detail tables keyed by RPromoID, filled lazily in
        /// ExecRPromo; empty results are not stored, so they are queried again each time.
        /// </summary>
        private static DataCache<DataTable> _dataCacheRPromoConditionDetail = new DataCache<DataTable>(false);
        protected readonly KS2_Logistics _dalKS2_Logistics = new KS2_Logistics();
        public static KS2_Options _DalKS2_Options = new KS2_Options();//负责调用资源
        /// <summary>
        /// Status mappings loaded for the shop's own PlatformID; ConvertOrderStatusID searches this
        /// list.
        /// </summary>
        private readonly List<KS2_OrderStatusEx> _ks2_OrderStatusExList;
        /// <summary>
        /// Status mappings loaded for the platform id chosen in the constructor;
        /// ConvertOrderStatusIDOtherPlatFormID searches this list.
        /// </summary>
        private readonly List<KS2_OrderStatusEx> _ks2_OrderStatusExListOtherPlatformID;//添加与当前平台ID不同的订单
        private readonly List<KS2_OrderGoodsRefundStatusEx> _ks2_GoodsRefundStatusExList;
        private readonly List<KS2_OrderGoodsRefundStatusEx> _ks2_GoodsRefundStatusExListOtherPlatformID;//添加与当前平台ID不同的订单
        private DataTable _dtArea;
        private DataTable _dtGivenContent = null;
        /// <summary>
        /// Area table loaded from the customer data layer on first read and then reused for the
        /// life of this instance.
        /// </summary>
        protected DataTable DtArea
        {
            get
            {
                if (this._dtArea == null)
                {
                    this._dtArea = new KS2_Customer().GetKS2Area();
                }
                return this._dtArea;
            }
        }
        /// <summary>
        /// Set once in the constructor; when false, ExecRPromo returns at once and no promotion
        /// data is read.
        /// </summary>
        private bool _existsRPromo = false;
        /// <summary>
        /// Set once in the constructor; when false, FillGoodsInfoByRelate skips the suite split
        /// entirely.
        /// </summary>
        private bool _existsSuite = false;
        /// <summary>
        /// Global option, read without a shop id. It lets selected platforms skip per-SKU promotion
        /// sharing in SharePaymentAmount.
        /// </summary>
        private bool _IsDiscountPriceIncludesPromotionAmount = false;
        /// <summary>
        /// 电流线上平台的ID，子类中覆盖PlatformID属性指定具体的值
        /// </summary>
        public virtual int PlatformID { get; set; }

         /// <summary>
        /// 批量保存的数量
        /// </summary>
        public int OrderBatchSaveAmount
        {
            get { return this._orderBatchSaveAmount; }
        }
        /// <summary>
        /// Read-only batch size exposed through OrderBatchSaveAmount; SaveByList itself saves
        /// whatever number of orders it is given.
        /// </summary>
        private readonly int _orderBatchSaveAmount = 300;
        /// <summary>
        /// 是否下载未付款订单(对应【系统选项】下载未付款订单设置值：2下载，1不下载)
        /// </summary>
        private readonly bool _isDownloadNoPay;
        /// <summary>
        /// 是否下载风控订单&占用库存 (KS2_Options表KS2_DownloadRiskOrder==2)
        /// </summary>
        private readonly bool _DownloadRiskOrderAndOccupyStock;
        /// <summary>
        /// 是否对商品组合分解(2分解、1不分解)
        /// </summary>
        private readonly bool _isSplitGoodsChild;
        /// <summary>
        /// All option and mapping reads happen here, once per instance, so later per-order work
        /// uses the cached flags and lists instead of querying again.
        /// </summary>
        public OrderProcess(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;

            //load所有的订单状态匹配数据
            KS2_OrderStatus dalOrderStatus = new KS2_OrderStatus();
            this._ks2_OrderStatusExList = dalOrderStatus.GetKS2_OrderStatus(ksCustomerEx.PlatformID);
            this._ks2_GoodsRefundStatusExList = dalOrderStatus.GetKS2_OrderGoodsRefundStatus(ksCustomerEx.PlatformID);
            // Starts from this instance's PlatformID property, which a derived type may override.
            // For the shop platforms in the list below, the shop's own PlatformID replaces it.
            var PlatformIdTemo = this.PlatformID;
            List<int> PlatformIDList = new List<int> { 34, 36, 37, 38, 39, 41, 42 };

            // Example: for a shop on platform 36, PlatformIdTemo becomes 36, so the "other
            // platform" lists are loaded for the same platform as the main lists.
            if (PlatformIDList.Contains(ksCustomerEx.PlatformID))//满足含在该数组中，设置为实际订单所在的平台ID
                PlatformIdTemo = ksCustomerEx.PlatformID;
            
            this._ks2_OrderStatusExListOtherPlatformID = dalOrderStatus.GetKS2_OrderStatus(PlatformIdTemo);
            this._ks2_GoodsRefundStatusExListOtherPlatformID = dalOrderStatus.GetKS2_OrderGoodsRefundStatus(PlatformIdTemo);

            //系统设置
            KS2_Options dalOptions = new KS2_Options();
            // Drives the unpaid-order filter in InsertIntoDs: an order with OrderStatusID 1 is
            // skipped unless this flag is true.
            this._isDownloadNoPay = dalOptions.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_DownloadNoPayOrder, false);
            // When true, orders flagged IsRisk bypass the unpaid-order check in InsertIntoDs.
            this._DownloadRiskOrderAndOccupyStock = dalOptions.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_DownloadRiskOrder);
            // When true, InsertIntoDs calls SplitGoodsChild for every order it imports.
            this._isSplitGoodsChild = dalOptions.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_IsSplitGoodsChild);
            // An empty table with the gift record schema; ExecRPromo clones it for each order and
            // merges its results back here.
            this._dtGivenContent = GetEmptyRPromoGivenTable();
            this._existsRPromo = _dalKS2_RPromoEx.ExistsRPromoEx();
            this._existsSuite = Tool.ExistsTable("KS2_Suite");
            _IsDiscountPriceIncludesPromotionAmount = new KS2_Options().GetOptionsData("KS2_DiscountPriceIncludesPromotionAmount").ConvertToBool();

        }

        /// <summary>
        /// Per-instance cache of barcode rows, created from the schema of the first row the data
        /// layer returns; GetBarcodeRow checks it before querying.
        /// </summary>
        private System.Data.DataTable _dtBarcode;
        /// <summary>
        /// Per-instance cache of rows looked up by goods number, built the same way by GetGoodsRow.
        /// </summary>
        private System.Data.DataTable _dtGoods;
        /// <summary>
        /// Per-instance cache of barcode correspondence rows, keyed by WebBarCodeNum in
        /// GetBarCodeCorrespondingRow.
        /// </summary>
        private System.Data.DataTable _dtBarCodeCorresponding;
        /// <summary>
        /// Per-instance cache of suite relation rows; FillGoodsInfoByRelate merges every data-layer
        /// result into it.
        /// </summary>
        private System.Data.DataTable _dtOnlineGoodsRelate;

        #region 方法20111205(导入数据)

        /// <summary>
        /// Returns the EOrderID values of the rows GetNotExistsOrders sends back, in the row order
        /// the data layer gives; an empty input list yields an empty result.
        /// </summary>
        public List<String> GetNotExistsOrderIDs(List<string> orderIds, string guid)
        {
            List<String> items = new List<string>();
            var dt = this.GetNotExistsOrders(orderIds, guid);

            foreach (DataRow row in dt.Rows)
            {
                items.Add(row["EOrderID"].ToString());
            }
            return items;
        }

        /// <summary>
        /// Builds one row per order id, tagged with the guid and the shop id, and passes the whole
        /// table to the data layer in one call. Duplicate ids go through as separate rows.
        /// </summary>
        private DataTable GetNotExistsOrders(List<string> orderIds, string guid)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("GUID", typeof(string));
            dt.Columns.Add("KSCustomer_ID", typeof(string));
            dt.Columns.Add("EOrderID", typeof(string));

            foreach (string orderID in orderIds)
            {
                DataRow row = dt.NewRow();
                row["GUID"] = guid;
                row["KSCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;
                row["EOrderID"] = orderID;
                dt.Rows.Add(row);
            }

            var items = this._dalKS2_RetailOrderProcess.GetNotExistsOrders(dt, guid);
            return items;
        }
        #endregion

        #region UpdateSellerRemarks 批量更新卖家备注
        /// <summary>
        /// 批量更新商家备注信息
        /// </summary>
        /// <param name="dicRemarks"></param>
        /// <returns></returns>
        public int UpdateSellerRemarks(IDictionary<string, string> dicRemarks)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("EOrderID", typeof(string));
            dt.Columns.Add("SellerRemark", typeof(string));

            foreach (KeyValuePair<string, string> key in dicRemarks)
            {
                DataRow row = dt.NewRow();
                row["EOrderID"] = key.Key;
                row["SellerRemark"] = key.Value;
                dt.Rows.Add(row);
            }

            return this._dalKS2_RetailOrderProcess.UpdateSellerRemarks(dt, this._ksCustomerEx.KSCustomer_ID);
        }
        #endregion

        /// <summary>
        ///  获取临时表的结构
        /// </summary>
        /// <returns></returns>
        private DataSet GetTableTempStructure()
        {
            // SaveByList calls this once per batch. The result must hold the tables
            // KS2_RetailOrderTemp, KS2_RetailOrderGoodsTemp and KS2_RetailOrderPromotionTemp,
            // which InsertIntoDs looks up by name.
            return this._dalKS2_RetailOrderProcess.GetTableTempStructure();
        }

        #region 数据入库:(一次批量，一个list，对list清除)
        /// <summary>
        /// The caller's list is cleared only after SaveByList returns. If saving throws, the list
        /// keeps its orders; a null or empty list does nothing.
        /// </summary>
        public void SaveAndClearRetailOrder(ref List<KS2_RetailOrderInfo> orderList, string guid)
        {
            if (orderList == null || orderList.Count == 0)
                return;

            this.SaveByList(orderList, guid);
            orderList.Clear();
        }
        #endregion

        #region 更新订单的退货信息
        /// <summary>
        /// 更新订单的退货信息
        /// </summary>
        /// <param name="dtRefundOrderInfo"></param>
        public void SaveRefundOrder(ref DataTable dtRefundOrderInfo)
        {
            if (dtRefundOrderInfo == null || dtRefundOrderInfo.Rows.Count <= 0)
            {
                return;
            }
            // Clear removes only the rows, so the caller can keep filling the same table with its
            // existing columns.
            this._dalKS2_RetailOrderProcess.UpdateRefundOrder(dtRefundOrderInfo);
            dtRefundOrderInfo.Clear();
        }
        #endregion
        /// <summary>
        /// 更新订单取消状态
        /// </summary>
        /// <param name="dtCanelOrder"></param>
        public void SaveCanelOrder(ref DataTable dtCanelOrder)
        {
            if (dtCanelOrder == null || dtCanelOrder.Rows.Count <= 0)
            {
                return;
            }
             // Same pattern as SaveRefundOrder: rows are written in one call and then cleared. A
             // null or empty table makes no call.
             this._dalKS2_RetailOrderProcess.UpdateCancelOrder(dtCanelOrder);
            dtCanelOrder.Clear();
        }

        /// <summary>
        /// 一次批量数据保存
        /// </summary>
        /// <param name="orderList"></param>
        /// <param name="guid"></param>
        public void SaveByList(List<KS2_RetailOrderInfo> orderList, string guid)
        {
            if (orderList == null || orderList.Count == 0)
                return;

            // The steps run in order: fill the DataSet in memory, bulk-insert it under the guid,
            // move the temp rows into the main tables, then write the gift records ExecRPromo
            // gathered for these orders.
            DataSet ds = this.GetTableTempStructure();
            foreach (var order in orderList)
            {
                // The return value is ignored; an order that InsertIntoDs skips simply adds no
                // rows, and an exception stops the whole batch before anything is inserted.
                this.InsertIntoDs(guid, order, ref ds);
            }
            this.InsertTempByDs(ds, guid);
            this.SaveByTemp(guid);
            // The gift records of this batch are saved, then cleared so that no later batch
            // saves them again.
            this.SaveGivenQuantity(this._dtGivenContent);
            this._dtGivenContent.Clear();
        }

        /// <summary>
        /// 把DataSet数据插入临时表
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="guid"></param>
        private void InsertTempByDs(DataSet ds, string guid)
        {
            // Adds the shop id to the call, so the temp rows are tagged with both the shop and the
            // batch guid.
            this._dalKS2_RetailOrderProcess.InsertTempByDs(ds, this._ksCustomerEx.KSCustomer_ID, guid);
        }

        /// <summary>
        /// 临时表数据导入零售订单主表、零售订单明细表、零售订单赠送表
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private int SaveByTemp(string guid)
        {
            DataTable dtNewOrder = null;
            // Only for platform 36, and only while the KS2_ClosedOrderTraceService option is
            // false: the new-order rows are read before SaveByTemp runs and are handed to
            // TraceBatchRecord afterwards.
            if (new List<int>() { 36 }.Contains(this._ksCustomerEx.PlatformID))//抖音
            {
                if (!new KS2_Options().GetOptionsData(this._ksCustomerEx.KSCustomer_ID, "KS2_ClosedOrderTraceService").ConvertToBool())
                {
                    dtNewOrder = this._dalKS2_RetailOrderProcess.GetNotExistsData(guid, this._ksCustomerEx.KSCustomer_ID);
                }
            }
            this._dalKS2_RetailOrderProcess.SaveByTemp(this._ksCustomerEx.KSCustomer_ID, guid);
            // A null dtNewOrder, as on every other platform, makes TraceBatchRecord return at
            // once.
            this.TraceBatchRecord(dtNewOrder);
            // Always returns 1; a failure shows only as an exception from the data layer.
            return 1;
        }

        /// <summary>
        /// 插入临时表的内存
        /// </summary>
        /// <remarks>
        /// 【商品转换没有日志内容输出】
        /// </remarks>
        private int InsertIntoDs(string guid, KS2_RetailOrderInfo order, ref DataSet ds)
        {
            // The download log entry is built before any check and written in the finally block,
            // so every outcome is logged once: a skip, a success or an exception. On success Msg
            // is left unset.
            Kingshop.Entity.KS2_EOrderDownloadLog downLog = new Kingshop.Entity.KS2_EOrderDownloadLog()
            {
                EOrderID = order.EOrderID,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                Modi_Date = order.Modi_Date,
                RetailOrderDate = order.RetailOrderDate,
                MsgType = "实体转换",
            };
            try
            {
                // Platform 36 orders whose trimmed BizType is "10" are skipped, as the log message
                // records.
                if (this._ksCustomerEx.PlatformID == 36 && order.BizType != null && order.BizType.Trim().Equals("10"))
                {
                    downLog.Msg = "[" + order.EOrderID + "]样品订单不下载";
                    return 0;
                }
                // With the risk option on, a risk-flagged order skips the unpaid check and is
                // imported whatever its status.
                if (_DownloadRiskOrderAndOccupyStock && order.IsRisk) { }//线上订单接口为风控订单，不验证是否付款，直接导入
                else
                {
                    // Status 1 is treated as unpaid by this check. Such orders are skipped unless
                    // the download-unpaid option is on.
                    if (!this._isDownloadNoPay && order.OrderStatusID == 1)//是否下载未付款订单
                    {
                        downLog.Msg = "不下载未付款订单";
                        return 0;
                    }
                }
                // Orders with no pay time, PaymentTypeID other than 1 and status 9 are checked
                // further. For EPlatform.DouYin shops they are skipped when the download-unpaid
                // option, read again here, is off.
                if(!order.PayTime.HasValue&&order.PaymentTypeID!=1&&order.OrderStatusID==9)
                {
                    if (new int[] { (int)EPlatform.DouYin }.Contains(this._ksCustomerEx.PlatformID) //抖音
                        && !new KS2_Options().IsOptionsTrue(this._ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_DownloadNoPayOrder, false))
                    {
                        downLog.Msg = "不下载因为未付款订单而关闭的订单";
                        return 0;
                    }
                }
                //京东POP：POP其他订单状态(FINISHED_L，TRADE_CANCELED)的，且PAY_TIME =null且PAYMENT_CONFIRM_TIME=null且PAYMENT=0的订单，不下载 -----这种状态下的订单（存在于已完成订单中）
                //京东LBP：LBP其他订单状态(FINISHED_L，TRADE_CANCELED)的，且PAY_TIME =null，且PAYMENT=0的订单，不下载
                if (this._ksCustomerEx.PlatformID == (int)EPlatform.JingDongShop 
                    && !order.PayTime.HasValue
                    && order.PaymentAmount == 0)
                {
                    downLog.Msg = "不下载京东未付款订单";
                    return 0;
                }

                //订单至少有一条商品信息
                if (order.KS2_RetailOrderGoods == null || order.KS2_RetailOrderGoods.Count == 0)
                {
                    //订单确定失败的订单可能存在二级表缺失的情况

                    this._dalKS2_RetailOrderProcess.UpdateRetailOrderStatus(order.EOrderID, order.OrderStatusID);

                    downLog.Msg = "缺失二级表，订单的状态更新为：" + order.OrderStatusID.ToString();

                    return 0;
                }

                //判断KSCustomer表中配置的是否有默认的账套和仓库，如果KSCustomer表没有配置默认的仓库和账套的话，要抛出异常，提示到需要设置仓库和账套
                if (string.IsNullOrEmpty(order.Warehouse_No) && string.IsNullOrEmpty(order.Customer_id))
                {
                    // Throwing here goes through the catch below, which logs and rethrows, so one
                    // order without a warehouse or customer aborts the whole batch in SaveByList.
                    throw new Exception(string.Format("店铺“{0}”未配置默认的发货单位", this._ksCustomerEx.KSCustomer_ID));
                }
                //如果KS2_RetailOrderTemp临时表中已经存在该订单则不在进行导入操作
                if (ds.Tables["KS2_RetailOrderTemp"].Select(string.Format("EOrderID='{0}'", order.EOrderID)).Length != 0)
                {
                    downLog.Msg = "重复数据";
                    return 0;
                }

                //fill over
                if (this._ksCustomerEx.MatchByGoodsNo)
                {
                    // Runs first so that lines that only carried a goods number gain a BarCode
                    // before the later steps, which all look up goods by BarCode.
                    FillBarcodeByGoodsNo(ref order);
                }
                //商品组合商品分解
                if (_isSplitGoodsChild)
                {
                    // The combination split runs before the suite split and payment sharing, so
                    // prices are shared across the child lines rather than the parent.
                    SplitGoodsChild(ref order);
                }
                //条形码关联表条码替换
                if (_ksCustomerEx.PlatformID == (int)Torvoza.Kingshop.Commons.EPlatform.JingDongLBP)
                {
                    FillBarCodeCorrespondingInfo(ref order);
                }
                //套餐商品分解
                FillGoodsInfoByRelate(ref order);
                //平分优惠金额
                SharePaymentAmount(ref order);
                //满赠
                ExecRPromo(ref order);
                // Runs last, so that split lines, replaced barcodes and zero-priced gift lines all
                // receive Goods_No, ColorID, Long and Size from the barcode data.
                FillBarcodeInfo(ref order);
                // One new id links the main row, the goods rows and the promotion rows of this
                // order in the three temp tables.
                string RetailOrderID = Utils.NewGuid();
                DataTable dtMain = ds.Tables["KS2_RetailOrderTemp"];
                DataTable dtOrderGoods = ds.Tables["KS2_RetailOrderGoodsTemp"];
                DataTable dtOrderPromotion = ds.Tables["KS2_RetailOrderPromotionTemp"];
                InsertOrderIntoDt(guid, order, RetailOrderID, ref dtMain);
                InsertOrderGoodsIntoDt(guid, order, RetailOrderID, ref dtOrderGoods);
                InsertOrderPromotionIntoDt(guid, order, RetailOrderID, ref dtOrderPromotion);
                return 1;
            }
            catch (Exception ex)
            {
                // The order is serialized into the error log and the exception is rethrown, so the
                // caller's batch stops at the first failing order.
                downLog.Msg = "发现异常：" + ex.Message;
                Log.SaveLog("数据存入DataSet异常", ex, ConvertService.Serializer(typeof(KS2_RetailOrderInfo), order));
                throw;
            }
            finally
            {
                // InsertAsync is called without waiting for it, for every path including early
                // returns and exceptions.
                this._dalKS2_EOrderDownloadLog.InsertAsync(downLog);
            }
        }
        /// <summary>
        /// 保存赠送数量
        /// </summary>
        /// <param name="dtGiven"></param>
        private int SaveGivenQuantity(DataTable dtGiven)
        {
            // An empty gift table returns 0 without calling the data layer.
            if (dtGiven.Rows.Count == 0)
            {
                return 0;
            }
            return this._dalKS2_RPromoEx.SaveGivenQuantity(dtGiven);
        }

        /// <summary>
        /// 插入零售订单一级主表
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="order"></param>
        /// <param name="RetailOrderID"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private int InsertOrderIntoDt(string guid, KS2_RetailOrderInfo order, string RetailOrderID, ref DataTable dt)
        {
            //订单一级信息表
            DataRow rowMain = dt.NewRow();
            rowMain["RetailOrderID"] = RetailOrderID;
            if (order.RetailOrderDate != null)
            {
                rowMain["RetailOrderDate"] = order.RetailOrderDate;
            }

            rowMain["Manual_ID"] = order.Manual_ID;    //手工单ID：(下载的订单为空Null.)
            rowMain["PlatformID"] = order.PlatformID;
            rowMain["EOrderID"] = order.EOrderID;
            rowMain["TCOrderID"] = order.TCOrderID;
            rowMain["OrderStatusID"] = order.OrderStatusID;
            rowMain["AlipayTradeNo"] = order.AlipayTradeNo;
            rowMain["KSCustomer_ID"] = order.KSCustomer_ID;
            rowMain["SellerWarehouseAddress"] = order.SellerWarehouseAddress;
            rowMain["SellerAlipayNo"] = order.SellerAlipayNo;
            rowMain["SellerRemark"] = order.SellerRemark;
            rowMain["BuyerNo"] = order.BuyerNo;
            rowMain["BuyerAlipayNo"] = order.BuyerAlipayNo;
            rowMain["BuyerRemark"] = order.BuyerRemark;
            rowMain["BuyerEmail"] = order.BuyerEmail;
            rowMain["PaymentAmount"] = order.PaymentAmount;
            rowMain["CodPaymentAmount"] = order.CodPaymentAmount;
            rowMain["PaymentTypeID"] = order.PaymentTypeID;
            rowMain["PostFee"] = order.PostFee;
            if (order.PayTime != null)
            {
                rowMain["PayTime"] = order.PayTime;
            }
            rowMain["ReceiverName"] = order.ReceiverName;
            rowMain["ReceiverState"] = order.ReceiverState;
            rowMain["ReceiverCity"] = order.ReceiverCity;
            rowMain["ReceiverDistrict"] = order.ReceiverDistrict;
            rowMain["ReceiverStreet"] = order.ReceiverStreet;
            rowMain["ReceiverCountry"] = order.ReceiverCountry;
            rowMain["ReceiverAddress"] = order.ReceiverAddress;
            rowMain["ReceiverZip"] = order.ReceiverZip;
            rowMain["ReceiverMobile"] = order.ReceiverMobile;
            rowMain["ReceiverMobileYJ"] = order.ReceiverMobileYJ;
            rowMain["ReceiverPhone"] = order.ReceiverPhone;
            rowMain["SellerFlag"] = order.SellerFlag;
            if (order.SendTime != null)
            {
                rowMain["SendTime"] = order.SendTime;
            }
            rowMain["NoteTypeID"] = order.NoteTypeID;
            rowMain["IsPaymentReceived"] = order.IsPaymentReceived;
            rowMain["InvoiceKind"] = order.InvoiceKind;
            rowMain["InvoiceTypeID"] = order.InvoiceTypeID;
            rowMain["InvoiceTitle"] = order.InvoiceTitle;
            rowMain["InvoiceContent"] = order.InvoiceContent;
            if (order.ConfimTime != null)
            {
                rowMain["ConfimTime"] = order.ConfimTime;
            }
            if (order.Modi_Date != null)
            {
                rowMain["Modi_Date"] = order.Modi_Date;
            }
            rowMain["Operator"] = order.Operator;
            rowMain["OperatorStatusID"] = order.OperatorStatusID;
            rowMain["OperatorRemark"] = order.OperatorRemark;
            rowMain["PrintOperator"] = order.PrintOperator;
            rowMain["IsMerge"] = order.IsMerge;
            rowMain["IsAutoPosted"] = order.IsAutoPosted;
            rowMain["IsLock"] = order.IsLock;
            rowMain["Customer_id"] = order.Customer_id;
            rowMain["Warehouse_No"] = order.Warehouse_No;
            // Every downloaded order is saved with ISLately set to 1.
            rowMain["ISLately"] = 1;
            rowMain["IsFx"] = order.IsFx;
            rowMain["FxSellerNick"] = order.FxSellerNick;
            rowMain["BuyerPayment"] = order.BuyerPayment;
            rowMain["ExpressNo"] = order.ExpressNo;
            rowMain["LogisticsID"] = order.LogisticsID;
            if (order.FinishTime != null)
            {
                rowMain["FinishTime"] = order.FinishTime;
            }
            rowMain["GUIDS"] = guid;
            //增加门店自提订单，不管是京东还是有赞门店自提，都需要传门店自提订单标识
            rowMain["StoreOrder"] = order.StoreOrder ?? string.Empty;
            //增加线上及明细信息编号(JSON信息)
            rowMain["OrderDetailNoStr"] = order.OrderDetailNoStr;
            //增加线上订单类型编码/程序员别名/销售方式
            rowMain["OnlineSaleTypeID"] = order.OnlineSaleTypeID;
            //增加SF提货方式
            int eExpressType;
            // EExpressType is chosen by the first matching rule: EPlatform.VIP with IsJitx 1 gives
            // 4; EPlatform.JingDongShop keeps the order's own value; platform 20 with Entrance
            // "wx_video_xd" (any case) gives 9; otherwise the shop's default applies. Example: a
            // platform 20 order with Entrance "WX_VIDEO_XD" gets 9.
            if (order.PlatformID == (int)EPlatform.VIP && order.IsJitx == 1)
            {
                eExpressType = 4;
            }
            else if (order.PlatformID == (int)EPlatform.JingDongShop)
            {
                eExpressType = order.EExpressType;
            }
            //订单入口wx_video_xd 为同城送服务
            else if (order.PlatformID == 20 && order.Entrance.ConvertToString().Equals("wx_video_xd", StringComparison.InvariantCultureIgnoreCase))
            {
                eExpressType = 9;
            }
            else
            {
                eExpressType = this._ksCustomerEx.EExpressType;
            }
            rowMain["EExpressType"] = eExpressType;
            //增加发票代码
            rowMain["InvoiceCode"] = order.InvoicCode;
            //增加是否物流宝订单、仓库代码
            rowMain["IsJitx"] = order.IsJitx;
            rowMain["WarehouseCode"] = order.WarehouseCode;
            //增加活动编码字段
            rowMain["ActivityID"] = order.ActivityID;
            rowMain["OrderType"] = order.OrderType;
            //增加禁止发货字段
            rowMain["ForbiddingDelivery"] = order.ForbiddingDelivery;
            //KPI承诺送达时间
            if (order.DeliveryKPITime != null)
            {
                rowMain["DeliveryKPITime"] = order.DeliveryKPITime;
            }
            //增加系统加密字段
            rowMain["ReceiverMobileEncrypt"] = order.ReceiverMobileEncrypt;
            rowMain["ReceiverMobileStringIndex"] = order.ReceiverMobileStringIndex;
            rowMain["ReceiverPhoneStringIndex"] = order.ReceiverPhoneStringIndex;
            rowMain["ReceiverPhoneEncrypt"] = order.ReceiverPhoneEncrypt;
            rowMain["ReceiverNameEncrypt"] = order.ReceiverNameEncrypt;
            rowMain["ReceiverNameStringIndex"] = order.ReceiverNameStringIndex;
            rowMain["ReceiverAddressEncrypt"] = order.ReceiverAddressEncrypt;
            rowMain["ReceiverNameOriginal"] = order.ReceiverNameOriginal;
            rowMain["ReceiverAddressOriginal"] = order.ReceiverAddressOriginal;
            //增加门店自提相关信息
            rowMain["OwnPickTime"] = order.OwnPickTime;
            rowMain["OwnPickSiteID"] = order.OwnPickSiteID;
            rowMain["OwnPickSiteName"] = order.OwnPickSiteName;
            rowMain["OwnPickSiteCusID"] = order.OwnPickSiteCusID;
            rowMain["OwnPickCustomer_ID"] = order.OwnPickCustomer_ID;
            rowMain["OwnPickStatus"] = order.OwnPickStatus;//门店自提状态
            rowMain["OnlineArea_ID"] = order.OnlineArea_ID;//收货地址的省市地域编码
            //增加门店自提信息
            rowMain["StepTradeStatus"] = order.StepTradeStatus;
            rowMain["StepPaidFee"] = order.StepPaidFee;
            if (order.StepSendTime != null)
            {
                rowMain["StepSendTime"] = order.StepSendTime;
            }
            rowMain["VerificationCode"] = order.VerificationCode;
            //增加买家昵称加密
            rowMain["ReceiverAddressStringIndex"] = order.ReceiverAddressStringIndex;
            rowMain["BuyerAlipayNoEncrypt"] = order.BuyerAlipayNoEncrypt;
            rowMain["BuyerAlipayNoStringIndex"] = order.BuyerAlipayNoStringIndex;
            rowMain["BuyerNoEncrypt"] = order.BuyerNoEncrypt;
            rowMain["BuyerNoStringIndex"] = order.BuyerNoStringIndex;
            rowMain["BuyerEmailEncrypt"] = order.BuyerEmailEncrypt;
            rowMain["BuyerEmailStringIndex"] = order.BuyerEmailStringIndex;
            //增加是否门店自提扩展字段
            rowMain["MergedCode"] = order.MergedCode;
            rowMain["IsStoreDelivery"] = order.IsStoreDelivery;
            rowMain["MergedSn"] = order.MergedSn;
            rowMain["OAID"] = order.OAID;
            // Null is mapped to DBNull explicitly, because a DataRow column cannot be assigned a
            // null reference.
            if (order.SendLimitDate == null)
                rowMain["SendLimitDate"] = DBNull.Value;
            else
                rowMain["SendLimitDate"] = order.SendLimitDate;
            rowMain["IsYinZunDa"] = order.IsYinZunDa;
            if (order.DeliveryMode == null)
                rowMain["DeliveryMode"] = DBNull.Value;
            else
                rowMain["DeliveryMode"] = order.DeliveryMode;
            rowMain["BuyerOpenId"] = order.BuyerOpenId;
            //增加父订单
            rowMain["ParentEOrderID"] = order.ParentEOrderID;
            //增加商家备注操作人
            rowMain["FenXiaoMan"] = order.FenXiaoMan;
            rowMain["SecondFenXiaoMan"] = order.SecondFenXiaoMan;
            //增加京东是否优先发错字段、拣配要求字段、送货上门、唯品会订单取消原因
            rowMain["PriorityDelivery"] = order.PriorityDelivery;
            rowMain["QualityCheckFlag"] = order.QualityCheckFlag;
            rowMain["PackingRequirement"] = order.PackingRequirement;
            rowMain["DeliveryToDoor"] = order.DeliveryToDoor;
            //增加入口字段
            rowMain["Entrance"] = order.Entrance;

            rowMain["OutOrderNo"] = order.OutOrderNo;
            rowMain["OutWaybillOrderCode"] = order.OutWaybillOrderCode;
            rowMain["OutAppId"] = order.OutAppId;
            rowMain["wid"] = order.wid;
            rowMain["RemoteServiceType"] = order.RemoteServiceType;
            //增加电子面单号
            rowMain["EwaybillOrderCode"] = order.EwaybillOrderCode;
            //增加京东风控订单标识 Add(查询订单列表异步获取风控订单)
            rowMain["IsRisk"] = order.IsRisk;

            // Only the main row is added here; goods and promotion rows are added by the two
            // methods called after this one with the same RetailOrderID.
            dt.Rows.Add(rowMain);
            return 1;
        }

        /// <summary>
        /// 插入零售订单二级主表
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="order"></param>
        /// <param name="RetailOrderID"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private int InsertOrderGoodsIntoDt(string guid, KS2_RetailOrderInfo order, string RetailOrderID, ref DataTable dt)
        {
            // An order without a goods list adds no rows and still reports 1.
            if (order.KS2_RetailOrderGoods == null)
            {
                return 1;
            }
            foreach (KS2_RetailOrderGoodsInfo goods in order.KS2_RetailOrderGoods)
            {
                DataRow rowGoods = dt.NewRow();
                // Each goods row gets its own new AutoID, while RetailOrderID ties it to the main
                // row.
                rowGoods["AutoID"] = Utils.NewGuid();
                rowGoods["RetailOrderID"] = RetailOrderID;
                rowGoods["Goods_No"] = goods.Goods_No;
                rowGoods["WebGoodsName"] = goods.WebGoodsName;
                rowGoods["ColorID"] = goods.ColorID;
                rowGoods["Long"] = goods.Long;
                rowGoods["Size"] = goods.Size;
                rowGoods["BarCode"] = goods.BarCode;
                rowGoods["Quantity"] = goods.Quantity;
                rowGoods["SkuPropertiesName"] = goods.SkuPropertiesName;
                rowGoods["UnitPrice"] = goods.UnitPrice;
                rowGoods["DiscountPrice"] = goods.DiscountPrice;
                rowGoods["Discount"] = goods.Discount;
                rowGoods["TotalFee"] = goods.TotalFee;
                rowGoods["RefundID"] = goods.RefundID;
                rowGoods["RefundStatus"] = goods.RefundStatus;
                rowGoods["RefundAmount"] = goods.RefundAmount;
                if (goods.RefundApplyTime != null)
                {
                    rowGoods["RefundApplyTime"] = goods.RefundApplyTime;
                }
                rowGoods["RefundReason"] = goods.RefundReason;
                rowGoods["EOrderGoodsID"] = goods.EOrderGoodsID;
                rowGoods["HasGoodsReturn"] = goods.HasGoodsReturn;
                rowGoods["ReturnExpressNo"] = goods.ReturnExpressNo;
                rowGoods["ReturnLogisticsName"] = goods.ReturnLogisticsName;
                rowGoods["ReturnPostFee"] = goods.ReturnPostFee;
                rowGoods["FenxiaoPrice"] = goods.FenxiaoPrice;
                rowGoods["GUIDS"] = guid;
                // Optional columns are written only when the temp structure has them. GoodsType,
                // WebBarcodeNum and WebGoodsNum are guarded the same way below.
                if (dt.Columns.Contains("IsGiftGoods"))
                    rowGoods["IsGiftGoods"] = goods.IsGiftGoods;
                rowGoods["VipPoOrderID"] = goods.VipPoOrderID;
                rowGoods["CooperationNo"] = goods.CooperationNo;
                //唯品会新增商品类型字段
                if (dt.Columns.Contains("GoodsType"))
                    rowGoods["GoodsType"] = goods.GoodsType;
                //唯品会新增字段
                rowGoods["Kuanhao"] = goods.Kuanhao;
                rowGoods["BrandID"] = goods.BrandID;
                rowGoods["BrandName"] = goods.BrandName;

                if (dt.Columns.Contains("WebBarcodeNum"))
                {
                    rowGoods["WebBarcodeNum"] = goods.WebBarcodeNum;
                }
                if (dt.Columns.Contains("WebGoodsNum"))
                {
                    rowGoods["WebGoodsNum"] = goods.WebGoodsNum;
                }
                //新增2009电商返回字段
                rowGoods["SFFreeDelivery"] = goods.SFFreeDelivery;
                rowGoods["PriorityDelivery"] = goods.PriorityDelivery;
                rowGoods["QualityCheckFlag"] = goods.QualityCheckFlag;
                rowGoods["ProblemDesc"] = goods.ProblemDesc;
                //增加订单标签字段
                rowGoods["OrderLabel"] = goods.OrderLabel;
                dt.Rows.Add(rowGoods);
            }
            return 1;
        }

        /// <summary>
        /// 插入零售订单三级主表
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="order"></param>
        /// <param name="RetailOrderID"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private int InsertOrderPromotionIntoDt(string guid, KS2_RetailOrderInfo order, string RetailOrderID, ref DataTable dt)
        {
            //促销信息表
            if (order.PromotionDetails == null)
            {
                return 1;
            }
            foreach (KS2_RetailOrderPromotion promotionDetail in order.PromotionDetails)
            {
                DataRow rowPromotionDetail = dt.NewRow();
                rowPromotionDetail["AutoID"] = Utils.NewGuid();
                rowPromotionDetail["RetailOrderID"] = RetailOrderID;
                rowPromotionDetail["PromotionName"] = promotionDetail.PromotionName;
                rowPromotionDetail["DiscountAmount"] = promotionDetail.DiscountAmount;
                rowPromotionDetail["GiftItemName"] = promotionDetail.GiftItemName;
                rowPromotionDetail["GiftItemQuantity"] = promotionDetail.GiftItemQuantity;
                rowPromotionDetail["GUIDS"] = guid;
                dt.Rows.Add(rowPromotionDetail);
            }
            return 1;
        }

        /// <summary>
        /// 商品组合商品分解
        /// </summary>
        /// <param name="info"></param>
        private void SplitGoodsChild(ref KS2_RetailOrderInfo info)
        {
            KS2_GoodsChild _dalKS2_GoodsChild = new KS2_GoodsChild();
            var items = new List<KS2_RetailOrderGoodsInfo>();
            var childItems = new List<KS2_RetailOrderGoodsInfo>();
            int count = 1;
            foreach (var goods in info.KS2_RetailOrderGoods)
            {
                // Lines with no barcode are kept as they are; the same holds for barcodes with no
                // child rows.
                if (string.IsNullOrEmpty(goods.BarCode)) continue;

                var dt = _dalKS2_GoodsChild.GetGoodsChild(goods.BarCode);
                if (dt.Rows.Count == 0) continue;

                bool isOneChild = dt.Rows.Count == 1;

                // With several children, the data layer must confirm that the price rates are
                // valid, or the order fails. The exception then aborts the batch through
                // InsertIntoDs.
                if (!isOneChild && !_dalKS2_GoodsChild.IsGoodsChildValid(dt))
                {
                    Log.SaveLog("检查商品组合的合法性", string.Format("BarCode='{0}'的商品组合价格比率之和不等于100%。", goods.BarCode));
                    throw new ArgumentException("商品组合不合法，组合价格比率之和不等于100%", "goods.BarCode");
                }

                foreach (DataRow childRow in dt.Rows)
                {
                    // The child starts as a copy of the parent line; the fields below then replace
                    // the barcode, name and id, and scale the quantities and amounts.
                    KS2_RetailOrderGoodsInfo child = new KS2_RetailOrderGoodsInfo()
                    {
                        TotalFee = goods.TotalFee,
                        WebGoodsName = goods.WebGoodsName,
                        BarCode = goods.BarCode,
                        Quantity = goods.Quantity,
                        SkuPropertiesName = goods.SkuPropertiesName,
                        WebBarcodeNum = goods.WebBarcodeNum,
                        DiscountPrice = goods.DiscountPrice,
                        UnitPrice = goods.UnitPrice,
                        Discount = goods.Discount,
                        RefundID = goods.RefundID,
                        RefundStatus = goods.RefundStatus,
                        EOrderGoodsID = goods.EOrderGoodsID,
                        FenxiaoPrice = goods.FenxiaoPrice,
                        HasGoodsReturn = goods.HasGoodsReturn,
                        AutoID = goods.AutoID,
                        ColorID = goods.ColorID,
                        Goods_No = goods.Goods_No,
                        Long = goods.Long,
                        PostFeeBears = goods.PostFeeBears,
                        RefundAmount = goods.RefundAmount,
                        RefundApplyTime = goods.RefundApplyTime,
                        RefundReason = goods.RefundReason,
                        RetailOrderID = goods.RetailOrderID,
                        ReturnExpressNo = goods.ReturnExpressNo,
                        ReturnLogisticsName = goods.ReturnLogisticsName,
                        ReturnPostFee = goods.ReturnPostFee,
                        Size = goods.Size,
                    };
                    int quantity = Convert.ToInt32(childRow["ChildQuantity"]);
                    decimal rate = Convert.ToDecimal(childRow["PriceRate"]);
                    // Example: parent quantity 2, UnitPrice 100, TotalFee 200. A child with
                    // ChildQuantity 1 and PriceRate 0.6 gets quantity 2, unit 60, total 120. A
                    // child with ChildQuantity 2 and PriceRate 0.2 gets quantity 4, unit 20, total
                    // 80.
                    decimal totalRate = quantity * rate;
                    string childBarCode = childRow["ChildBarCode"].ToString();
                    string childGoodsName = ConvertService.ConvertToString(childRow["ChildGoodsName"]);
                    if (isOneChild)
                    {
                        // A single child ignores PriceRate: the unit price is spread over the
                        // child quantity and the totals stay whole. Example: ChildQuantity 3 and
                        // UnitPrice 90 give unit 30, triple the quantity, and TotalFee unchanged.
                        rate = 1.0M / quantity;
                        totalRate = 1.0M;
                    }

                    // The id is the EOrderID followed by a five-digit counter that runs across
                    // every child of this order, starting at 1. Example: order "A1" gives
                    // "A100001", then "A100002".
                    child.EOrderGoodsID = info.EOrderID + count.ToString().PadLeft(5, '0');
                    child.BarCode = childBarCode;
                    child.WebGoodsName = childGoodsName;
                    child.Quantity *= quantity;
                    child.UnitPrice *= rate;
                    child.DiscountPrice *= rate;
                    child.FenxiaoPrice *= rate;
                    child.TotalFee *= totalRate;
                    child.RefundAmount *= totalRate;
                    child.ReturnPostFee *= totalRate;

                    childItems.Add(child);
                    count++;
                }

                // Parents are removed only after the loop, because changing the list while it is
                // being enumerated would throw; the children are appended, so they end up after
                // the lines that were kept.
                items.Add(goods);
            }
            foreach (var item in items)
            {
                info.KS2_RetailOrderGoods.Remove(item);
            }
            if (childItems.Count > 0)
            {
                info.KS2_RetailOrderGoods.AddRange(childItems);
            }
        }

        /// <summary>
        /// For each line whose barcode is found, the goods number, colour, length and size are
        /// overwritten from the barcode row. Lines with no match keep their downloaded values.
        /// </summary>
        private void FillBarcodeInfo(ref KS2_RetailOrderInfo order)
        {
            if (order.KS2_RetailOrderGoods == null)
            {
                return;
            }
            foreach (var goods in order.KS2_RetailOrderGoods)
            {
                var barcode = GetBarcodeRow(goods.BarCode);
                if (barcode != null)
                {
                    goods.Goods_No = ConvertService.ConvertToString(barcode["Goods_No"]);
                    goods.ColorID = ConvertService.ConvertToString(barcode["ColorID"]);
                    goods.Long = ConvertService.ConvertToString(barcode["Long"]);
                    goods.Size = ConvertService.ConvertToString(barcode["Size"]);
                }
            }
        }

        /// <summary>
        /// A line's BarCode is looked up as a web barcode number and replaced by the matching local
        /// barcode; lines with no match keep their barcode.
        /// </summary>
        private void FillBarCodeCorrespondingInfo(ref KS2_RetailOrderInfo order)
        {
            if (order.KS2_RetailOrderGoods == null)
            {
                return;
            }
            foreach (var goods in order.KS2_RetailOrderGoods)
            {
                var barcode = GetBarCodeCorrespondingRow(goods.BarCode);
                if (barcode != null)
                {
                    goods.BarCode = ConvertService.ConvertToString(barcode["BarCode"]);
                }
            }
        }

        /// <summary>
        /// Only lines that have a goods number but no barcode are filled. On EPlatform.Taobao, a
        /// line still without a barcode after the lookup has its goods number cleared as well.
        /// </summary>
        private void FillBarcodeByGoodsNo(ref KS2_RetailOrderInfo order)
        {
            if (order.KS2_RetailOrderGoods == null)
            {
                return;
            }
            foreach (var goods in order.KS2_RetailOrderGoods)
            {
                if (string.IsNullOrEmpty(goods.Goods_No) || !string.IsNullOrEmpty(goods.BarCode)) continue;

                var barcode = GetGoodsRow(goods.Goods_No);
                if (barcode != null)
                {
                    goods.BarCode = ConvertService.ConvertToString(barcode["BarCode"]);
                }

                if (order.PlatformID == (int)EPlatform.Taobao)
                {
                    if (String.IsNullOrWhiteSpace(goods.BarCode))
                        goods.Goods_No = string.Empty;
                }
            }
        }


        /// <summary>
        /// Promotion names in this list are skipped by SharePaymentAmount: they are neither applied
        /// to a SKU line nor subtracted from a EPlatform.JingDongShop payment.
        /// </summary>
        public static readonly List<string> listNotExecCouponType = new List<string>() { "39-京豆优惠", "41-京东券优惠", "42-有效期京豆", "43-超级红包", "使用余额", "52-礼品卡优惠" };

        /// <summary>
        /// 平摊金额
        /// </summary>
        /// <remarks>
        /// 【商品转换没有日志内容输出】
        /// </remarks>
        private void SharePaymentAmount(ref KS2_RetailOrderInfo order)
        {
            // Platform 24 and EPlatform.WEI_XIN_MALL orders keep the downloaded line amounts
            // unchanged, as does an order with no goods list.
            if (order.KS2_RetailOrderGoods == null || order.PlatformID == 24/*自有平台当当不进行计算*/
                 || order.PlatformID == (int)EPlatform.WEI_XIN_MALL) //微商城订单二级商品有效，直接使用线上金额
                return;

            //以下平台订单折扣金额包含平台店铺优惠均分，是否使用折后价参与平均计算
            bool isDiscountPriceIncludesPromotion = (order.PlatformID == (int)EPlatform.JingDongShop || (order.PlatformID == 38 && order.OrderType == 6) || order.PlatformID == (int)EPlatform.DouYin)
                && _IsDiscountPriceIncludesPromotionAmount;

            if (!isDiscountPriceIncludesPromotion && order.PromotionDetails != null)
            {
                // Larger discounts are applied first. Each SKU promotion goes to the line whose
                // WebBarcodeNum matches SkuID, ignoring case and surrounding spaces. Lines not yet
                // discounted are preferred, then the largest TotalFee.
                foreach (var promotion in order.PromotionDetails.OrderByDescending(x => x.DiscountAmount))
                {
                    //属于优惠券的不执行
                    if (listNotExecCouponType.Contains(promotion.PromotionName))
                        continue;

                    if (!string.IsNullOrEmpty(promotion.SkuID))
                    {
                        var goods = order.KS2_RetailOrderGoods.OrderBy(x => x.IsSharePromotion)
                            .ThenByDescending(x => x.TotalFee)
                            .FirstOrDefault(m => m.WebBarcodeNum.Trim().Equals(promotion.SkuID.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (goods != null)
                        {
                            // Example: TotalFee 100, DiscountAmount 20, quantity 2 give
                            // DiscountPrice 40 and TotalFee 80, and the line is marked so that the
                            // next matching promotion prefers another line.
                            goods.DiscountPrice = (goods.TotalFee - promotion.DiscountAmount) / goods.Quantity;
                            goods.TotalFee = goods.DiscountPrice * goods.Quantity;
                            goods.IsSharePromotion = true;
                        }
                    }
                    //京东必须减去优惠金额（京东的是折后单价）
                    if (order.PlatformID == (int)EPlatform.JingDongShop)
                    {
                        // On EPlatform.JingDongShop every non-excluded promotion lowers
                        // PaymentAmount, even one without a SkuID or without a matching line.
                        order.PaymentAmount -= promotion.DiscountAmount;
                    }
                }
            }

            // The goods payment is what was paid less post fee, compared with the sum of
            // discounted price times quantity over all lines.
            decimal payment = order.PaymentAmount - order.PostFee;
            decimal goodsAmount = 0;
            order.KS2_RetailOrderGoods.ForEach(delegate(KS2_RetailOrderGoodsInfo m)
            {
                goodsAmount += m.DiscountPrice * m.Quantity;
            });

            // When the payment covers the goods total, or the total is zero or negative, prices
            // are kept and only Discount is recomputed. Example: UnitPrice 50, DiscountPrice 40
            // gives 0.8; a zero UnitPrice gives 0.
            if (payment >= goodsAmount || goodsAmount <= 0)
            {
                order.KS2_RetailOrderGoods.ForEach(delegate(KS2_RetailOrderGoodsInfo m)
                {
                    m.Discount = m.UnitPrice == 0 ? 0 : Math.Round(m.DiscountPrice / m.UnitPrice, 2, MidpointRounding.ToEven);
                });
            }
            else
            {
                //平摊金额
                decimal sum = 0;
                // subRate is below 1 here. Example: payment 90 against a goods total of 100 gives
                // 0.9.
                var subRate = (payment / goodsAmount);
                KS2_RetailOrderGoodsInfo maxQuantityItem = null;
                // The first line is taken at once. A later line replaces it only when its
                // DiscountPrice is non-zero and its quantity is not above the current pick's, so
                // the last such line wins.
                foreach (KS2_RetailOrderGoodsInfo item in order.KS2_RetailOrderGoods)
                {
                    if (maxQuantityItem == null)
                    {
                        maxQuantityItem = item;
                        continue;
                    }
                    if (item.DiscountPrice == 0 || item.Quantity > maxQuantityItem.Quantity)
                    {
                        continue;
                    }
                    maxQuantityItem = item;
                }
                // Every line except the chosen one is scaled by subRate; its price, discount and
                // total are each rounded to two places, and the rounded totals are added up in
                // sum.
                foreach (KS2_RetailOrderGoodsInfo item in order.KS2_RetailOrderGoods)
                {
                    if (item == maxQuantityItem)
                    {
                        continue;
                    }
                    var discountPrice = item.DiscountPrice * subRate;
                    discountPrice = Math.Round(discountPrice, 2, MidpointRounding.ToEven);
                    var discount = item.UnitPrice == 0 ? 0 : discountPrice / item.UnitPrice;
                    discount = Math.Round(discount, 2, MidpointRounding.ToEven);
                    var sumItem = discountPrice * (decimal)item.Quantity;
                    sumItem = Math.Round(sumItem, 2, MidpointRounding.ToEven);
                    sum += sumItem;
                    item.TotalFee = sumItem;
                    item.DiscountPrice = discountPrice;
                    item.Discount = discount;
                }

                if (maxQuantityItem != null)
                {
                    // The chosen line takes whatever payment remains, so the line totals add up
                    // exactly to payment. Example: A (30 × 1) and B (35 × 2) with payment 90: A is
                    // chosen, B becomes 31.5 × 2 = 63, A gets 27.
                    var max_discountPrice = (payment - sum) / maxQuantityItem.Quantity;
                    max_discountPrice = Math.Round(max_discountPrice, 2, MidpointRounding.ToEven);
                    var max_discount = maxQuantityItem.UnitPrice == 0
                        ? 0
                        : max_discountPrice / maxQuantityItem.UnitPrice;
                    max_discount = Math.Round(max_discount, 2, MidpointRounding.ToEven);
                    var sumItem = (payment - sum);
                    sumItem = Math.Round(sumItem, 2, MidpointRounding.ToEven);
                    maxQuantityItem.TotalFee = sumItem;
                    maxQuantityItem.DiscountPrice = max_discountPrice;
                    maxQuantityItem.Discount = max_discount;
                }
            }
        }

        /// <summary>
        /// 满赠
        /// </summary>
        private void ExecRPromo(ref KS2_RetailOrderInfo order)
        {
            if (!this._existsRPromo)
            {
                return;
            }
            // Only orders with status 2 or 3 receive gifts.
            if (order.OrderStatusID != 2 && order.OrderStatusID != 3)
            {
                //投诉仲裁，等待退款状态，允许执行促销修改明细，可能导致用量超过促销设置的可用量有超赠的风险
                return;
            }
            // An order already stored is never given gifts again, so a re-download cannot count a
            // gift twice.
            if (this._dalKS2_RetailOrderProcess.ExistsEOrderID(order.EOrderID))
            {
                //存在EOrderID，说明不是第一次下载，不允许执行促销修改明细，可能导致用量超过促销设置的可用量有超赠的风险
                return;
            }
            // The promotion DataSet is read from the data layer only on a cache miss. A null
            // result means there are no promotions, and nothing is cached.
            DataSet dsRPromo = _dataCache.GetValue("KS2_RPromoEx");
            if (dsRPromo == null)
            {
                dsRPromo = this._dalKS2_RPromoEx.GetEffectiveRPromo();
                if (dsRPromo != null)
                {
                    _dataCache.Add("KS2_RPromoEx", dsRPromo);
                }
                else
                {
                    return;
                }
            }
            // The order works on a copy, so changes made while processing it never reach the
            // shared cached DataSet.
            dsRPromo = dsRPromo.Copy();
            DataTable dtRPromoEx = dsRPromo.Tables["KS2_RPromoEx"];
            DataTable dtRPromoExKSCustomer = dsRPromo.Tables["KS2_RPromoExKSCustomer"];
            DataTable dtRPromoExCondition = dsRPromo.Tables["KS2_RPromoExCondition"];
            DataTable dtRPromoExContent = dsRPromo.Tables["KS2_RPromoExContent"];
            DataTable dtRPromoExProp = dsRPromo.Tables["KS2_RPromoExProp"];
            DataTable dtRPromoExOverlap = dsRPromo.Tables["KS2_RPromoExOverlap"];

            //获取订单的满赠活动编码
            DataRow[] rowRPromoExKSCustomer = dtRPromoExKSCustomer.Select(string.Format("KSCustomer_ID = '{0}'", order.KSCustomer_ID));
            if (rowRPromoExKSCustomer.Length == 0)
            {
                return;
            }
            // Distinct promotion ids linked to this shop, trimmed; each id is evaluated once.
            string[] arrayRPromo = rowRPromoExKSCustomer.GroupBy(m => m["RPromoID"]).Select(m => m.Key.ConvertToString().Trim()).ToArray();
            // Collects each qualifying (promotion, group) pair with the order's measured value and
            // the group's threshold; the gift step below works from this table.
            DataTable dtRPromoValid = new DataTable();
            dtRPromoValid.Columns.Add("RPromoID", typeof(string));
            dtRPromoValid.Columns.Add("GroupID", typeof(string));
            dtRPromoValid.Columns.Add("OrderTotalValue", typeof(decimal));
            dtRPromoValid.Columns.Add("GroupValue", typeof(decimal));
            //遍历订单对应的活动编码
            foreach (string strRPromoID in arrayRPromo)
            {
                //当前活动满赠方式
                int promoType = GetPromoPropByName(dtRPromoExProp, strRPromoID, "PromoType").ConvertToInt();

                bool allowOverlap = false;
                // GroupOverlap is optional; without it, only the first qualifying condition of a
                // promotion is kept.
                DataRow[] rowGroupOverlap = dtRPromoExProp.Select(string.Format("RPromoID = '{0}' AND Name = '{1}'", strRPromoID, "GroupOverlap"));
                if (rowGroupOverlap != null && rowGroupOverlap.Length > 0)
                {
                    allowOverlap = rowGroupOverlap[0]["Value"].ConvertToBool();
                }

                //满赠条件表根据历史使用量排序
                DataRow[] rowConditionArray = dtRPromoExCondition.Select(string.Format("RPromoID = '{0}'", strRPromoID));
                // For price promotions the highest threshold is tried first, so without overlap
                // the order gets the largest tier it reaches. Example: thresholds 300, 200, 100
                // with an order of 250 match 200.
                if (promoType == (int)EPromoType.Price)
                {
                    rowConditionArray = rowConditionArray.OrderByDescending(m => m["Value"]).ToArray();
                }
                //从缓存获取满赠条形码明细
                DataTable dtRPromoExConditionDetail = _dataCacheRPromoConditionDetail.GetValue(strRPromoID);
                if (dtRPromoExConditionDetail == null)
                {
                    DataTable dtRPromo = new DataTable();
                    dtRPromo.Columns.Add("RPromoID", typeof(string));
                    dtRPromo.Rows.Add(strRPromoID);
                    dtRPromoExConditionDetail = this._dalKS2_RPromoEx.GetConditionDetail(dtRPromo);

                    if (dtRPromoExConditionDetail != null && dtRPromoExConditionDetail.Rows.Count > 0)
                    {
                        _dataCacheRPromoConditionDetail.Add(strRPromoID, dtRPromoExConditionDetail);
                    }
                }
                // Copied so that the cached detail table is never changed by this order.
                dtRPromoExConditionDetail = dtRPromoExConditionDetail.Copy();
                //遍历满赠条件
                foreach (DataRow rowCondition in rowConditionArray)
                {
                    string groupID = rowCondition["GroupID"].ConvertToString();
                    bool isExclude = rowCondition["IsExclude"].ConvertToBool();
                    Decimal value = rowCondition["Value"].ConvertToDecimal();
                    Decimal orderTotalValue;
                    // A quick filter on the whole order: quantity promotions compare the total
                    // quantity of all lines with Value, price promotions compare PaymentAmount.
                    // Failing orders skip the barcode check.
                    if (promoType == (int)EPromoType.Quantity)
                    {
                        int orderTotalQuantity = order.KS2_RetailOrderGoods.Sum(m => m.Quantity);
                        if (orderTotalQuantity < value)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (order.PaymentAmount < value)
                        {
                            continue;
                        }
                    }
                    //计算订单符合条件的满赠价格或条件
                    orderTotalValue = 0;

                    //无码条件时，不再校验条形码
                    if (rowCondition["FieldName"].ConvertToString().TrimEnd() == RPromoExConditionFiledName.NoBarcodeContition)
                    {
                        orderTotalValue = order.PaymentAmount;
                    }
                    else
                    {
                        //遍历所有订单明细
                        foreach (KS2_RetailOrderGoodsInfo goods in order.KS2_RetailOrderGoods)
                        {
                            //条件条形码字段
                            //满赠是否为排除
                            string strFilter = string.Format(" GroupID = '{0}' AND BarCode = '{1}'", groupID, goods.BarCode);
                            DataRow[] rowConditionDetail = dtRPromoExConditionDetail.Select(strFilter);
                            // An included condition counts lines whose barcode is listed for the
                            // group, an excluding condition the lines not listed. For price
                            // promotions the unit DiscountPrice is added, not the line total.
                            if ((rowConditionDetail.Length > 0 && !isExclude) || (rowConditionDetail.Length == 0 && isExclude))
                            {
                                orderTotalValue += (promoType == (int)EPromoType.Quantity) ? goods.Quantity : goods.DiscountPrice;
                            }
                        }
                    }
                    // The value measured from the matching barcodes must also reach the threshold,
                    // not only the whole-order figure.
                    if (orderTotalValue < value)
                    {
                        continue;
                    }
                    //订单允许参与满赠活动
                    DataRow[] rowContent = dtRPromoExContent.Select(string.Format("RPromoID = '{0}' AND GroupID = '{1}'", strRPromoID, groupID));
                    if (rowContent.Length == 0)
                    {
                        continue;
                    }
                    DataRow rowCur = dtRPromoValid.NewRow();
                    rowCur["RPromoID"] = strRPromoID;
                    rowCur["GroupID"] = groupID;
                    rowCur["OrderTotalValue"] = orderTotalValue;
                    rowCur["GroupValue"] = value;
                    dtRPromoValid.Rows.Add(rowCur);
                    // With overlap allowed every qualifying group of this promotion is kept;
                    // otherwise the loop stops at the first one.
                    if (allowOverlap)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            if (dtRPromoValid.Rows.Count == 0)
            {
                return;
            }

            // The first valid row's promotion is the anchor. Each later row stays only if its
            // promotion has OverlapAll set to 1, or an overlap row that involves the anchor also
            // names it. The others are removed, and i is stepped back so that the row moved into
            // place is checked too.
            if (dtRPromoValid.Rows.Count > 1)
            {
                string firstRPromoID = dtRPromoValid.Rows[0]["RPromoID"].ToString();
                DataRow[] rowOverlapAll = dtRPromoExProp.Select("Name = 'OverlapAll' AND VALUE = '1'");
                DataRow[] rowOverlap = dtRPromoExOverlap.Select(string.Format("RPromoID = '{0}' OR OverlapRPromoID = '{0}'", firstRPromoID));
                for (int i = 1; i < dtRPromoValid.Rows.Count; i++)
                {
                    string RPromoID = dtRPromoValid.Rows[i]["RPromoID"].ToString();
                    if (rowOverlapAll.FirstOrDefault(m => m["RPromoID"].ToString() == RPromoID) == null
                        && rowOverlap.FirstOrDefault(m => m["RPromoID"].ToString() == RPromoID || m["OverlapRPromoID"].ToString() == RPromoID) == null)
                    {
                        dtRPromoValid.Rows.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Content details and stock are fetched once for all remaining rows. The stock table
            // is then shared by every group of this order, so a gift given earlier lowers the
            // stock seen later.
            var dsContentDetailStock = this._dalKS2_RPromoEx.GetContentDetailAndStock(dtRPromoValid, order.KSCustomer_ID);
            var dtRPromoExContentDetail = dsContentDetailStock.Tables["KS2_RPromoExContentDetail"];
            var dtGivenStock = dsContentDetailStock.Tables["Stock"];
            var dtGivenRecord = this._dtGivenContent.Clone();
            foreach (DataRow row in dtRPromoValid.Rows)
            {
                string RPromoID = row["RPromoID"].ConvertToString();
                string GroupID = row["GroupID"].ConvertToString();
                Decimal orderTotalValue = row["OrderTotalValue"].ConvertToDecimal();
                Decimal groupValue = row["GroupValue"].ConvertToDecimal();
                // Number of times the threshold is reached. Example: a measured value of 250
                // against a threshold of 100 gives 2.
                int loop = (int)Math.Floor(orderTotalValue / groupValue);
                // Read from the GivenType property, despite the variable name. Once stops after
                // the first content row that gets through the quota check.
                int promoType = GetPromoPropByName(dtRPromoExProp, RPromoID, "GivenType").ConvertToInt();
                int loopCalculate = GetPromoPropByName(dtRPromoExProp, RPromoID, "LoopCalculate").ConvertToInt();
                DataRow[] rows = dtRPromoExContent.Select(string.Format("RPromoID = '{0}' AND GroupID = '{1}'", RPromoID, GroupID));
                // Content rows are taken in Priority order.
                var dataRows = rows.OrderBy(m => m["Priority"]).ToArray();
                foreach (var groupContentRow in dataRows)
                {
                    int groupContentAmount = groupContentRow["RPromoQuantity"].ConvertToInt();
                    int groupContentTotal = groupContentRow["RPromoTotal"].ConvertToInt();
                    int groupContentTotalGiven = groupContentRow["GivenTotal"].ConvertToInt();
                    int lastGivenAmount = 0;
                    //可赠总量赠送完则可以跳出
                    if (groupContentTotalGiven >= groupContentTotal)
                    {
                        continue;
                    }
                    if (loopCalculate == (int)EPromoLoopCalculate.Given)
                    {
                        // Example: RPromoQuantity 1 and loop 2 give 2; the next check caps this to
                        // the remaining quota, so a total of 10 with 9 already given leaves 1.
                        groupContentAmount = groupContentAmount * loop;
                    }
                    //赠送数量不超过剩余可赠数量
                    if (groupContentTotal - groupContentTotalGiven < groupContentAmount)
                    {
                        groupContentAmount = groupContentTotal - groupContentTotalGiven;
                    }
                    var contentID = groupContentRow["ContentID"].ConvertToString();
                    //获取赠送内容的编码
                    var rowsContentCodes = dtRPromoExContentDetail.Select(string.Format("RPromoID = '{0}' AND GroupID = '{1}' AND ContentID = '{2}'",
                        RPromoID, GroupID, contentID));
                    // The amount is spread over the content's barcodes in order. Example: amount 5
                    // with stock A 3 and B 10 gives records A 3 and B 2, leaving B at 8. If stock
                    // runs out, fewer gifts are recorded.
                    foreach (DataRow rowsContentID in rowsContentCodes)
                    {
                        string barcode = rowsContentID["BarCode"].ConvertToString();

                        var rowsStock = dtGivenStock.Select(string.Format("BarCode = '{0}'", barcode));
                        int stockQuantity = (rowsStock.Length == 0) ? 0 : rowsStock[0]["Quantity"].ConvertToInt();
                        // Barcodes with no stock row, or with zero stock, are skipped without
                        // creating a record.
                        if (stockQuantity == 0)
                            continue;
                        //选择的数量少于赠送内容数量时，可赠数量减去选择的数量，并生成赠品记录
                        DataRow newGiven = dtGivenRecord.NewRow();
                        newGiven["EOrderID"] = order.EOrderID;
                        newGiven["UpdateTime"] = DateTime.Now;
                        newGiven["RPromoID"] = RPromoID;
                        newGiven["GroupID"] = GroupID;
                        newGiven["ContentID"] = contentID;
                        newGiven["BarCode"] = barcode;

                        dtGivenRecord.Rows.Add(newGiven);
                        if (groupContentAmount > stockQuantity)
                        {
                            newGiven["Quantity"] = stockQuantity;
                            groupContentAmount -= stockQuantity;
                            // A barcode whose stock is fully used is removed, so later groups of
                            // this order cannot give it again.
                            dtGivenStock.Rows.Remove(rowsStock[0]);
                        }
                        else
                        {
                            newGiven["Quantity"] = groupContentAmount;
                            rowsStock[0]["Quantity"] = stockQuantity - groupContentAmount;
                            groupContentAmount = 0;
                            break;
                        }
                    }
                    if (lastGivenAmount > 0)
                    {
                        groupContentRow["GivenTotal"] = groupContentTotalGiven + lastGivenAmount;
                    }
                    if (promoType == (int)EPromoGivenType.Once)
                    {
                        break;
                    }
                }
            }

            // Each gift record becomes a goods line with price, discount and total all zero, and
            // marked as a gift.
            foreach (DataRow goods in dtGivenRecord.Rows)
            {
                string barcode = goods["BarCode"].ConvertToString();
                int gqty = goods["Quantity"].ConvertToInt();

                KS2_RetailOrderGoodsInfo temp = new KS2_RetailOrderGoodsInfo();
                temp.TotalFee = 0;
                temp.Quantity = gqty;
                temp.UnitPrice = 0;
                temp.DiscountPrice = 0;
                temp.Discount = 0;
                temp.BarCode = barcode;
                temp.IsGiftGoods = true;
                order.KS2_RetailOrderGoods.Add(temp);
            }
            // Records build up in _dtGivenContent until the batch is saved, when
            // SaveGivenQuantity writes them and they are cleared.
            this._dtGivenContent.Merge(dtGivenRecord);
        }

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private DataRow GetBarcodeRow(string barcode)
        {
            DataRow item = null;
            if (barcode == null)
            {
                return null;
            }
            //规范化商品code查询
            if (barcode != null && barcode.StartsWith("'"))
            {
                // Trim removes quotes at both ends, so "'A1'" becomes "A1".
                barcode = barcode.Trim('\'');
            }
            if (this._dtBarcode != null)
            {
                // Within the cache lookup, each special character is wrapped in brackets and a
                // quote is doubled, so the value can be used inside the DataTable.Select filter.
                // Example: "A*1" becomes "A[*]1".
                barcode = Regex.Replace(barcode, "[\\[\\+\\\\\\|\\(\\)\\^\\*\\\"\\]'%~#-&]", match =>
                {
                    if (match.Value == "'")
                    {
                        return "''";
                    }
                    return "[" + match.Value + "]";
                });
                DataRow[] rows = this._dtBarcode.Select(string.Format("Barcode='{0}'", barcode));
                item = (rows.Length == 0) ? null : rows[0];
            }
            if (item == null)
            {
                item = this._dalKS2_OnlineGoods.GetBarcode(barcode);
                if (item != null)
                {
                    if (this._dtBarcode == null)
                    {
                        // The first hit creates the cache with the returned row's schema and no
                        // rows. Each hit, including the first, is then added as a copy of its
                        // values.
                        this._dtBarcode = item.Table.Copy();
                        this._dtBarcode.Rows.Clear();
                    }
                    this._dtBarcode.Rows.Add(item.ItemArray);
                }
            }
            return item;
        }

        /// <summary>
        /// 获取商品信息根据商家编码
        /// </summary>
        /// <param name="goodsNo"></param>
        /// <returns></returns>
        private DataRow GetGoodsRow(string goodsNo)
        {
            DataRow item = null;
            if (goodsNo != null && goodsNo.StartsWith("'"))
            {
                goodsNo = goodsNo.Trim('\'');
            }
            if (this._dtGoods != null)
            {
                DataRow[] rows = this._dtGoods.Select(string.Format("Goods_no='{0}'", goodsNo));
                item = (rows.Length == 0) ? null : rows[0];
            }
            if (item == null)
            {
                item = this._dalKS2_OnlineGoods.GetBarcodeByGoodsNo(goodsNo);
                if (item != null)
                {
                    if (this._dtGoods == null)
                    {
                        this._dtGoods = item.Table.Copy();
                        this._dtGoods.Rows.Clear();
                    }
                    this._dtGoods.Rows.Add(item.ItemArray);
                }
            }
            return item;
        }

        /// <summary>
        /// 获取条形码条形码替换表条码
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private DataRow GetBarCodeCorrespondingRow(string barcode)
        {
            DataRow item = null;

            if (this._dtBarCodeCorresponding != null)
            {
                DataRow[] rows = this._dtBarCodeCorresponding.Select(string.Format("WebBarCodeNum='{0}'", barcode));
                item = (rows.Length == 0) ? null : rows[0];
            }
            if (item == null)
            {
                item = this._dalKS2_OnlineGoods.GetBarcodeCorresponding(this._ksCustomerEx.KSCustomer_ID, barcode);
                if (item != null)
                {
                    if (this._dtBarCodeCorresponding == null)
                    {
                        this._dtBarCodeCorresponding = item.Table.Copy();
                        this._dtBarCodeCorresponding.Rows.Clear();
                    }
                    this._dtBarCodeCorresponding.Rows.Add(item.ItemArray);
                }
            }
            return item;
        }

        /// <summary>
        /// 根据套餐表转换套餐商品
        /// </summary>
        /// <remarks>
        /// 【商品转换有日志内容输出】
        /// </remarks>
        /// <param name="order">零售订单信息实体</param>
        private void FillGoodsInfoByRelate(ref KS2_RetailOrderInfo order)
        {
            if (!this._existsSuite) //如果不存在KS2_Suite表，则不执行后续代码
            {
                return;
            }
            if (order.KS2_RetailOrderGoods == null || order.KS2_RetailOrderGoods.Count == 0)
            {
                return;
            }

            StringBuilder sbLog = new StringBuilder();
            List<KS2_RetailOrderGoodsInfo> mergedGoods = new List<KS2_RetailOrderGoodsInfo>();
            foreach (KS2_RetailOrderGoodsInfo ks2OrderGood in order.KS2_RetailOrderGoods)
            {
                DataRow[] rowsRelate = null;
                #region 匹配查询

                // An EPlatform.DouYin line with a SkuID is looked up as platform 0, by SkuID
                // against WebBarcodeNum. Without a SkuID, it is looked up by BarCode against
                // RelateBarcode.
                int platformID = order.PlatformID;
                if (platformID == (int)EPlatform.DouYin && !string.IsNullOrWhiteSpace(ks2OrderGood.SkuID))
                {
                    platformID = 0;
                }
                // Lines on other platforms always use SkuID as the lookup key; a null SkuID
                // becomes an empty string.
                string barcode = (order.PlatformID == (int)EPlatform.DouYin && string.IsNullOrWhiteSpace(ks2OrderGood.SkuID) ? ks2OrderGood.BarCode : ks2OrderGood.SkuID).ConvertToString().Trim();
                string goodsNos = ks2OrderGood.WebGoodsNum;
                // Platform 20 matches on the goods number instead of the web goods number.
                // Platforms 20 and 44 filter on both columns.
                if (platformID == 20)
                {
                    goodsNos = ks2OrderGood.Goods_No;
                }
                //查询时优先使用缓存再到数据查询
                if (this._dtOnlineGoodsRelate != null)
                {
                    if (platformID == (int)EPlatform.DouYin)
                        rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("RelateBarcode='{0}'", barcode));
                    else if (new int[] { 20, 44 }.Contains(platformID))
                        rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("WebBarcodeNum='{0}' AND WebGoodsNum='{1}'", barcode, goodsNos));
                    else
                        rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("WebBarcodeNum='{0}'", barcode));
                }
                // On a cache miss the data layer is queried, any rows are merged into the cache,
                // and the same filter runs again on the grown cache.
                if (rowsRelate == null || rowsRelate.Length == 0)
                {
                    DataTable dtCache = this._dalKS2_OnlineGoods.GetAllBarcodeByWebBarcodeNum(order.KSCustomer_ID, barcode, goodsNos, platformID);
                    if (dtCache != null && dtCache.Rows.Count > 0)
                    {
                        if (this._dtOnlineGoodsRelate == null)
                        {
                            this._dtOnlineGoodsRelate = dtCache.Copy();
                            this._dtOnlineGoodsRelate.Rows.Clear();
                        }
                        this._dtOnlineGoodsRelate.Merge(dtCache);
                    }
                    if (this._dtOnlineGoodsRelate != null)
                    {
                        if (platformID == (int)EPlatform.DouYin && string.IsNullOrWhiteSpace(ks2OrderGood.SkuID))
                            rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("RelateBarcode='{0}'", barcode));
                        else if (new int[] { 20, 44 }.Contains(platformID))
                            rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("WebBarcodeNum='{0}' AND WebGoodsNum='{1}'", barcode, goodsNos));
                        else
                            rowsRelate = this._dtOnlineGoodsRelate.Select(string.Format("WebBarcodeNum='{0}'", barcode));
                    }
                }

                #endregion

                List<KS2_RetailOrderGoodsInfo> temp = new List<KS2_RetailOrderGoodsInfo>();
                if (rowsRelate != null && rowsRelate.Length > 0)
                {
                    sbLog.Append(string.Format("线上条码：{0}，数量：{1}，价格：{2}(", barcode, ks2OrderGood.Quantity, ks2OrderGood.DiscountPrice));
                    //如果查询到的是一个则直接修改原条码编码
                    if (rowsRelate.Length == 1)
                    {
                        sbLog.Append(string.Format("套餐编号：{0}，条码：{1}，数量：{2}，价格：{3}；",
                            rowsRelate[0]["SuiteID"].ConvertToString(),
                            rowsRelate[0]["Barcode"].ConvertToString(),
                            rowsRelate[0]["Quantity"].ConvertToInt(),
                            rowsRelate[0]["Price"].ConvertToString()));
                        // With a single related row, the line is edited in place: it takes the
                        // related barcode and, for a positive quantity, the quantity is
                        // multiplied and DiscountPrice divided by the related quantity. Example:
                        // price 60, quantity 2, related quantity 3 gives quantity 6 at 20.
                        ks2OrderGood.BarCode = rowsRelate[0]["Barcode"].ConvertToString();
                        int quantityNew = rowsRelate[0]["Quantity"].ConvertToInt();
                        if (quantityNew > 0)
                        {
                            ks2OrderGood.Quantity = quantityNew * ks2OrderGood.Quantity;
                            ks2OrderGood.DiscountPrice = Math.Round(ks2OrderGood.DiscountPrice / quantityNew, 2, MidpointRounding.AwayFromZero);
                        }

                    }
                    else
                    {
                        ks2OrderGood.IsMerged = true;
                        // The related rows' Price values act only as weights; their sum divides
                        // the parent's amounts among the children.
                        Decimal totalPrice = 0;
                        foreach (DataRow relate in rowsRelate)
                        {
                            totalPrice += relate["Price"].ConvertToDecimal();
                        }
                        // Each child except the last gets its price share of the parent's
                        // TotalFee, DiscountPrice and RefundAmount, rounded. The last child takes
                        // the remainder, so the totals match the parent. Example: TotalFee 100
                        // with three equal prices gives 33.33, 33.33 and 33.34.
                        for (int j = 0; j < rowsRelate.Length; j++)
                        {
                            sbLog.Append(string.Format("套餐编号：{0}，条码：{1}，数量：{2}，价格：{3}；",
                                rowsRelate[0]["SuiteID"].ConvertToString(),
                                rowsRelate[j]["Barcode"].ConvertToString(),
                                rowsRelate[j]["Quantity"].ConvertToInt(),
                                rowsRelate[j]["Price"].ConvertToString()));
                            Decimal priceNew = rowsRelate[j]["Price"].ConvertToDecimal();
                            int quantityNew = rowsRelate[j]["Quantity"].ConvertToInt();

                            KS2_RetailOrderGoodsInfo child = new KS2_RetailOrderGoodsInfo();
                            child.WebGoodsName = ks2OrderGood.WebGoodsName;
                            child.BarCode = rowsRelate[j]["Barcode"].ConvertToString();
                            child.Quantity = quantityNew * ks2OrderGood.Quantity;
                            child.SkuPropertiesName = ks2OrderGood.SkuPropertiesName;
                            child.Discount = 1;
                            child.RefundID = ks2OrderGood.RefundID;
                            child.RefundStatus = ks2OrderGood.RefundStatus;
                            child.RefundApplyTime = ks2OrderGood.RefundApplyTime;
                            child.RefundReason = ks2OrderGood.RefundReason;
                            child.HasGoodsReturn = ks2OrderGood.HasGoodsReturn;
                            child.ReturnExpressNo = ks2OrderGood.ReturnExpressNo;
                            child.ReturnLogisticsName = ks2OrderGood.ReturnLogisticsName;
                            child.EOrderGoodsID = ks2OrderGood.EOrderGoodsID;
                            child.GoodsType = (int)KS2_RetailOrderGoodsType.Normal;
                            child.WebGoodsNum = ks2OrderGood.WebGoodsNum;
                            child.WebBarcodeNum = ks2OrderGood.WebBarcodeNum; //进行平摊价格时保存字段，否则拆分会导致以后金额计算为0
                            if (j == rowsRelate.Length - 1)
                            {
                                child.TotalFee = ks2OrderGood.TotalFee - temp.Sum(m => m.TotalFee);
                                // UnitPrice is derived from the child's share of TotalFee divided
                                // by the child's multiplied quantity.
                                child.UnitPrice = Math.Round(child.TotalFee / child.Quantity, 2, MidpointRounding.ToEven);
                                child.DiscountPrice = ks2OrderGood.DiscountPrice - temp.Sum(m => m.DiscountPrice);
                                child.RefundAmount = ks2OrderGood.RefundAmount - temp.Sum(m => m.RefundAmount);
                            }
                            else
                            {
                                child.TotalFee = Math.Round((totalPrice == 0 ? 0 : ks2OrderGood.TotalFee * (priceNew / totalPrice)), 2, MidpointRounding.ToEven);
                                child.UnitPrice = Math.Round(child.TotalFee / child.Quantity, 2, MidpointRounding.ToEven);
                                child.DiscountPrice = Math.Round((totalPrice == 0 ? 0 : ks2OrderGood.DiscountPrice * (priceNew / totalPrice)), 2, MidpointRounding.ToEven);
                                child.RefundAmount = Math.Round((totalPrice == 0 ? 0 : ks2OrderGood.RefundAmount * (priceNew / totalPrice)), 2, MidpointRounding.ToEven);
                            }
                            temp.Add(child);
                        }
                    }
                    sbLog.Append(")；");
                }
                mergedGoods.AddRange(temp);
            }

            if (sbLog.Length > 0)
            {
                Log.SaveLog("套餐拆分记录-" + order.EOrderID, sbLog.ToString() + Environment.NewLine + UstomConvert.ToJson(mergedGoods));
                
                //将套餐拆分记录写到中间表，在前台订单操作编辑界面进行展示
                try
                {
                    // Failures writing the operation log are swallowed, so they cannot stop the
                    // order from being imported.
                    Torvoza.Kingshop.NewDal.KS2_Commons.WriteLog(0, "ToolSystem", "Kingshop.Api.dll", "ObraZo", "零售订单", "下载", order.EOrderID, sbLog.ToString());
                }
                catch (Exception){}
            }

            // The loop runs backwards, so removing a flagged parent does not shift the indexes
            // still to be visited; the children are appended after the kept lines.
            for (int i = (order.KS2_RetailOrderGoods.Count - 1); i >= 0; i--)
            {
                if (order.KS2_RetailOrderGoods[i].IsMerged)
                {
                    order.KS2_RetailOrderGoods.RemoveAt(i);
                }
            }
            
            if (mergedGoods.Count > 0)
            {
                order.KS2_RetailOrderGoods.AddRange(mergedGoods);
            }
        }

        #region 订单状态转换
        /// <summary>
        /// 在线订单状态转换成线下订单状态
        /// </summary>
        /// <param name="mappingID">线上订单状态编码</param>
        /// <returns></returns>
        public int ConvertOrderStatusID(string mappingID)
        {
            var item = this._ks2_OrderStatusExList.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (item == null)
            {
                throw new ExceptionHelper("线上订单状态转换成线下状态失败: 店铺 '" + this._ksCustomerEx.KSCustomer_ID + "' 不包含MappingID = '" + mappingID + "' 的订单状态.", 5011);
            }
            return item.ID;
        }
        /// <summary>
        /// Same as ConvertOrderStatusID, but against the list loaded for the constructor's chosen
        /// platform, and with error code 5012.
        /// </summary>
        public int ConvertOrderStatusIDOtherPlatFormID(string mappingID)
        {
            var item = this._ks2_OrderStatusExListOtherPlatformID.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (item == null)
            {
                throw new ExceptionHelper("线上订单状态转换成线下状态失败: 店铺 '" + this._ksCustomerEx.KSCustomer_ID + "' 不包含MappingID = '" + mappingID + "' 的订单状态.", 5012);
            }
            return item.ID;
        }

        /// <summary>
        /// Refund status codes are matched the same way against the shop platform's refund list; an
        /// unknown code throws with 5013.
        /// </summary>
        public string ConvertGoodsRefundStatusID(string mappingID)
        {
            KS2_OrderGoodsRefundStatusEx item = this._ks2_GoodsRefundStatusExList.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (item == null)
            {
                throw new ExceptionHelper("线上退款状态转换成线下状态失败: 店铺 '" + this._ksCustomerEx.KSCustomer_ID + "' 不包含MappingID = '" + mappingID + "' 的订单状态.", 5013);
            }
            return item.ID;
        }
        /// <summary>
        /// The refund counterpart for the constructor's chosen platform; an unknown code throws
        /// with 5014.
        /// </summary>
        public string ConvertGoodsRefundStatusIDOtherPlatFormID(string mappingID)
        {
            KS2_OrderGoodsRefundStatusEx item = this._ks2_GoodsRefundStatusExListOtherPlatformID.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (item == null)
            {
                throw new ExceptionHelper("线上退款状态转换成线下状态失败: 店铺 '" + this._ksCustomerEx.KSCustomer_ID + "' 不包含MappingID = '" + mappingID + "' 的订单状态.", 5014);
            }
            return item.ID;
        }
        #endregion

        /// <summary>
        /// A null or empty value, "0", or text containing the no-invoice phrase means no note is
        /// needed; any other value means one is.
        /// </summary>
        public virtual int ConvertNoteType(string noteType)
        {
            if (string.IsNullOrEmpty(noteType) || noteType.Contains("不需要开具发票") || noteType == "0")
            {
                return (int)ENoteType.DontNeedNote;
            }
            return (int)ENoteType.NeedNote;
        }

        /// <summary>
        /// 在线订单的付款方式
        /// </summary>
        /// <param name="paymentType">在线订单的付款方式</param>
        /// <returns></returns>
        protected int ConvertPaymentType(string paymentType)
        {
            switch (paymentType.ToLower())
            {
                case "1-货到付款":
                case "货到付款":
                case "cod":
                    return (int)KS2_PaymentTypes.COD;
            }
            return (int)KS2_PaymentTypes.Available;//非货到付款都视作在线支付
        }

        /// <summary>
        /// 转换发票类型
        /// </summary>
        /// <param name="invoiceType"></param>
        /// <param name="platform"></param>
        /// <returns>0，无发票，1、个人发票，2企业发票</returns>
        protected int ConvertInvoiceType(string invoiceType, EPlatform platform)
        {
            if (new int[] { (int)EPlatform.JingDongShop, 13 }.Contains((int)platform))
            {
                if (string.IsNullOrEmpty(invoiceType) || invoiceType.Contains("不需要开具发票"))
                {
                    return 0;
                }
                else if (invoiceType.Contains("个人"))
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }
            return 0;
        }

        #region 批量回传订单轨迹
        /// <summary>
        /// 批量更新线上订单是否处理成功
        /// </summary>
        /// <param name="dtNewOrder"></param>
        private void TraceBatchRecord(DataTable dtNewOrder)
        {
            if (dtNewOrder == null || dtNewOrder.Rows.Count == 0)
                return;
            Task task = new Task(() =>
            {
                if (this._ksCustomerEx.PlatformID == (int)EPlatform.DouYin)
                {
                    this.XiaoDianTraceBatchRecord(dtNewOrder);
                    // Runs after XiaoDianTraceBatchRecord has marked SendSuccess on the rows whose
                    // chunks were sent, so the data layer sees the outcome of each row.
                    _dalKS2_RetailOrderProcess.UpdateUpdateTraceBatchRecordSendStatus(dtNewOrder, OnlineOrderExtensionFieldName.Number);
                }
            });
            task.Start();
        }
        /// <summary>
        /// 抖音订单批量回传轨迹信息
        /// </summary>
        /// <param name="dtNewOrder"></param>
        private void XiaoDianTraceBatchRecord(DataTable dtNewOrder)
        {
            Kingshop.Api.Central.XiaoDianTraceBatchRecordRequest request = new Central.XiaoDianTraceBatchRecordRequest()
            {
                trace_list = new List<Central.XiaoDianTraceBatchRecord>()
            };
            // The shop is loaded again and PlatformCode is changed on that copy, so the shop
            // object this instance holds is left as it was.
            var ksCustomerEx = new KS2_Customer().GetKS2Customer(this._ksCustomerEx.KSCustomer_ID);
            ksCustomerEx.PlatformCode = "xiaodian";
            Kingshop.Api.Central.ApiClient client = new Central.ApiClient(ksCustomerEx);
            foreach (DataRow row in dtNewOrder.Rows)
            {
                Kingshop.Api.Central.XiaoDianTraceBatchRecord record = new Central.XiaoDianTraceBatchRecord()
                {
                    order_id = row["EOrderID"].ConvertToString(),
                    status = Central.XiaoDianTraceRecordStatus.ERP_TRANSFER,//erp下载成功
                    record_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                request.trace_list.Add(record);
                if (request.trace_list.Count == 20)//每次传20个
                {
                    try
                    {
                        client.XiaoDianTraceBatchRecord(request);
                        // Runs only when the send did not throw, so only rows in chunks that were
                        // sent are marked.
                        UpdateTraceBatchRecordSendStatus(dtNewOrder, request);
                    }
                    catch (Exception ex)
                    {
                        Log.SaveLog("下载-抖店订单批量回传轨迹信息失败", ex.ToString());
                    }
                    request.trace_list.Clear();
                }
            }
            if (request.trace_list.Count > 0)
            {
                try
                {
                    client.XiaoDianTraceBatchRecord(request);
                    UpdateTraceBatchRecordSendStatus(dtNewOrder, request);
                }
                catch (Exception ex)
                {
                    Log.SaveLog("下载-抖店订单批量回传轨迹信息失败", ex.ToString());
                }
                request.trace_list.Clear();
            }
        }

        /// <summary>
        /// Sets SendSuccess to 1 on each row whose EOrderID equals, ignoring case, an order id in
        /// the request. dtNewOrder must therefore have a SendSuccess column.
        /// </summary>
        public static void UpdateTraceBatchRecordSendStatus(DataTable dtNewOrder, Kingshop.Api.Central.XiaoDianTraceBatchRecordRequest request)
        {
            foreach (var vItem in request.trace_list)
            {
                dtNewOrder.AsEnumerable().Where(r => r["EOrderID"].ConvertToString().Equals(vItem.order_id, StringComparison.InvariantCultureIgnoreCase)).ToList().ForEach(a => a["SendSuccess"] = 1);
            }
        }

        #endregion


        #region 满赠信息

        /// <summary>
        /// Empties both static promotion caches for every instance; the next ExecRPromo call
        /// reloads the promotions and their condition details.
        /// </summary>
        public static void ClearRPromoCache()
        {
            _dataCache.RemoveAll();
            _dataCacheRPromoConditionDetail.RemoveAll();
        }

        /// <summary>
        /// 获取赠送明细内存空表
        /// </summary>
        /// <returns></returns>
        private DataTable GetEmptyRPromoGivenTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("EOrderID", typeof(string));
            dt.Columns.Add("RPromoID", typeof(string));
            dt.Columns.Add("GroupID", typeof(string));
            dt.Columns.Add("ContentID", typeof(string));
            dt.Columns.Add("BarCode", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            dt.Columns.Add("UpdateTime", typeof(DateTime));
            return dt;
        }

        /// <summary>
        /// 根据满赠属性名称获取属性值
        /// </summary>
        /// <param name="dtPromoProp"></param>
        /// <param name="RPromoID"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetPromoPropByName(DataTable dtPromoProp, string RPromoID, string name)
        {
            DataRow[] row = dtPromoProp.Select(string.Format("RPromoID = '{0}' AND Name = '{1}'", RPromoID, name));
            
            if (row.Length == 0)
            {
                throw new Exception("促销方式设置异常，请检查");
            }
            return row[0]["Value"].ConvertToString();

        }
        #endregion

        /// <summary>
        /// 根据ShopEx快递编码（在数据库中存储的快递编码）
        /// </summary>
        /// <param name="LogisticsCode">在第一端生成的快递编码</param>
        /// <returns></returns>
        public virtual string ConvertLogisticsID(string LogisticsCode)
        {
            return GetLogisticsID(LogisticsCode);
        }

        /// <summary>
        /// The logistics rows for the shop's platform are loaded on first read and reused for the
        /// life of this instance.
        /// </summary>
        public DataTable PlatformDataLogistics
        {
            get
            {
                if (_platformDataLogistics == null)
                {
                    _platformDataLogistics = _dalKS2_Logistics.SelectLogisticsAddByPlatformID(_ksCustomerEx.PlatformID).Tables[0];
                }

                return this._platformDataLogistics;
            }
        }

        private DataTable _platformDataLogistics = null;

        /// <summary>
        /// 根据快递公司编码获取sop快递编码
        /// </summary>
        /// <param name="LogisticsCode">快递公司编码</param>
        /// <returns>sop快递编码</returns>
        private string GetLogisticsID(string LogisticsCode)
        {
            //需要按平台+政策+店铺编号查询，否则可能会导致查询出多个值
            DataRow[] rows = PlatformDataLogistics.Select(string.Format("PlatformCode = '{0}'", LogisticsCode));
            if (rows.GetLength(0) > 0)
            {
                return rows[0]["LogisticsID"].ToString();
            }
            else//如果找不到快递公司编码，返回null
            {
                return null;
            }
        }
    }
    
}
