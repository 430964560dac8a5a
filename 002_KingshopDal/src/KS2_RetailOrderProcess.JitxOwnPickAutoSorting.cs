/*
 * Moves imported retail orders from staging tables into the live order tables, then allocates
 * eligible orders to a warehouse or a channel automatically. UpdateCancelOrder and
 * UpdateRefundOrder load a caller's DataTable into a SQL temp table and join it to live orders
 * through dbo.GetEOrderIDByRetailOrderID. SaveByTemp runs the import: it splits the staged batch
 * into two temp tables and writes orders, goods, promotions, logs and customers inside one
 * transaction. After the commit it runs further steps, including AutoPostForJITX and
 * AutoPostForOwnPick, which commit each order in its own transaction so one failure does not undo
 * the others. AutoSortingJITXRetailOrder and AutoSortingOwnPickRetailOrder run the same allocation
 * without an import batch, so the candidates come from FindJITXPostOrder or FindOwnPickPostOrder
 * instead.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using Torvoza.Core;
using Newtonsoft.Json.Linq;
using Kingshop.Tool;
using Newtonsoft.Json;
using Kingshop.Dal.Interface;
using PluginManager;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region  更新取消订单

        /// <summary>
        ///  更新取消订单
        /// </summary>
        public void UpdateCancelOrder(DataTable dtCancelOrderInfo)
        {
            // The caller's table must have EOrderID and BarCode columns, because both statements
            // join on them. Each live row is matched by mapping its RetailOrderID back to an
            // external order ID with dbo.GetEOrderIDByRetailOrderID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    // The returned temp table name is concatenated into both statements below,
                    // which run on this same open connection.
                    string tbOrderList = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtCancelOrderInfo);

                    #region 订单商品表更新商品的订单状态
                    sql.Clear();
                    ////有则修改
                    sql.AppendLine(" Update A");
                    sql.AppendLine(" Set");
                    sql.AppendLine(" A.RefundStatus='SUCCESS'");
                    sql.AppendLine(" from KS2_RetailOrderGoods a");
                    // Only goods lines whose barcode appears for the matching external order get
                    // RefundStatus 'SUCCESS'; other lines of the same order keep their status.
                    sql.AppendLine(" INNER JOIN " + tbOrderList + " b on dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=B.EOrderID And b.BarCode=a.BarCode");
                    sql.AppendLine(" Where 1=1");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    } 
                    #endregion

                    #region 订单状态取消
                    // 如果未配货
                    sql.Clear();
                    ////有则修改
                    sql.AppendLine(" Update A");
                    sql.AppendLine(" Set");
                    // The order header changes only while OperatorStatusID is 0, so orders past
                    // that state keep their status even though their goods were marked above. No
                    // transaction wraps the two statements, so if this one throws, the goods
                    // update stays applied.
                    sql.AppendLine(" A.OrderStatusID=9");
                    sql.AppendLine(" from KS2_RetailOrder a");
                    sql.AppendLine(" INNER JOIN " + tbOrderList + " b on dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=B.EOrderID");
                    sql.AppendLine(" Where 1=1");
                    sql.AppendLine(" And a.OperatorStatusID = 0");
                    using (DbCommand dbCommand1 = db.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand1.Connection = conn;
                        dbCommand1.ExecuteNonQuery();
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Logs the exception with the SQL text that was being built, then rethrows so
                    // the caller still sees the failure.
                    Log.SaveLog("KS2_RetailOrderProcess(UpdateCancelOrder)", ex, sql.ToString());
                    throw ex;
                }
                finally
                {
                    if (conn != null)
                    {
                        // Closing in finally releases the connection even when a statement throws;
                        // the using block disposes it afterwards.
                        conn.Close();
                    }
                }

            }

        }
        #endregion

        #region  更新退款单

        /// <summary>
        ///  更新退款单
        /// </summary>
        public void UpdateRefundOrder(DataTable dtRefundOrderInfo)
        {
            // Copies refund details per barcode onto order goods. The caller's table needs
            // EOrderID, BarCode, Refund_Amount, Return_Time, Order_Return_Id, Return_Reason and
            // Return_Type columns.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                string tbOrderList = "";
                try
                {
                    conn.Open();
                    tbOrderList = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtRefundOrderInfo);

                    #region 订单商品表更新商品的金额
                    sql.Clear();
                    ////有则修改
                    sql.AppendLine(" Update A");
                    sql.AppendLine(" Set");
                    // A null Refund_Amount becomes 0; the other refund fields are copied as they
                    // are, nulls included.
                    sql.AppendLine(" A.RefundAmount=ISNULL(B.Refund_Amount,0)");
                    sql.AppendLine(" ,A.RefundApplyTime=B.Return_Time");
                    sql.AppendLine(" ,A.RefundID=B.Order_Return_Id");
                    sql.AppendLine(" ,A.RefundReason=B.Return_Reason");
                    sql.AppendLine(" ,A.RefundStatus=B.Return_Type");
                    sql.AppendLine(" from KS2_RetailOrderGoods a");
                    // Goods lines of the order whose barcode has no refund row are left untouched.
                    sql.AppendLine(" INNER JOIN " + tbOrderList + " b on dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=B.EOrderID and a.BarCode=b.BarCode");
                    sql.AppendLine(" Where 1=1");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    } 
                    #endregion

                }
                catch (Exception ex)
                {
                    Log.SaveLog("KS2_RetailOrderProcess(UpdateRefundOrder)", ex, sql.ToString());
                    throw ex;
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }

            }

        }
        #endregion

        /// <summary>
        /// 导入订单
        /// </summary>
        public void SaveByTemp(string ksCustomer_ID, string guid)
        {
            // The schema is probed first and the staged batch is split into temp tables. All write
            // steps then run in one transaction, and only the steps after Commit run outside it.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbLog = new StringBuilder();
            DbConnection conn = null;
            DbTransaction transaction = null;
            bool isGift = false;
            bool isGoodsType = false;
            // isGift and isGoodsType are true only when the column exists in both the staging and
            // the live goods table, so the column is copied only when both sides have it.
            isGift = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "IsGiftGoods")
                && Tool.ExistColumn("KS2_RetailOrderGoods", "IsGiftGoods");
            // Gates the sign-intercept updates for both new and existing orders.
            var hasSignIntercept = Tool.ExistColumn("KS2_RetailOrder", "SignIntercept");
            isGoodsType = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "GoodsType")
                && Tool.ExistColumn("KS2_RetailOrderGoods", "GoodsType");
            try
            {

                // The lock flag is read before the connection opens and is only used by
                // InsertRetailOrder.
                var isLock = GetDownLoadIsLock(ksCustomer_ID);
                conn = db.CreateConnection();
                conn.Open();

                //1.生成未存在的临时数据
                string tbNotExistsData = GetNotExistsData(db, conn, sbLog, ksCustomer_ID, guid);

                //2、生成存在的临时数据
                string tbExistsData = GetExistsData(db, conn, sbLog, ksCustomer_ID, guid);

                //添加聚集索引
                Tool.CreateClusteredIndex(db, conn, sbLog, tbNotExistsData, "RetailOrderID");
                // The indexes are created before the transaction begins, on the columns that later
                // steps join the temp tables on.
                Tool.CreateIndex(db, conn, sbLog, tbNotExistsData, "RetailOrderIDExists");
                Tool.CreateIndex(db, conn, sbLog, tbNotExistsData, "ReceiverMobile");
                Tool.CreateIndex(db, conn, sbLog, tbNotExistsData, "ReceiverMobileStringIndexTemp");
                Tool.CreateClusteredIndex(db, conn, sbLog, tbExistsData, "RetailOrderID");
                Tool.CreateIndex(db, conn, sbLog, tbExistsData, "RetailOrderIDExists");

                //是否接收网站赠品
                bool bIsNoEnableSendGift = CommonExtend.ConvertService.ConvertToInt(_dalKS2_Options.GetOptionsData("KS2_IsNoEnableSendGift")) == 1;

                //活动指定配送仓库、渠道促销赠品使用签收状态 
                UpdatePromotionLogisticsID(db, conn, sbLog, tbNotExistsData, ksCustomer_ID);


                //如果赠品不接收，仅对赠品导入处理
                string useStockList = string.Empty;
                // An option value of 1 means website gifts are not accepted. In that case
                // useStockList stays empty and both gift steps inside the transaction are skipped.
                if(!bIsNoEnableSendGift)
                {
                    useStockList = GetGiftUseStock(ksCustomer_ID, db, conn);
                }

                //开始执行
                transaction = conn.BeginTransaction();

                //处理赠品
                if (!bIsNoEnableSendGift)
                {
                    string tbWaitSendGiftOrderData = GetWaitSendGiftOrderData(db, conn, transaction, sbLog, tbNotExistsData, tbExistsData);
                    FillGiftToTemp(db, conn, transaction, sbLog, tbWaitSendGiftOrderData, ksCustomer_ID, guid, isGift, useStockList);
                }


                //生成待支付订单商品
                InsertGoodsForNotPaidRetailOrder(db, conn, transaction, sbLog, tbExistsData, isGift);

                //五、不存在订单 新增
                FillNewIDToNotExistsData(db, conn, transaction, sbLog, tbNotExistsData);
                // These two steps change tbNotExistsData before the inserts below read it, so
                // moving them after InsertRetailOrder would change what gets inserted.
                RemoveExistsData(db, conn, transaction, sbLog, tbNotExistsData, ksCustomer_ID);

                //4、取线路渠道订单客户ID，会员号为空的订单
                UpdateOwnPickOrderCustomer_ID(db, conn, transaction, sbLog, tbNotExistsData, tbExistsData, ksCustomer_ID);
                //5、将所有不存在订单的数据插入到零售单表中
                InsertRetailOrder(db, conn, transaction, sbLog, tbNotExistsData, isLock);
                // Runs right after InsertRetailOrder, and only when KS2_RetailOrder has the
                // SignIntercept column.
                if (hasSignIntercept)
                {
                    UpdateSignInterceptForInsert(db, conn, transaction, sbLog, tbNotExistsData);
                }

                //6、插入到订单商品表
                InsertRetailOrderGoods(db, conn, transaction, sbLog, tbNotExistsData, isGift, isGoodsType);

                //7、插入到订单优惠促销表
                InsertRetailOrderPromotion(db, conn, transaction, sbLog, tbNotExistsData);

                //8、插入日志
                InsertRetailOrderRemarkLog(db, conn, transaction, sbLog, tbNotExistsData);

                //9、插入订单客户
                InsertRetailOrderCustomer(db, conn, transaction, sbLog, tbNotExistsData);

                //11、更新订单为未处理状态
                UpdateRetailOrder(db, conn, transaction, sbLog, tbExistsData, ksCustomer_ID);

                //允许修改签收状态
                if (hasSignIntercept)
                {
                    updateSignInterceptForUpdate(db, conn, transaction, sbLog, tbExistsData);
                }

                //12、更新订单商品（要包括赠品）
                UpdateRetailOrderGoods(db, conn, transaction, sbLog, tbExistsData, isGoodsType);

                //15、更新多次退款金额
                UpdateMultipleRefundAmounts(db, conn, transaction, sbLog, tbNotExistsData, tbExistsData, ksCustomer_ID);

                //订单导入后自动校验是否拆分，满足拆分条件生成新的订单号
                AutoSplitRetailOrders(db, conn, transaction, sbLog, tbNotExistsData, ksCustomer_ID);

                //释放未支付订单库存。
                ReleaseOccupancy(db, conn, transaction, sbLog, tbNotExistsData);

                // The variable is nulled after Commit so the catch block does not try to roll back
                // a committed transaction if a later step throws.
                transaction.Commit();
                transaction = null;

                //订单自动合并
                AutoMergeRetailOrders(ksCustomer_ID, false);

                //订单自动拦截
                UpdateOrderCloseOperatorStatus(db, conn, sbLog, ksCustomer_ID);
                //更新物流产品编码
                UpdateLogisticsProductCode(db, conn, null, sbLog, tbNotExistsData, true);

                //自动取消待取消的JITX订单
                UpdateOrderCloseJITXCancal(db, conn, sbLog, ksCustomer_ID);

                //JITX订单及自提订单自动配货
                AutoPostForJITX(db, conn, sbLog, transaction, ksCustomer_ID, tbNotExistsData);

                // Like the JITX call above, this receives a null transaction and commits each
                // order separately. It also runs only after the import has committed, because it
                // reads the new orders from the live KS2_RetailOrder table.
                AutoPostForOwnPick(db, conn, sbLog, transaction, tbNotExistsData);

                //生成会员信息
                GenerateVIP(db, conn, sbLog, tbNotExistsData, ksCustomer_ID);
                transaction = null;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(SaveByTemp)", ex, sbLog.ToString());
                // Rollback happens only when the failure occurred before Commit; after Commit the
                // variable is null.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
                // Runs in finally, so the staged batch for this guid is deleted whether the import
                // succeeded or failed.
                DeleteTempData(guid);
            }

        }

        /// <summary>
        /// 检查赠品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private string GetGiftUseStock(string ksCustomer_ID, Database db, DbConnection conn)
        {
            // Returns an empty string unless option KS2_GiftCheckUseStock equals 1. The result is
            // handed to FillGiftToTemp. The local KS2_Options instance hides the class field of
            // the same name inside this method.
            string giftList = string.Empty;
            //检查非选赠品是否配置了仓库
            KS2_Options _dalKS2_Options = new KS2_Options();
            var IsOpen = CommonExtend.ConvertService.ConvertToInt(_dalKS2_Options.GetOptionsData("KS2_GiftCheckUseStock")) == 1;
            if (IsOpen)
                giftList = GetUseStockByKsCustomerID(db, conn, ksCustomer_ID);
            return giftList;
        }
        #region JITX订单自动配货
        /// <summary>
        /// JITX订单全渠道系统自动配货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        private string AutoPostForJITX(Database db, DbConnection conn, StringBuilder sb, DbTransaction trans, string tbNotExistsData)
        {
            // Passes an empty customer ID, which makes IsTXYYJAutoStock false in the overload
            // below. Whether new orders or FindJITXPostOrder supply the candidates then depends
            // only on tbNotExistsData being non-empty.
            return AutoPostForJITX(db, conn, sb, trans, string.Empty, tbNotExistsData);
        }
        /// <summary>
        /// JITX订单全渠道系统自动配货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        private string AutoPostForJITX(Database db, DbConnection conn, StringBuilder sb, DbTransaction trans, string KSCustomer_ID, string tbNotExistsData)
        {
            int iSuccess = 0, iErr = 0;
            // True only when a customer ID is given and option KS2_TXYYJisAutoStock is set. When
            // it is true, the import-batch query is skipped even if tbNotExistsData is set.
            bool IsTXYYJAutoStock = !string.IsNullOrWhiteSpace(KSCustomer_ID) && _dalKS2_Options.IsOptionsTrue(KSCustomer_ID, EOptionsKey.KS2_TXYYJisAutoStock);
            DataTable dtFindJITXPostData = null;
            // The import-batch query selects staged orders from this batch with PlatformID 17,
            // IsJitx 1, OrderStatusID 3 and no delivery ban, whose KS2_Customer status is not 1.
            // It returns the live ID (RetailOrderIDExists) as RetailOrderID.
            if (!string.IsNullOrWhiteSpace(tbNotExistsData) && !IsTXYYJAutoStock)
            {
                #region 自动配货

                sb.Clear();
                // 从源头开始过滤，商品信息不完整的订单不自动配货
                sb.AppendLine("SELECT DISTINCT B.RetailOrderIDExists RetailOrderID,A.Warehouse_No, a.Customer_ID");
                sb.AppendLine(" FROM KS2_RetailOrderTemp A  WITH(NOLOCK)");
                sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID=B.RetailOrderID ");
                sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                sb.AppendLine(" WHERE 1=1 AND ISNULL(ksc.Status,0)<>1");
                sb.AppendLine(" AND A.PlatformID=17 AND A.IsJitx=1 AND A.OrderStatusID=3 AND ISNULL(A.ForbiddingDelivery,0)=0");
                // If any goods line has an empty or null Goods_No, ColorID, Long, Size or BarCode,
                // the whole order is excluded.
                sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=B.RetailOrderIDExists");
                sb.AppendLine("                                             AND (ISNULL(CA.Goods_No,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.ColorID,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Long,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Size,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.BarCode,'') = ''))"); //是否条码为空
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dtFindJITXPostData = db.ExecuteDataSet(dbCommand).Tables[0];
                }
                #endregion
            }
            else
            {
                dtFindJITXPostData = FindJITXPostOrder(db, conn, sb);
            }

            #region 生成配货计划
            DataTable dtSortingfindData;
            // When UseOldSortingTask equals "1", warehouse sortings queue a "sendNotice" task; any
            // other value queues "o2oSendNotice".
            bool bFlag = _dalKS2_Options.GetOptionsData("UseOldSortingTask") == "1";
            //去仓库
            dtSortingfindData = null;
            // Rows with a non-empty Warehouse_No take the warehouse pass. Rows with a non-empty
            // Customer_ID take the channel pass below, so a row with both is considered by both
            // passes.
            DataRow[] drs = dtFindJITXPostData.Select("Warehouse_No <> ''");
            if (drs.Length > 0)
            {
                // ToTable(false, ...) keeps only the two columns the stock check needs and does
                // not remove duplicate rows.
                dtSortingfindData = drs.CopyToDataTable().DefaultView.ToTable(false, new string[] { "RetailOrderID", "Warehouse_No" });
                dtSortingfindData = GetAllowStockWarehouseOrder(db, conn, sb, dtSortingfindData);
                if (dtSortingfindData != null)
                {
                    foreach (DataRow dr in dtSortingfindData.Rows)
                    {
                        string runOrderID = CommonExtend.ConvertService.ConvertToString(dr["RetailOrderID"]);
                        // Each order gets its own transaction on the shared connection. A throw
                        // rolls back only that order, adds to iErr, logs the order ID and moves on
                        // to the next order.
                        trans = conn.BeginTransaction();
                        try
                        {
                            string Warehouse_NoSortingID = InsertWarehouseSorting(db, conn, trans, sb, runOrderID, "ToolSystem");
                            // The task is keyed by the new sorting ID and is written in the same
                            // transaction as the sorting record, so both are kept or both are
                            // dropped.
                            int taskResult = Kingshop.Tool.Task.AddTask(db, conn, trans, bFlag ? "sendNotice" : "o2oSendNotice", Warehouse_NoSortingID, Kingshop.Tool.Task.TaskType.Normal); // 任务

                            trans.Commit();
                            trans = null;
                            // An empty sorting ID is counted as a failure even though the
                            // transaction has already committed.
                            if (string.IsNullOrWhiteSpace(Warehouse_NoSortingID))
                            {
                                iErr++;
                            }
                            else
                                iSuccess++;
                        }
                        catch (Exception ex)
                        {
                            if (trans != null)
                            {
                                trans.Rollback();
                            }
                            iErr++;
                            Log.SaveLog("FindJITXPostOrder", ex, string.Format("JITX订单{0}自动配货失败:", runOrderID) + sb.ToString()
                                );
                        }
                    }
                }
            }
            //去渠道
            int result=1;
            drs = dtFindJITXPostData.Select("Customer_ID <> ''");
            if (drs.Length > 0)
            {

                dtSortingfindData = drs.CopyToDataTable().DefaultView.ToTable(false, new string[] { "RetailOrderID", "Customer_ID" });
                // false makes the stock check read channel stock keyed by Customer_ID instead of
                // warehouse stock.
                dtSortingfindData = GetAllowStockWarehouseOrder(db, conn, sb, dtSortingfindData,false);
                if (dtSortingfindData != null)
                {
                    foreach (DataRow dr in dtSortingfindData.Rows)
                    {
                        string runOrderID = CommonExtend.ConvertService.ConvertToString(dr["RetailOrderID"]);
                        trans = conn.BeginTransaction();
                        try
                        {
                            result = InsertCustomerSorting(db, conn, trans, sb, runOrderID, "ToolSystem");
                            // Unlike the warehouse pass, this task is keyed by the order ID
                            // itself.
                            int taskResult = Kingshop.Tool.Task.AddTask(db, conn, trans, "o2oSendNotice", runOrderID, Kingshop.Tool.Task.TaskType.Normal); // 任务
                            trans.Commit();
                            trans = null;
                            // InsertCustomerSorting returning 0 counts as a failure; any other
                            // value counts as a success.
                            if (result==0)
                            {
                                iErr++;
                            }
                            else
                                iSuccess++;
                        }
                        catch (Exception ex)
                        {
                            if (trans != null)
                            {
                                trans.Rollback();
                            }
                            iErr++;
                            Log.SaveLog("FindJITXPostOrder", ex, string.Format("JITX订单{0}自动配货失败:", runOrderID) + sb.ToString()
                                );
                        }
                    }
                }
            }
            #endregion

            //订单配货后插件接口处理
            ISortingRetailOrderAfter pluginFunc = (ISortingRetailOrderAfter)plugin.GetPluginFunction(typeof(ISortingRetailOrderAfter).Name);
            // If a plugin implementing ISortingRetailOrderAfter is registered, it receives the
            // whole candidate table, including orders that failed or lacked stock.
            // NotImplementedException from the plugin is swallowed; any other exception propagates
            // to the caller.
            if (pluginFunc != null)
            {
                try
                {
                    pluginFunc.SortingRetailOrderAfter(db, conn, dtFindJITXPostData);
                }
                catch (NotImplementedException) { }
            }
            // Returns only the counts; each failure has already been logged with its order ID.
            return string.Format("JITX自动配货，成功：{0}单，失败{1}单", iSuccess, iErr);
        }
        #endregion
        #region 有赞和微盟自提单为配货单位为渠道时自动配货
        /// <summary>
        /// 自提订单渠道全渠道系统自动配货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        private string AutoPostForOwnPick(Database db, DbConnection conn, StringBuilder sb, DbTransaction trans, string tbNotExistsData)
        {
            int iSuccess = 0, iErr = 0;
            DataTable dt = null;
            // The incoming transaction is discarded; each order below opens its own.
            trans = null;

            ISortingRetailOrderAfter pluginFunc = (ISortingRetailOrderAfter)plugin.GetPluginFunction(typeof(ISortingRetailOrderAfter).Name);

            // The name is generated before the branch. On the import path, SELECT INTO creates the
            // table under this name; otherwise the name returned by FindOwnPickPostOrder replaces
            // it.
            string tbOwnPickPostOrder = DatabaseExtend.DatabaseService.NewTempTableName();

            if (!string.IsNullOrWhiteSpace(tbNotExistsData))
            {
                //有赞，微盟，英朗和驿氪的线路建在指定渠道上，自提单自动配货码单审核。
                sb.Clear();
                sb.AppendLine("SELECT DISTINCT B.RetailOrderIDExists RetailOrderID,A.OwnPickCustomer_ID,A.Customer_ID,A.KSCustomer_ID,A.OwnPickSiteName,A.OnlineArea_ID,A.PlatformID ");
                sb.AppendLine("INTO [" + tbOwnPickPostOrder + "]");
                sb.AppendLine("FROM KS2_RetailOrder A  WITH(NOLOCK)");
                sb.AppendLine(" INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID=B.RetailOrderIDExists");
                sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                sb.AppendLine(" WHERE 1=1 AND ISNULL(ksc.Status,0)<>1  ");
                // Candidates are platforms 18, 20 or 37 with OrderType 2 and OwnPickStatus 0. They
                // need OrderStatusID 3, or also 5 but only for platform 18.
                sb.AppendLine(" AND (A.PlatformID=18 OR A.PlatformID=20 OR A.PlatformID=37) AND A.OrderType=2 AND (A.OrderStatusID=3 OR (A.PlatformID=18 AND A.OrderStatusID=5)) AND A.OwnPickStatus=0");
                // As in the JITX query, an order with any goods line missing Goods_No, ColorID,
                // Long, Size or BarCode is excluded.
                sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=B.RetailOrderIDExists");
                sb.AppendLine("                                             AND (ISNULL(CA.Goods_No,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.ColorID,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Long,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Size,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.BarCode,'') = ''))"); //是否条码为空
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.ExecuteNonQuery();
                }
            }
            else
            {
                tbOwnPickPostOrder = FindOwnPickPostOrder(db, conn, sb); //找出符合自动配货条件的有赞，微盟及搜索订单
            }

            // 支持按自提点配货，自提点渠道取不到时保持原有渠道不变
            sb.Length = 0;
            // Four UPDATEs and a final SELECT are sent as one batch. Each UPDATE only touches rows
            // whose OwnPickCustomer_ID and Customer_ID are empty or disagree, so a row aligned by
            // an earlier statement is skipped by the later ones. Platforms 20 and 37 take the
            // channel of the pick-up station whose name equals OwnPickSiteName.
            sb.AppendLine("UPDATE N SET N.OwnPickCustomer_ID=B.Customer_ID,N.Customer_ID=B.Customer_ID");
            sb.AppendLine("     FROM [" + tbOwnPickPostOrder + "] N");
            sb.AppendLine("     LEFT JOIN KS2_PickUpStationSetting B ON N.KSCustomer_ID=B.KSCustomer_ID");
            sb.AppendLine("     WHERE N.PlatformID IN (20,37) AND (ISNULL(N.OwnPickCustomer_ID,'')='' OR ISNULL(N.Customer_ID,'')='' OR ISNULL(N.OwnPickCustomer_ID,'') <> ISNULL(N.Customer_ID,'')) AND ISNULL(N.OwnPickSiteName,'') <> '' AND ISNULL(B.PickUpStationName,'') <> '' AND N.OwnPickSiteName = B.PickUpStationName");
            // 非线上订单先往自提点匹配，线上订单匹配绑定的仓库
            sb.AppendLine("UPDATE N SET N.OwnPickCustomer_ID=B.Customer_ID,N.Customer_ID=B.Customer_ID");
            sb.AppendLine("     FROM [" + tbOwnPickPostOrder + "] N");
            sb.AppendLine("     LEFT JOIN KS2_PickUpStationSetting B ON N.KSCustomer_ID=B.KSCustomer_ID AND N.OwnPickSiteName = B.PickUpStationName ");
            sb.AppendLine("     WHERE N.PlatformID = 18 AND LEN(ISNULL(N.OnlineArea_ID, '')) = 0 AND (ISNULL(N.OwnPickCustomer_ID,'')='' OR ISNULL(N.Customer_ID,'')='' OR ISNULL(N.OwnPickCustomer_ID,'') <> ISNULL(N.Customer_ID,'')) AND ISNULL(N.OwnPickSiteName,'') <> '' AND ISNULL(B.PickUpStationName,'') <> ''");
            sb.AppendLine("UPDATE N SET N.OwnPickCustomer_ID=B.StockID,N.Customer_ID=B.StockID");
            sb.AppendLine("     FROM [" + tbOwnPickPostOrder + "] N");
            sb.AppendLine("     INNER JOIN KS2_StoreStockRange B ON N.KSCustomer_ID=B.KSCustomer_ID AND N.OnlineArea_ID=B.StoreID AND ISNULL(B.IsBind,0) = 1 AND B.[Type]=1");
            sb.AppendLine("     WHERE N.PlatformID=18 AND (ISNULL(N.OwnPickCustomer_ID,'')='' OR ISNULL(N.Customer_ID,'')='' OR ISNULL(N.OwnPickCustomer_ID,'') <> ISNULL(N.Customer_ID,''))");
            //微盟线上订单指定到线上订单发货渠道
            sb.AppendLine("UPDATE N SET N.OwnPickCustomer_ID=N.Customer_ID");
            sb.AppendLine("     FROM [" + tbOwnPickPostOrder + "] N");
            sb.AppendLine("     WHERE N.PlatformID=50 AND (ISNULL(N.OwnPickCustomer_ID,'')='' OR ISNULL(N.OwnPickCustomer_ID,'') <> ISNULL(N.Customer_ID,''))");
            sb.AppendLine("     SELECT * FROM [" + tbOwnPickPostOrder + "] N");
            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCommand.Connection = conn;
                dt = db.ExecuteDataSet(dbCommand).Tables[0];
            }

            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string errToSave = "";
                    string runOrderID = CommonExtend.ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // Both IDs are trimmed before comparing, so "C01 " and "C01" count as the same
                    // channel.
                    string sainv_CustID = CommonExtend.ConvertService.ConvertToString(dr["OwnPickCustomer_ID"]).Trim();
                    string RetailOrderCustID = CommonExtend.ConvertService.ConvertToString(dr["Customer_ID"]);
                    // Either check sets errToSave. Such an order is locked, gets Customer_ID as
                    // both IDs, receives a remark log entry and is counted as a failure. The
                    // continue then skips the per-order plugin call.
                    if (string.IsNullOrEmpty(sainv_CustID))
                    {
                        errToSave = "自提渠道为空，配货失败并锁单！";
                    }
                    else if (!sainv_CustID.Equals(RetailOrderCustID.Trim()))
                    {
                        errToSave = "自提渠道和发货单位不一致，配货失败并锁单！";
                    }
                    try
                    {
                        trans = conn.BeginTransaction();

                        if (!string.IsNullOrEmpty(errToSave))
                        {
                            sb.Length = 0;
                            sb.AppendLine("UPDATE KS2_RetailOrder");
                            sb.AppendLine("   SET IsLock=1");
                            sb.AppendLine("     , OwnPickCustomer_ID=@Customer_ID");
                            sb.AppendLine("     , Customer_ID=@Customer_ID");
                            sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbCommand.Connection = conn;
                                dbCommand.Transaction = trans;
                                db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, runOrderID);
                                db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, RetailOrderCustID);
                                dbCommand.ExecuteNonQuery();
                            }

                            InsertRetailOrderRemarkLog(db, conn, trans, sb, runOrderID, errToSave, "ToolSystem", 1);
                            trans.Commit();
                            trans = null;

                            iErr++;

                            Log.SaveLog("AutoPostForOwnPick", string.Format("有赞、微盟、驿氪、英朗自提订单{0}自动配货失败并锁单:", runOrderID) + errToSave
                                );
                            continue;
                        }
                        //更新订单操作状态后配货
                        sb.Length = 0;
                        sb.AppendLine("UPDATE KS2_RetailOrder");
                        // The filters on OperatorStatusID, IsSplit and IsMerge make the update
                        // affect zero rows for orders that were already handled, split or merged.
                        // That throws, so the catch rolls the order back and counts it as a
                        // failure. Warehouse_No is cleared because this path allocates to a
                        // channel.
                        sb.AppendLine("   SET OperatorStatusID = 0");
                        sb.AppendLine("     , ProcessStatus = 0");//订单处理状态
                        sb.AppendLine("     , Warehouse_No=null");
                        sb.AppendLine("     ,IsLock=0");
                        sb.AppendLine("     , OwnPickCustomer_ID=@Customer_ID");
                        sb.AppendLine("     , Customer_ID=@Customer_ID");
                        sb.AppendLine("     ,OperatorRemark='工具自动配货'");
                        sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
                        sb.AppendLine("   AND OperatorStatusID = 0");
                        sb.AppendLine("   AND ISNULL(IsSplit,0) = 0");
                        sb.AppendLine("   AND ISNULL(IsMerge,0) = 0");
                        using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            dbCommand.Transaction = trans;
                            db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, runOrderID);
                            db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, RetailOrderCustID);
                            int result = dbCommand.ExecuteNonQuery();
                            if (result == 0)
                            {
                                throw new Exception(string.Format("更新订单“{0}”的操作状态失败，可能原因是1、订单状态不是“未处理” 2、订单已被拆分 3、订单已被合并 4、订单已配货。", runOrderID));
                            }
                        }

                        // 自提点配货单自动审核时进入待拣货任务
                        InsertCustomerSorting(db, conn, trans, sb, runOrderID, "ToolSystem");
                        Kingshop.Tool.Task.AddTask(db, conn, trans, "o2oSendNotice", runOrderID, Kingshop.Tool.Task.TaskType.Normal); // 任务
                        
                        trans.Commit();
                        trans = null;

                        iSuccess++;
                    }
                    catch (Exception ex)
                    {
                        if (trans != null)
                        {
                            trans.Rollback();
                        }
                        iErr++;
                        Log.SaveLog("AutoPostForOwnPick", ex, string.Format("有赞、微盟、驿氪、英朗自提订单{0}自动配货失败:", runOrderID) + sb.ToString());
                    }

                    // Called for successful orders and for orders whose transaction threw, but not
                    // for locked orders, which left the loop through continue.
                    if (pluginFunc != null)
                    {
                        try
                        {
                            pluginFunc.SortingSingleRetailOrderAfter(db, conn, runOrderID);
                        }
                        catch (NotImplementedException) { }
                    }
                }
            }

            // Writes a summary log only when at least one order was processed.
            if (iSuccess > 0 || iErr > 0)
            {
                Log.SaveLog("有赞、微盟、英朗自提订单自动配货", string.Format("有赞、微盟、驿氪、英朗自提订单自动配货，成功：{0}单，失败{1}单", iSuccess, iErr));
            }

            return string.Format("有赞、微盟、英朗自提订单自动配货，成功：{0}单，失败{1}单", iSuccess, iErr);
        }
        /// 检测自动配货订单的各个商品所有库存是否足够，若足够则订单进入配货队列，否则订单保持自动配货
        private DataTable GetAllowStockWarehouseOrder(Database db, DbConnection conn, StringBuilder sb, DataTable dt,bool bIsWarehouse = true)
        {
            // Clone copies the columns but no rows. Only RetailOrderID is filled in the returned
            // rows, and that is the only column the callers read.
            DataTable rtnDt = dt.Clone();
            #region 记录自动配货不足的情况
            string getAutoPostFailedOrder = "";
            #endregion
            // The caller's order table becomes a temp table used to limit the goods query to these
            // orders.
            string tmpOrderInfo = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dt); //配货订单的临时表名

            DataTable dtOrderGoods = null;
            sb.Clear();
            // Quantities are summed per order and per Goods_No, ColorID, Long and Size. Two lines
            // of the same item in one order therefore need their combined quantity in stock.
            sb.AppendLine("SELECT A.RetailOrderID,A.Goods_No,A.ColorID,A.Long,A.Size,SUM(A.Quantity) Quantity");
            sb.AppendLine(" FROM KS2_RetailOrderGoods A");
            sb.AppendLine("  WHERE 1=1");
            sb.AppendLine("    AND EXISTS(SELECT 1 FROM [" + tmpOrderInfo + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)"); //筛选配货订单
            sb.AppendLine("   GROUP BY A.RetailOrderID,A.Goods_No,A.ColorID,A.Long,A.Size");
            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCommand.Connection = conn;
                dtOrderGoods = db.ExecuteDataSet(dbCommand).Tables[0];
            }

            DataTable dtStock = null;
            string sWareOrCustID=string.Empty;

            // The stock table must have a Warehouse_No or Customer_ID column plus the item columns
            // and Quantity, because the filters below select on them.
            if (bIsWarehouse) dtStock = GetWareHouseStock(db, conn, sb, dt, dtOrderGoods , dt); //得出配货订单在配货仓库内各个订单商品的库存详情
            else dtStock = GetShopStock(db, conn, sb, dt, dtOrderGoods, dt); //得出配货订单在配货渠道内各个订单商品的库存详情

            //遍历每一个配货订单
            foreach (DataRow dr in dt.Rows)
            {
                if (bIsWarehouse) sWareOrCustID = CommonExtend.ConvertService.ConvertToString(dr["Warehouse_No"]);
                else sWareOrCustID= CommonExtend.ConvertService.ConvertToString(dr["Customer_ID"]);
                var runOrderID = CommonExtend.ConvertService.ConvertToString(dr["RetailOrderID"]);

                DataRow[] drGoods = dtOrderGoods.Select(string.Format("RetailOrderID='{0}'", runOrderID));
                // All returns true for an order with no goods rows, so such an order counts as
                // fully stocked and is returned.
                bool isStockFull = drGoods.All(good =>
                {
                    // Column {6} is Warehouse_No or Customer_ID depending on bIsWarehouse. A stock
                    // row qualifies only if its Quantity is at least the order's summed quantity.
                    DataRow[] goodstock = dtStock.Select(string.Format("{6}='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                     sWareOrCustID, good["Goods_no"], good["ColorID"], good["Long"], good["Size"], good["Quantity"], bIsWarehouse ? "Warehouse_No" : "Customer_ID"));
                    if (goodstock == null || goodstock.Length == 0)
                    {
                        return false;
                    }
                return true;
                });

                if (isStockFull)
                {
                    //如果该订单中商品的库存都满足订单的要求，则可以将该订单加入到配货队列，并在库存中减去订单的货品数量
                    foreach (DataRow good in drGoods)
                    {
                        DataRow[] goodstock = dtStock.Select(string.Format("{6}='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                        sWareOrCustID, good["Goods_no"], good["ColorID"], good["Long"], good["Size"], good["Quantity"], bIsWarehouse ? "Warehouse_No" : "Customer_ID"));
                        if (goodstock != null && goodstock.Length != 0)
                        {
                            // Stock is reduced only in memory, on the first matching row, so later
                            // orders in this loop see the remainder. Example: stock 5, order A
                            // needs 3 and leaves 2; order B needing 3 then fails. The row order of
                            // dt decides which order is served first.
                            goodstock[0]["Quantity"] = CommonExtend.ConvertService.ConvertToInt(goodstock[0]["Quantity"]) - CommonExtend.ConvertService.ConvertToInt(good["Quantity"]); //假定下一个订单仍可进入
                        }
                    }

                    //将该订单加入到可配货的订单数组
                    DataRow drFull = rtnDt.NewRow();
                    drFull["RetailOrderID"] = runOrderID;
                    rtnDt.Rows.Add(drFull);
                    continue;
                }
                else
                {
                    // Failed order IDs are collected space-separated and logged once after the
                    // loop.
                    getAutoPostFailedOrder=getAutoPostFailedOrder+" "+runOrderID;
                    continue;
                }
            }

            #region 记录未通过自动配货的方案至日志
            if(!string.IsNullOrWhiteSpace(getAutoPostFailedOrder))
            Log.SaveLog("JITX自动配货库存不足信息", string.Format("以下单据存在{0}库存不足，无法自动配货：",(bIsWarehouse)?"仓库":"渠道")+Environment.NewLine + getAutoPostFailedOrder);
            #endregion

            return rtnDt; //返回满足配货条件的订单数组

        }
        public string AutoSortingJITXRetailOrder()
        {
            // Opens its own connection and passes an empty batch table name, so candidates come
            // from FindJITXPostOrder. The null transaction is fine because each order opens its
            // own. The using block disposes the connection after the summary string is produced.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = null;
                return AutoPostForJITX(db, conn, sb, trans,"");
            }
        }
        public string AutoSortingOwnPickRetailOrder()
        {
            // Same pattern as the JITX entry point: with an empty batch table name,
            // FindOwnPickPostOrder supplies the temp table of candidates.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = null;
                return AutoPostForOwnPick(db, conn, sb, trans,"");
            }
        }
        #endregion
    }
}
