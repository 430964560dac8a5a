/*
 * Restores retail orders to an unprocessed state, and queries which orders qualify for automatic
 * restore or refusal. Each call builds T-SQL batches in one StringBuilder and runs them on a
 * connection opened for that call. RestoreRetailOrder first offers the work to a plugin, then runs
 * one guarded batch. The scalar text that batch returns decides whether the remark log and the
 * process-order batch follow. RestoreRetailOrder2 is a narrower variant that moves the order to
 * status 6, and the query methods join caller data loaded into temporary tables by
 * DataTableToSqlTmpTable.
 */
using CommonExtend;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {


        /// <summary>
        /// 订单还原
        /// </summary>
        /// <param name="RetailOrderID">零售下单号</param>
        /// <param name="UserNo">操作人员</param>
        /// <returns></returns>
        public string RestoreRetailOrder(string RetailOrderID, string UserNo)
        {
            #region 二次开发接口

            // The plugin is looked up by the interface's simple type name; when the lookup yields
            // null, the built-in restore below runs instead.
            Kingshop.Dal.Interface.IRestoreRetailOrder obj = (Kingshop.Dal.Interface.IRestoreRetailOrder)
                plugin.GetPluginFunction(typeof(Kingshop.Dal.Interface.IRestoreRetailOrder).Name);

            if (obj != null)
            {
                try
                {
                    // A plugin result ends the method here. Only NotImplementedException falls
                    // through to the built-in path; any other exception from the plugin propagates
                    // to the caller without being logged by the catch further down.
                    return obj.RestoreRetailOrder(RetailOrderID, UserNo);
                }
                catch (NotImplementedException)
                {
                    //如果没有实现方法，则使用原有方法继续往下执行
                }
            }

            #endregion
            // sb is declared outside the try so that the catch can log whatever SQL text it held
            // when the failure occurred.
            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            string strResult = "";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The two optional columns are probed first so that the SET list below names
                    // them only where KS2_RetailOrder has them; a batch naming a missing column
                    // would fail as a whole.
                    bool hascol1 = Tool.ExistColumn("KS2_RetailOrder", "SendOuterStatus");
                    bool hascol2 = Tool.ExistColumn("KS2_RetailOrder", "SendOuterRemark");
                    sb.Length = 0;
                    // The current status is read into a variable and the batch proceeds only for
                    // 0, 1, 2, 3, 4 or 9. When no order matches, the variable stays NULL, IN is
                    // not true, and the ELSE branch returns the refusal text.
                    sb.AppendLine("  DECLARE @OperatorStatusID INT ");
                    sb.AppendLine("  SELECT @OperatorStatusID=OperatorStatusID FROM  KS2_RetailOrder WHERE RetailOrderID=@RetailOrderID");
                    sb.AppendLine("  IF @OperatorStatusID IN (0,1,2,3,4,9)");
                    sb.AppendLine("    BEGIN");

                    //OXO虚拟发货 订单已通知品骏 不能还原
                    sb.AppendLine("  IF EXISTS(SELECT 1 FROM KS2_RetailOrder A WHERE A.RetailOrderID=@RetailOrderID AND A.PlatformID=27 AND A.NotifyPinJun=1 AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA where CA.RetailOrderID=A.RetailOrderID And ISNULL(CA.RefundStatus,'')<>''))");
                    // The block applies only to platform 27 orders with NotifyPinJun = 1 and no
                    // goods line carrying a non-empty RefundStatus; a single line with a refund
                    // status lets the restore go ahead.
                    sb.AppendLine("    BEGIN");
                    sb.AppendLine("     Select 'OXO通知了品骏，不能还原'");
                    sb.AppendLine("      END");
                    sb.AppendLine("   ELSE");
                    sb.AppendLine("    BEGIN");

                    // Labels linked through GoodsLabelBill are set back to LabelStatus 2 before
                    // the link rows are deleted. In the reverse order the subquery would find
                    // nothing and no label would change.
                    sb.AppendLine("     UPDATE GoodsLabel SET LabelStatus=2 WHERE LabelNo IN (SELECT LabelNo FROM GoodsLabelBill WHERE AccBillNo=@RetailOrderID AND AccBillType='零售订单')");
                    sb.AppendLine("     DELETE GoodsLabelBill WHERE AccBillNo=@RetailOrderID AND AccBillType='零售订单'");

                    //记录拦截单号
                    sb.AppendLine("     INSERT INTO [KS2_RetailOrderLog]([AutoID],[RetailOrderID],[ItemName],[OldValue],[NewValue],[Operator])");
                    // The log row captures the express number before the UPDATE below blanks it,
                    // so this INSERT must stay ahead of that UPDATE.
                    sb.AppendLine("     SELECT NEWID(),[RetailOrderID], 'ExpressNo', ExpressNo, '', @Operator FROM KS2_RetailOrder WHERE RetailOrderID=@RetailOrderID");

                    // The order goes back to status 0 and its shipping data is cleared.
                    // LastSortingStockID reads the old Warehouse_No or Customer_id, because every
                    // right-hand side of one UPDATE sees the row as it was; for example,
                    // Warehouse_No 'W01' is saved even though Warehouse_No is reassigned in the
                    // same statement.
                    sb.AppendLine("     UPDATE KS2_RetailOrder SET OperatorStatusID=0,ExpressNo='',IsPrintExpress=0,Heavy=null,FactPostFee=null ");
                    sb.AppendLine("                     , IsRestore = 1, LastSortingStockID = (CASE WHEN LEN(ISNULL(Warehouse_No, '')) > 0 THEN Warehouse_No ELSE Customer_id END) ");

                    // These fragments begin with a comma and continue the SET list, so they must
                    // stay between the LastSortingStockID expression and the Customer_id
                    // assignment.
                    if (hascol1)
                        sb.AppendLine(",SendOuterStatus=0");
                    if (hascol2)
                        sb.AppendLine(",SendOuterRemark=''");

                    // Customer_id is kept only for platform 17 orders with IsJITX = 1, for
                    // platform 18, 20, 50 or 37 orders with OrderType 2, or for NoSource orders;
                    // otherwise it becomes ''. The platform comes from the KS2_Customer row with
                    // the same KSCustomer_ID, and with no such row the subquery yields NULL.
                    sb.AppendLine("     , Customer_id = (SELECT TOP 1 (CASE WHEN (kcust.PlatformID = 17 AND KS2_RetailOrder.IsJITX = 1) OR ((kcust.PlatformID=18 OR kcust.PlatformID=20 OR kcust.PlatformID=50 OR kcust.PlatformID=37) AND KS2_RetailOrder.OrderType=2) OR KS2_RetailOrder.NoSource = 1 THEN KS2_RetailOrder.Customer_id ELSE '' END) FROM KS2_Customer kcust WHERE kcust.KSCustomer_ID = KS2_RetailOrder.KSCustomer_ID)");
                    // Warehouse_No uses the same conditions but, when they fail, takes the
                    // customer record's Warehouse_No instead of a blank.
                    sb.AppendLine("     , Warehouse_No = (SELECT TOP 1 (CASE WHEN (kwh.PlatformID = 17 AND KS2_RetailOrder.IsJITX = 1) OR ((kwh.PlatformID=18 OR kwh.PlatformID=20 OR kwh.PlatformID=50 OR kwh.PlatformID=37) AND KS2_RetailOrder.OrderType=2) OR KS2_RetailOrder.NoSource = 1 THEN KS2_RetailOrder.Warehouse_No ELSE kwh.Warehouse_No END) FROM KS2_Customer kwh WHERE kwh.KSCustomer_ID = KS2_RetailOrder.KSCustomer_ID)");
                    // The outer IF has already limited the status, so only orders in 0, 1, 2, 3, 4
                    // or 9 reach this update.
                    sb.AppendLine("     WHERE RetailOrderID=@RetailOrderID  AND OperatorStatusID IN (0,1,2,3,4,6,9) ");

                    // Notice tasks keyed by the order ID are removed here; tasks keyed by the
                    // sorting ID are removed further down.
                    sb.AppendLine("     DELETE A FROM Task A WHERE A.Target_Type = 'o2oSendNotice' AND A.Target_ID = @RetailOrderID");
                    // Process-order rows are reset here, and after a successful restore the
                    // follow-up batch resets them again and also stamps dates and the operator.
                    sb.AppendLine("     UPDATE KS2_ProcessOrder SET SortingDate = '', DeliveryDate = '',ProcessStatus = 0, Customer_ID = '',IsExamine=0,BusiManID='' ");
                    sb.AppendLine("             WHERE RetailOrderID=@RetailOrderID");
                    sb.AppendLine("     DELETE KS2_ExpressEBill WHERE RetailOrderID=@RetailOrderID");
                    sb.AppendLine("     DELETE KS2_ExpressEBillJD WHERE RetailOrderID=@RetailOrderID");
                    // Shelf-down rows are flagged as cancelled, not deleted. This must run before
                    // Sorting.RetailOrderID is blanked two statements later, or the join finds no
                    // rows.
                    sb.AppendLine("     UPDATE A SET CancelFlag=1 FROM WMS_ShelfDown A INNER JOIN Sorting B ON A.Manual_ID=B.SortingID WHERE B.RetailOrderID=@RetailOrderID");
                    // TOP 1 picks a single sorting ID, so only that one sorting's tasks are
                    // removed. Like the shelf-down update, this depends on Sorting still carrying
                    // the order ID.
                    sb.AppendLine("     DELETE A FROM Task A WHERE A.Target_Type IN ('sendNotice','o2oSendNotice') AND A.Target_ID = (SELECT TOP 1 B.SortingID FROM Sorting B WHERE B.RetailOrderID = @RetailOrderID )");
                    // Sorting rows are detached from the order with Flag = 1 and an empty
                    // RetailOrderID. A marker holding a style 121 timestamp (yyyy-mm-dd
                    // hh:mi:ss.mmm) is appended to the existing Remark.
                    sb.AppendLine("     UPDATE Sorting SET Flag=1,RetailOrderID='',Remark=CAST(ISNULL(Remark,'') AS VARCHAR(MAX))+' [电商还原取消:'+ CONVERT(VARCHAR(100), GETDATE(), 121)+']' WHERE RetailOrderID=@RetailOrderID ");
                    sb.AppendLine("     DELETE KS2_SortingTemp WHERE RetailOrderID = @RetailOrderID  ");
                    sb.AppendLine("     DELETE KS2_PickingOrders WHERE RetailOrderID = @RetailOrderID  ");
                    sb.AppendLine("     DELETE KS2_PickingGoods WHERE RetailOrderID = @RetailOrderID  ");
                    sb.AppendLine("     DELETE KS2_PLuginTempCustomer WHERE RetailOrderID = @RetailOrderID ");
                    sb.AppendLine("     DELETE KS2_ExpressEBillPrintErrorLog WHERE RetailOrderID = @RetailOrderID ");
                    sb.AppendLine("");
                    // Refunds still in WAIT_SELLER_AGREE whose cancel log has UploadStatus 3 get
                    // OperatorStatus 0. This must run before the next statement, which sets those
                    // same cancel-log rows to UploadStatus 0 and would stop this join from
                    // matching.
                    sb.AppendLine("     UPDATE A SET A.OperatorStatus =  0 FROM KS2_OnlineRefund A ");
                    sb.AppendLine("     INNER JOIN KS2_SendGoodsCancelLog B ON A.RefundId = B.RefundID ");
                    sb.AppendLine("     WHERE B.UploadStatus = 3 AND A.[STATUS] = 'WAIT_SELLER_AGREE' ");
                    sb.AppendLine("         AND B.RetailOrderID = @RetailOrderID ");
                    sb.AppendLine("");
                    sb.AppendLine("     UPDATE A SET A.UploadStatus =  0 FROM KS2_SendGoodsCancelLog A ");
                    sb.AppendLine("     INNER JOIN KS2_OnlineRefund B ON A.RefundId = B.RefundId ");
                    sb.AppendLine("     WHERE A.UploadStatus = 3 AND B.[STATUS] = 'WAIT_SELLER_AGREE' ");
                    sb.AppendLine("         AND A.RetailOrderID = @RetailOrderID ");

                    // The C# code below compares against this exact text to decide whether to run
                    // the follow-up steps, so both sides must change together.
                    sb.AppendLine("     SELECT '还原成功'");
                    sb.AppendLine("        END");
                    sb.AppendLine("    END");
                    sb.AppendLine("  ELSE");
                    sb.AppendLine("    BEGIN");
                    sb.AppendLine("       SELECT '已出货或已关闭的订单不能还原' ");
                    sb.AppendLine("    END");
                    // Every branch of the batch ends with a SELECT of a literal, and ExecuteScalar
                    // returns the first column of the first result set, so the returned value is
                    // one of the three messages.
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        // A null UserNo is sent as an empty string so that the log INSERT's
                        // Operator column gets a value.
                        db.AddInParameter(cmd, "Operator", DbType.AnsiString, UserNo ?? string.Empty);
                        object result = db.ExecuteScalar(cmd);
                        strResult = result.ToString();
                    }
                    // Any other text, including both refusal messages, skips the logging and the
                    // process-order step and is returned unchanged to the caller.
                    if (strResult.Trim().Equals("还原成功"))
                    {
                        Dictionary<string, string> dicAssociatedOrder = GetAssociatedOrderByRetailOrderID(db, conn, null, sb, RetailOrderID);
                        // The associated orders are flattened to key:value pairs joined by
                        // semicolons; entries A→1 and B→2 give "A:1;B:2", which becomes the remark
                        // of the restore log entry.
                        string remark = string.Join(";", (from s in dicAssociatedOrder select s.Key + ":" + s.Value).ToArray());
                        RetailOrderRemarkLog(conn, null, RetailOrderID, "订单还原", UserNo, 1, remark);
                        if (Tool.ExistsTable("KS2_ProcessOrder"))
                        {
                            sb.Length = 0;
                            // This reset also stamps ProcessDate and OperatorDate and records the
                            // operator, which the reset inside the main batch does not do.
                            sb.AppendLine("UPDATE A SET A.SortingDate = '', A.DeliveryDate = '', A.ProcessDate = GETDATE(), A.OperatorDate = GETDATE()");
                            sb.AppendLine("\t\t, A.ProcessStatus = 0, A.Customer_ID = '', A.Operator = @Operator,IsExamine=0");
                            sb.AppendLine("FROM KS2_ProcessOrder A");
                            sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID ");
                            sb.AppendLine("");
                            // The log row is written only when Customer_id is still non-empty
                            // after the main batch, which means only for the platform cases whose
                            // Customer_id was kept.
                            sb.AppendLine("INSERT INTO KS2_ProcessOrderLog(AutoID, RetailOrderID, [Type], Customer_ID,  Reason,  Remark, OperatorDate, Operator)");
                            sb.AppendLine("SELECT NEWID(), A.RetailOrderID , '拒单', A.Customer_id, '其他', 'KS订单还原', GETDATE(), @Operator");
                            sb.AppendLine("FROM KS2_RetailOrder A");
                            sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.Customer_id, '') <> '' ");
                        }
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                            db.AddInParameter(cmd, "Operator", DbType.AnsiString, UserNo);
                            // This batch runs after the restore batch has finished; an exception
                            // here is caught and logged below.
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                    }
                }
                return strResult;
            }
            catch (Exception ex)
            {
                // sb holds whichever SQL text was last built, so the log shows the batch that was
                // running or being prepared.
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(RestoreRetailOrder)", ex,
                                sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 订单还原（刷单，抵扣券；有约束条件）
        /// </summary>
        /// <param name="RetailOrderID">零售下单号</param>
        /// <param name="UserNo">操作人员</param>
        /// <returns></returns>
        public string RestoreRetailOrder2(string RetailOrderID, string UserNo)
        {
            // This variant has no plugin hook, no label, express or picking cleanup, and no
            // process-order follow-up.
            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            string strResult = "";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();



                    sb.Length = 0;
                    sb.AppendLine("  DECLARE @OperatorStatusID INT ");
                    sb.AppendLine("  SELECT @OperatorStatusID=OperatorStatusID FROM  KS2_RetailOrder WHERE RetailOrderID=@RetailOrderID");
                    // This variant admits statuses 0, 1, 2, 3, 4 and 6, where the main restore
                    // admits 9 instead of 6. The order is set to status 6 rather than 0.
                    sb.AppendLine("  IF @OperatorStatusID IN (0,1,2,3,4,6)");
                    sb.AppendLine("    BEGIN");

                    sb.AppendLine("     UPDATE KS2_RetailOrder SET OperatorStatusID=6 WHERE RetailOrderID=@RetailOrderID ");
                    sb.AppendLine("                                                   AND OperatorStatusID IN (0,1,2,3,4,6) ");
                    // This separate UPDATE leaves Warehouse_No and Customer_id untouched, so
                    // LastSortingStockID records their current values.
                    sb.AppendLine("     UPDATE KS2_RetailOrder SET IsRestore = 1, LastSortingStockID = (CASE WHEN LEN(ISNULL(Warehouse_No, '')) > 0 THEN Warehouse_No ELSE Customer_id END) ");
                    sb.AppendLine("             WHERE RetailOrderID=@RetailOrderID");

                    // As in the main restore, tasks are removed before Sorting loses its order ID,
                    // because the subquery finds the sorting through that ID.
                    sb.AppendLine("     DELETE A FROM Task A WHERE A.Target_Type IN ('sendNotice','o2oSendNotice') AND A.Target_ID = (SELECT TOP 1 B.SortingID FROM Sorting B WHERE B.RetailOrderID = @RetailOrderID )");
                    sb.AppendLine("     UPDATE Sorting SET Flag=1,RetailOrderID='',Remark=CAST(ISNULL(Remark,'') AS VARCHAR(MAX))+' [电商还原取消:'+ CONVERT(VARCHAR(100), GETDATE(), 121)+']' WHERE RetailOrderID=@RetailOrderID ");
                    sb.AppendLine("     DELETE KS2_SortingTemp WHERE RetailOrderID = @RetailOrderID  ");
                    sb.AppendLine("     SELECT '还原成功'");
                    sb.AppendLine("    END");
                    sb.AppendLine("  ELSE");
                    sb.AppendLine("    BEGIN");
                    sb.AppendLine("       SELECT '已出货的订单不能还原' ");
                    sb.AppendLine("    END");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        // Only @RetailOrderID is bound, because this batch never references
                        // @Operator.
                        object result = db.ExecuteScalar(cmd);
                        strResult = result.ToString();
                    }
                    if (strResult.Trim().Equals("还原成功"))
                    {
                        Dictionary<string, string> dicAssociatedOrder = GetAssociatedOrderByRetailOrderID(db, conn, null, sb, RetailOrderID);
                        string remark = string.Join(";", (from s in dicAssociatedOrder select s.Key + ":" + s.Value).ToArray());
                        // The log uses its own item label, so variant restores can be told apart
                        // from regular ones in the remark log.
                        RetailOrderRemarkLog(conn, null, RetailOrderID, "订单还原(刷单)", UserNo, 1, remark);
                    }
                }
                return strResult;
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(RestoreRetailOrder2)", ex,
                                sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// This method copies VIP values from the caller's rows onto orders of one platform and
        /// returns at once when the table has no VIP column. The rows go to a temp table indexed on
        /// RetailOrderID and are joined by RetailOrderID. ISNULL(PlatformID, 0) means orders with a
        /// NULL platform match platformid 0.
        /// </summary>
        static void UpdateRetailOrderVipYiKe(DatabaseExtend.Database db, DbConnection conn, DataTable dtRetailOrderID, string ksCustomer_ID, int platformid, StringBuilder sb)
        {
            if (!dtRetailOrderID.Columns.Contains("VIP"))
                return;

            DbCommand cmd = null;
            string tempCustomerRow = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);
            Tool.CreateClusteredIndex(db, conn, sb, tempCustomerRow, "RetailOrderID");
            // Resetting the length discards whatever the index helper left in the shared builder
            // before the UPDATE is composed.
            sb.Length = 0;
            sb.AppendLine("UPDATE A");
            sb.AppendLine(" SET A.VIP = C.VIP");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tempCustomerRow + "] C ON C.RetailOrderID = A.RetailOrderID");
            sb.AppendLine(" WHERE 1=1");
            // platformid is an int, so its text is inlined into the SQL as a number.
            sb.AppendLine(" AND ISNULL(A.PlatformID,0)=" + platformid.ToString());
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.ExecuteNonQuery(cmd);
            }

        }
        /// <summary>
        /// This method sets each order's VIP by matching the temp table's ReceiverMobileStringIndex
        /// against the CustomerVip column named by telIndexField. That column name is concatenated
        /// into the SQL as given.
        /// </summary>
        static void UpdateRetailOrderVip(DatabaseExtend.Database db, DbConnection conn, string tbRetailOrder, string ksCustomer_ID, int platformid, StringBuilder sb, string telIndexField)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE A");
            sb.AppendLine(" SET A.VIP = (SELECT TOP 1 Cp.VIP FROM CustomerVip Cp WHERE C.ReceiverMobileStringIndex = Cp." + telIndexField + " ");
            // When several VIP rows share an index, CHARINDEX(status, '正常') is 1 for '正常' and for
            // a blank status, which is mapped to '正常', and 0 for a status such as 'X' that is not
            // part of it. Sorting DESC therefore prefers those rows.
            sb.AppendLine(" order by charindex((CASE WHEN ISNULL(CP.Status,'')='' then '正常' else CP.Status END),'正常') DESC )");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tbRetailOrder + "] C ON C.RetailOrderID = A.RetailOrderID");
            // The join to CustomerVip B limits the update to orders with at least one matching VIP
            // row, so the subquery above always finds a value for them.
            sb.AppendLine(" INNER JOIN CustomerVip B ON C.ReceiverMobileStringIndex = B." + telIndexField);
            sb.AppendLine(" WHERE 1=1");
            // The > '' test excludes both NULL and empty mobile indexes.
            sb.AppendLine(" AND C.ReceiverMobileStringIndex > ''");
            sb.AppendLine(string.Format(" AND ISNULL(A.PlatformID,0)={0}", platformid));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// BusiManID is filled from the VIP row matching the order's VIP, and only where BusiManID
        /// is NULL or empty, so existing assignments are kept. Orders whose VIP is not yet set find
        /// no match.
        /// </summary>
        static void UpdateRetailOrderVipBusiManID(DatabaseExtend.Database db, DbConnection conn, string tbRetailOrder, string ksCustomer_ID, int platformid, StringBuilder sb)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE A");
            sb.AppendLine(" SET A.BusiManID = B.MaiBuisnessManID");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN [" + tbRetailOrder + "] C ON C.RetailOrderID = A.RetailOrderID");
            sb.AppendLine(" INNER JOIN CustomerVip B ON A.VIP = B.VIP");
            sb.AppendLine(" WHERE 1=1  AND ISNULL(A.BusiManID,'') = ''");
            sb.AppendLine(string.Format(" AND ISNULL(A.PlatformID,0)={0}", platformid));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// 根据供应商送货单号,获取Po单号和合作厂备案编号
        /// </summary>
        /// <param name="dtPickNo"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <returns></returns>
        public DataSet GetPoCooperationNo(DataTable dtPickNo, string ksCustomer_ID)
        {
            // The result always holds exactly one table, which may have no rows.
            DataSet dsResult = new DataSet();
            StringBuilder sb = new StringBuilder();
            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // dtPickNo must supply a Po_No column, because both halves of the query join
                    // the temp table on it.
                    string tempTbRetailOrder = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtPickNo);


                    sb.Clear();
                    sb.AppendLine(" SELECT A.Po_No, A.Cooperation_No");
                    sb.AppendLine(" FROM KS2_JitPoOrder A");
                    sb.AppendLine(" INNER JOIN [" + tempTbRetailOrder + "] B ON A.Po_No=B.Po_No");
                    sb.AppendLine(" INNER JOIN KS2_JITCooperationNo C ON A.Cooperation_No=C.CooperationNo");
                    sb.AppendLine(" WHERE 1 = 1");
                    sb.AppendLine("     AND C.KSCustomer_ID = @KSCustomer_ID ");
                    // UNION combines PO numbers from the JIT PO table with those recorded on order
                    // goods, both scoped to the given customer, and drops duplicate
                    // Po_No/cooperation pairs.
                    sb.AppendLine(" UNION ");
                    sb.AppendLine(" SELECT DISTINCT A.VipPoOrderID AS Po_No, A.CooperationNo");
                    sb.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" INNER JOIN [" + tempTbRetailOrder + "] B ON A.VipPoOrderID = B.Po_No");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder C ON A.RetailOrderID = C.RetailOrderID");
                    sb.AppendLine(" WHERE 1 = 1");
                    sb.AppendLine("     AND C.KSCustomer_ID = @KSCustomer_ID ");
                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                        // The table is copied because a DataTable can belong to only one DataSet,
                        // and this one already belongs to the DataSet that ExecuteDataSet
                        // returned.
                        dsResult.Tables.Add(dt.Copy());
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(GetPoCooperationNo)", ex, sb.ToString());
                throw ex;
            }
            return dsResult;
        }


        /// <summary>
        /// 获取需要自动回收的订单
        /// </summary>
        /// <returns></returns>
        public DataTable GetNeedRestoreRetailOrderByIntentRefund()
        {

            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // The query returns at most 1000 distinct orders with a fixed ProRemark, found
                    // by matching intent-refund rows to goods lines through Oid = EOrderGoodsID.
                    sb.AppendLine("SELECT DISTINCT TOP(1000) A.RetailOrderID,A.Warehouse_No,'有退款意向的需要自动还原订单' AS ProRemark");
                    sb.AppendLine("FROM KS2_IntentRefund C INNER JOIN KS2_RetailOrderGoods B  ON  C.Oid=B.EOrderGoodsID ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder A ON A.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sb.AppendLine("WHERE 1=1");
                    // Customers with Status 1 are excluded; a NULL status counts as 0 and passes.
                    sb.AppendLine("AND ISNULL(ksc.Status,0)<>1");

                    // Only statuses 1 to 4 qualify. The order must also either have a sorting temp
                    // row for that same goods line or a non-empty Customer_id.
                    sb.AppendLine("AND A.OperatorStatusID<5");
                    sb.AppendLine("AND A.OperatorStatusID>0");
                    sb.AppendLine("AND (EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=B.AutoID)");
                    sb.AppendLine(" OR ISNULL(A.Customer_id,'')<>''");
                    sb.AppendLine("    )");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // Returning inside the using blocks still disposes the command and the
                        // connection.
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(GetNeedRestoreRetailOrder)", ex, sb.ToString());
                throw ex;
            }
        }




        /// <summary>
        /// 获取需要自动还原的订单
        /// </summary>
        /// <returns></returns>
        public DataTable GetAutoRestoreOrder(string strKSCustomer_ID)
        {
            DataTable dtAll = null;
            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {

                DataTable dtKSCustomer_ID = null;
                if (!string.IsNullOrWhiteSpace(strKSCustomer_ID))
                {
                    // Both the ASCII comma and the full-width comma separate IDs. For example,
                    // "K1，K2,,K3" yields K1, K2 and K3. Empty pieces are dropped, but pieces
                    // containing only spaces are kept.
                    var strArray = strKSCustomer_ID.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                    if (strArray.Length > 0)
                    {
                        dtKSCustomer_ID = new DataTable();
                        dtKSCustomer_ID.Columns.Add("KSCustomer_ID");
                        foreach (string s in strArray)
                        {
                            dtKSCustomer_ID.Rows.Add(s);
                        }
                    }
                }
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();

                    // When no customer filter is given, this name stays empty, the customer join
                    // is left out and every customer is queried.
                    string tempKSCustomer_ID = string.Empty;
                    if (dtKSCustomer_ID != null && dtKSCustomer_ID.Rows.Count >= 0)
                    {
                        tempKSCustomer_ID = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtKSCustomer_ID);
                        Tool.CreateClusteredIndex(db, conn, sb, tempKSCustomer_ID, "KSCustomer_ID");
                    }
                    sb.Clear();
                    // The first query finds orders with refunded goods and returns the same four
                    // columns as the second query, so the two results can be merged.
                    sb.AppendLine("SELECT DISTINCT TOP(1000) A.RetailOrderID,A.OperatorStatusID,A.Warehouse_No,'因订单退款需要自动还原订单' AS ProRemark");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    if (!string.IsNullOrWhiteSpace(tempKSCustomer_ID))
                    {
                        sb.AppendLine("INNER JOIN [" + tempKSCustomer_ID + "] C ON A.KSCustomer_ID=C.KSCustomer_ID");
                    }
                    sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine(" AND ISNULL(ksc.Status,0)<>1");
                    sb.AppendLine("AND A.OperatorStatusID<5");
                    sb.AppendLine("AND A.OperatorStatusID>0");
                    sb.AppendLine("AND (B.RefundStatus IN ('WAIT_SELLER_AGREE','SUCCESS'))");


                    sb.AppendLine("AND ((EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=B.AutoID)");
                    sb.AppendLine(" OR ISNULL(A.Customer_id,'')<>''");
                    sb.AppendLine("    )");

                    // SUCCESS always qualifies. WAIT_SELLER_AGREE qualifies only when the customer
                    // has no KS2_RefundGoodsCanSorting option set to 'TRUE' or '1'.
                    sb.AppendLine(" AND ((ISNULL(B.RefundStatus,'') ='WAIT_SELLER_AGREE'");
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_Options KO WHERE KO.KSCustomer_ID=A.KSCustomer_ID AND KO.[Key]='KS2_RefundGoodsCanSorting' AND (KO.[Data]='TRUE' OR KO.[Data]='1')))");
                    sb.AppendLine("                OR ISNULL(B.RefundStatus,'') ='SUCCESS')");
                    sb.AppendLine("                )");
                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        dtAll = db.ExecuteDataSet(cmd).Tables[0];
                    }
                    string tempOrderRow = string.Empty;
                    if (dtAll != null && dtAll.Rows.Count >= 0)
                    {
                        // The refund-based results are pushed to a temp table so that the second
                        // query can exclude orders already found.
                        tempOrderRow = DatabaseExtend.DatabaseService.DataTableToSqlTmpTable(db, conn, dtAll);
                        Tool.CreateClusteredIndex(db, conn, sb, tempOrderRow, "RetailOrderID");
                    }


                    sb.Clear();
                    sb.AppendLine("SELECT DISTINCT TOP(1000) A.RetailOrderID,A.OperatorStatusID,A.Warehouse_No,'因订单状态为交易关闭、未发货取消需要自动还原订单' AS ProRemark");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID=B.RetailOrderID");
                    if (!string.IsNullOrWhiteSpace(tempKSCustomer_ID))
                    {
                        sb.AppendLine("INNER JOIN [" + tempKSCustomer_ID + "] C ON A.KSCustomer_ID=C.KSCustomer_ID");
                    }
                    sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine(" AND ISNULL(ksc.Status,0)<>1");
                    sb.AppendLine("AND A.OperatorStatusID<5");
                    sb.AppendLine("AND A.OperatorStatusID>0");

                    // The second query picks orders with OrderStatusID 9 or 15, under the same
                    // status, customer and sorting conditions as the first query.
                    sb.AppendLine("AND A.OrderStatusID IN (9,15)");

                    sb.AppendLine("AND (EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=B.AutoID)");
                    sb.AppendLine(" OR ISNULL(A.Customer_id,'')<>''");
                    sb.AppendLine("    )");
                    if (!string.IsNullOrWhiteSpace(tempOrderRow))
                    {
                        // This exclusion keeps an order found by both queries from appearing twice
                        // after the merge.
                        sb.AppendLine("AND NOT EXISTS (SELECT 1 FROM [" + tempOrderRow + "] CA WHERE A.RetailOrderID = CA.RetailOrderID)");
                    }
                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // dtAll has no primary key, so Merge appends the second result's rows
                        // instead of matching them. Each query is capped at 1000, so the combined
                        // table can hold up to 2000 rows.
                        dtAll.Merge(db.ExecuteDataSet(cmd).Tables[0]);

                    }
                    return dtAll;

                }


            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("AutoReturnAutoRestore.AutoReturnAutoRestore()", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 自动拒单
        /// </summary>
        /// <returns></returns>
        public DataSet GetAutoRefuseOrder()
        {
            DatabaseExtend.Database db = DatabaseExtend.DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet dsResult = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempProcess = DatabaseExtend.DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID");
                    sb.AppendLine(" , CAST('' AS VARCHAR(50)) Reason, B.Warehouse_No");
                    // ProcessStatus 0 past SortingDate gives the not-accepted remark. The only
                    // other rows admitted, ProcessStatus 1 past ProcessDate, get the not-shipped
                    // remark.
                    sb.AppendLine(" ,CASE WHEN A.ProcessStatus = 0 AND GETDATE() > A.SortingDate THEN '超时未接单拒单' ELSE '超时未发货拒单' END Remark");
                    sb.AppendLine("FROM KS2_ProcessOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_Customer  C ON B.KSCustomer_ID = C.KSCustomer_ID");
                    // Only orders with OperatorStatusID 1 whose process order is not in status 3
                    // are considered, and disabled customers (Status 1) are skipped.
                    sb.AppendLine("WHERE A.ProcessStatus <> 3 AND B.OperatorStatusID = 1 AND ISNULL(C.Status,0) <> 1 ");
                    sb.AppendLine("AND (ISNULL(A.SortingDate,'') <> '' OR ISNULL(A.ProcessStatus,'') <> '')");
                    sb.AppendLine("AND ((A.ProcessStatus = 0 AND GETDATE() > A.SortingDate) OR (A.ProcessStatus = 1 AND GETDATE() > A.ProcessDate))");
                    // Orders with any row in [Check] are skipped; the brackets are needed because
                    // CHECK is a reserved word.
                    sb.AppendLine("AND NOT EXISTS (SELECT 1 FROM [Check] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    // Orders with OrderType 2 are left out; a NULL type counts as 0 and stays in.
                    sb.AppendLine("AND ISNULL(B.OrderType,0) <> 2");
                    sb.AppendLine("");
                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        dsResult = db.ExecuteDataSet(cmd);
                        // An empty result is returned as null rather than as an empty DataSet, so
                        // callers must test for null.
                        if (dsResult == null || dsResult.Tables[0].Rows.Count == 0)
                        {
                            return null;
                        }
                    }
                }
                return dsResult;
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RefuseOrder(GetAutoRefuseOrder)", ex, sb.ToString());
                throw ex;
            }

        }
    }
}
