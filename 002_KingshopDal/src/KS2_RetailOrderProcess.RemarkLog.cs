/*
 * Reads and writes retail-order rows in SQL Server: remark-log inserts, the split of multi-item
 * orders into single-unit orders, status and seller-remark updates, and queries that pick orders
 * for automatic sorting or load one order by ID. Most public methods create their own Database and
 * open a connection of their own. RetailOrderRemarkLog, AutoSplitRetailOrders and the longer
 * InsertRetailOrderRemarkLog overloads instead run on a connection the caller passes in, and on
 * its transaction when one is given. Each method builds its SQL in a StringBuilder and clears it
 * before every statement, so a catch block can log the most recent statement text with the
 * exception before rethrowing. Some steps store keys in tables named by DatabaseService and join
 * them by name in later statements on the same connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using DatabaseExtend;
using System.Text;
using System.Data.SqlClient;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using CommonExtend;
using Kingshop.Tool;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        //插入零售订单日志
        public void RetailOrderRemarkLog(DbConnection conn, DbTransaction tran, string RetailOrderID, string Remark, string UserNo, int logType,string AssociatedOrder)
        {
            // The Database object only builds the command and its parameters here; the statement
            // runs on the caller's connection. sbf is created before the try so the catch block
            // can log whatever SQL was built.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbf = new StringBuilder();
            try
            {
                // A null or empty order ID returns quietly: no row is written and no exception is
                // raised.
                if (String.IsNullOrEmpty(RetailOrderID))
                    return;
                sbf.Length = 0;
                sbf.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog] ([AutoID]");
                sbf.AppendLine("                                     , [RetailOrderID]");
                sbf.AppendLine("                                     , [Remark]");
                sbf.AppendLine("                                     , [Operator]");
                sbf.AppendLine("                                     , [LogType]");
                sbf.AppendLine("                                     , [ModifyTime]");
                sbf.AppendLine("                                     , [AssociatedOrder]");
                sbf.AppendLine("                                     ) ");
                // The database fills AutoID with NEWID() and ModifyTime with GETDATE(), so only
                // five values are passed as parameters.
                sbf.AppendLine("                               VALUES (newID()");
                sbf.AppendLine("                                     , @RetailOrderID");
                sbf.AppendLine("                                     , @Remark");
                sbf.AppendLine("                                     , @Operator");
                sbf.AppendLine("                                     , @LogType");
                sbf.AppendLine("                                     , GETDATE()");
                sbf.AppendLine("                                     , @AssociatedOrder");
                sbf.AppendLine("                                     ) ");
                using (var cmd = db.GetSqlStringCommand(sbf.ToString()))
                {
                    // The command joins the caller's open connection. The transaction is set only
                    // when one is given; without one, the insert commits as a statement of its
                    // own.
                    cmd.Connection = conn;
                    if (tran != null)
                        cmd.Transaction = tran;
                    // AnsiString sends every text value as a non-Unicode string parameter.
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, Remark);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, UserNo);
                    db.AddInParameter(cmd, "LogType", DbType.Int32, logType);
                    db.AddInParameter(cmd, "AssociatedOrder", DbType.AnsiString, AssociatedOrder);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // The failed SQL text is logged together with the exception, and the exception is
                // rethrown so the caller still sees the failure.
                Log.SaveLog("KS2_RetailOrderProcess(RetailOrderRemarkLog)", e, sbf.ToString());
                throw e;
            }
        }

        #region 自动订单拆分
        /// <summary>
        /// Splits retail orders listed in tbNotExistsData. An order qualifies when its status is 3
        /// and it has more than one non-gift goods line. Each non-gift unit becomes a new
        /// single-unit order, the original order's gift lines are attached to the first new order,
        /// and SplitRetailOrder writes the result. The sb passed in is overwritten at every step.
        /// </summary>
        private void AutoSplitRetailOrders(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData,string ksCustomer_ID)
        {
            #region 判断权限配置
            //判断权限配置
            bool canSplitOrder = _dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_AutoSplitOrder);
            // When the customer's KS2_AutoSplitOrder option is off, the method returns before any
            // table is created or any query runs.
            if (!canSplitOrder)
                 return;
            #endregion

            #region 获取包含多条零售商品的零售单
            // The name produced here is reused by the next query, which reads the candidate order
            // IDs back.
            string tbNeedSplitRetailOrders = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // HAVING COUNT(A.AutoID) > 1 counts goods lines, not units. An order with a single
            // line of quantity 3 is not selected, but one with two lines of quantity 1 is.
            sb.AppendLine("SELECT DISTINCT B.RetailOrderID");
            sb.AppendLine("INTO [" + tbNeedSplitRetailOrders + "]");
            sb.AppendLine("FROM KS2_RetailOrderGoods A WITH(NOLOCK)");
            sb.AppendLine("INNER JOIN KS2_RetailOrder B WITH(NOLOCK) ON A.RetailOrderID = B.RetailOrderID");
            // The inner join on RetailOrderIDExists keeps only orders that appear in the caller's
            // table.
            sb.AppendLine("INNER JOIN " + tbNotExistsData + " N ON B.RetailOrderID = N.RetailOrderIDExists");
            // A NULL IsGiftGoods counts as a non-gift line, so it counts toward the more-than-one
            // test.
            sb.AppendLine("WHERE B.OrderStatusID = 3 AND ISNULL(A.IsGiftGoods,0) = 0");
            sb.AppendLine("GROUP BY B.RetailOrderID");
            sb.AppendLine("HAVING COUNT(A.AutoID) > 1");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // The caller's transaction is assigned as given, so this statement runs in the
                // same transaction as the rest of the split.
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            #endregion
            #region 获取零售单商品信息
            DataSet dsRetailOrderGoods = null;
            sb.Length = 0;
            sb.AppendLine("SELECT A.*");
            sb.AppendLine("FROM KS2_RetailOrderGoods A WITH(NOLOCK)");
            // Every goods line of each candidate order is read, gift lines included, so the gifts
            // can be attached to the new orders later.
            sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbNeedSplitRetailOrders + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                dsRetailOrderGoods = db.ExecuteDataSet(cmd);
            }

            // If no goods rows come back, nothing is split and SplitRetailOrder is never called.
            if (dsRetailOrderGoods.Tables[0].Rows.Count == 0)
            {
                return;
            }
            #endregion

            // One base ID is read for the whole call. count keeps increasing across every order in
            // the loop, so each new order gets a distinct index from GetNextRetailOrderID. The
            // first new order uses 0, the next uses 1, and so on.
            string splitRetailOrderID = GetMaxRetailOrderID(db, conn, trans, sb);
            int count = 0;
            // Rows are grouped by the original order ID, and each group becomes one call to
            // SplitRetailOrder.
            var retailOrderIDGroup = dsRetailOrderGoods.Tables[0].Rows.Cast<DataRow>().GroupBy(m => m["RetailOrderID"].ToString());
            foreach (var retailOrderIDItem in retailOrderIDGroup)
            {
                // New tables are built for each original order. Once the order's lines are
                // processed, they go to SplitRetailOrder with the original ID, the operator
                // "ToolSYSTEM" and true.
                DataTable dtNewRetailOrder = GetNewSplitRetailOrder();
                DataTable dtNewRetailOrderGoods = GetNewSplitRetailOrderGoods();

                //获取礼物商品
                var giftGoods = retailOrderIDItem.Where(m => ConvertService.ConvertToBool(m["IsGiftGoods"]));

                // Gift lines are skipped in this loop. They are added only alongside a main item.
                foreach (DataRow dr in retailOrderIDItem)
                {
                    //由于礼品商品需要单独对应生成
                    if (ConvertService.ConvertToBool(dr["IsGiftGoods"]))
                        continue;

                    // A quantity of zero or less produces no new order for that line.
                    int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                    // One new order is created per unit. Lines A (quantity 2) and B (quantity 1)
                    // plus gift G produce three orders: A, A and B, each with quantity 1, and G
                    // goes only with the first A.
                    for (int i = 0; i < quantity;i++)
                    {
                        #region 构建零售单信息
                        DataRow rowNewRetailOrder = dtNewRetailOrder.NewRow();
                        // count++ passes the current value and then increments it, so the next
                        // unit or order gets the next index.
                        rowNewRetailOrder["RetailOrderID"] = GetNextRetailOrderID(db, conn, trans, sb, splitRetailOrderID, count++);
                        // Every generated order row gets UpdateStock set to false.
                        rowNewRetailOrder["UpdateStock"] = false;
                        dtNewRetailOrder.Rows.Add(rowNewRetailOrder);
                        #endregion

                        #region 构建零售单商品信息
                        //构建主商品
                        DataRow rowGoods = dtNewRetailOrderGoods.NewRow();
                        rowGoods["RetailOrderID"] = rowNewRetailOrder["RetailOrderID"];
                        // AutoID copies the source goods line's key, which links each new goods
                        // row to the line it came from.
                        rowGoods["AutoID"] = dr["AutoID"];
                        rowGoods["Quantity"] = 1;
                        dtNewRetailOrderGoods.Rows.Add(rowGoods);

                        //构建礼物商品
                        if (giftGoods != null && giftGoods.Count() > 0)
                        {
                            foreach (var giftItem in giftGoods)
                            {
                                DataRow rowGoods1 = dtNewRetailOrderGoods.NewRow();
                                rowGoods1["RetailOrderID"] = rowNewRetailOrder["RetailOrderID"];
                                rowGoods1["AutoID"] = giftItem["AutoID"];
                                // A gift keeps its full original quantity rather than being split
                                // into single units.
                                rowGoods1["Quantity"] = giftItem["Quantity"];
                                dtNewRetailOrderGoods.Rows.Add(rowGoods1);
                            }
                            // Setting this to null makes the check above fail for every later
                            // unit, so gifts are added only once per original order.
                            giftGoods = null;
                        }
                        #endregion
                    }


                }

              
                //对订单进行拆分
                SplitRetailOrder(db, conn, trans, sb, retailOrderIDItem.Key, dtNewRetailOrder, dtNewRetailOrderGoods, "ToolSYSTEM", true);

            }
        }
        #endregion
      #region 增加零售订单备注日志
        /// <summary>
        /// 增加零售订单备注日志
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <param name="remark"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public int InsertRetailOrderRemarkLog(string retailOrderID, string remark, string userNo, int logType)
        {
            // A stand-alone wrapper that opens its own connection, writes with no transaction and
            // returns the number of rows inserted.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Passes a null transaction. The overload it calls then supplies an empty
                    // AssociatedOrder.
                    return InsertRetailOrderRemarkLog(db, conn, null, sb, retailOrderID, remark, userNo, logType);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.InsertRetailOrderRemarkLog", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 增加零售订单备注日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="retailOrderID"></param>
        /// <param name="remark"></param>
        /// <param name="userNo"></param>
        /// <param name="logType"></param>
        /// <returns></returns>
        public int InsertRetailOrderRemarkLog(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, string remark, string userNo, int logType)
        {
            // Records the log row with an empty AssociatedOrder.
            return InsertRetailOrderRemarkLog(db, conn, trans, sb, retailOrderID, remark, userNo, logType,string.Empty);
        }

        /// <summary>
        /// 增加零售订单备注日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="retailOrderID"></param>
        /// <param name="remark"></param>
        /// <param name="userNo"></param>
        /// <param name="logType"></param>
        /// <returns></returns>
        public int InsertRetailOrderRemarkLog(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, string remark, string userNo, int logType, string AssociatedOrder)
        {
            // Overwrites the caller's StringBuilder. Unlike RetailOrderRemarkLog, this overload
            // does not check for an empty order ID and has no catch, so errors go straight to the
            // caller.
            sb.Length = 0;
            sb.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog] ([AutoID]");
            sb.AppendLine("                                     , [RetailOrderID]");
            sb.AppendLine("                                     , [Remark]");
            sb.AppendLine("                                     , [Operator]");
            sb.AppendLine("                                     , [LogType]");
            sb.AppendLine("                                     , [ModifyTime]");
            sb.AppendLine("                                     , [AssociatedOrder]");
            sb.AppendLine("                                     )");
            sb.AppendLine("                               VALUES (NEWID()");
            sb.AppendLine("                                     , @RetailOrderID");
            sb.AppendLine("                                     , @Remark");
            sb.AppendLine("                                     , @Operator");
            sb.AppendLine("                                     , @LogType");
            sb.AppendLine("                                     , GETDATE()");
            sb.AppendLine("                                     , @AssociatedOrder");
            sb.AppendLine("                                     )");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // Without a transaction, the insert commits on its own as soon as it runs.
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }

                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);
                db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                db.AddInParameter(cmd, "LogType", DbType.Int32, logType);
                db.AddInParameter(cmd, "AssociatedOrder", DbType.AnsiString, AssociatedOrder);

                // Returns the affected-row count, which is 1 when the row is inserted.
                return cmd.ExecuteNonQuery();
            }
        }
        #endregion
        /// <summary>
        /// 用于强行取消订单
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <param name="orderStatusID"></param>
        public void UpdateRetailOrderStatus(string eOrderID, int orderStatusID)
        {
            // An empty platform order ID returns before any connection is opened.
            if (string.IsNullOrEmpty(eOrderID))
            {
                return;
            }

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // Updates every row that carries this EOrderID, since that column can match
                    // more than one order.
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.OrderStatusID = @OrderStatusID");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE A.EOrderID = @EOrderID");
                    // Only orders with no SplitRetailOrderID, or with OperatorStatusID 5, are
                    // changed. A split order with operator status 2 keeps its current status.
                    sb.AppendLine(" AND (ISNULL(A.SplitRetailOrderID, '') = '' OR A.OperatorStatusID = 5)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                        db.AddInParameter(cmd, "OrderStatusID", DbType.Int32, orderStatusID);
                        // No transaction is set, so the update commits immediately.
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.UpdateRetailOrderStatus(string eOrderID, int orderStatusID)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 更新零售订单操作状态
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="operatorStatusID"></param>
        public void UpdateRetailOrderStatusByRetailOrderID(string RetailOrderID, int operatorStatusID)
        {
            // Sets OperatorStatusID, not OrderStatusID, for one order ID. Unlike
            // UpdateRetailOrderStatus, it runs even when the ID is empty.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.OperatorStatusID = @OperatorStatusID");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "OperatorStatusID", DbType.Int32, operatorStatusID);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.UpdateRetailOrderStatusByRetailOrderID(string RetailOrderID, int orderStatusID)", ex, sb.ToString());
                throw ex;
            }
        }

        #region 是否开启下传加锁
        /// <summary>
        /// Reads the customer's KS2_DownloadIsLock option text. It returns true only when
        /// bool.TryParse accepts the text as true, so "True" gives true while "1", an empty value
        /// or a missing option gives false.
        /// </summary>
        private bool GetDownLoadIsLock(string ksCustomer_ID)
        {
            bool value = false;
            string data = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.KS2_DownloadIsLock);

            if (string.IsNullOrEmpty(data) || !bool.TryParse(data, out value))
            {
                return false;
            }
            return value;
        }
        #endregion

        /// <summary>
        /// Writes the caller's table, which needs a SopDeliveryOrderNo column, to a database table.
        /// It then returns RetailOrderID, ShangPinDeliveryNo and EOrderID for platform 16 orders
        /// whose ShangPinDeliveryNo matches a listed number; the result may be an empty table.
        /// </summary>
        public DataTable GetShangPinRetailOrderTable(DataTable dtSopDeliveryOrderNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                try
                {
                    string tabSopDeliveryOrderNo = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSopDeliveryOrderNo);
                    sb.Length = 0;
                    // The index name is built from the table's own name, which keeps it distinct
                    // for each uploaded table.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tabSopDeliveryOrderNo + " ON [" + tabSopDeliveryOrderNo + "](SopDeliveryOrderNo)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID");
                    sb.AppendLine("    , A.ShangPinDeliveryNo");
                    sb.AppendLine("    , A.EOrderID");
                    sb.AppendLine(" FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE A.PlatformID = 16");
                    // EXISTS means an order appears once even if its delivery number is listed
                    // several times.
                    sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tabSopDeliveryOrderNo + "] CA WHERE A.ShangPinDeliveryNo = CA.SopDeliveryOrderNo)");
                    DataTable dtRetailOrderShangPinNo = null;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dtRetailOrderShangPinNo = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    return dtRetailOrderShangPinNo;
                }
                catch (Exception e)
                {
                    Log.SaveLog("KS2_RetailOrderProcess(GetShangPinRetailOrderTable)", e, sb.ToString());
                    throw e;
                }

            }
        }

        /// <summary>
        /// Copies SellerRemark from the caller's rows, matched by EOrderID, onto one customer's
        /// orders and returns the number of orders changed. A null or empty table returns 0 without
        /// touching the database.
        /// </summary>
        public int UpdateSellerRemarks(DataTable dtRemarks, string ksCustomer_ID)
        {
            if (dtRemarks == null || dtRemarks.Rows.Count == 0)
            {
                return 0;
            }

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    KS2_Options dalKS2_Options = new KS2_Options();
                    // When this option is true, orders whose OrderStatusID is 5 or higher keep
                    // their current seller remark.
                    bool isLock = dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_UpdateSellerRemarkIsLock, true);

                    // The caller's table needs EOrderID and SellerRemark columns, because both are
                    // read by name in the update below.
                    string eOrderIDTmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRemarks);
                    Tool.CreateClusteredIndex(db, conn, sb, eOrderIDTmpTable, "EOrderID");

                    sb.Length = 0;
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine("   SET A.SellerRemark = B.SellerRemark");
                    sb.AppendLine("  FROM KS2_RetailOrder A");
                    sb.AppendLine(" INNER JOIN [" + eOrderIDTmpTable + "] B ON A.EOrderID = B.EOrderID");
                    // Restricting by KSCustomer_ID stops a matching EOrderID from another customer
                    // being overwritten.
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    if (isLock)
                    {
                        sb.AppendLine("   AND A.OrderStatusID < 5");
                    }

                    // EOrderID > '' excludes orders with an empty or NULL EOrderID, so blank keys
                    // in the input never match anything.
                    sb.AppendLine("   AND A.EOrderID > ''");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // Returns the number of orders updated, which can be lower than the number
                        // of input rows.
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.SaveLog("KS2_RetailOrderProcess.UpdateSellerRemarks(DataTable dtRemarks, string ksCustomer_ID)", e, sb.ToString());
                throw e;
            }
        }



        /// <summary>
        /// 用于特殊模式
        /// 先让退款订单取消
        /// </summary>
        /// <param name="eOrderID"></param>
        public void UpdateOrderStatusID(string eOrderID)
        {
            // Sets OrderStatusID to 9 and replaces SellerRemark with a fixed notice on every order
            // with this EOrderID. The previous remark is not kept.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder  SET OrderStatusID = 9, SellerRemark = '该订单已在线上做取消操作，请注意！！！' ");
                    sb.AppendLine("WHERE EOrderID = @EOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.SaveLog("UpdateOrderStatusID", e, sb.ToString());
                throw;
            }
        }


        /// <summary>
        /// 自动配货查询
        /// </summary>
        /// <returns></returns>
        public DataTable GetAutoPostRetailOrder()
        {
            // When another query object is attached, its result is used. If it throws
            // NotImplementedException, the built-in query below runs instead; any other exception
            // goes to the caller.
            if (iAutoPostSortingQuery != null)
            {
                try
                {
                    return this.iAutoPostSortingQuery.GetAutoPostRetailOrder();
                }
                catch (NotImplementedException)
                { }
            }

            // The row limit comes from a private profile setting. A value of zero or less leaves
            // the query without TOP.
            int goodsCount = CommonExtend.ConvertService.ConvertToInt(CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "KingshopAutoSyncService", "ProcessSortingCount"));
            Log.SaveLog("自动配货", "设置的最大单数：" + goodsCount);
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            // These options are read without a customer ID, and the query text built from them
            // applies to every customer in the same way.
            bool isNotAutoPostExchange = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostExchange"));
            bool isNotAutoPostRestore = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostRestore"));
            bool isNotAutoPostBuyerRemark = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostBuyerRemark"));
            bool isNotAutoPostSellerRemark = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostSellerRemark"));
            bool isNotAutoPostOperatorRemark = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostOperatorRemark"));
            bool isNotAutoPostDiscountPriceCheck = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostDiscountPriceCheck"));
            decimal decNotAutoPostDiscountPriceAmount = CommonExtend.ConvertService.ConvertToDecimal(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostDiscountPriceAmount"));
            bool isNotAutoPostLackStock = CommonExtend.ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoPostLackStock"));

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Qualifying order IDs are stored in this table first and read back with a
                    // second query at the end.
                    string tbNextStep = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT ");
                    if (goodsCount > 0)
                    {
                        // With DISTINCT, TOP counts order IDs, not goods rows: a limit of 50
                        // returns at most 50 orders.
                        sb.AppendLine(" TOP " + goodsCount.ToString() + " ");
                    }
                    sb.AppendLine(" A.RetailOrderID");
                    sb.AppendLine(" INTO [" + tbNextStep + "]");
                    sb.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    // Joining goods rows repeats an order once per line, and DISTINCT collapses
                    // those repeats back to one row.
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sb.AppendLine("WHERE 1=1");
                    // Only orders with status 3 and operator status 0 qualify, from customers
                    // whose Status is not 1; merged, split, locked, exchanging and
                    // delivery-forbidden orders are excluded.
                    sb.AppendLine("   AND ISNULL(ksc.Status,0)<>1");
                    sb.AppendLine("   AND A.OperatorStatusID = 0");
                    sb.AppendLine("   AND A.OrderStatusID = 3");
                    sb.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                    sb.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                    sb.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                    sb.AppendLine("   AND ISNULL(A.IsLock,0) <> 1");
                    sb.AppendLine("   AND ISNULL(A.ForbiddingDelivery,0)=0");
                    sb.AppendLine("   AND NOT ((A.PlatformID=18 OR A.PlatformID=20 OR A.PlatformID=50 OR A.PlatformID=37) AND A.OrderType=2)");//淘宝，抖音，微信小店，京东分期的订单不给审核配货
                    // The order's customer must have KS2_AutoSortingService set to TRUE or 1.
                    sb.AppendLine("   AND EXISTS( SELECT 1 FROM KS2_Options ");
                    sb.AppendLine("               WHERE [Key] = 'KS2_AutoSortingService' AND ([Data] = 'TRUE' OR [Data]='1') ");
                    sb.AppendLine("                 AND A.KSCustomer_ID = KS2_Options.KSCustomer_ID )");
                    // An order is excluded if any goods line lacks Goods_No, ColorID, Long, Size
                    // or BarCode, unless the global option KS_SortingSplitNoBarCodeOrder is 1 or
                    // TRUE.
                    sb.AppendLine("   AND (NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=A.RetailOrderID");
                    sb.AppendLine("                                             AND (ISNULL(CA.Goods_No,'') = ''");
                    sb.AppendLine("                                              OR ISNULL(CA.ColorID,'') = ''");
                    sb.AppendLine("                                              OR ISNULL(CA.Long,'') = ''");//部分客户尖码，牛仔裤等不适用参考零售订单的长度(必须选择商品行自动分配商品行)
                    sb.AppendLine("                                              OR ISNULL(CA.Size,'') = ''");
                    sb.AppendLine("                                              OR ISNULL(CA.BarCode,'') = '')");
                    sb.AppendLine("                   )");
                    sb.AppendLine("             OR EXISTS(SELECT 1 FROM Options CB WHERE CB.[Name] = 'KS_SortingSplitNoBarCodeOrder'");
                    sb.AppendLine("\t\t\t\t\t\t AND (CB.[Data] = '1' OR CB.[Data]='TRUE') ) )");
					sb.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=A.RetailOrderID  "); //避免拆分后又都为退款商品
                    // The order needs at least one line whose refund has not succeeded. A line
                    // still waiting for seller agreement counts only when the customer has
                    // KS2_RefundGoodsCanSorting set.
                    sb.AppendLine(" AND ISNULL(CA.RefundStatus, '') <> 'SUCCESS'");
                    sb.AppendLine("      AND (ISNULL(CA.RefundStatus, '') <> 'WAIT_SELLER_AGREE'");
					sb.AppendLine("             OR EXISTS(SELECT 1 FROM KS2_Options CB");//退款商品可以审核配货与否
                    sb.AppendLine("\t\t\t\t\t\t WHERE CB.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("\t\t\t\t\t\t AND CB.[Key] = 'KS2_RefundGoodsCanSorting'");
                    sb.AppendLine("\t\t\t\t\t\t AND (CB.[Data] = '1' OR CB.[Data]='TRUE'))  ))");
                    // An order passes if its StepTradeStatus is FRONT_PAID_FINAL_PAID. Otherwise
                    // StepTradeStatus must be empty, and the order must not contain presale-named
                    // goods when the customer has KS2_IncludePreSoldItemNoAutoSorting set to 1.
                    sb.AppendLine("AND ((NOT EXISTS(SELECT 1 FROM KS2_Options CA");//预售订单是否能自动配货与否
                    sb.AppendLine("\t\t\t\t\t\t   WHERE CA.[Key] = 'KS2_IncludePreSoldItemNoAutoSorting' AND [Data] = '1' AND A.KSCustomer_ID=CA.KSCustomer_ID");
                    sb.AppendLine("\t\t\t\t\t\t   AND EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CB WHERE CB.RetailOrderID=A.RetailOrderID");
                    sb.AppendLine("\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tAND CHARINDEX('预售',CB.WebGoodsName + CB.SkuPropertiesName) > 0))");
                    sb.AppendLine("     AND ISNULL(A.StepTradeStatus,'')='') OR A.StepTradeStatus='FRONT_PAID_FINAL_PAID')");
                    sb.AppendLine("");
                    // The after-sale-intent check applies only while GETDATE() falls between the
                    // GrandSaleBeginTime and GrandSaleEndTime values in Options. Outside that
                    // window, the check passes every order.
                    sb.AppendLine("     AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CG WHERE CG.RetailOrderID=A.RetailOrderID");
                    sb.AppendLine("                    AND EXISTS(SELECT 1 FROM [Options] CA WHERE CA.[Name]='GrandSaleBeginTime' AND CA.[Data]<=GETDATE())");
                    sb.AppendLine("                    AND EXISTS(SELECT 1 FROM [Options] CA WHERE CA.[Name]='GrandSaleEndTime' AND CA.[Data]>=GETDATE())");
                    sb.AppendLine("                    AND EXISTS(SELECT 1 FROM KS2_IntentRefund CA WHERE CA.Oid = CG.EOrderGoodsID AND CA.KSCustomer_ID=A.KSCustomer_ID)");
                    sb.AppendLine("                    )");//商品有售后意向的订单不允许自动审核
                    // The optional remark, amount and stock filters are grouped here, and the
                    // whole group is skipped for any customer with
                    // KS2_EnablePlatformSetForAutoPost set to 1.
                    sb.AppendLine("  AND ( 1=1");
                    if (isNotAutoPostBuyerRemark)
                    {
                        sb.AppendLine("   AND ISNULL(A.BuyerRemark,'') = ''");
                    }
                    if (isNotAutoPostSellerRemark)
                    {
                        sb.AppendLine("   AND ISNULL(A.SellerRemark,'') = ''");
                    }
                    if (isNotAutoPostOperatorRemark)
                    {
                        sb.AppendLine("  AND ISNULL(A.OperatorRemark,'') = ''");
                    }
                    if (isNotAutoPostDiscountPriceCheck)
                    {
                        // With a configured amount of 500, an order paying 600 is excluded and one
                        // paying 499 passes.
                        sb.AppendLine(" AND ISNULL(A.PaymentAmount,0) < @DiscountPriceAmount");
                    }
                    if (isNotAutoPostLackStock)
                    {
                        sb.AppendLine(" AND ISNULL(A.isLackStock,0) = 0");
                    }
                    sb.AppendLine(" OR EXISTS(SELECT 1 FROM KS2_Options CA WHERE CA.[Key] = 'KS2_EnablePlatformSetForAutoPost' AND CA.[Data] = '1' AND A.KSCustomer_ID = CA.KSCustomer_ID ))");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        if (isNotAutoPostDiscountPriceCheck)
                        {
                            // The parameter is added only when the same flag has put
                            // @DiscountPriceAmount into the SQL.
                            db.AddInParameter(cmd, "DiscountPriceAmount", DbType.AnsiString, decNotAutoPostDiscountPriceAmount);
                        }
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // The result has one column, RetailOrderID, limited by TOP when a limit is
                    // set.
                    sb.AppendLine("SELECT * FROM [" + tbNextStep + "]");
                    DataTable dtResult = null;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        dtResult = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    return dtResult;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("GetAutoPostRetailOrder", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// Returns a DataSet holding one table named KS2_RetailOrder, read from the
        /// vKS2_RetailOrder view with customer, store and warehouse names joined in. The table is
        /// empty when the ID matches no order.
        /// </summary>
        public DataSet SelectSingleOrderTableByID(string retailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                    // An order with an empty Customer_Id draws stock from its warehouse (StockType
                    // 1); otherwise it draws from the customer (StockType 2). StockId and
                    // StockName follow the same choice.
                    sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                    sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                    sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                    sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                    sb.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                    sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        // A DataTable that already belongs to one DataSet cannot be added to
                        // another, so a copy is added instead.
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        dt.TableName = "KS2_RetailOrder";
                        ds.Tables.Add(dt);
                    }

                    return ds;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(SelectByID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 零售订单编号解析
        /// </summary>
        /// <param name="EOrder"></param>
        /// <returns></returns>
        public string SelectRetailorderIDByEOrder(string EOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.AppendLine("SELECT RetailOrderID FROM KS2_RetailOrderGoods WHERE EOrderGoodsID=@EOrder");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrder", DbType.AnsiString, EOrder);
                        // ExecuteScalar returns the first column of the first row, and a null
                        // result becomes an empty string.
                        return db.ExecuteScalar(cmd)?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(SelectByEOrder)", ex, sb.ToString());
                throw ex;
            } 
            
        }
    }
}
