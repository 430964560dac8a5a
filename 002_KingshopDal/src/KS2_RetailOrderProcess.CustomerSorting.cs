/*
 * Dispatches retail orders to customer sorting, writes the accounting rows for a sorting, and
 * splits or closes unsplit retail orders that have goods lines with incomplete item data.
 * InsertCustomerSorting works inside the caller's connection and transaction. It moves one order
 * from status 0 to 1, clears its lack-stock flags and logs the step. It then upserts a
 * KS2_ProcessOrder row with a timeout, runs the optional iCustomerSortingBefore hook and queues
 * customer SMS. InsertSortingAccounting writes an Accounting header for each channel row returned
 * by SelectParentChannel, plus priced AccountingList lines; on version 3.0 it hands off to
 * InsertSortingAccounting30, which writes headers only. AutoSplitNoBarCodeRetailOrder opens its
 * own connection, uses GetNoBarCodeSplitInfo to separate each order's incomplete lines from its
 * other lines, and commits one transaction per order while editing the caller's ID and result
 * tables in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Tool;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Newtonsoft.Json.Linq;
using System.Threading;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 插入或更新客户分拣单

        /// <summary>
        /// 插入或更新客户分拣单
        /// </summary>
        /// <param name="db">Database</param>
        /// <param name="conn">DbConnection</param>
        /// <param name="trans">DbTransaction</param>
        /// <param name="sb">StringBuilder</param>
        /// <param name="retailOrderID">零售单号</param>
        /// <param name="userNo">用户编号</param>
        /// <returns></returns>
        private int InsertCustomerSorting(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, string userNo)
        {
            #region 插入客户分拣单

            // 更新操作状态
            sb.Length = 0;
            // The WHERE clause is the precondition for dispatch: the order must still be in status
            // 0 and be neither split nor merged. Because of it, a second call for the same order
            // matches no row and throws.
            sb.AppendLine("UPDATE KS2_RetailOrder");
            sb.AppendLine("   SET OperatorStatusID = @OperatorStatusID");
            sb.AppendLine("     , Warehouse_No = null");
            sb.AppendLine("     , ProcessStatus = 0");
            sb.AppendLine("     , isLackStock = 0");
            sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
            sb.AppendLine("   AND OperatorStatusID = 0");
            sb.AppendLine("   AND ISNULL(IsSplit,0) = 0");
            sb.AppendLine("   AND ISNULL(IsMerge,0) = 0");

            int rowsAffected;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;

                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                // Status 1 is the dispatched state written by this method. The other SET columns
                // clear the warehouse, the process status and the lack-stock flag at the same
                // time.
                db.AddInParameter(cmd, "OperatorStatusID", DbType.Int32, 1);

                rowsAffected = cmd.ExecuteNonQuery();
                // A zero row count means one of the WHERE conditions failed. The exception
                // propagates before any later step runs, and undoing the work already done is left
                // to whoever owns trans.
                if (rowsAffected == 0) { throw new Exception(string.Format("更新订单“{0}”的操作状态失败，可能原因是1、订单状态不是“未处理” 2、订单已被拆分 3、订单已被合并。", retailOrderID)); }
            }

            //销售明细的缺货属性去除 2018-12-25
            sb.Length = 0;
            // Clears the lack-stock flag on every goods line of the order, with no status filter,
            // so the line flags agree with the header flag cleared above.
            sb.AppendLine("UPDATE KS2_RetailOrderGoods");
            sb.AppendLine("	SET isLackStock = 0 ");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;

                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);

                int RetailOrderGoodsAffected = cmd.ExecuteNonQuery();
            }



            // 插入零售单日志
            InsertRetailOrderRemarkLog(db, conn, trans, sb, retailOrderID, "店铺配货", userNo, 1);

            // The whole process-order block runs only when the KS2_ProcessOrder table exists, so
            // databases without it skip the timeout row and the '派单' log entry.
            if (Tool.ExistsTable("KS2_ProcessOrder"))
            {
                sb.Length = 0;
                // The option value is the processing timeout in minutes. It is read inside the
                // same transaction as the rest of the method.
                sb.AppendLine("SELECT Data FROM Options WHERE Name = 'KS_ProTimeOut'");

                //订单处理超时时间
                string nowProcessTime = "";
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    nowProcessTime = cmd.ExecuteScalar().ConvertToString();
                }

                //是否创建获取自定义工作时间的自定义函数 2018-07-20
                bool existsGetNewDataTimeByMinute = Tool.ExistsFunction(db, conn, trans, "GetNewDataTimeByMinute");
                // Converts the option to minutes for the deadline expression. For example, '30'
                // gives DATEADD(MI, 30, GETDATE()), which is 30 minutes after the database's
                // current time.
                int intExtendMinute = nowProcessTime.ConvertToInt();
                // 订单处理超时时间 有效
                string Timeout = "DATEADD(MI, " + intExtendMinute.ToString() + ", GETDATE())";
                // When the database function GetNewDataTimeByMinute exists, the deadline is
                // computed per customer by that function instead of by plain DATEADD. The alias A
                // here refers to KS2_RetailOrder in the INSERT below.
                if (existsGetNewDataTimeByMinute)
                {
                    Timeout = string.Format("dbo.GetNewDataTimeByMinute(A.Customer_ID,GETDATE(),{0})", intExtendMinute);
                }

                #region 插入KS2_ProcessOrder
                // Builds one batch of three statements that share the same parameters. First an
                // insert of a process row when the order has none, then an update of the existing
                // row, then a log row. Because the insert runs first, a first dispatch both
                // inserts and then updates the new row, and a repeated dispatch only updates.
                sb.Length = 0;
                sb.AppendLine("INSERT INTO KS2_ProcessOrder (RetailOrderID, KSCustomer_ID, SortingDate, DeliveryDate, ProcessDate");
                sb.AppendLine("			, OperatorDate, Operator, RetailOrderDate, Customer_ID, ProcessStatus)");
                sb.AppendLine("SELECT A.RetailOrderID, A.KSCustomer_ID, " + Timeout + ", NULL, NULL");
                sb.AppendLine("			,  GETDATE(), @Operator,  GETDATE(), A.Customer_id, 0");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine("WHERE 1 = 1 ");
                sb.AppendLine("AND NOT EXISTS (SELECT 1 FROM KS2_ProcessOrder KPO WHERE A.RetailOrderID = KPO.RetailOrderID)");
                sb.AppendLine("AND A.RetailOrderID = @RetailOrderID ");

                // Rebuilds the deadline with alias B, because in the UPDATE below A is
                // KS2_ProcessOrder and the retail order is joined as B. Without this, the function
                // call would read the process row's Customer_ID.
                if (existsGetNewDataTimeByMinute)
                {
                    Timeout = string.Format("dbo.GetNewDataTimeByMinute(B.Customer_ID,GETDATE(),{0})", intExtendMinute);
                }
                sb.AppendLine("");
                // Refreshes the customer, the deadline and the operator on the process row from
                // the retail order. The SortingDate set here replaces the one written by the
                // INSERT.
                sb.AppendLine("UPDATE A SET A.Customer_ID = B.Customer_ID, A.SortingDate = " + Timeout + ", A.RetailOrderDate = GETDATE()");
                sb.AppendLine("		, A.OperatorDate = GETDATE(), A.Operator = @Operator");
                sb.AppendLine("FROM KS2_ProcessOrder A");
                sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                sb.AppendLine("WHERE 1 = 1 ");
                sb.AppendLine("AND  EXISTS (SELECT 1 FROM KS2_ProcessOrder KPO WHERE A.RetailOrderID = KPO.RetailOrderID)");
                sb.AppendLine("AND A.RetailOrderID = @RetailOrderID ");
                #endregion

                #region 插入KS2_ProcessOrderLog
                sb.AppendLine("");
                // By this point the previous statements have made a process row exist, so the
                // EXISTS test passes and each call adds one '派单' log row with a new GUID.
                sb.AppendLine("INSERT INTO KS2_ProcessOrderLog(AutoID, RetailOrderID, [Type], Customer_ID,  Reason,  Remark, OperatorDate, Operator)");
                sb.AppendLine("SELECT NEWID(), A.RetailOrderID , '派单', A.Customer_id, '', '', GETDATE(), @Operator");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine("WHERE 1 = 1 ");
                sb.AppendLine("AND EXISTS (SELECT 1 FROM KS2_ProcessOrder KPO WHERE A.RetailOrderID = KPO.RetailOrderID)");
                sb.AppendLine("AND A.RetailOrderID = @RetailOrderID ");
                #endregion

                // The whole batch is sent in a single ExecuteNonQuery on the caller's transaction.
                // Its row count is not returned; the method returns the count from the first
                // status update.
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);

                    cmd.ExecuteNonQuery();
                }
            }

            //客户分拣前置接口
            if (this.iCustomerSortingBefore != null)
            {
                // The hook may decline by throwing NotImplementedException, which is treated as an
                // empty message. Any non-blank message aborts the method with that text, after the
                // status update, the log and the process rows have already been written in trans.
                string msg = "";
                try
                {
                    msg = iCustomerSortingBefore.CustomerSortingBefore(db, conn, trans, retailOrderID);
                }
                catch (NotImplementedException)
                {
                }

                if (!string.IsNullOrWhiteSpace(msg))
                {
                    throw new Exception(msg);
                }
            }

            #region 发送短信
            sb.Length = 0;
            // Reads the customer phone and two pairs of SMS switches and templates from
            // KS2_Options for the order's KSCustomer_ID. Missing switches read as 0 through
            // ISNULL. Because Customer is an INNER JOIN, an order whose customer row is missing
            // returns no row and sends no SMS.
            sb.AppendLine("SELECT DISTINCT A.RetailOrderID");
            sb.AppendLine("     , A.Customer_id");
            sb.AppendLine("     , B.Customer_Na");
            sb.AppendLine("     , B.Tel1");
            sb.AppendLine("     , ISNULL(is1.Data,0) isSend1");
            sb.AppendLine("     , t1.Data Content1");
            sb.AppendLine("     , ISNULL(is2.Data,0) isSend2");
            sb.AppendLine("     , t2.Data Content2");
            sb.AppendLine("  FROM KS2_RetailOrder A");
            sb.AppendLine(" INNER JOIN Customer B ON A.Customer_id = B.Customer_ID");
            sb.AppendLine("  LEFT JOIN KS2_Options is1 ON a.KSCustomer_ID=is1.KSCustomer_ID AND is1.[Key]='KS2_IsSortSendSMS1' ");
            sb.AppendLine("  LEFT JOIN KS2_Options t1 ON a.KSCustomer_ID=t1.KSCustomer_ID AND t1.[Key]='KS2_TSortSendSMS1' ");
            sb.AppendLine("  LEFT JOIN KS2_Options is2 ON a.KSCustomer_ID=is2.KSCustomer_ID AND is2.[Key]='KS2_IsSortSendSMS2' ");
            sb.AppendLine("  LEFT JOIN KS2_Options t2 ON a.KSCustomer_ID=t2.KSCustomer_ID AND t2.[Key]='KS2_TSortSendSMS2' ");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            DataTable dtReceiveSMS;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;

                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);

                dtReceiveSMS = db.ExecuteDataSet(cmd, trans).Tables[0];
            }

            // InsertCustSendMessage records the messages inside the transaction. SendCustMessage
            // is given only the table and the user, not the connection or transaction.
            if (dtReceiveSMS.Rows.Count > 0)
            {
                this.InsertCustSendMessage(db, conn, trans, sb, dtReceiveSMS, userNo);
                this.SendCustMessage(dtReceiveSMS, userNo);
            }
            #endregion

            #endregion

            // This is the row count of the first status update, which is at least 1 here because
            // zero throws earlier.
            return rowsAffected;
        }

        #endregion

        #region 生成会计科目
        /// <summary>
        /// 生成会计科目
        /// </summary>
        /// <param name="db">Database</param>
        /// <param name="conn">DbConnection</param>
        /// <param name="trans">DbTransaction</param>
        /// <param name="sortingId">分拣编号</param>
        /// <param name="warehouse_no">货柜编号</param>
        /// <param name="customer_id">客户编号</param>
        private void InsertSortingAccounting(Database db, DbConnection conn, DbTransaction trans
            , string sortingId, string warehouse_no, string customer_id)
        {
            DbCommand cmd;
            string sql;

            // Version 3.0 databases use InsertSortingAccounting30, which writes only headers. The
            // rest of this method never runs for them.
            if (Kingshop.Tool.Tool.IsVersion30())
            {
                InsertSortingAccounting30(db, conn, trans, sortingId, warehouse_no, customer_id);
                return;
            }

            var comm = new FgsCommon();
            // The customer's default balance type chooses the price column for non-own channels
            // below. A blank value falls back to '补货'.
            string priceType = comm.GetCustomerOptionData(db, conn, trans, customer_id, "Cust_DefaultBalanceType").Trim();
            if (string.IsNullOrEmpty(priceType)) priceType = "补货";

            #region 搬运商品临时表
            // Copies the distinct (Goods_No, UnitPrice) pairs of this sorting into a new temp
            // table. The own-customer detail lines below and GetPriceTableByBatch both use it.
            // Single quotes in sortingId are doubled, and a null id becomes an empty string.
            string tableName = DatabaseService.NewTempTableName();
            sql = string.Format("SELECT DISTINCT Goods_No, UnitPrice INTO [{0}] FROM SortingGoods WHERE SortingID = '{1}'", tableName, (sortingId ?? string.Empty).Replace("'", "''"));
            cmd = db.GetSqlStringCommand(sql);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            Tool.ExecuteNonQueryForLog(cmd);

            #endregion

            #region 查找可生成会计科目的客户列表
            // Each row of the first table returned here becomes one Accounting header. The rows
            // must have AccountingName and Customer_ID columns.
            DataSet dsParents = comm.SelectParentChannel(db, conn, trans, warehouse_no, customer_id, 1, "");

            #endregion

            // 生成应收应付
            // 插入应收/应付表头
            if (dsParents == null) return;

            // A result with no tables writes no accounting at all; the temp table has still been
            // created.
            if (dsParents.Tables.Count <= 0) return;

            foreach (DataRow r in dsParents.Tables[0].Rows)
            {
                // A fresh GUID per channel row ties this header to the AccountingList lines
                // inserted for it in the same iteration.
                string accountingId = Guid.NewGuid().ToString();
                string accountingType = ConvertService.ConvertToString(r["AccountingName"]).Trim();
                string registrationId = ConvertService.ConvertToString(r["Customer_ID"]).Trim();

                sql = "INSERT INTO Accounting( AccountingID, ModuleID, BillID, AccountingType, RegistrationID, PriceType) VALUES(@AccountingID, @ModuleID, @BillID, @AccountingType, @RegistrationID, @PriceType)";
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.Parameters.Clear();
                db.AddInParameter(cmd, "AccountingID", DbType.AnsiString, accountingId);
                db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, "Sorting");
                db.AddInParameter(cmd, "BillID", DbType.AnsiString, sortingId);
                // AccountingType is 1 when AccountingName is exactly '应收增加' after trimming, and 2
                // for any other name, including empty.
                db.AddInParameter(cmd,
                  "AccountingType",
                  DbType.AnsiString,
                  accountingType == "应收增加" ? (object)1
                  : (object)2);
                db.AddInParameter(cmd, "RegistrationID", DbType.AnsiString, registrationId);
                db.AddInParameter(cmd, "PriceType", DbType.AnsiString, priceType);
                Tool.ExecuteNonQueryForLog(cmd);
                // When the channel row is the sorting's own customer, compared without regard to
                // case, line prices come from the sorting's own UnitPrice in the temp table. Any
                // other channel is priced from a customer price table instead.
                if (registrationId.Equals(customer_id, StringComparison.OrdinalIgnoreCase))
                {
                    //批发单价
                    sql = string.Format(@"
                                         INSERT INTO AccountingList( AccountingID, Goods_No, Price, Quantity, Amount)
                                         SELECT @AccountingID, B.Goods_No, ISNULL(C.{1},0), SUM(B.Quantity), SUM(ISNULL(B.Quantity,0)*ISNULL(C.{1},0))
                                         FROM [Sorting] A
                                              INNER JOIN SortingGoods B ON A.SortingID = B.SortingID
                                              LEFT  JOIN [{0}] C ON B.Goods_No = C.Goods_No
                                         WHERE A.SortingID = @SortingID
                                         GROUP BY B.Goods_No, C.{1}", tableName, "UnitPrice");

                }
                else
                {

                    //生成会计科目的单价取值规则
                    //1、客户类型
                    //		1.1、经销商/加盟商
                    //		1.2、区域客户
                    //2、价格类型
                    //		2.1、补货
                    //		2.2、铺货
                    //		2.3、期货
                    //		2.4、买断

                    //根据客户编号返回对应的价格表名称 2017-07-28
                    string tableCustomerName = FgsCommon.GetPriceTableByBatch(db, conn, trans, registrationId, tableName);


                    // Maps the balance type to a price column. For example, '铺货' selects PuPrice
                    // and '期货' selects QiPrice; '买断' and any unrecognised type both select
                    // MaiPrice.
                    string priceRow = string.Empty;
                    //判断价格类型
                    switch (priceType)
                    {
                        case "补货":
                            priceRow = "BuPrice";
                            break;
                        case "铺货":
                            priceRow = "PuPrice";
                            break;
                        case "期货":
                            priceRow = "QiPrice";
                            break;
                        case "买断":
                            priceRow = "MaiPrice";
                            break;
                        default:
                            priceRow = "MaiPrice";
                            break;
                    }
                    // Groups the sorting's lines by goods and price and sums their quantities. A
                    // goods item with no match in the price table gets price 0 and amount 0
                    // through ISNULL instead of a null line.
                    sql = string.Format(@"
                                         INSERT INTO AccountingList( AccountingID, Goods_No, Price, Quantity, Amount)
                                         SELECT @AccountingID, B.Goods_No, ISNULL(C.{1},0), SUM(B.Quantity), SUM(ISNULL(B.Quantity,0)*ISNULL(C.{1},0))
                                         FROM [Sorting] A
                                              INNER JOIN SortingGoods B ON A.SortingID = B.SortingID
                                              LEFT  JOIN [{0}] C ON B.Goods_No = C.Goods_No
                                         WHERE A.SortingID = @SortingID
                                         GROUP BY B.Goods_No, C.{1}", tableCustomerName, priceRow);
                }
                // The detail insert runs once per header, so each channel gets its own full copy
                // of the sorting's lines under its own AccountingID.
                cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.Parameters.Clear();
                db.AddInParameter(cmd, "AccountingID", DbType.AnsiString, accountingId);
                db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingId);
                Tool.ExecuteNonQueryForLog(cmd);
            }
        }
        #endregion

        #region 插入客户分拣应收应付  3.0
        /// <summary>
        /// 插入客户分拣应收应付  3.0
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sortingId"></param>
        /// <param name="warehouse_no"></param>
        /// <param name="customer_id"></param>
        private void InsertSortingAccounting30(Database db, DbConnection conn, DbTransaction trans, string sortingId, string warehouse_no, string customer_id)
        {
            // 对象
            var comm = new FgsCommon();
            // Uses the same balance-type lookup and '补货' default as InsertSortingAccounting. Here
            // the value is only stored on the headers.
            string priceType = comm.GetCustomerOptionData(db, conn, trans, customer_id, "Cust_DefaultBalanceType").Trim();
            if (string.IsNullOrEmpty(priceType)) priceType = "补货";

            #region 查找可生成会计科目的客户列表
            DataSet dsParents = comm.SelectParentChannel(db, conn, trans, warehouse_no, customer_id, 1, "");

            #endregion

            // 生成应收应付
            // 插入应收/应付表头
            if (dsParents == null) return;

            if (dsParents.Tables.Count <= 0) return;

            // Unlike the older path, no AccountingID is supplied and no AccountingList lines are
            // written.
            const string sql = "INSERT INTO Accounting( ModuleID, BillID, AccountingType, RegistrationID, PriceType) VALUES(@ModuleID, @BillID, @AccountingType, @RegistrationID, @PriceType)";
            // A single command is reused for every channel row. Clearing its parameters at the
            // start of each iteration stops names from being added twice.
            var cmd = db.GetSqlStringCommand(sql);
            cmd.Connection = conn;
            cmd.Transaction = trans;

            foreach (DataRow r in dsParents.Tables[0].Rows)
            {
                string accountingType = ConvertService.ConvertToString(r["AccountingName"]).Trim();
                string registrationId = ConvertService.ConvertToString(r["Customer_ID"]).Trim();
                cmd.Parameters.Clear();
                db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, "Sorting");
                db.AddInParameter(cmd, "BillID", DbType.AnsiString, sortingId);
                db.AddInParameter(cmd,
                  "AccountingType",
                  DbType.AnsiString,
                  accountingType == "应收增加" ? (object)1
                  : (object)2);
                db.AddInParameter(cmd, "RegistrationID", DbType.AnsiString, registrationId);
                db.AddInParameter(cmd, "PriceType", DbType.AnsiString, priceType);
                Tool.ExecuteNonQueryForLog(cmd);
            }
        }
        #endregion

        #region 自动拆分无条码零售单

        /// <summary>
        /// 自动拆分无条码零售单
        /// </summary>
        /// <param name="dtRetailOrderID">零售单编号筛选表</param>
        /// <param name="dtResult">日志表</param>
        public DataTable AutoSplitNoBarCodeRetailOrder(DataTable dtRetailOrderID, DataTable dtResult, string userNo, bool IsExistIsGiftGoods, List<List<KS2_RetailOrderInfo>> OrdersListE3)
        {
            // Opens its own connection instead of using a caller's, and every transaction below is
            // started and ended inside this method.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataTable dtRetailOrders = null;
            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();

                    // Copies the caller's order IDs into a temp table and indexes it on
                    // RetailOrderID, so the EXISTS filter below can join against it.
                    string retailOrderIDs = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);

                    Tool.CreateClusteredIndex(db, conn, sb, retailOrderIDs, "RetailOrderID");
                    sb.Clear();
                    // Selects orders with at least one goods line that lacks Goods_No, ColorID,
                    // Long, Size or BarCode. Each order must also be in status 0, neither split
                    // nor merged, with PaymentTypeID not 1 (null counts as 2), and its platform
                    // not in lstNoSplitByPlatformID. It must not be the merge target of another
                    // order, must not have NoSource set and must not be locked. DISTINCT gives one
                    // row per order, and a missing AccessThridPartType option reads as '0'.
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID,B.KSCustomer_ID,B.EOrderID");
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sb.AppendLine("FROM KS2_RetailOrderGoods A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
                    sb.AppendLine("LEFT JOIN KS2_RetailOrder B1 ON A.RetailOrderID=B1.MergeRetailOrderID");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("   AND EXISTS(SELECT 1 FROM " + retailOrderIDs + " CA WHERE B.RetailOrderID=CA.RetailOrderID)");
                    sb.AppendLine("   AND (ISNULL(A.Goods_No,'') = ''");
                    sb.AppendLine("     OR ISNULL(A.ColorID,'') = ''");
                    sb.AppendLine("     OR ISNULL(A.Long,'') = ''");
                    sb.AppendLine("     OR ISNULL(A.Size,'') = ''");
                    sb.AppendLine("     OR ISNULL(A.BarCode,'') = '')");
                    sb.AppendLine("   AND B.OperatorStatusID = 0");
                    sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsMerge,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.PaymentTypeID,2) <> 1");
                    sb.AppendLine("   AND B.PlatformID NOT IN (" + string.Join(",", CommonExtend.Utils.lstNoSplitByPlatformID) + ")");
                    sb.AppendLine("   AND B1.RetailOrderID is null");
                    sb.AppendLine("   AND ISNULL(B.NoSource,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsLock,0) = 0");//未锁定
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The result is copied into a standalone table, so it stays usable while
                        // later commands run on the same connection.
                        dtRetailOrders = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    #region 处理无条码商品
                    if (dtRetailOrders != null && dtRetailOrders.Rows.Count > 0)
                    {
                        // Orders are handled one at a time, each in its own transaction. A failure
                        // is logged and recorded for that order only, and the loop goes on to the
                        // next.
                        foreach (DataRow drRetailOrders in dtRetailOrders.Rows)
                        {
                            //拆分的原订单编号
                            string autoSplitRetailOrderID = ConvertService.ConvertToString(drRetailOrders["RetailOrderID"]);
                            string KSCustomer_ID = ConvertService.ConvertToString(drRetailOrders["KSCustomer_ID"]);
                            string EOrderID = ConvertService.ConvertToString(drRetailOrders["EOrderID"]);
                            bool isyo = false;
                            bool isjushui = false;
                            bool iseleme = false;
                            bool iscocos = false;
                            //如果是悠易接入 且接入类型是不接入
                            if (ConvertService.ConvertToString(drRetailOrders["AccessThridPartType"]) == "1")
                            {
                                //接入类型是悠易且不接入
                                isyo = true;
                            }
                            else if (ConvertService.ConvertToString(drRetailOrders["AccessThridPartType"]) == "2")
                            {
                                if (Kingshop.Dal.KS2_Options.GetOptionsDataStatic("KS_JushuitanMode") != "1")
                                {
                                    isjushui = true;
                                }
                            }
                            else if (ConvertService.ConvertToString(drRetailOrders["AccessThridPartType"]) == "6")
                            {
                                iseleme = true;
                            }
                            else if (ConvertService.ConvertToString(drRetailOrders["AccessThridPartType"]) == "3")
                            {
                                iscocos = true;
                            }

                            try
                            {
                                // Reread outside any transaction. If the order no longer matches
                                // the status filters, for example because it was dispatched since
                                // the selection query, the first table is empty and the order is
                                // skipped untouched.
                                DataSet dsNoBarCode = GetNoBarCodeSplitInfo(db, conn, sb, autoSplitRetailOrderID);

                                if (dsNoBarCode.Tables["dtNoBarCodeGoods"].Rows.Count <= 0) { continue; }

                                #region 零售单里面全是无码商品的订单 不需要自动拆分 直接关闭
                                // An order is closed instead of split when it has no other lines,
                                // or when all its other lines are gifts. For example, one
                                // incomplete line plus one line with IsGiftGoods 1 closes the
                                // order. It is also removed from dtRetailOrderID so later
                                // processing ignores it.
                                if (dsNoBarCode.Tables["dtNoBarCodeGoods"].Rows.Count > 0 &&
                                    (dsNoBarCode.Tables["dtNormalGoods"].Rows.Count <= 0 ||
                                    dsNoBarCode.Tables["dtNormalGoods"].Select("IsGiftGoods = 0").Length == 0))
                                {
                                    RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", autoSplitRetailOrderID);
                                    // 无条码商品的零售单跳过或者关闭
                                    CloseRetailOrderByID(autoSplitRetailOrderID, userNo, db, conn, sb, null);
                                    continue;
                                }
                                #endregion

                                #region 零售单明细行至少有一条有码商品，拆分出的零售单数量等于无码明细行数量
                                // Each row of this table becomes one new order. IsNoBarCode marks
                                // the order that holds the incomplete lines, and EOrderIDSuffix
                                // exists only for iseleme orders.
                                DataTable dtSplitRetailOrder = GetNewSplitRetailOrder();
                                dtSplitRetailOrder.Columns.Add("IsNoBarCode");

                                if (iseleme)
                                {
                                    if (!dtSplitRetailOrder.Columns.Contains("EOrderIDSuffix")) { dtSplitRetailOrder.Columns.Add("EOrderIDSuffix", typeof(string)); }
                                }

                                DataTable dtSplitRetailOrderGoods = GetNewSplitRetailOrderGoods();

                                // 启动事务
                                DbTransaction trans = conn.BeginTransaction();
                                try
                                {
                                    #region  批量获取零售单号
                                    string RetailOrderID = string.Empty;
                                    // When isKS_AutoSortingSplitRandomID is false, new IDs are
                                    // derived from one maximum ID plus a running split number.
                                    // Otherwise each split gets its own ID from
                                    // GetRandomRetailOrderID.
                                    if (!isKS_AutoSortingSplitRandomID)
                                    {
                                        RetailOrderID = GetMaxRetailOrderID(db, conn, trans, sb);
                                    }
                                    #endregion

                                    int splitNumber = 0;

                                    // GetNoBarCodeSplitInfo always returns two tables,
                                    // dtNoBarCodeGoods then dtNormalGoods. So each order yields
                                    // two splits: splitNumber 1 holds the incomplete lines and 2
                                    // holds the others. For iseleme this gives suffixes '_1' and
                                    // '_2'.
                                    foreach (DataTable dt in dsNoBarCode.Tables)
                                    {
                                        DataRow drNew = dtSplitRetailOrder.NewRow();

                                        splitNumber += 1;
                                        if (!isKS_AutoSortingSplitRandomID)
                                        {
                                            drNew["RetailOrderID"] = GetNextRetailOrderID(db, conn, trans, sb, RetailOrderID, splitNumber);
                                        }
                                        else
                                        {
                                            // 获取一个新的零售单，不限制零售单格式
                                            drNew["RetailOrderID"] = GetRandomRetailOrderID(db, conn, trans, sb);
                                        }

                                        if (iseleme)
                                        {
                                            drNew["EOrderIDSuffix"] = "_" + splitNumber;
                                        }
                                        // New orders start with no stock update, no warehouse and
                                        // no customer.
                                        drNew["UpdateStock"] = false;
                                        drNew["Warehouse_No"] = "";
                                        drNew["Customer_id"] = "";

                                        dtSplitRetailOrder.Rows.Add(drNew);

                                        foreach (DataRow dtDetail in dt.Rows)
                                        {
                                            DataRow drDetailNew = dtSplitRetailOrderGoods.NewRow();

                                            // Each split line points back to the original goods
                                            // line through AutoID and keeps its quantity, which is
                                            // how the split moves lines between orders.
                                            drDetailNew["RetailOrderID"] = drNew["RetailOrderID"];
                                            drDetailNew["AutoID"] = dtDetail["AutoID"];
                                            drDetailNew["Quantity"] = dtDetail["Quantity"];

                                            dtSplitRetailOrderGoods.Rows.Add(drDetailNew);
                                        }

                                        // Only the split built from dtNoBarCodeGoods is flagged;
                                        // the other split's IsNoBarCode is left unset.
                                        if (dt.TableName == "dtNoBarCodeGoods")
                                        {
                                            drNew["IsNoBarCode"] = true;
                                        }
                                    }
                                    // The database split runs only when none of isyo, isjushui or
                                    // iscocos is set. An iseleme order is split here and also
                                    // reported through OrdersListE3.
                                    if (!(isyo || isjushui || iscocos))
                                    {
                                        // 拆分零售单
                                        SplitRetailOrder(db, conn, trans, sb, autoSplitRetailOrderID, dtSplitRetailOrder, dtSplitRetailOrderGoods, userNo, IsExistIsGiftGoods);
                                    }

                                    //如果是悠易接入 且接入类型是不接入
                                    if ((isyo || isjushui || iseleme || iscocos) && dtSplitRetailOrder.Rows.Count > 0)
                                    {
                                        // For the four access types, builds one model per split
                                        // and adds them as one list per original order. iseleme
                                        // models carry the new ID with the original ID in
                                        // SplitRetailOrderID; the other types carry the original
                                        // ID in every model.
                                        List<KS2_RetailOrderInfo> lstModel = new List<KS2_RetailOrderInfo>();

                                        foreach (DataRow dr in dtSplitRetailOrder.Rows)
                                        {
                                            KS2_RetailOrderInfo ModelF1 = new KS2_RetailOrderInfo();
                                            ModelF1.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                                            ModelF1.KSCustomer_ID = KSCustomer_ID;
                                            ModelF1.EOrderID = EOrderID;
                                            if (iseleme)
                                            {
                                                ModelF1.RetailOrderID = dr["RetailOrderID"].ToString();
                                                ModelF1.SplitRetailOrderID = autoSplitRetailOrderID;
                                            }
                                            else
                                            {
                                                ModelF1.RetailOrderID = autoSplitRetailOrderID;
                                            }
                                            lstModel.Add(ModelF1);
                                            // Collects this split's lines by RetailOrderID, then
                                            // loads each original goods row by AutoID to copy its
                                            // BarCode and EOrderGoodsID. The quantity comes from
                                            // the split line, and a goods row that is not found
                                            // adds no goods entry.
                                            DataRow[] dtRow = dtSplitRetailOrderGoods.Select(string.Format("RetailOrderID='{0}'", dr["RetailOrderID"]));

                                            foreach (DataRow drr in dtRow)
                                            {
                                                DataTable dtTable = Tool.GetDataTable("KS2_RetailOrderGoods", "AutoID", drr["AutoID"].ToString());

                                                if (dtTable.Rows.Count > 0)
                                                {
                                                    KS2_RetailOrderGoodsInfo Model2 = new KS2_RetailOrderGoodsInfo();
                                                    Model2.BarCode = ConvertService.ConvertToString(dtTable.Rows[0]["BarCode"]);
                                                    Model2.Quantity = ConvertService.ConvertToInt(drr["Quantity"]);
                                                    Model2.EOrderGoodsID = ConvertService.ConvertToString(dtTable.Rows[0]["EOrderGoodsID"]);

                                                    ModelF1.KS2_RetailOrderGoods.Add(Model2);
                                                }

                                            }
                                        }

                                        // The caller's list is extended here, before the
                                        // transaction commits.
                                        OrdersListE3.Add(lstModel);
                                    }

                                    // 移除已拆分完成的零售单号
                                    RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", autoSplitRetailOrderID);

                                    #region 输出日志
                                    // The loop below closes the split that holds the incomplete
                                    // lines and builds the summary of new IDs for the result row.
                                    List<string> lstRetailOrderID = new List<string>();
                                    foreach (DataRow drSplitRetailOrder in dtSplitRetailOrder.Rows)
                                    {
                                        string retailOrderID = ConvertService.ConvertToString(drSplitRetailOrder["RetailOrderID"]);
                                        bool blnIsNoBarCode = ConvertService.ConvertToBool(drSplitRetailOrder["IsNoBarCode"]);

                                        // 如果有码商品和无码商品拆分开 则提交然后关闭
                                        if (blnIsNoBarCode && !(isyo || isjushui || iscocos))
                                        {
                                            // 关闭拆分好的无条码零售单
                                            CloseRetailOrderByID(retailOrderID, userNo, db, conn, sb, trans);
                                        }

                                        // A new ID not already in dtRetailOrderID is added to the
                                        // summary, marked '(关闭)' when it holds the incomplete
                                        // lines. Only the other split, and only when a real split
                                        // happened, is added back to dtRetailOrderID for later
                                        // processing. For example, R1 split into R2 and R3 leaves
                                        // dtRetailOrderID with R3 instead of R1 and logs
                                        // 'R2(关闭),R3'.
                                        DataRow[] dr = dtRetailOrderID.Select("RetailOrderID='" + retailOrderID + "'");
                                        if (dr.Length == 0)
                                        {
                                            lstRetailOrderID.Add(retailOrderID + (blnIsNoBarCode ? "(关闭)" : ""));

                                            // 如果订单中的商品都是无条码商品,则不加入后续分拣统计处理中
                                            if (!(isyo || isjushui || iscocos) && !blnIsNoBarCode)
                                            {
                                                DataRow drAdd = dtRetailOrderID.NewRow();
                                                drAdd["RetailOrderID"] = retailOrderID;
                                                dtRetailOrderID.Rows.Add(drAdd);
                                            }
                                        }
                                    }

                                    // A successful split records State 0 with the summary in
                                    // SubMsg, and this row exists before Commit runs.
                                    DataRow drResult = dtResult.NewRow();
                                    drResult["RetailOrderID"] = autoSplitRetailOrderID;
                                    drResult["State"] = 0;
                                    drResult["Msg"] = "无条码自动拆分";
                                    drResult["SubMsg"] = "存在无条码商品，自动拆单：" + string.Join(",", lstRetailOrderID);
                                    dtResult.Rows.Add(drResult);
                                    #endregion
                                    // 提交事务
                                    trans.Commit();
                                    // Setting trans to null after Commit keeps the catch below
                                    // from calling Rollback on a committed transaction.
                                    trans = null;
                                }
                                catch (Exception ex)
                                {
                                    // Rolls back only this order's work and rethrows to the
                                    // per-order handler, which records the failure and moves on.
                                    Log.SaveLog("KS2_RetailOrderProcess.AutoSplitNoBarCodeRetailOrder.foreach", ex, sb.ToString());

                                    if (trans != null) trans.Rollback();
                                    throw ex;
                                }
                                #endregion
                            }
                            catch (Exception ex1)
                            {
                                Log.SaveLog("自动拆分无条码商品时出现异常", ex1, sb.ToString());

                                try
                                {
                                    // A failure row is added only when this order has no result
                                    // row yet. In that case the order is also removed from
                                    // dtRetailOrderID so later processing skips it.
                                    DataRow[] drResult = dtResult.Select("RetailOrderID='" + autoSplitRetailOrderID + "'");
                                    if (drResult.Length == 0)
                                    {
                                        RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", autoSplitRetailOrderID);

                                        DataRow drResult1 = dtResult.NewRow();
                                        drResult1["RetailOrderID"] = autoSplitRetailOrderID;
                                        drResult1["State"] = 0;
                                        drResult1["Msg"] = "未处理";
                                        drResult1["SubMsg"] = "自动拆分无条码商品时出现异常：" + ex1.Message;
                                        dtResult.Rows.Add(drResult1);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    // Errors while recording the failure are only logged, so they
                                    // never stop the loop.
                                    Log.SaveLog("KS2_RetailOrderProcess.AutoSplitNoBarCodeRetailOrder.catch", ex2);
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-order handling, such as opening the
                // connection, building the temp table or the selection query. These are logged
                // with the last SQL and rethrown.
                Log.SaveLog("KS2_RetailOrderProcess.AutoSplitNoBarCodeRetailOrder", ex, sb.ToString());
                throw ex;
            }

            // Returns the caller's own table, now without the closed, split or failed originals
            // and with the new normal-line splits added.
            return dtRetailOrderID;
        }

        #region 获取无条码拆分信息
        /// <summary>
        /// 获取无条码拆分信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="sb">字符串对象</param>
        /// <param name="strRetailOrderID">零售单编号</param>
        /// <returns>零售单单源</returns>
        private DataSet GetNoBarCodeSplitInfo(Database db, DbConnection conn, StringBuilder sb, string strRetailOrderID)
        {
            // The two tables are added in a fixed order, incomplete lines first and all other
            // lines second, and AutoSplitNoBarCodeRetailOrder numbers its splits by that order.
            // The commands are given no transaction, so this must run before the caller begins one
            // on conn.
            DataSet ds = new DataSet();

            sb.Clear();
            // The incomplete lines are the ones missing any of Goods_No, ColorID, Long, Size or
            // BarCode. They are returned only while the order still passes the status, split and
            // merge filters.
            sb.AppendLine("SELECT A.RetailOrderID, CAST(A.AutoID AS VARCHAR(50)) AutoID, A.Quantity, A.BarCode");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND B.RetailOrderID = @RetailOrderID");
            sb.AppendLine("   AND (ISNULL(A.Goods_No,'') = ''");
            sb.AppendLine("     OR ISNULL(A.ColorID,'') = ''");
            sb.AppendLine("     OR ISNULL(A.Long,'') = ''");
            sb.AppendLine("     OR ISNULL(A.Size,'') = ''");
            sb.AppendLine("     OR ISNULL(A.BarCode,'') = '')");
            sb.AppendLine("   AND B.OperatorStatusID = 0");
            sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
            sb.AppendLine("   AND ISNULL(B.IsMerge,0) = 0");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);

                DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dt.TableName = "dtNoBarCodeGoods";
                ds.Tables.Add(dt);
            }

            // The incomplete lines are written to a temp table so the second query can exclude
            // them by AutoID. Every remaining line of the order, gift or not, goes into
            // dtNormalGoods.
            string noBarcodeGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables["dtNoBarCodeGoods"]);
            sb.Clear();
            // A null IsGiftGoods reads as 0, so the caller's Select on 'IsGiftGoods = 0' counts
            // such lines as non-gift goods.
            sb.AppendLine("SELECT A.RetailOrderID, CAST(A.AutoID AS VARCHAR(50)) AutoID, A.Quantity, ISNULL(A.IsGiftGoods,0) As IsGiftGoods");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND NOT EXISTS(SELECT 1 FROM " + noBarcodeGoods + " CA WHERE A.AutoID=CA.AutoID)");
            sb.AppendLine("AND B.RetailOrderID=@RetailOrderID");
            sb.AppendLine("   AND B.OperatorStatusID = 0");
            sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
            sb.AppendLine("   AND ISNULL(B.IsMerge,0) = 0");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);

                DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dt.TableName = "dtNormalGoods";
                ds.Tables.Add(dt);
            }

            return ds;
        }

        #endregion

        #endregion

    }
}
