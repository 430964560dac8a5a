/*
 * Runs automatic stock allocation for a batch of retail orders and returns one result row per
 * order it commits. A registered IAutoPostSorting or IAutoPostSorting2 plugin replaces the whole
 * built-in flow. Otherwise the built-in flow runs, in order: optional pre-split passes, allocation
 * solutions computed per customer group and then for the central group, and a write phase. The
 * allocation steps share one open stock-table connection and one distribution dictionary. The
 * write phase re-checks each order and applies its solution in its own transaction on a single
 * connection, then calls an after-hook. RecordReceiverInfo copies an order's receiver fields into
 * the last-record table for orders sent to warehouse sorting.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using Kingshop.Entity;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using CommonExtend;
using DatabaseExtend;
using Newtonsoft.Json;
using Kingshop.Tool;
using Kingshop.Dal.Interface;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 自动配货
        /// <summary>
        /// 自动配货
        /// </summary>
        /// <returns></returns>
        public ResultDataTable AutoSortingRetailOrder(DataTable dtRetailOrderID, string userNo)
        {
            // Result is set on every built-in return; Code and Message are changed only at the
            // end, when the split-failure list is non-empty.
            ResultDataTable result = new ResultDataTable();
            // Collects order groups reported by the split routines; at the end it is serialized to
            // JSON into result.Message.
            List<List<KS2_RetailOrderInfo>> SplitFailure = null;

            // The instance field is overwritten on every call. A plugin here takes over
            // completely: its DataTable becomes Result and Code/Message keep their defaults. A
            // NotImplementedException from the plugin is rethrown to the caller rather than
            // falling back to the built-in path.
            iAutoPostSorting = (IAutoPostSorting)this.plugin.GetPluginFunction(typeof(IAutoPostSorting).Name);
            if (iAutoPostSorting != null)
            {
                try
                {
                    result.Result = iAutoPostSorting.AutoSortingRetailOrder(dtRetailOrderID, userNo);
                    return result;
                }
                catch (NotImplementedException)
                {
                    throw;
                }
            }


            // Checked only when no IAutoPostSorting plugin is registered; this plugin returns the
            // whole ResultDataTable, so nothing below runs.
            iAutoPostSorting2 = (IAutoPostSorting2)this.plugin.GetPluginFunction(typeof(IAutoPostSorting2).Name);
            if (iAutoPostSorting2 != null)
            {
                try
                {
                    return iAutoPostSorting2.AutoSortingRetailOrder2(dtRetailOrderID, userNo);
                }
                catch (NotImplementedException)
                {
                    throw;
                }
            }
           

            #region Result
            // One row per committed order: State holds the AllocateSolutionState as an int and Msg
            // holds its enum name. The pre-split passes below receive this table too.
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("RetailOrderID", typeof(string));
            dtResult.Columns.Add("State", typeof(int));
            dtResult.Columns.Add("Msg", typeof(string));
            dtResult.Columns.Add("SubMsg", typeof(string));
            #endregion
            #region 根据额度更改平台数据
            DataTable dtPerson = CheckLineCredit(dtRetailOrderID);
            #endregion

            // True only when both the order goods table and its temp table have an IsGiftGoods
            // column; it is passed on to every split routine.
            var hasGoodsFiledIsGiftGoods = 
                Tool.ExistColumn("KS2_RetailOrderGoods", "IsGiftGoods")
             && Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "IsGiftGoods");


            #region 定义拆分失败原因
            if (SplitFailure == null)
                SplitFailure = new List<List<KS2_RetailOrderInfo>>();

            #endregion
            // Stored in a field; when false, the write phase fetches a base order ID once per run
            // before the first split (see the split case).
            isKS_AutoSortingSplitRandomID = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS_AutoSortingSplitRandomID"));
            //退款拆分
            bool KS_SortingSplitRefundOrder = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS_SortingSplitRefundOrder"));
            // The three optional pre-split passes run in a fixed order (refund, no-barcode,
            // refund-merge) before any allocation is computed. Only the first two receive
            // SplitFailure.
            if (KS_SortingSplitRefundOrder)
            {
                #region 退款拆分
                AutoSplitSortingRetailOrder(dtRetailOrderID, dtResult, userNo, hasGoodsFiledIsGiftGoods, SplitFailure);
                #endregion
            }
            bool KS_SortingSplitNoBarCodeOrder = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS_SortingSplitNoBarCodeOrder"));
            if (KS_SortingSplitNoBarCodeOrder)
            {
                #region 无条码拆分
                AutoSplitNoBarCodeRetailOrder(dtRetailOrderID, dtResult, userNo, hasGoodsFiledIsGiftGoods, SplitFailure);
                #endregion
            }
           
            //退款取消合并拆分
            bool KS_AutoSortingSplitRefundMergeOrder = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS_AutoSortingSplitRefundMergeOrder"));
            if (KS_AutoSortingSplitRefundMergeOrder)
            {
                #region 退款合并拆单

                AutoSplitSortingMergeRetailOrder(dtRetailOrderID, dtResult, userNo, hasGoodsFiledIsGiftGoods);

                #endregion
            }
            // Milliseconds to pause after each order in the write phase; zero or a negative value
            // means no pause.
            int KS_SortingSleepTime = ConvertService.ConvertToInt(_dalKS2_Options.GetOptionsData("KS_SortingSleepTime"));

            //订单数据
            List<KS2_RetailOrderSorting.AllocateSolution> lstSplitRetailOrder = new List<KS2_RetailOrderSorting.AllocateSolution>();

            #region 集中平台订单
            // The row filter compares PostType as text. Rows with '1' are allocated per customer;
            // rows with '0' or an empty string are allocated in one central pass. Rows with any
            // other value, including null, get no solution and no result row.
            DataTable dtCPlatform = dtGetPostMethod(dtRetailOrderID);
            dtCPlatform.DefaultView.RowFilter = "PostType='1'";
            DataTable dtCPlatform2 = dtCPlatform.DefaultView.ToTable();
            //查询库存信息
            string soringStockTable = string.Empty;
            // 占用库存临时表所在的连接，在各次配货之间保持打开，删除该表后关闭
            DbConnection soringStockConnection = DatabaseService.NewDatabase().CreateConnection();
            soringStockConnection.Open();
            //记录客户比例帐套库存分配数量.
            Dictionary<string, int> DIC_CustomerThisDistributionQuantity = new Dictionary<string, int>();

            if (dtCPlatform2 != null && dtCPlatform2.Rows.Count > 0)
            {
                // Groups the PostType '1' rows by customer; rows with a blank customer ID are
                // skipped and never allocated.
                foreach (var item in dtCPlatform2.AsEnumerable().GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"])))
                {
                    if (string.IsNullOrWhiteSpace(item.Key)) continue;
                    DataTable dt = item.CopyToDataTable();
                    // Per-customer option here, while the central pass below reads the global
                    // option of the same name.
                    var isAutoCreateSorting = ConvertService.ConvertToBool(_dalKS2_Options.GetOptions(item.Key, EOptionsKey.KS2_AutoCreateSorting));

                    KS2_RetailOrderSorting sorting = new KS2_RetailOrderSorting(dt, item.Key, true);
                    sorting.SoringStockTable = soringStockTable;
                    sorting.SoringStockConnection = soringStockConnection;
                    sorting._dicCustomerThisDistributionQuantity = DIC_CustomerThisDistributionQuantity;

                    var _value = sorting.GetSortingSolutions();
                    // Read back after each group so the table name and the updated quantities flow
                    // into the next group's sorting instance.
                    soringStockTable = sorting.SoringStockTable;
                    DIC_CustomerThisDistributionQuantity = sorting._dicCustomerThisDistributionQuantity;
                    _value.ForEach(a => a.isAutoCreateSorting = isAutoCreateSorting);
                    lstSplitRetailOrder.AddRange(_value);
                }
            }
            #endregion
            #region 中心平台订单
            dtCPlatform.DefaultView.RowFilter = "PostType='0' or PostType=''";
            DataTable dtCPlatform_Common = dtCPlatform.DefaultView.ToTable();
            if (dtCPlatform_Common != null && dtCPlatform_Common.Rows.Count > 0)
            {
                var isAutoCreateSorting = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_AutoCreateSorting"));
                KS2_RetailOrderSorting sorting = new KS2_RetailOrderSorting(dtCPlatform_Common, "", false);
                sorting.SoringStockTable = soringStockTable;
                sorting.SoringStockConnection = soringStockConnection;
                sorting._dicCustomerThisDistributionQuantity = DIC_CustomerThisDistributionQuantity;
                var _value = sorting.GetSortingSolutions();
                _value.ForEach(a => a.isAutoCreateSorting = isAutoCreateSorting);
                lstSplitRetailOrder.AddRange(_value);
            }
            #endregion
            //重新合并订单ID
            string strMaxRetailOrderID = string.Empty;
            // Passed by ref to the split routines, so numbering continues across all orders split
            // in this run rather than restarting per order.
            int intMaxRetailOrderIDNo = 0;

            #region Begin

            // Shared by every SQL helper, which clear and refill it, so on an error the log holds
            // the most recent statement text.
            StringBuilder sb = new StringBuilder();
            var db = DatabaseExtend.DatabaseService.NewDatabase();
            DbConnection conn = null;
            DbTransaction tran = null;
            // Chooses the task name only for warehouse sorting ("sendNotice" versus
            // "o2oSendNotice"); customer sorting always uses "o2oSendNotice".
            var UseOldSortingTask = _dalKS2_Options.GetOptionsData("UseOldSortingTask") == "1";
            var MergeSortingSplitByStock = _dalKS2_Options.GetOptionsData("KS_MergeSortingSplitByStock") == "1";

            // 考虑到订单拆分时也可能会让发货通知失效 故作此变更
            DataTable updatedRetailOrderLogisticsIDTable = new DataTable();
            updatedRetailOrderLogisticsIDTable.Columns.Add("RetailOrderID", typeof(string));

            try
            {
                conn = db.CreateConnection();
                conn.Open();
                // The stock table is dropped and its connection disposed before any order is
                // written. From here on, only the precomputed solutions are used.
                Tool.DropTable(db, conn, soringStockTable);
                soringStockConnection.Dispose();
                foreach (var item in lstSplitRetailOrder)
                {
                    #region 重发订单
                    // The order is re-read because the solutions were computed earlier. Orders
                    // that are missing, no longer at status 0, merged or split are logged and
                    // skipped, with no transaction and no result row.
                    DataTable dtRO = Tool.GetDataTable("Ks2_RetailOrder", "RetailOrderID", item.RetailOrder.RetailOrderID);
                    if (dtRO.Rows.Count == 0)
                    {
                        Log.SaveLog("自动配货", "[" + item.RetailOrder.RetailOrderID + "]未查询到订单");
                        continue;
                    }
                    if (ConvertService.ConvertToInt(dtRO.Rows[0]["OperatorStatusID"]) != 0)
                    {
                        Log.SaveLog("自动配货", "[" + item.RetailOrder.RetailOrderID + "]状态不是未处理不能配货");
                        continue;

                    }
                    if (ConvertService.ConvertToInt(dtRO.Rows[0]["IsMerge"]) != 0)
                    {
                        Log.SaveLog("自动配货", "[" + item.RetailOrder.RetailOrderID + "]已合并");
                        continue;
                    }
                    if (ConvertService.ConvertToInt(dtRO.Rows[0]["IsSplit"]) != 0)
                    {
                        Log.SaveLog("自动配货", "[" + item.RetailOrder.RetailOrderID + "]已拆分");
                        continue;
                    }
                    #endregion
                    // One transaction per order: a failure rolls back only that order and the loop
                    // continues with the next.
                    tran = conn.BeginTransaction();
                    try
                    {
                        // 未处理的情况下 修改其为无货或者订单不允许拆分
                        if (item.State == KS2_RetailOrderSorting.AllocateSolutionState.未处理)
                        {
                            item.State = KS2_RetailOrderSorting.AllocateSolutionState.无货;
                            // 某些平台的订单统统都不允许缺货拆分
                            if (Utils.lstNoSplitByPlatformID.Contains(item.RetailOrder.PlatformID))
                            {
                                item.State = KS2_RetailOrderSorting.AllocateSolutionState.该平台缺货订单不允许拆单;
                            }
                        }

                        // The row is built now but added to dtResult only after a successful
                        // commit and hook, so failed orders have no row.
                        DataRow dr = dtResult.NewRow();
                        dr["RetailOrderID"] = item.RetailOrder.RetailOrderID;
                        dr["State"] = item.State;
                        dr["Msg"] = item.State.ToString();
                        dr["SubMsg"] = item.Msg;

                        switch (item.State)
                        {
                            // Only Stocks[0] is used. StockType 1 means its StockID is written as
                            // the customer; any other type writes it as the warehouse.
                            case KS2_RetailOrderSorting.AllocateSolutionState.一次配齐:

                                string warehouseID;
                                string customerID;

                                if (item.Stocks[0].StockType == 1)
                                {
                                    warehouseID = null;
                                    customerID = item.Stocks[0].StockID;
                                }
                                else
                                {
                                    warehouseID = item.Stocks[0].StockID;
                                    customerID = null;
                                }

                                UpdateRetailOrderStockID(db, conn, tran, sb, item.RetailOrder.RetailOrderID, warehouseID, customerID);

                                // With auto-create off, the order only gets its stock ID. With it
                                // on, the order is queued for the logistics update and a sorting
                                // record plus a local task are created. The task key is the order
                                // ID for customer sorting and the returned sorting ID for
                                // warehouse sorting.
                                if (item.isAutoCreateSorting)
                                {
                                    updatedRetailOrderLogisticsIDTable.Rows.Add(item.RetailOrder.RetailOrderID);
                                    if (item.Stocks[0].StockType == 1)
                                    {
                                        #region 保存订单至客服配货台
                                        InsertCustomerSorting(db, conn, tran, sb, item.RetailOrder.RetailOrderID, userNo);
                                        #endregion
                                        #region 放入本地任务
                                        int newTaskID = Task.AddTask(db, conn, tran, "o2oSendNotice", item.RetailOrder.RetailOrderID, Task.TaskType.Local);
                                        #endregion
                                    }
                                    else
                                    {
                                        #region 保存订单至库存配货台
                                        string wsid = InsertWarehouseSorting(db, conn, tran, sb, item.RetailOrder.RetailOrderID, userNo);
                                        #region 放入本地任务
                                        int taskId = Task.AddTask(db, conn, tran, UseOldSortingTask ? "sendNotice" : "o2oSendNotice", wsid, Task.TaskType.Local);
                                        #endregion
                                        RecordReceiverInfo(db, conn, tran, sb, item.RetailOrder.RetailOrderID);
                                        #endregion
                                    }
                                }
                                // Goods culled from the allocation are logged; the message text is
                                // an SQL expression built from each row's MappingData.
                                if (item.RetailOrder.CullingRefundGoodsTable != null && item.RetailOrder.CullingRefundGoodsTable.Rows.Count > 0)
                                {
                                    #region 记录订单不可配货商品日志
                                    InsertRetailOrderQuantityLog(db, conn, tran, sb, item.RetailOrder.CullingRefundGoodsTable, "'当前状态为\"'+A.MappingData+'\",订单配货剔除该商品'", userNo);
                                    #endregion
                                }
                                break;
                            case KS2_RetailOrderSorting.AllocateSolutionState.拆单配齐:
                            case KS2_RetailOrderSorting.AllocateSolutionState.缺货:

                                // Fetched lazily and only once per run. Every later split in the
                                // run reuses this base with the advancing counter.
                                if (!isKS_AutoSortingSplitRandomID && strMaxRetailOrderID.Length == 0)
                                    strMaxRetailOrderID = GetMaxRetailOrderID(db, conn, tran, sb);

                                #region 静态代码改为根据策略执行
                                bool isNoSplitOrder = false;
                                bool isJushuitanOrder = false;
                                bool isJuyiOrder = false;
                                bool isWangDianTongOrder = false;
                                // The platform flags come from the order's customer, and only a
                                // central customer can set one. For example, a central customer
                                // with code "JuShuiTan" and KS_JushuitanMode "0" sets
                                // isJushuitanOrder, while mode "1" leaves every flag false.
                                DataTable drSO = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", item.RetailOrder.RetailOrderID);
                                customerID = drSO.Rows[0]["KSCustomer_ID"].ToString();
                                string PlatFromOrderID = drSO.Rows[0]["EOrderID"].ToString();
                                KSCustomerEx m_ksCustomerEx = new KS2_Customer().GetKS2Customer(customerID);
                                if (m_ksCustomerEx != null && m_ksCustomerEx.IsCentral && m_ksCustomerEx.PlatformCode == "E3")
                                {
                                    isNoSplitOrder = true;
                                }
                                else if (m_ksCustomerEx != null && m_ksCustomerEx.IsCentral && m_ksCustomerEx.PlatformCode.Equals("jushuitan", StringComparison.OrdinalIgnoreCase))
                                {
                                    var erpMode = KS2_Options.GetOptionsDataStatic("KS_JushuitanMode");
                                    if (erpMode != "1")
                                    {
                                        isJushuitanOrder = true;
                                    }

                                }
                                else if (m_ksCustomerEx != null && m_ksCustomerEx.IsCentral && m_ksCustomerEx.PlatformCode.ToLower() == "juyi")
                                {
                                    //聚意的缺货订单不拆分
                                    isJuyiOrder = true;
                                }
                                else if (m_ksCustomerEx != null && m_ksCustomerEx.IsCentral && m_ksCustomerEx.PlatformCode.ToLower() == "wangdiantong")
                                {
                                    //旺店通的缺货订单不拆分
                                    isWangDianTongOrder = true;
                                }

                                // Makes sure the failure list exists before the split routines get
                                // it for flagged platforms.
                                if (isNoSplitOrder | isJushuitanOrder | isJuyiOrder | isWangDianTongOrder)
                                {
                                    if (SplitFailure == null)
                                        SplitFailure = new List<List<KS2_RetailOrderInfo>>();
                                }

                                #endregion
                                DataTable dtRetailOrderID_Split;
                                // The merge-by-stock split is used only for unflagged orders when
                                // KS_MergeSortingSplitByStock is "1" and the order is merged.
                                // Every other order uses SplitRetailOrder, which gets E3,
                                // jushuitan and wangdiantong as one flag and juyi as a separate
                                // one.
                                if (!(isNoSplitOrder|isJushuitanOrder|isJuyiOrder|isWangDianTongOrder) && MergeSortingSplitByStock && item.RetailOrder.IsMerge)
                                {
                                    /* 合单过的临时订单仅拆分库存商品 */
                                    dtRetailOrderID_Split = MergeSplitRetailOrderByStock(db, conn, tran, sb, item, item.RetailOrder.RetailOrderID, strMaxRetailOrderID, ref intMaxRetailOrderIDNo, userNo, hasGoodsFiledIsGiftGoods, 
                                                customerID, PlatFromOrderID);
                                }
                                else
                                {
                                    dtRetailOrderID_Split = SplitRetailOrder(db, conn, tran, sb, item, item.RetailOrder.RetailOrderID, strMaxRetailOrderID, ref intMaxRetailOrderIDNo, userNo, hasGoodsFiledIsGiftGoods, 
                                                customerID, PlatFromOrderID, SplitFailure, isNoSplitOrder | isJushuitanOrder|isWangDianTongOrder, isJuyiOrder);
                                }
                                
                                // 中央订单的拆分需要判断客户平台
                                if (!(isNoSplitOrder|isJushuitanOrder|isWangDianTongOrder))
                                {
                                    foreach (DataRow drRID in dtRetailOrderID_Split.Rows)
                                    {
                                        string newROID = ConvertService.ConvertToString(drRID["RetailOrderID"]);
                                        if (!ConvertService.ConvertToBool(drRID["UpdateStock"]))
                                        {
                                            //库存未更新
                                            UpdateRetailOrderIsLackStock(db, conn, tran, sb, newROID, true);
                                        }
                                        else
                                        {
                                            if (item.isAutoCreateSorting)
                                            {
                                                updatedRetailOrderLogisticsIDTable.Rows.Add(newROID);
                                                if (ConvertService.ConvertToString(drRID["Customer_id"]).Length > 0)
                                                {
                                                    #region 保存订单至客服配货台

                                                    InsertCustomerSorting(db, conn, tran, sb, newROID, userNo);

                                                    #endregion
                                                    #region 放入本地任务
                                                    int newTaskID = Task.AddTask(db, conn, tran, "o2oSendNotice", newROID, Task.TaskType.Local);
                                                    #endregion
                                                }
                                                else
                                                {
                                                    #region 保存订单至库存配货台
                                                    string wsid = InsertWarehouseSorting(db, conn, tran, sb, newROID, userNo);
                                                    #region 放入本地任务
                                                    int newTaskID = Task.AddTask(db, conn, tran, UseOldSortingTask ? "sendNotice" : "o2oSendNotice", wsid, Task.TaskType.Local);
                                                    #endregion
                                                    RecordReceiverInfo(db, conn, tran, sb, newROID);
                                                    #endregion
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            case KS2_RetailOrderSorting.AllocateSolutionState.未处理:
                            case KS2_RetailOrderSorting.AllocateSolutionState.无货:
                            case KS2_RetailOrderSorting.AllocateSolutionState.该平台缺货订单不允许拆单:
                                //库存未更新
                                UpdateRetailOrderIsLackStock(db, conn, tran, sb, item.RetailOrder.RetailOrderID, true);
                                break;
                        }


                        #region 修改发货通知
                        // Runs inside the same transaction, so the logistics change is committed
                        // or rolled back together with the order's other writes.
                        if (updatedRetailOrderLogisticsIDTable.Rows.Count > 0)
                        {
                            UpdateRetailOrderLogisticsID(db, conn, tran, sb, updatedRetailOrderLogisticsIDTable);
                        }
                        #endregion

                        // Clearing tran after the commit keeps the catch from rolling back a
                        // committed transaction. For example, if the hook throws anything but
                        // NotImplementedException, the order stays committed, the error is logged
                        // and no result row is added.
                        tran.Commit();
                        tran = null;

                        #region 钩子
                        // The hook runs after the commit, on the same connection with no
                        // transaction, and receives the ID table before it is cleared.
                        // NotImplementedException from it is ignored.
                        ISortingRetailOrderAfter sortingAfter = (ISortingRetailOrderAfter)this.plugin.GetPluginFunction(typeof(ISortingRetailOrderAfter).Name);
                        if (sortingAfter != null)
                        {
                            try
                            {
                                sortingAfter.SortingRetailOrderAfter(db, conn, updatedRetailOrderLogisticsIDTable);
                            }
                            catch (NotImplementedException)
                            {
                                
                            }
                        }
                        #endregion
                        // The table is cleared here and in the catch below, so no IDs are left for
                        // the next order's update.
                        updatedRetailOrderLogisticsIDTable.Clear();

                        dtResult.Rows.Add(dr);
                    }

                    catch (Exception ex)
                    {
                        if (tran != null)
                            tran.Rollback();
                        // Clearing here as well as after the hook stops a failed order's IDs from
                        // reaching the next order's logistics update.
                        updatedRetailOrderLogisticsIDTable.Clear();

                        Log.SaveLog("KS2_RetailOrderProcess(AutoSortingRetailOrder)", ex, sb.ToString());
                    }

                    // The pause also follows a failed order, because it sits outside the per-order
                    // try.
                    if (KS_SortingSleepTime > 0)
                    {
                        //线程睡眠
                        Thread.Sleep(KS_SortingSleepTime);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-order handler, such as opening the
                // connection or dropping the stock table. Remaining orders are then not processed,
                // and the rows gathered so far are still returned.
                Log.SaveLog("KS2_RetailOrderProcess(AutoSortingRetailOrder)", ex, sb.ToString());
            }
            finally
            {
                // Disposing closes the write connection whether the loop finished or stopped
                // early.
                if (conn != null)
                    conn.Dispose();
            }

            #endregion

            // A non-empty failure list sets Code to -1 and puts the JSON into Message; Result is
            // still filled in either case.
            if (SplitFailure != null && SplitFailure.Count > 0)
            {
                result.Code = -1;
                result.Message = JsonConvert.SerializeObject(SplitFailure);
            }
            result.Result = dtResult;
            return result;
        }
        #endregion

        /// <summary>
        /// Together the two statements act as an upsert in the caller's transaction. The update
        /// refreshes an existing last-record row from KS2_RetailOrder, and the insert adds one only
        /// when none exists. Running the update first means the insert never duplicates a row the
        /// update just handled.
        /// </summary>
        private void RecordReceiverInfo(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, string strRetailOrderID)
        {
            // The builder is shared with the caller. After this method it holds the insert
            // statement, which is what the caller logs if a later step fails.
            sb.Clear();
            sb.AppendLine(" UPDATE A");
            sb.AppendLine(" SET A.[ReceiverName]=B.[ReceiverName]");
            sb.AppendLine(" ,A.[ReceiverState]=B.[ReceiverState]");
            sb.AppendLine(" ,A.[ReceiverCity]=B.[ReceiverCity]");
            sb.AppendLine(" ,A.[ReceiverDistrict]=B.[ReceiverDistrict]");
            sb.AppendLine(" ,A.[ReceiverAddress]=B.[ReceiverAddress]");
            sb.AppendLine(" ,A.[ReceiverZip]=B.[ReceiverZip]");
            sb.AppendLine(" ,A.[ReceiverMobile]=B.[ReceiverMobile]");
            sb.AppendLine(" ,A.[ReceiverPhone]=B.[ReceiverPhone]");
            sb.AppendLine(" ,A.[ReceiverNameStringIndex]=B.[ReceiverNameStringIndex]");
            sb.AppendLine(" ,A.[ReceiverMobileStringIndex]=B.[ReceiverMobileStringIndex]");
            sb.AppendLine(" ,A.[ReceiverPhoneStringIndex]=B.[ReceiverPhoneStringIndex]");
            sb.AppendLine(" ,A.[ReceiverAddressStringIndex]=B.[ReceiverAddressStringIndex]");
            sb.AppendLine(" FROM KS2_ReceiverInfoLastRecord A");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("  AND A.RetailOrderID=@RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // The ID is sent as an AnsiString parameter, so the order ID is never pasted into
                // the SQL text.
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();
            }

            //没有订单地址记录
            sb.Clear();
            sb.AppendLine(" INSERT KS2_ReceiverInfoLastRecord([RetailOrderID], [ReceiverName], [ReceiverState], [ReceiverCity], [ReceiverDistrict], [ReceiverAddress], [ReceiverZip], [ReceiverMobile], [ReceiverPhone], [ReceiverNameStringIndex], [ReceiverMobileStringIndex], [ReceiverPhoneStringIndex], [ReceiverAddressStringIndex])");
            // DISTINCT collapses duplicate order rows with identical receiver data into one
            // insert. If the order row does not exist, both statements affect nothing.
            sb.AppendLine(" SELECT DISTINCT A.[RetailOrderID], A.[ReceiverName], A.[ReceiverState], A.[ReceiverCity], A.[ReceiverDistrict], A.[ReceiverAddress], A.[ReceiverZip], A.[ReceiverMobile], A.[ReceiverPhone], A.[ReceiverNameStringIndex], A.[ReceiverMobileStringIndex], A.[ReceiverPhoneStringIndex], A.[ReceiverAddressStringIndex]");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND A.RetailOrderID=@RetailOrderID");
            // NOT EXISTS turns the insert into a no-op whenever the update above found a row to
            // change.
            sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_ReceiverInfoLastRecord CA WHERE A.RetailOrderID=CA.RetailOrderID)");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
