/*
 * Moves delivery data between DataTables supplied by callers and SQL Server tables, and each
 * method opens its own connection from DatabaseService.NewDatabase and builds its SQL text in a
 * StringBuilder. The save methods upload a DataTable with DatabaseService.DataTableToSqlTmpTable
 * and join the returned table name into set-based UPDATE and INSERT statements on the same open
 * connection. The two empty-structure methods return zero-row DataSets whose table order matches
 * the indexes the two save methods read. Every method logs the SQL text it was building through
 * Log.SaveLog and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Tool;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 保存拆单条码信息
        /// <summary>
        /// Decides between update and insert once for the whole batch, keyed on EOrderGoodsID: one
        /// COUNT over the join picks the branch. If even one incoming row already exists, only
        /// matching rows get Refund_Status refreshed, and rows without a match are not inserted.
        /// Example: 3 incoming rows, 1 already stored, so the count is 1 and the UPDATE touches
        /// that row. An empty DataTable gives a count of 0, and the INSERT adds nothing.
        /// </summary>
        public void SaveDeliverySplit(DataTable dtDeliverySplit)
        {
            Database dbJD = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();

                    var isExist = false;
                    // The returned name is only used on this open connection, so both statements
                    // below must run inside this using block.
                    var SpliceGroupName = DatabaseService.DataTableToSqlTmpTable(dbJD, conn, dtDeliverySplit);
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT COUNT(1) ");
                    sbSql.AppendLine("FROM KS2_DeliverySplit A");
                    sbSql.AppendLine("INNER JOIN [" + SpliceGroupName + "] B ON A.EOrderGoodsID = B.EOrderGoodsID");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        isExist = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                    }

                    if (isExist)
                    {
                        sbSql.Length = 0;
                        sbSql.AppendLine("UPDATE KS2_DeliverySplit SET Refund_Status =B.Refund_Status,UpdateTime = GETDATE() FROM KS2_DeliverySplit A");
                        sbSql.AppendLine("INNER JOIN [" + SpliceGroupName + "] B ON A.EOrderGoodsID = B.EOrderGoodsID");
                    }
                    else
                    {
                        sbSql.Length = 0;
                        // New rows start with DeliveryNum 0 and the server time, and the other
                        // values come straight from the uploaded rows.
                        sbSql.AppendLine("INSERT INTO KS2_DeliverySplit(EOrderGoodsID,EOrderId, Outer_Sku_Id, Refund_Status, Num, DeliveryNum, UpdateTime)");
                        sbSql.AppendLine("SELECT EOrderGoodsID,EOrderId,Outer_Sku_Id,Refund_Status,Num,0,GETDATE() FROM [" + SpliceGroupName + "] ");
                    }
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // sbSql holds the last statement built, or is empty if the failure came before any
                // SQL was built.
                Log.SaveLog("KS2_Delivery(SaveDeliverySplit)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取订单商品ID

        /// <summary>
        /// Returns the distinct non-empty EOrderGoodsID values of one retail order's goods that
        /// qualify for delivery, as a detached one-column DataTable. The IF picks one of two
        /// near-identical queries. When some KS2_RetailOrder row names RetailOrderID as its
        /// MergeRetailOrderID, results are narrowed to goods that also appear under a merged order
        /// with the given EOrderID. Otherwise EOrderID is not used.
        /// </summary>
        public DataTable GetDeliveryEOrderGoodsID(string RetailOrderID,string EOrderID)
        {
            Database dbJD = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();
                    sbSql.Clear();
                    sbSql.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                    sbSql.AppendLine(" BEGIN");
                    sbSql.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID ");
                    sbSql.AppendLine(" \t\tFROM KS2_RetailOrder A");
                    sbSql.AppendLine(" \t\tINNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                    sbSql.AppendLine(" \t\tWHERE 1=1");
                    sbSql.AppendLine(" \t\t  AND A.RetailOrderID=@RetailOrderID");
                    // A goods row qualifies when KS2_SortingTemp has a row for the same order
                    // whose KBAutoID equals the goods row's AutoID, or when the alternative below
                    // holds.
                    sbSql.AppendLine(" \t\t  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    // 店铺，添加未发起退款或者退款被拒绝的
                    sbSql.AppendLine(" \t\t          OR ( isnull(A.Customer_id,'')<>''");
                    // Alternative path: the order has a non-empty Customer_id and the refund
                    // status is not SUCCESS. A WAIT_SELLER_AGREE status passes only if the
                    // customer's KS2_RefundGoodsCanSorting option is '1' or 'TRUE'. A NULL status
                    // counts as empty, so it passes.
                    sbSql.AppendLine(" \t\t                  AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                    sbSql.AppendLine(" \t\t        \t\t   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                    sbSql.AppendLine(" \t\t        \t\t            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                    sbSql.AppendLine(" \t\t        \t\t\t\t\t                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sbSql.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                    sbSql.AppendLine(" \t\t        \t\t\t\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] ='TRUE'))))");
                    sbSql.AppendLine(" \t\t\t\t\t )");
                    // Merge restriction: the same EOrderGoodsID must belong to goods of an order
                    // merged into RetailOrderID whose EOrderID matches the parameter, so goods of
                    // other merged orders are left out.
                    sbSql.AppendLine(" \t      AND EXISTS(SELECT 1 FROM KS2_RetailOrder CB ");
                    sbSql.AppendLine(" \t\t                INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID=CB.RetailOrderID ");
                    sbSql.AppendLine(" \t\t                     WHERE 1=1");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t   AND CB.MergeRetailOrderID=@RetailOrderID");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t   AND CB.EOrderID=@EOrderID");
                    sbSql.AppendLine("                                AND CA.EOrderGoodsID=B.EOrderGoodsID");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t    ");
                    sbSql.AppendLine(" \t\t             )");
                    sbSql.AppendLine(" END");
                    // Repeats the same eligibility filter without the merge restriction.
                    sbSql.AppendLine("ELSE");
                    sbSql.AppendLine(" BEGIN");
                    sbSql.AppendLine(" \t\tSELECT DISTINCT B.EOrderGoodsID ");
                    sbSql.AppendLine(" \t\tFROM KS2_RetailOrder A");
                    sbSql.AppendLine(" \t\tINNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID AND ISNULL(B.EOrderGoodsID,'')<>''");
                    sbSql.AppendLine(" \t\tWHERE 1=1");
                    sbSql.AppendLine(" \t\t  AND A.RetailOrderID=@RetailOrderID");
                    sbSql.AppendLine(" \t\t  AND (EXISTS(SELECT 1 FROM KS2_SortingTemp CA WHERE CA.RetailOrderID=A.RetailOrderID AND CA.KBAutoID=B.AutoID)");
                    // 店铺，添加未发起退款或者退款被拒绝的
                    sbSql.AppendLine(" \t\t   OR ( isnull(A.Customer_id,'')<>''");
                    sbSql.AppendLine(" \t\t           AND  ISNULL(B.RefundStatus, '') <> 'SUCCESS'");
                    sbSql.AppendLine(" \t\t\t\t   AND (ISNULL(B.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
                    sbSql.AppendLine(" \t\t\t\t            OR  EXISTS(SELECT 1 FROM KS2_Options CA");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t                    WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_RefundGoodsCanSorting'");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] ='TRUE'))))");
                    sbSql.AppendLine(" \t\t\t\t\t\t\t\t\t\t\t\t  )");
                    sbSql.AppendLine(" END");

                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // Both values are sent as non-Unicode strings, and EOrderID is bound even
                        // when the ELSE branch ignores it.
                        dbJD.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        dbJD.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);

                        DataSet ds = dbJD.ExecuteDataSet(cmd);

                        // Only one branch of the IF runs, so the batch yields one result set, and
                        // Copy gives the caller a table detached from this DataSet.
                        return ds.Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetDeliveryEOrderGoodsID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取空表数据结构
        /// <summary>
        /// 获取空表数据结构
        /// </summary>
        /// <returns></returns>
        public DataSet GetEmptyDataStructOfWaitDelivery()
        {
            // Runs three TOP 0 queries in one batch, so ExecuteDataSet returns three empty tables
            // in this order: orders, order goods, order warehouses. SaveWaitDeliveryOrder reads
            // Tables[0], [1] and [2] in that order, so reordering or removing a query shifts those
            // indexes.
            StringBuilder sbSql = new StringBuilder();
            Database dbJD = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    // 发货单
                    sbSql.AppendLine("SELECT TOP 0 A.*");
                    // With TOP 0 no rows are read and only column metadata comes back, and A.*
                    // gives every column of KS2_JitXDeliveryOrder that the save step reads, such
                    // as OrderSn, Status and Is_Store_Delivery.
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A WITH(NOLOCK)");
                    // 发货单商品
                    sbSql.AppendLine("SELECT TOP 0 CAST('' AS VARCHAR(50)) AutoID, B.OrderSn, B.WebGoodsBrand, B.WebGoodsName, B.WebGoodsSize, B.BarCode, B.Goods_no, B.ColorID, B.Long, B.Size, B.Quantity, B.VipPoOrderID,B.CooperationNo");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrdergoods B WITH(NOLOCK)");
                    // 发货单仓库
                    sbSql.AppendLine("SELECT TOP 0 CAST('' AS VARCHAR(50)) AutoID, C.OrderSn, C.WarehouseCode");
                    // Like the goods query, this one returns AutoID as an empty-string
                    // VARCHAR(50), so it is a string column; SaveWaitDeliveryOrder ignores it and
                    // generates NEWID() on insert.
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrderWarehouse C WITH(NOLOCK)");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet ds = dbJD.ExecuteDataSet(cmd);

                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetEmptyDataStructOfWaitDelivery)", ex, sbSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取空表数据结构
        /// </summary>
        /// <returns></returns>
        public DataSet GetEmptyDataStructOfJitXChangeWarehouseApply()
        {
            // Returns one empty table with every column of KS2_JitXChangeWarehouseApply.
            // SaveJitXChangeWarehouseApplyConfirm reads Tables[0] and joins on that table's
            // columns, such as ApplyRequest_id, Order_Sn, Vendor_ID and KSCustomer_ID.
            StringBuilder sbSql = new StringBuilder();
            Database dbJD = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    // 改仓明细
                    sbSql.AppendLine("SELECT TOP 0 A.*");
                    sbSql.AppendLine(" FROM KS2_JitXChangeWarehouseApply A WITH(NOLOCK)");
                    
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet ds = dbJD.ExecuteDataSet(cmd);

                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetEmptyDataStructOfJitXChangeWarehouseApply)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion
        #region 保存待发货信息
        /// <summary>
        /// 保存待发货信息
        /// </summary>
        /// <returns></returns>
        public Boolean SaveWaitDeliveryOrder(DataSet dsOrder)
        {
            // dsOrder must hold orders, goods and warehouses at indexes 0, 1 and 2. If an index is
            // missing, the method throws before any statement in the transaction runs. It returns
            // true whenever it does not throw.
            StringBuilder sbSql = new StringBuilder();
            Database dbJD = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();
                    // All three uploads happen before BeginTransaction, so they are outside it,
                    // and the later statements join the returned names on this same connection.
                    string tableNameOrder = DatabaseService.DataTableToSqlTmpTable(dbJD, conn, dsOrder.Tables[0]);
                    string tableNameGoods = DatabaseService.DataTableToSqlTmpTable(dbJD, conn, dsOrder.Tables[1]);
                    string tableNameWarehouse = DatabaseService.DataTableToSqlTmpTable(dbJD, conn, dsOrder.Tables[2]);

                    // Each statement from here to Commit runs in this transaction; if one throws,
                    // Commit is not reached and none of these changes are committed.
                    DbTransaction transaction = conn.BeginTransaction();

                    #region 更新发货单
                    sbSql.Clear();
                    // Orders already stored only get Status and OnlineUpdateTime refreshed.
                    // Because the update runs before the insert, it never touches orders this call
                    // adds.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine("  SET A.[Status]=B.[Status]");
                    sbSql.AppendLine("    , A.OnlineUpdateTime=b.OnlineUpdateTime");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    sbSql.AppendLine(" INNER JOIN [" + tableNameOrder + "] B ON A.OrderSn=B.OrderSn");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion 

                    #region 新增发货单
                    sbSql.Clear();
                    // Adds only orders whose OrderSn is not yet stored, with IsEffective 0 and the
                    // server time as DownloadTime. NOT EXISTS checks stored rows only, so
                    // duplicate OrderSn values within the upload are not filtered.
                    sbSql.AppendLine(" INSERT KS2_JitXDeliveryOrder");
                    sbSql.AppendLine("(OrderSn, KSCustomer_ID, VendorID, [Status], ConfirmStatus, IsEffective, ReceiverAddress, OnlineUpdateTime, DownloadTime, Is_Store_Delivery)");
                    sbSql.AppendLine(" SELECT A.OrderSn,A.KSCustomer_ID,A.VendorID,A.[Status],A.[ConfirmStatus],0,A.ReceiverAddress,A.OnlineUpdateTime,GETDATE(), Is_Store_Delivery");
                    sbSql.AppendLine(" FROM [" + tableNameOrder + "] A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrder CA WHERE CA.OrderSn=A.OrderSn)");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 新增发货单商品
                    sbSql.Clear();
                    // Goods are added per order as all or nothing: if an order already has any
                    // goods row, none of its uploaded goods are inserted. The EXISTS check needs
                    // the order insert above to run first, and goods whose OrderSn is absent from
                    // KS2_JitXDeliveryOrder are dropped.
                    sbSql.AppendLine(" INSERT KS2_JitXDeliveryOrderGoods");
                    sbSql.AppendLine(" (AutoID, OrderSn, WebGoodsBrand, WebGoodsName, WebGoodsSize, BarCode, Goods_no, ColorID, Long, Size, Quantity, VipPoOrderID,CooperationNo)");
                    // Each row gets a fresh NEWID() key, and the uploaded AutoID column is not
                    // read.
                    sbSql.AppendLine(" SELECT NEWID(), A.OrderSn,A.WebGoodsBrand,A.WebGoodsName,A.WebGoodsSize,A.BarCode, A.Goods_no, A.ColorID, A.Long, A.Size, A.Quantity, A.VipPoOrderID,CooperationNo");
                    sbSql.AppendLine(" FROM [" + tableNameGoods + "] A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrderGoods CA WHERE CA.OrderSn=A.OrderSn)");
                    sbSql.AppendLine(" AND EXISTS( SELECT 1 FROM KS2_JitXDeliveryOrder CA WHERE CA.OrderSn=A.OrderSn)");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 新增发货单仓库
                    sbSql.Clear();
                    // Warehouse rows follow the goods rule: each is inserted only when its order
                    // exists and has no warehouse row yet.
                    sbSql.AppendLine(" INSERT KS2_JitXDeliveryOrderWarehouse");
                    sbSql.AppendLine("(AutoID,OrderSn, WarehouseCode)");
                    sbSql.AppendLine(" SELECT NEWID(),A.OrderSn,A.WarehouseCode");
                    sbSql.AppendLine(" FROM [" + tableNameWarehouse + "] A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrderWarehouse CA WHERE CA.OrderSn=A.OrderSn)");
                    sbSql.AppendLine(" AND EXISTS( SELECT 1 FROM KS2_JitXDeliveryOrder CA WHERE CA.OrderSn=A.OrderSn)");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 更新发货单状态为货品信息不全
                    sbSql.Clear();
                    // Scans every stored order, not just this batch. An order with a goods row
                    // whose BarCode, Goods_no, ColorID, Long or Size is NULL or empty gets
                    // ConfirmStatus 2 and a note appended to Reason. This must follow the goods
                    // insert so new goods are checked.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine(" SET A.ConfirmStatus=2");
                    // Style 23 formats the server date as yyyy-mm-dd, and ISNULL keeps a NULL
                    // Reason from turning the whole value NULL. An order that stays incomplete
                    // gains another dated entry on each call.
                    sbSql.AppendLine("   , A.Reason=ISNULL(A.Reason,'')+CONVERT(varchar(100), GETDATE(), 23)+':'+'货品信息不全!;'");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrderGoods CA WHERE CA.OrderSn=A.OrderSn");
                    sbSql.AppendLine("                          AND (ISNULL(CA.BarCode,'')='' OR ISNULL(CA.Goods_no,'')='' OR ISNULL(CA.ColorID,'')='' OR ISNULL(CA.Long,'')='' ");
                    sbSql.AppendLine("                               OR ISNULL(CA.Size,'')=''");
                    sbSql.AppendLine("                               )");
                    sbSql.AppendLine("                )");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion
                    #region 置为无效
                    sbSql.Clear();
                    // Covers the whole table: every order with Status 4 gets IsEffective 0, even
                    // outside this batch. It runs through Tool.ExecuteNonQueryForLog but in the
                    // same transaction.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine("  SET A.[IsEffective]=0");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    sbSql.AppendLine(" WHERE A.[Status] = 4");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                    #endregion

                    transaction.Commit();
                }
                // Reached only after Commit; failures are rethrown from the catch block, so the
                // method never returns false.
                return true;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(SaveWaitDeliveryOrder)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存改仓工单审核结果
        /// </summary>
        /// <param name="dsData"></param>
        /// <returns></returns>
        public Boolean SaveJitXChangeWarehouseApplyConfirm(DataSet dsData)
        {
            // Applies review results from dsData.Tables[0] to warehouse-change requests, then
            // unlocks and repoints the affected retail orders. Finally it adds the handled order
            // numbers to dsData as a table named ResultEOrderID. Only rows in the three final
            // states listed in the SQL drive order updates and log entries, while request rows are
            // updated for every incoming row.
            StringBuilder sbSql = new StringBuilder();
            Database dbJD = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = dbJD.CreateConnection())
                {
                    conn.Open();
                    string tableNameJitXChangeWarehouseApply = DatabaseService.DataTableToSqlTmpTable(dbJD, conn, dsData.Tables[0]);

                    // Only the names are generated here, and the SELECT INTO statements below
                    // create both tables on this connection.
                    string tableNameClearBillApply = DatabaseService.NewTempTableName();
                    string tableNameJitXChangeWarehouseApply_apply = DatabaseService.NewTempTableName();

                    sbSql.Clear();
                    // Collects retail orders whose stored request matches an incoming row by
                    // ApplyRequest_id, whose EOrderID equals its Order_Sn, and that share its
                    // KSCustomer_ID, keeping final states only. The warehouse codes and the state
                    // come from the incoming row. An incoming row in any other state is left out,
                    // so its order is neither unlocked nor logged.
                    sbSql.AppendLine(" SELECT a.RetailOrderID, b.KSCustomer_ID, b.OldWarehouseCode, b.Order_Sn, b.ConfirmWorkflow_states, b.NewWarehouseCode ");
                    sbSql.AppendFormat("   INTO {0} \n", tableNameClearBillApply);
                    sbSql.AppendLine(" FROM KS2_RetailOrder A");
                    sbSql.AppendLine("     INNER JOIN KS2_JitXChangeWarehouseApply CA ON A.RetailOrderID = CA.RetailOrderID");
                    sbSql.AppendLine("     INNER JOIN [" + tableNameJitXChangeWarehouseApply + "] B ON CA.ApplyRequest_id = B.ApplyRequest_id AND A.EOrderID = B.Order_Sn AND A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSql.AppendLine(" WHERE B.ConfirmWorkflow_states = '通过' OR B.ConfirmWorkflow_states = '驳回' OR B.ConfirmWorkflow_states = '取消' ");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    DbTransaction transaction = conn.BeginTransaction();

                    #region 更新改仓明细单
                    sbSql.Clear();
                    // Copies state, ConfirmTime and reject_remark onto each request row matched on
                    // four keys, whatever the incoming state.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine("  SET A.ConfirmWorkflow_states = B.ConfirmWorkflow_states");
                    sbSql.AppendLine("         , A.ConfirmTime = b.ConfirmTime");
                    sbSql.AppendLine("         , A.reject_remark = b.reject_remark");
                    sbSql.AppendLine("     FROM KS2_JitXChangeWarehouseApply A");
                    sbSql.AppendLine("         INNER JOIN [" + tableNameJitXChangeWarehouseApply + "] B ON A.ApplyRequest_id = B.ApplyRequest_id AND A.Order_Sn = B.Order_Sn AND A.Vendor_ID =B.Vendor_ID AND A.KSCustomer_ID = B.KSCustomer_ID");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 组装过滤临时表
                    sbSql.Clear();
                    // For each collected order, keeps the request rows with the latest ApplyTime.
                    // It runs after the update above, so it sees the new states, and its
                    // OldWarehouseCode is what a non-approved order reverts to.
                    sbSql.AppendLine(" SELECT a.* ");
                    sbSql.AppendFormat("   INTO {0} \n", tableNameJitXChangeWarehouseApply_apply);
                    sbSql.AppendLine("  FROM KS2_JitXChangeWarehouseApply A");
                    sbSql.AppendLine("  WHERE 1 = 1 ");
                    sbSql.AppendLine("     AND Exists(SELECT 1 FROM [" + tableNameClearBillApply + "] B WHERE A.Order_Sn = B.Order_Sn)");
                    sbSql.AppendLine("     AND a.ApplyTime = (SELECT MAX(ApplyTime) FROM KS2_JitXChangeWarehouseApply WHERE a.Order_Sn = Order_Sn) "); //取最大时间的数据
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 更新订单
                    sbSql.Clear();
                    // Every collected row holds a final state, so every joined order gets IsLock
                    // 0. For the second and third states the order reverts: Customer_id takes the
                    // type-1 Warehouse_No for OldWarehouseCode, and Warehouse_No takes the type-0
                    // one. WarehouseCode comes from the latest request. For the first state only
                    // WarehouseCode changes, to NewWarehouseCode.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine("  SET A.IsLock = (CASE WHEN B.ConfirmWorkflow_states = '通过' OR B.ConfirmWorkflow_states = '驳回' OR B.ConfirmWorkflow_states = '取消'");
                    sbSql.AppendLine("                         THEN 0 ");
                    sbSql.AppendLine("                         ELSE A.IsLock END ) ");
                    sbSql.AppendLine("     , A.Customer_id  = (CASE WHEN (B.ConfirmWorkflow_states = '驳回' OR B.ConfirmWorkflow_states = '取消') THEN ct.Warehouse_No ");
                    sbSql.AppendLine("                              ELSE A.Customer_id END )");
                    sbSql.AppendLine("     , A.Warehouse_No = (CASE WHEN (B.ConfirmWorkflow_states = '驳回' OR B.ConfirmWorkflow_states = '取消') THEN wh.Warehouse_No ");
                    sbSql.AppendLine("                              ELSE A.Warehouse_No END )");
                    sbSql.AppendLine("     , A.WarehouseCode = (CASE WHEN (B.ConfirmWorkflow_states = '驳回' OR B.ConfirmWorkflow_states = '取消') THEN apply.OldWarehouseCode ");
                    sbSql.AppendLine("                              ELSE b.NewWarehouseCode END )");
                    sbSql.AppendLine("  FROM KS2_RetailOrder A");
                    sbSql.AppendLine("         INNER JOIN [" + tableNameClearBillApply + "] B ON A.EOrderID = B.Order_Sn AND A.KSCustomer_ID = B.KSCustomer_ID");
                    // Because these are LEFT joins, a missing warehouse or request match sets the
                    // reverted column to NULL rather than leaving it unchanged.
                    sbSql.AppendLine("         LEFT JOIN KS2_JitXWarehouse wh ON b.OldWarehouseCode = wh.WarehouseCode AND wh.Warehouse_Type = 0 ");
                    sbSql.AppendLine("         LEFT JOIN KS2_JitXWarehouse ct ON b.OldWarehouseCode = ct.WarehouseCode AND ct.Warehouse_Type = 1 ");
                    sbSql.AppendLine("         LEFT JOIN [" + tableNameJitXChangeWarehouseApply_apply + "] apply ON A.EOrderID = apply.Order_Sn ");

                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    sbSql.Clear();
                    // Writes one remark row per collected order, with the state appended to a
                    // fixed prefix.
                    sbSql.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog] ([AutoID], [RetailOrderID], [Remark], [Operator], [LogType], [ModifyTime])");
                    sbSql.AppendLine("SELECT newID(), a.RetailOrderID, ('唯品会JITX订单改仓工单结果_' + a.ConfirmWorkflow_states) AS Remark, @Operator, @LogType, GETDATE() ");
                    sbSql.AppendLine("     FROM [" + tableNameClearBillApply + "] A");
                    sbSql.AppendLine(" WHERE a.ConfirmWorkflow_states = '通过' OR a.ConfirmWorkflow_states = '驳回' OR a.ConfirmWorkflow_states = '取消' ");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbJD.AddInParameter(cmd, "Operator", DbType.AnsiString, "WPH_Return_System");
                        dbJD.AddInParameter(cmd, "LogType", DbType.Int32, 0);
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;

                        cmd.ExecuteNonQuery();
                    }

                    // The result query runs after Commit, outside the transaction, reading the
                    // collected table that still exists on this connection.
                    transaction.Commit();
                    // 返回已处理工单的订单号
                    sbSql.Clear();
                    sbSql.AppendLine("SELECT Order_Sn AS EOrderID");
                    sbSql.AppendLine("     FROM [" + tableNameClearBillApply + "] a ");
                    using (DbCommand cmd = dbJD.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        // The table is copied before Add because a DataTable owned by another
                        // DataSet cannot be added, and dsData must not already contain a table
                        // named ResultEOrderID, or Add throws.
                        DataTable dtResult = dbJD.ExecuteDataSet(cmd).Tables[0];
                        dtResult.TableName = "ResultEOrderID";
                        dsData.Tables.Add(dtResult.Copy());
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(SaveJitXChangeWarehouseApplyConfirm)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
