/*
 * Reads and updates retail-order data in SQL Server through the Database wrapper from
 * DatabaseExtend. Each public method creates its own Database and connection and builds T-SQL in a
 * StringBuilder declared outside the try block, so the catch can log the exception together with
 * the SQL text built so far before rethrowing. Batch methods first copy an incoming DataTable into
 * a temporary table with DatabaseService.DataTableToSqlTmpTable and then join later statements
 * against that table name on the same open connection. UpdateRetailOrderLogisticsID is the
 * exception: it works on the caller's database, connection, optional transaction and
 * StringBuilder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 保存机构人员外链信息

        /// <summary>
        /// Expects dsOrder.Tables[0] to carry OrderSn, SendStatus, ConfirmStatus, Warehouse_No,
        /// WarehouseCode, Reason and Status. The two SELECTs run before the UPDATE batch, so the
        /// log records the rows as they were before the change. Returns true when nothing throws; a
        /// failure is logged and rethrown, so false is never returned.
        /// </summary>
        public bool UpdateJitXWaitDeliveryOrder(DataSet dsOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //成功发送的订单
                    String tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsOrder.Tables[0]);

                    //更新失败
                    string operationlog = string.Empty;
                    sbSql.Clear();
                    // Uses the same predicate as the first UPDATE below: SendStatus is 1 (NULL
                    // counts as 0) and ConfirmStatus is 1. This means the log lists exactly the
                    // pre-occupation rows that are about to get IsEffective=0.
                    sbSql.AppendLine("SELECT a.BillID,a.OrderSn,a.IsEffective ");
                    sbSql.AppendLine(" FROM PreOccupyUsableStock A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" and EXISTS(SELECT 1 FROM [" + tableName + "] CA WHERE CA.OrderSn=A.OrderSn AND ISNULL(CA.SendStatus,0)=1 AND CA.ConfirmStatus=1)  ");
                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        DataSet dsBillUpdate = db.ExecuteDataSet(command);
                        foreach (DataRow drBillUpdate in dsBillUpdate.Tables[0].Rows)
                        {
                            // Every row appends a ", " prefix, and Substring(2) below strips the
                            // first one. For example, rows 1 and 2 build ", BillID:1,... ,
                            // BillID:2,...", which becomes "BillID:1,..., BillID:2,...".
                            operationlog += string.Format(", BillID:{0},OrderSn:{1},IsEffective:{2}", ConvertService.ConvertToString(drBillUpdate["BillID"]), ConvertService.ConvertToString(drBillUpdate["OrderSn"]), ConvertService.ConvertToString(drBillUpdate["IsEffective"]));
                        }

                        // When no row matches, operationlog stays empty and nothing is logged.
                        if (!string.IsNullOrWhiteSpace(operationlog))
                        {
                            operationlog = operationlog.Substring(2);
                            Log.SaveLog("KS2_RetailOrderProcess(UpdateJitXWaitDeliveryOrder)", "释放预占数PreOccupyUsableStock：" + operationlog);
                        }
                    }

                    //经销寻仓单更新失败
                    operationlog = string.Empty;
                    sbSql.Clear();
                    // This query only requires SendStatus=1 and does not check ConfirmStatus,
                    // which matches the join of the second UPDATE. StatusOld is read from the
                    // stored row and StatusNew from the incoming row.
                    sbSql.AppendLine("SELECT a.OrderSn, a.IsEffective, A.[Status] StatusOld, B.[Status] StatusNew ");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    sbSql.AppendLine("     INNER JOIN [" + tableName + "] B ON A.OrderSn=B.OrderSn AND ISNULL(B.SendStatus,0)=1");
                    sbSql.AppendLine(" WHERE 1=1");
                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        DataSet dJJsMoveStockOrder = db.ExecuteDataSet(command);
                        foreach (DataRow dJjsMoveStockOrder in dJJsMoveStockOrder.Tables[0].Rows)
                        {
                            operationlog +=
                                string.Format(", OrderSn:{0},IsEffective:{1},StatusOld:{2},StatusNew:{3}"
                                     , ConvertService.ConvertToString(dJjsMoveStockOrder["OrderSn"])
                                     , ConvertService.ConvertToString(dJjsMoveStockOrder["IsEffective"])
                                     , ConvertService.ConvertToString(dJjsMoveStockOrder["StatusOld"])
                                     , ConvertService.ConvertToString(dJjsMoveStockOrder["StatusNew"])
                                    );
                        }
                        if (!string.IsNullOrWhiteSpace(operationlog))
                        {
                            operationlog = operationlog.Substring(2);
                            Log.SaveLog("KS2_RetailOrderProcess(UpdateJitXWaitDeliveryOrder)", "释放寻仓数JitXDeliveryOrderUsableStock：" + operationlog);
                        }
                    }

                    //更新预占数为失效
                    sbSql.Clear();
                    // Both UPDATE statements go into one command text and run together in the
                    // single ExecuteNonQuery below.
                    sbSql.AppendLine(" UPDATE A");
                    sbSql.AppendLine(" SET A.IsEffective=0");
                    sbSql.AppendLine(" FROM PreOccupyUsableStock A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" and EXISTS(SELECT 1 FROM [" + tableName + "] CA WHERE CA.OrderSn=A.OrderSn AND ISNULL(CA.SendStatus,0)=1 AND CA.ConfirmStatus=1)  ");

                    // Copies warehouse, confirmation, reason and status from the incoming row onto
                    // every delivery order with the same OrderSn that was sent.
                    sbSql.AppendLine("UPDATE A");
                    sbSql.AppendLine(" SET A.Warehouse_No=B.Warehouse_No");
                    sbSql.AppendLine("     ,A.WarehouseCode=B.WarehouseCode");
                    sbSql.AppendLine("     ,A.ConfirmStatus=B.ConfirmStatus");
                    sbSql.AppendLine("     ,A.Reason=B.Reason");
                    // ConfirmTime and UpdateTime come from the database server's clock, not from
                    // the application.
                    sbSql.AppendLine("     ,A.ConfirmTime=GETDATE()");
                    sbSql.AppendLine("     ,A.[Status]=B.[Status]");
                    sbSql.AppendLine("     ,A.UpdateTime=GETDATE()");
                    // IsEffective follows the incoming ConfirmStatus. A value of 1 gives 1; any
                    // other value gives 0, and so does NULL, because NULL=1 is not true and the
                    // CASE falls to ELSE.
                    sbSql.AppendLine("     ,A.IsEffective= CASE WHEN B.ConfirmStatus=1 THEN 1 ELSE 0 END");
                    sbSql.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                    // Incoming rows with SendStatus 0 or NULL leave their delivery orders
                    // unchanged.
                    sbSql.AppendLine(" INNER JOIN [" + tableName + "] B ON A.OrderSn=B.OrderSn AND ISNULL(B.SendStatus,0)=1");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" ");
                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // sbSql holds only the UPDATE batch here because it was cleared before each stage,
                // so the logged SQL is the stage that was last built.
                Log.SaveLog("KS2_RetailOrder(SaveWaitDeliveryOrder)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查找经销商配置的可用仓库
        /// </summary>
        /// <param name="ksCustomerID"></param>
        /// <returns></returns>
        public DataSet GetJITXOnlineWareHouse(string ksCustomerID)
        {
            // Returns every column of KS2_JitXWarehouse for one customer. The ID is bound as an
            // AnsiString parameter, not concatenated into the SQL.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Clear();
                    sbSql.AppendLine("SELECT A.*");
                    sbSql.AppendLine(" FROM KS2_JitXWarehouse A");
                    sbSql.AppendLine(" WHERE A.KSCustomer_ID=@KSCustomer_ID");

                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);

                        // Copy() returns a standalone DataSet with the same schema and rows, built
                        // before the command and connection are disposed.
                        return db.ExecuteDataSet(command).Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetJITXOnlineWareHouse)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 更新指定零售订单的配送方式
        /// </summary>
        /// <param name="db">Database对象</param>
        /// <param name="conn">DbConnection对象</param>
        /// <param name="sb">StringBuilder对象</param>
        /// <param name="dtRetailOrderID">要更新配送方式的零售订单编号表</param>
        private void UpdateRetailOrderLogisticsID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataTable dtRetailOrderID)
        {
            //创建零售单号临时表
            string tmpRetailOrderIDTableName = "";
            // A non-null trans sends both temp-table creation and index creation through that
            // transaction, so they belong to the caller's unit of work.
            if (trans != null)
            {
                tmpRetailOrderIDTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtRetailOrderID);
                // The clustered index on RetailOrderID supports the joins from KS2_RetailOrder to
                // the temp table below.
                Kingshop.Tool.Tool.CreateClusteredIndex(db, conn, trans, sb, tmpRetailOrderIDTableName, "RetailOrderID");
            }
            else
            {
                tmpRetailOrderIDTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);
                Tool.CreateClusteredIndex(db, conn, sb, tmpRetailOrderIDTableName, "RetailOrderID");
            }

            #region 更新零售订单及发票的配送方式
            //如果存在经销商字段则 需要关联经销商是否匹配。否则直接取值
            string conditionExtra1 = String.Empty;
            string conditionExtra2 = String.Empty;
            // When KS2_SortingDefaultLogistics has a KSCustomer_ID column, a default row applies
            // only to the same customer or to rows with an empty customer, which act as a
            // wildcard. Without that column both condition strings stay empty and the customer is
            // ignored.
            if (Tool.ExistColumn("KS2_SortingDefaultLogistics", "KSCustomer_ID"))
            {
                conditionExtra1 = "AND (a.KSCustomer_ID = c.KSCustomer_ID OR LEN(ISNULL(c.KSCustomer_ID, '')) = 0)";
                conditionExtra2 = "AND (a.KSCustomer_ID = d.KSCustomer_ID OR LEN(ISNULL(d.KSCustomer_ID, '')) = 0)";
            }
            // Clears the caller's StringBuilder, so after this method returns it holds this
            // method's most recent SQL, not what the caller had built.
            sb.Length = 0;
            // A customer-level default (c, StockType 1, keyed by Customer_id) takes precedence
            // over a warehouse-level default (d, StockType 2, keyed by Warehouse_No). For example,
            // c NULL and d 'X' gives 'X'.
            sb.AppendLine("UPDATE a SET a.LogisticsID=ISNULL(c.LogisticsID,d.LogisticsID)");
            sb.AppendLine("FROM KS2_RetailOrder a");
            sb.AppendLine("     INNER JOIN [" + tmpRetailOrderIDTableName + "] b ON a.RetailOrderID=b.RetailOrderID");  //经销订单
            sb.AppendFormat("   LEFT JOIN KS2_SortingDefaultLogistics c ON c.StockID=a.Customer_id AND c.StockType=1 {0} \n", conditionExtra1);  //经销商默认配送方式
            sb.AppendFormat("   LEFT JOIN KS2_SortingDefaultLogistics d ON d.StockID=a.Warehouse_No AND d.StockType=2 {0} \n", conditionExtra2);  //出错仓库默认配送方式
            // Orders for which neither default row yields a value are left unchanged for the
            // fallback pass below.
            sb.AppendLine("     WHERE ISNULL(c.LogisticsID,'') <> '' OR ISNULL(d.LogisticsID,'') <> ''");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                // A command on a connection with an open local transaction must have its
                // Transaction set, otherwise providers such as SqlClient refuse to execute it.
                if (trans != null)
                {
                    command.Transaction = trans;
                }
                command.ExecuteNonQuery();
            }
            //加价经销商没有配置默认配送方式;使用系统默认的，从经销商的配送方式中获取第一个，从未配送方式中获取第一个
            sb.Length = 0;
            // Fallback pass. It only touches orders whose LogisticsID is still NULL or empty after
            // the first pass, and it takes the customer's own LogisticsID from KS2_Customer.
            // Orders with no matching KS2_Customer row stay empty.
            sb.AppendLine("UPDATE a SET a.LogisticsID=c.LogisticsID");
            sb.AppendLine("FROM KS2_RetailOrder a ");
            sb.AppendLine("     INNER JOIN [" + tmpRetailOrderIDTableName + "] b ON a.RetailOrderID=b.RetailOrderID");  //经销订单
            sb.AppendLine("     INNER JOIN KS2_Customer c ON c.KSCustomer_ID=a.KSCustomer_ID");//经销商默认配送方式		
            sb.AppendLine("     WHERE ISNULL(a.LogisticsID,'')=''");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                if (trans != null)
                {
                    command.Transaction = trans;
                }
                command.ExecuteNonQuery();
            }
            #endregion

            // Runs after both logistics passes against the same temp table, so it sees the final
            // LogisticsID values.
            UpdateLogisticsProductCode(db, conn, trans, sb, tmpRetailOrderIDTableName, false);
        }

        /// <summary>
        /// 根据零售订单ID取得零售订单和零售订单商品信息
        /// </summary>
        /// <param name="RetailOrderId">零售订单ID</param>
        /// <returns>零售订单和零售订单商品信息DataSet</returns>
        public DataSet SelectRetailOrderById(string RetailOrderId)
        {
            // Builds a DataSet with two named tables: the order header and its goods lines. Both
            // queries share one open connection.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            DataSet dsRetailOrderGoods = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    #region 零售订单信息
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                    // Derives the stock holder from Customer_Id. When it is NULL or empty the
                    // warehouse is used with StockType 1; otherwise the customer is used with
                    // StockType 2. For example, Customer_Id '' with Warehouse_No 'W01' gives
                    // StockId 'W01' and StockType 1.
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "RetailOrderID", System.Data.DbType.AnsiString, RetailOrderId);
                        // The table is copied because a DataTable that already belongs to one
                        // DataSet cannot be added to another one.
                        DataTable dtOrderHead = db.ExecuteDataSet(command).Tables[0].Copy();
                        // Callers can find the tables by these names; an unknown ID yields an
                        // empty header table, not an error.
                        dtOrderHead.TableName = "KS2_RetailOrder";
                        dsRetailOrderGoods.Tables.Add(dtOrderHead);
                    }
                    #endregion
                    #region 零售订单商品信息
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.BarCode,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName");
                    // Two prices are returned: the Goods master price as UnitPrice and the order
                    // line's own UnitPrice renamed to Price.
                    sbSql.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus");
                    sbSql.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item");
                    sbSql.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                    sbSql.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.Connection = conn;
                        // Each new command needs its own parameter, even though the value is the
                        // same as in the first query.
                        db.AddInParameter(command, "RetailOrderID", System.Data.DbType.AnsiString, RetailOrderId);
                        DataTable dtOrderGoods = db.ExecuteDataSet(command).Tables[0].Copy();
                        dtOrderGoods.TableName = "KS2_RetailOrderGoods";
                        dsRetailOrderGoods.Tables.Add(dtOrderGoods);
                    }
                    #endregion
                    return dsRetailOrderGoods;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("GetRetailOrderById", ex, sbSql.ToString());
                // A bare throw keeps the original stack trace of the exception.
                throw;
            }
        }

        /// <summary>
        /// 保存分销经销商云集订单占用库存
        /// </summary>
        /// <param name="dt">占用库存表</param>
        public void SaveKS2_YunjiOrderOccupy(DataTable dt)
        {
            // The rows of dt must supply order_id, bar_code, count and ksCustomer_ID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strB = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tName = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);

                    strB.Length = 0;
                    strB.AppendLine("INSERT INTO [KS2_YunjiOrderOccupy](order_id,bar_code,count,ksCustomer_ID)");
                    strB.AppendLine("SELECT order_id,bar_code,count,ksCustomer_ID");
                    strB.AppendLine("FROM [" + tName + "] A");
                    // Skips orders that are already recorded and orders that already exist as
                    // retail orders through EOrderID, so calling again with the same rows inserts
                    // nothing. Rows inside one dt are not checked against each other.
                    strB.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM KS2_YunjiOrderOccupy B WHERE B.order_id=A.order_id)");//没有保存过
                    strB.AppendLine("  AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrder C WHERE C.EOrderID=A.order_id)");//没有操作过的零售单

                    using (DbCommand command = db.GetSqlStringCommand(strB.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(SaveKS2_YunjiOrderOccupy)", ex, strB.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 减少占用库存
        /// </summary>
        /// <param name="dt">取消订单表</param>
        /// <returns></returns>
        public DataTable ReduceYunjiOrderOccupy(string KSCustomer_ID, DataTable dt)
        {
            // Expects dt to have Barcode and Quantity columns. It returns those rows after
            // subtracting the stock still held by this customer's recorded Yunji orders that have
            // not yet become retail orders.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strB = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tName = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    // Only a name is generated here; the SELECT ... INTO below creates the table.
                    string tNameGoodsCount = DatabaseService.NewTempTableName();//取消订单商品数

                    strB.Length = 0;
                    // Sums the held count per bar_code for this customer. For example, two pending
                    // orders holding bar_code A with counts 2 and 3 give Quantity 5.
                    strB.AppendLine("SELECT bar_code,SUM(count) AS Quantity");
                    strB.AppendLine("INTO [" + tNameGoodsCount + "]");
                    strB.AppendLine("FROM KS2_YunjiOrderOccupy A");
                    strB.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM KS2_RetailOrder B WHERE B.EOrderID=A.order_id)");//没有操作过的零售单
                    strB.AppendLine("  AND A.ksCustomer_ID=@KSCustomer_ID");
                    strB.AppendLine("GROUP BY bar_code");

                    using (DbCommand command = db.GetSqlStringCommand(strB.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        command.ExecuteNonQuery();
                    }

                    //修改有效订单需要的商品数
                    strB.Length = 0;
                    // Barcodes with no held stock keep their quantity. For example, Quantity 10
                    // with 5 held becomes 5, and 3 with 5 held becomes -2.
                    strB.AppendLine("UPDATE A SET A.Quantity=A.Quantity-B.Quantity");
                    strB.AppendLine("FROM [" + tName + "] A INNER JOIN [" + tNameGoodsCount + "] B ON A.Barcode=B.bar_code");
                    // The UPDATE returns no result set, so Tables[0] of the batch is this SELECT
                    // of the adjusted rows.
                    strB.AppendLine("SELECT * FROM [" + tName + "]");

                    using (DbCommand command = db.GetSqlStringCommand(strB.ToString()))
                    {
                        command.Connection = conn;
                        return db.ExecuteDataSet(command).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(SaveKS2_YunjiOrderOccupy)", ex, strB.ToString());
                throw ex;
            }
        }
        #endregion

        #region 自动还原订单相关
        /// <summary>
        /// 获取需要还原的订单
        /// </summary>
        /// <returns>需要还原的订单列表</returns>
        public DataTable GetNeedRestoreRetailOrder()
        {
            // Lists orders whose current receiver details differ from the last recorded snapshot
            // in KS2_ReceiverInfoLastRecord. Each row carries a fixed ProRemark text.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //零售订单是否独立面单 独立面单的话则 不因收件人信息变更而还原
                    strSql.Clear();
                    strSql.AppendLine("SELECT A.RetailOrderID,A.Warehouse_No,'因收货人信息修改需要自动还原订单' AS ProRemark");
                    strSql.AppendLine("FROM KS2_RetailOrder A");
                    strSql.AppendLine("INNER JOIN KS2_ReceiverInfoLastRecord B ON A.RetailOrderID=B.RetailOrderID ");
                    strSql.AppendLine("WHERE 1=1");
                    // Only orders with an OperatorStatusID strictly between 0 and 3 are
                    // considered.
                    strSql.AppendLine("AND A.OperatorStatusID>0");//推送成功/异常
                    strSql.AppendLine("AND A.OperatorStatusID<3");//未下发
                    strSql.AppendLine("AND ISNULL(A.IsSplit,0)=0");//未拆分
                    strSql.AppendLine("AND ISNULL(A.IsMerge,0)=0");//未合并
                    // ISNULL on both sides makes NULL and '' count as equal; a difference in any
                    // single listed field is enough to return the order. For example, ReceiverZip
                    // NULL against '' is not a change.
                    strSql.AppendLine("AND (   ISNULL(A.ReceiverName,'')<>ISNULL(B.ReceiverName,'') ");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverState,'')<>ISNULL(B.ReceiverState,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverCity,'')<>ISNULL(B.ReceiverCity,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverDistrict,'')<>ISNULL(B.ReceiverDistrict,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverAddress,'')<>ISNULL(B.ReceiverAddress,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverZip,'')<>ISNULL(B.ReceiverZip,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverMobile,'')<>ISNULL(B.ReceiverMobile,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverPhone,'')<>ISNULL(B.ReceiverPhone,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverNameStringIndex,'')<>ISNULL(B.ReceiverNameStringIndex,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverMobileStringIndex,'')<>ISNULL(B.ReceiverMobileStringIndex,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverPhoneStringIndex,'')<>ISNULL(B.ReceiverPhoneStringIndex,'')");
                    strSql.AppendLine("     OR ISNULL(A.ReceiverAddressStringIndex,'')<>ISNULL(B.ReceiverAddressStringIndex,'')");
                    strSql.AppendLine("    )");

                    using (DbCommand command = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        command.Connection = conn;
                        return db.ExecuteDataSet(command).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetNeedRestoreRetailOrder)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 解决锁表
        /// <summary>
        /// 更新零售订单字段(根据零售订单编号)
        /// </summary>
        /// <param name="retailOrderID">零售订单编号</param>
        /// <param name="fieldName">字段名</param>
        /// <param name="value">值</param>
        public void UpdateFieldByID(string retailOrderID, string fieldName, object value)
        {
            // Updates one column of one order without opening an explicit connection;
            // db.ExecuteNonQuery runs the command on its own.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();

            try
            {
                // Doubling ']' keeps the column name inside its brackets, and a null name becomes
                // empty. For example, "a]b" becomes "[a]]b]".
                string safeFieldName = (fieldName ?? string.Empty).Replace("]", "]]");
                strSql.Length = 0;
                strSql.AppendLine("UPDATE KS2_RetailOrder SET [" + safeFieldName + "] = @Value");
                strSql.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                using (DbCommand command = db.GetSqlStringCommand(strSql.ToString()))
                {
                    // Chooses the parameter type from the runtime type name. bool maps to Boolean,
                    // int maps to Single, and every other type, such as decimal or DateTime, is
                    // sent as AnsiString. A null value throws here, and that exception is logged
                    // and rethrown.
                    switch (value.GetType().ToString())
                    {
                        case "System.Boolean":
                            db.AddInParameter(command, "Value", System.Data.DbType.Boolean, value);
                            break;
                        case "System.Float":
                        case "System.Int32":
                            db.AddInParameter(command, "Value", System.Data.DbType.Single, value);
                            break;
                        default:
                            db.AddInParameter(command, "Value", System.Data.DbType.AnsiString, value);
                            break;
                    }
                    db.AddInParameter(command, "RetailOrderID", System.Data.DbType.AnsiString, retailOrderID);
                    db.ExecuteNonQuery(command);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(UpdateFieldByID)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取订单状态
        /// </summary>
        /// <param name="RetailOrderID">零售订单ID</param>
        /// <returns>订单状态</returns>
        public int GetOperatorStatusID(string RetailOrderID)
        {
            // Returns 0 when no order matches or when the status is NULL.
            int OperatorStatusID = 0;
            DbCommand command;

            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT TOP(1) A.OperatorStatusID ");
                    strSql.AppendLine(" FROM  KS2_RetailOrder A ");
                    strSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");

                    using (command = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        // ADO.NET CommandTimeout is measured in seconds.
                        command.CommandTimeout = 60000;
                        command.Connection = conn;
                        db.AddInParameter(command, "RetailOrderID", DbType.AnsiString, RetailOrderID);

                        object OperatorStatusIDObj = db.ExecuteScalar(command);
                        if (OperatorStatusIDObj != null && OperatorStatusIDObj != DBNull.Value)
                        {
                            // The scalar is parsed through its string form, so any numeric column
                            // type that prints as an integer is accepted.
                            OperatorStatusID = int.Parse(OperatorStatusIDObj.ToString());
                        }
                    }
                }

                return OperatorStatusID;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetOperatorStatusID)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 系统金蝶信息_发票列表
        /// <summary>
        /// 获取分拣单号
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <returns></returns>
        public string GetOrderSnNew(string RetailOrderID)
        {
            // Returns an empty string when no Sorting row exists or when OrderSnNew is NULL.
            string OrderSnNew = string.Empty;
            DbCommand command;

            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    // If several Sorting rows share the order ID, TOP(1) without ORDER BY returns
                    // whichever row the server reads first.
                    sbSql.AppendLine("SELECT TOP(1) A.OrderSnNew ");
                    sbSql.AppendLine(" FROM  Sorting A ");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");

                    using (command = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        command.CommandTimeout = 60000;
                        command.Connection = conn;
                        db.AddInParameter(command, "RetailOrderID", DbType.AnsiString, RetailOrderID);

                        object OrderSnNewObj = db.ExecuteScalar(command);
                        if (OrderSnNewObj != null && OrderSnNewObj != DBNull.Value)
                        {
                            OrderSnNew = OrderSnNewObj.ToString();
                        }
                    }
                }

                return OrderSnNew;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetOrderSnNew)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region 电子面单
        /// <summary>
        /// 根据订单获取快递单信息
        /// </summary>
        /// <param name="orderID"></param>
        /// <returns></returns>
        public DataTable GetExpressEBillByOrderID(string orderID)
        {
            string strSql = string.Empty;
            Database helper = DatabaseService.NewDatabase();
            try
            {
                // The order ID reaches the query only through the @RetailOrderID parameter bound
                // below.
                strSql = string.Format("SELECT * FROM KS2_ExpressEBill WHERE RetailOrderID=@RetailOrderID ", orderID);
                using (DbConnection conn = helper.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand Sqlcmd = helper.GetSqlStringCommand(strSql))
                    {
                        Sqlcmd.Connection = conn;
                        helper.AddInParameter(Sqlcmd, "RetailOrderID", DbType.AnsiString, orderID);
                        DataSet ds = helper.ExecuteDataSet(Sqlcmd);
                        // The table is renamed to KS2_ExpressEBill so callers can identify it by
                        // name; it stays a member of ds.
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                        return ds.Tables[0];

                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_ExpressEBill(GetExpressEBillByOrderID)", ex, strSql);
                throw ex;
            }
        }
        #endregion

    }
}
