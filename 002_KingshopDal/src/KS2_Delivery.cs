/*
 * Reads and writes order delivery data for shipping work, all as SQL run against the order
 * database. The two order-list methods build a newly named table step by step on one open
 * connection: they select candidate orders, add more from a second source, fill missing EOrderID
 * values for merged orders, and then return only the rows that have an EOrderID. GetDeliveryData
 * takes a list of order IDs and returns two named tables, one of order details and one of merged
 * orders. Most other public methods pass their arguments to KS2_RetailOrderDelivery or
 * KS2_DeliverySplit, log any failure with Log.SaveLog and rethrow, while
 * InsertOrderStatusUploadLog returns 0 instead. ExecNeedUPVIP upgrades members one at a time, each
 * in its own transaction.
 */
using System;
using System.Text;
using System.Data;
using DatabaseExtend;
using System.Data.Common;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;

namespace Kingshop.Dal
{
    /// <summary>
    /// Holds no fields. Every method creates its own Database and connection, so one instance can
    /// serve any number of calls and nothing carries over between them.
    /// </summary>
    public class KS2_Delivery
    {
        #region 获取待发货订单

        /// <summary>
        /// 获取待发货订单列表
        /// </summary>
        /// <param name="dateBegin">发货开始时间</param>
        /// <param name="dateEnd">发货结束时间</param>
        /// <returns>返回待发货订单</returns>
        public DataSet GetAllRetailOrder(string ksCustomer_ID, DateTime dateBegin, DateTime dateEnd)
        {
            //生成数据库访问器对象
            Database db = DatabaseService.NewDatabase();
            //存储当前执行的SQL语句，便于在执行出错时向用户提供更多数据
            StringBuilder sbSQL = new StringBuilder();

            // The catch logs whatever is currently in sbSQL. Each step clears and refills the
            // builder before it runs, so the logged text is the statement of the step that failed.
            // It is empty if the failure came before the first statement was built.
            try
            {
                // Every statement below is given this same conn, and the later steps read the
                // table that the first step creates, so they must stay on this connection and run
                // in this order.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The name is spliced into each statement inside brackets rather than bound as
                    // a parameter, because SQL parameters carry values only and cannot name a
                    // table.
                    string tempTable = DatabaseService.NewTempTableName();
                    sbSQL.Length = 0;
                    // First step: SELECT ... INTO creates the table with RetailOrderID and
                    // EOrderID columns typed from KS2_RetailOrder. It fills it with this
                    // customer's orders that have a Delivery row with a non-empty DeliveryID and a
                    // non-empty ExpressNo. DISTINCT collapses an order that has several Delivery
                    // rows into one row.
                    sbSQL.AppendLine("SELECT DISTINCT A.RetailOrderID, A.EOrderID");
                    sbSQL.AppendLine("  INTO [" + tempTable + "]");
                    sbSQL.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sbSQL.AppendLine("  INNER JOIN Delivery B WITH(NOLOCK) ON A.RetailOrderID = B.RetailOrderID");
                    sbSQL.AppendLine(" WHERE A.OperatorStatusID = 5");
                    sbSQL.AppendLine("   AND A.OrderStatusID IN(2,3,4)"); //--1待发货、2正在备货、3正在配货、4已经配货、5确认发货、6确认签收
                    sbSQL.AppendLine("   AND ISNULL(A.IsOnlineDelivery,0) = 0"); // --线上发货标志，0线下发货，1线上发货
                    sbSQL.AppendLine("   AND A.PlatformID IN(1,2,20,23,24,25,26,29,17,18,30,31,32,33,35,36,37,38,39,40,41)");
                    // A column compared with > '' passes only when it is non-NULL and sorts after
                    // the empty string, so both NULL and '' are filtered out. The same test is
                    // used for ExpressNo, Customer_id and EOrderID throughout this file.
                    sbSQL.AppendLine("   AND B.DeliveryID > ''");
                    sbSQL.AppendLine("   AND A.ExpressNo > ''");
                    // The customer ID is bound below as an AnsiString parameter, so its value
                    // never becomes part of the SQL text.
                    sbSQL.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    //京东自营和极速达系统暂不做物流更新处理,当京东自营订单 且不是 极速达订单 则不获取
                    sbSQL.AppendLine("  AND (( A.PlatformID=17 AND A.IsJitx=1 ) OR ISNULL(A.PlatformID,0)<>17)");
                    // Each date condition appended here has a matching AddInParameter in the
                    // command block below. A condition added without its parameter would fail at
                    // execution with an undeclared variable, so keep the two in step.
                    if (dateBegin != null)
                    {
                        sbSQL.AppendLine("AND B.Delivery_Date >= @dateBegin");
                    }

                    if (dateEnd != null)
                    {
                        sbSQL.AppendLine(" AND B.Delivery_Date <= @dateEnd");
                    }
                    sbSQL.AppendLine("ORDER BY A.RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        if (dateBegin != null)
                        {
                            db.AddInParameter(cmd, "dateBegin", DbType.DateTime, dateBegin);
                        }
                        if (dateEnd != null)
                        {
                            db.AddInParameter(cmd, "dateEnd", DbType.DateTime, dateEnd);
                        }
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // Runs only for its effect: after this call the table exists for the steps
                        // that follow.
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    #region 面单作业后，无需打印面单订单

                    // Second step: adds orders that have a vn_Check row instead of a Delivery row.
                    // It tests A.Customer_id in place of B.DeliveryID, and the dates apply to
                    // VC.CheckDate. Because this is a plain INSERT, an order that meets both
                    // steps' conditions ends up in the table twice, and the DISTINCT in the final
                    // select removes the duplicate.
                    sbSQL.Length = 0;
                    // The column list must match what SELECT ... INTO created in the first step,
                    // so this step cannot run before it.
                    sbSQL.AppendLine("INSERT INTO [" + tempTable + "] (RetailOrderID, EOrderID)");
                    sbSQL.AppendLine("SELECT DISTINCT A.RetailOrderID, A.EOrderID");
                    sbSQL.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sbSQL.AppendLine("  INNER JOIN [vn_Check] VC WITH(NOLOCK) ON A.RetailOrderID=VC.RetailOrderID");
                    sbSQL.AppendLine(" WHERE A.OperatorStatusID = 5");
                    sbSQL.AppendLine("   AND A.OrderStatusID IN(2,3,4)"); //--1待发货、2正在备货、3正在配货、4已经配货、5确认发货、6确认签收
                    sbSQL.AppendLine("   AND ISNULL(A.IsOnlineDelivery,0) = 0"); // --线上发货标志，0线下发货，1线上发货
                    sbSQL.AppendLine("   AND A.PlatformID IN(1,2,20,23,24,25,26,29,17,18,30,31,32,33,35,36,37,38,39,40,41)");
                    sbSQL.AppendLine("   AND A.Customer_id > ''");
                    sbSQL.AppendLine("   AND A.ExpressNo > ''");
                    sbSQL.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    //京东自营和极速达系统暂不做物流更新处理,当京东自营订单 且不是 极速达订单 则不获取
                    sbSQL.AppendLine("  AND (( A.PlatformID=17 AND A.IsJitx=1 ) OR ISNULL(A.PlatformID,0)<>17)");
                    if (dateBegin != null)
                    {
                        sbSQL.AppendLine("AND VC.CheckDate >= @dateBegin");
                    }

                    if (dateEnd != null)
                    {
                        sbSQL.AppendLine(" AND VC.CheckDate <= @dateEnd");
                    }
                    sbSQL.AppendLine("ORDER BY A.RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        if (dateBegin != null)
                        {
                            db.AddInParameter(cmd, "dateBegin", DbType.DateTime, dateBegin);
                        }
                        if (dateEnd != null)
                        {
                            db.AddInParameter(cmd, "dateEnd", DbType.DateTime, dateEnd);
                        }
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                    #endregion

                    #region 更新主订单EOrderID

                    sbSQL.Length = 0;
                    // Third step: a table row whose EOrderID is empty or NULL, and which is the
                    // MergeRetailOrderID of at least one order with a non-empty EOrderID, gets its
                    // EOrderID from DBO.GetEOrderIDByRetailOrderID. Example: row (R1, '') plus an
                    // order R2 with MergeRetailOrderID R1 and EOrderID E2 is updated. A row (R3,
                    // '') with no such order keeps '' and is dropped by the final select.
                    sbSQL.AppendLine("UPDATE A SET A.EOrderID = DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID)");
                    sbSQL.AppendLine("  FROM [" + tempTable + "] A");
                    // The join can match several orders for one row. The SET value depends only on
                    // A.RetailOrderID, so every match writes the same value.
                    sbSQL.AppendLine("  INNER JOIN KS2_RetailOrder B WITH(NOLOCK) ON A.RetailOrderID = B.MergeRetailOrderID");
                    sbSQL.AppendLine(" WHERE 1 = 1");
                    sbSQL.AppendLine("     AND ISNULL(B.EOrderID,'')<>''");
                    sbSQL.AppendLine("     AND ISNULL(A.EOrderID,'')=''");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                    #endregion

                    //排除合并订单
                    sbSQL.Length = 0;
                    // Final step: returns only RetailOrderID values whose EOrderID is non-empty
                    // after the update. Orders that had no EOrderID and got none in the third step
                    // are left out. The result is one table with a single RetailOrderID column,
                    // and that table is empty when no order qualified.
                    sbSQL.AppendLine(" SELECT DISTINCT A.RetailOrderID");
                    sbSQL.AppendLine(" FROM [" + tempTable + "] A");
                    sbSQL.AppendLine(" WHERE 1 = 1");
                    sbSQL.AppendLine("   AND A.EOrderID > ''");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        // ExecuteDataSet loads the rows into memory, so returning from inside the
                        // using blocks is safe in effect. The command and the connection are
                        // disposed only after the data has been read.
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        return myDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                // throw; rethrows the original exception after it is logged, so callers still see
                // the failure.
                Log.SaveLog("KS2_Delivery(GetAllRetailOrder)", ex, sbSQL.ToString());
                throw;
            }
        }

        #region 支持多商家版

        /// <summary>
        /// Multi-merchant form of GetAllRetailOrder. Instead of one KSCustomer_ID it takes a table
        /// of merchants, and it returns the distinct KSCustomer_ID values that have at least one
        /// qualifying order with an EOrderID, rather than order IDs.
        /// </summary>
        public DataSet GetAllRetailOrderKSCustomer_ID(DataTable dtRetailOrderID, DateTime dateBegin, DateTime dateEnd)
        {
            //生成数据库访问器对象
            Database db = DatabaseService.NewDatabase();
            //存储当前执行的SQL语句，便于在执行出错时向用户提供更多数据
            StringBuilder sbSQL = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tempTable = DatabaseService.NewTempTableName();
                    // The incoming table is copied into a database table so the SQL can test
                    // membership with EXISTS. The filters read only its KSCustomer_ID column, so
                    // the passed table must carry a column with that name.
                    string mytemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);

                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT DISTINCT A.KSCustomer_ID, A.RetailOrderID, A.EOrderID");
                    sbSQL.AppendLine("  INTO [" + tempTable + "]");
                    sbSQL.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    //增加一个关联条件，过滤掉已经暂停服务的商家
                    sbSQL.AppendLine("  INNER JOIN Delivery B WITH(NOLOCK) ON A.RetailOrderID = B.RetailOrderID");
                    // Together with ISNULL(ksc.Status,0)<>1 below, this inner join drops merchants
                    // whose Status is 1. A NULL Status counts as 0 and is kept. Orders whose
                    // merchant has no KS2_Customer row are dropped as well.
                    sbSQL.AppendLine(" INNER JOIN KS2_Customer ksc WITH(NOLOCK) ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sbSQL.AppendLine(" WHERE A.OperatorStatusID = 5");
                    sbSQL.AppendLine(" AND ISNULL(ksc.Status,0)<>1 ");
                    sbSQL.AppendLine("   AND A.OrderStatusID IN(2,3,4)"); //--1待发货、2正在备货、3正在配货、4已经配货、5确认发货、6确认签收
                    sbSQL.AppendLine("   AND ISNULL(A.IsOnlineDelivery,0) = 0"); // --线上发货标志，0线下发货，1线上发货
                    sbSQL.AppendLine("   AND A.PlatformID IN(1,2,20,23,24,25,26,29,17,18,30,31,32,33,35,36,37,38,39,40,41)");
                    sbSQL.AppendLine("   AND B.DeliveryID > ''");
                    sbSQL.AppendLine("   AND A.ExpressNo > ''");
                    // EXISTS keeps each order once even when its merchant appears in several rows
                    // of the input table, so duplicate input rows do not multiply the result.
                    sbSQL.AppendLine("   AND EXISTS(Select 1 From [" + mytemp + "] ro WHERE ro.KSCustomer_ID=A.KSCustomer_ID)");
                    sbSQL.AppendLine("  AND (( A.PlatformID=17 AND A.IsJitx=1 ) OR ISNULL(A.PlatformID,0)<>17)");
                    if (dateBegin != null)
                    {
                        sbSQL.AppendLine("AND B.Delivery_Date >= @dateBegin");
                    }

                    if (dateEnd != null)
                    {
                        sbSQL.AppendLine(" AND B.Delivery_Date <= @dateEnd");
                    }

                    // No KSCustomer_ID parameter is bound here, because the merchant filter comes
                    // from the table built from dtRetailOrderID.
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        if (dateBegin != null)
                        {
                            db.AddInParameter(cmd, "dateBegin", DbType.DateTime, dateBegin);
                        }
                        if (dateEnd != null)
                        {
                            db.AddInParameter(cmd, "dateEnd", DbType.DateTime, dateEnd);
                        }
                        Tool.ExecuteNonQueryForLog(cmd);
                    }



                    sbSQL.Length = 0;
                    // Same second step as in GetAllRetailOrder, with KSCustomer_ID added as the
                    // first column so that the row matches the table created above.
                    sbSQL.AppendLine("INSERT INTO [" + tempTable + "] (KSCustomer_ID, RetailOrderID, EOrderID)");
                    sbSQL.AppendLine("SELECT DISTINCT A.KSCustomer_ID, A.RetailOrderID, A.EOrderID");
                    sbSQL.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sbSQL.AppendLine("  INNER JOIN [vn_Check] VC WITH(NOLOCK) ON A.RetailOrderID=VC.RetailOrderID");
                    //增加一个关联条件，过滤掉已经暂停服务的商家
                    sbSQL.AppendLine("  INNER JOIN KS2_Customer ksc WITH(NOLOCK) ON A.KSCustomer_ID =ksc.KSCustomer_ID");
                    sbSQL.AppendLine(" WHERE A.OperatorStatusID = 5");
                    sbSQL.AppendLine("   AND ISNULL(ksc.Status,0)<>1 ");
                    sbSQL.AppendLine("   AND A.OrderStatusID IN(2,3,4)"); //--1待发货、2正在备货、3正在配货、4已经配货、5确认发货、6确认签收
                    sbSQL.AppendLine("   AND ISNULL(A.IsOnlineDelivery,0) = 0"); // --线上发货标志，0线下发货，1线上发货
                    sbSQL.AppendLine("   AND A.PlatformID IN(1,2,20,23,24,25,26,29,17,18,30,31,32,33,35,36,37,38,39,40,41)");
                    sbSQL.AppendLine("   AND A.Customer_id > ''");
                    sbSQL.AppendLine("   AND A.ExpressNo > ''");
                    sbSQL.AppendLine("   AND EXISTS(Select 1 From [" + mytemp + "] ro WHERE ro.KSCustomer_ID=A.KSCustomer_ID)");
                    sbSQL.AppendLine("  AND (( A.PlatformID=17 AND A.IsJitx=1 ) OR ISNULL(A.PlatformID,0)<>17)");
                    if (dateBegin != null)
                    {
                        sbSQL.AppendLine("AND VC.CheckDate >= @dateBegin");
                    }

                    if (dateEnd != null)
                    {
                        sbSQL.AppendLine(" AND VC.CheckDate <= @dateEnd");
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        if (dateBegin != null)
                        {
                            db.AddInParameter(cmd, "dateBegin", DbType.DateTime, dateBegin);
                        }
                        if (dateEnd != null)
                        {
                            db.AddInParameter(cmd, "dateEnd", DbType.DateTime, dateEnd);
                        }

                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    #region 更新主订单EOrderID


                    sbSQL.Length = 0;
                    // Same merged-order EOrderID fill as in GetAllRetailOrder. It runs on the
                    // merchant-keyed table, and the KSCustomer_ID column is left untouched.
                    sbSQL.AppendLine("UPDATE A SET A.EOrderID = DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID)");
                    sbSQL.AppendLine("  FROM [" + tempTable + "] A");
                    sbSQL.AppendLine("  INNER JOIN KS2_RetailOrder B WITH(NOLOCK) ON A.RetailOrderID = B.MergeRetailOrderID");
                    sbSQL.AppendLine(" WHERE 1 = 1");
                    sbSQL.AppendLine("     AND ISNULL(B.EOrderID,'')<>''");
                    sbSQL.AppendLine("     AND ISNULL(A.EOrderID,'')=''");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                    #endregion

                    //排除合并订单
                    sbSQL.Length = 0;
                    // Returns merchants, not orders: a merchant appears once if any of its rows
                    // has a non-empty EOrderID. Example: merchant M with rows R1 (E1) and R2 ('')
                    // yields one row, M. A merchant whose rows all stay empty yields none.
                    sbSQL.AppendLine(" SELECT DISTINCT A.KSCustomer_ID");
                    sbSQL.AppendLine(" FROM [" + tempTable + "] A");
                    sbSQL.AppendLine(" WHERE 1 = 1");
                    sbSQL.AppendLine("   AND A.EOrderID > ''");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        return myDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the SQL of the failing step under this method's name and rethrows.
                Log.SaveLog("KS2_Delivery(GetAllRetailOrderKSCustomer_ID)", ex, sbSQL.ToString());
                throw;
            }
        }

        #endregion
        #endregion

        #region 整合商品发货单数据

        /// <summary>
        /// 整合订单发货单数据
        /// </summary>
        /// <param name="dsRetailOrderId"></param>
        /// <returns></returns>
        public DataSet GetDeliveryData(DataSet dsRetailOrderId)
        {

            // cmd is declared once and reassigned by each using block below, and each block still
            // disposes the command it created.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            try
            {
                // The result DataSet is created outside the connection scope, so it and its copied
                // tables outlive the connection's disposal.
                DataSet ds = new DataSet();
                //创建数据库连接
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //订单队列转成临时表
                    string tempTableRetailOrderID = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrderId.Tables[0]);
                    // Builds a clustered index on RetailOrderID in the new table before the EXISTS
                    // lookups below search it.
                    Tool.CreateClusteredIndex(db, conn, sbSQL, tempTableRetailOrderID, "RetailOrderID");

                    sbSQL.Length = 0;
                    // Builds one row per listed order still at OrderStatusID 4 or lower, combining
                    // order fields, sender details from KS2_Customer and carrier details. EOrderID
                    // comes from dbo.GetEOrderIDByRetailOrderID rather than the order's own
                    // column, and LogisticsID is the PlatformCode of the carrier for that
                    // platform, not the KS2_Logistics key. NULLs are filled with defaults: Package
                    // 1, IsFx 0, PaymentTypeID 2, CodPaymentAmount 0 and IsManual 0.
                    sbSQL.AppendLine("SELECT a.RetailOrderID,a.KSCustomer_ID,dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,C.PlatformCode AS LogisticsID,a.ExpressNo,ISNULL(a.Package,1) Package");
                    sbSQL.AppendLine("      ,kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    // Receiver state, city, district and address are concatenated with no
                    // separator into a single ReceiverAddress column.
                    sbSQL.AppendLine("      ,a.ReceiverName,A.ReceiverState+A.ReceiverCity+A.ReceiverDistrict+A.ReceiverAddress ReceiverAddress");
                    sbSQL.AppendLine("      ,a.ReceiverMobile,a.ReceiverPhone,a.Heavy,B.LogisticsName,B.Phone ");
                    sbSQL.AppendLine("      ,isnull(a.IsFx,0) IsFx,isnull(a.PaymentTypeID,2) PaymentTypeID,isnull(a.CodPaymentAmount,0) CodPaymentAmount");
                    sbSQL.AppendLine("      ,a.SplitRetailOrderID, A.IsJitx, A.MergedSn");
                    sbSQL.AppendLine("      , A.PlatformID, A.OrderType, A.DeliveryMode, ISNULL(A.IsManual, 0) IsManual");
                    sbSQL.AppendLine("FROM KS2_RetailOrder a");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer kc ON a.KSCustomer_ID=kc.KSCustomer_ID");
                    // The inner joins drop an order that lacks a KS2_Customer or KS2_Logistics
                    // row. The left join keeps the order and leaves LogisticsID NULL when
                    // KS2_LogisticsAdd has no row for that carrier and platform.
                    sbSQL.AppendLine("INNER JOIN KS2_Logistics B ON A.LogisticsID=B.LogisticsID");
                    sbSQL.AppendLine("LEFT JOIN KS2_LogisticsAdd C ON C.LogisticsID=B.LogisticsID AND C.PlatformID=a.PlatformID");
                    sbSQL.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tempTableRetailOrderID + "] WHERE RetailOrderID = A.RetailOrderID) ");
                    //小于打包出库的
                    sbSQL.AppendLine(" AND a.OrderStatusID <= 4");
                    using (cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        DataTable dtOrder = db.ExecuteDataSet(cmd).Tables[0];
                        dtOrder.TableName = "dtOrder";
                        // Copy() is needed because a DataTable can belong to only one DataSet, and
                        // dtOrder already belongs to the one returned by ExecuteDataSet. Callers
                        // find the table by the name dtOrder.
                        ds.Tables.Add(dtOrder.Copy());
                    }

                    sbSQL.Length = 0;
                    // Second table: the EOrderID of every order merged into one of the listed
                    // orders, found through MergeRetailOrderID and limited to OrderStatusID 3 or
                    // lower, one level below the first query's limit. A listed order with no
                    // merged orders adds no rows here.
                    sbSQL.AppendLine("SELECT A.EOrderID,A.MergeRetailOrderID  FROM KS2_RetailOrder A");
                    sbSQL.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + tempTableRetailOrderID + "] WHERE RetailOrderID = A.MergeRetailOrderID) ");
                    sbSQL.AppendLine(" AND A.OrderStatusID <= 3");
                    using (cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        DataTable dtMerge = db.ExecuteDataSet(cmd).Tables[0];
                        dtMerge.TableName = "dtMerge";
                        // Added under the name dtMerge. When nothing matched, the table is still
                        // present with zero rows, so callers can look it up by name without
                        // checking that it exists.
                        ds.Tables.Add(dtMerge.Copy());
                    }
                }

                //返回数据集
                return ds;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryData)", ex, sbSQL.ToString());
                // Logs the SQL of the step that failed and rethrows.
                throw ex;
            }
        }
        #endregion
        /// <summary>
        /// Sets one order to OrderStatusID 5 and OperatorStatusID 1 through the NewDal update
        /// method, which takes its fields as a JSON string. By the status list in this file's
        /// comments, 5 is 确认发货.
        /// </summary>
        public void UpdataOrderStatusByRetailOrderID(string RetailOrderID)
        {
            try
            {
                // The anonymous object exists only to supply property names and values as JSON
                // keys. WHERE_RetailOrderID carries the order ID to the update call, and
                // "SystemTool" and two nulls are passed as the remaining arguments.
                object jsonObj = new
                {
                    OrderStatusID = 5,
                    OperatorStatusID = 1,
                    WHERE_RetailOrderID = RetailOrderID
                };
                Torvoza.Kingshop.NewDal.KS2_RetailOrder orderDal = new Torvoza.Kingshop.NewDal.KS2_RetailOrder();
                orderDal.DynamicUpdateRetailOrderByRetailOrderId(jsonObj.ToJson(), "SystemTool", null, null);
            }
            catch (SqlMsgException sqlEx)
            {
                // SqlMsgException carries the SQL that failed in its sql field, so this catch logs
                // that text. It must stay before the general catch, which would otherwise take
                // every exception first and make this one unreachable.
                Log.SaveLog("KS2_Delivery(UpdataOrderStatusByRetailOrderID)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged without SQL text and rethrown.
                Log.SaveLog("KS2_Delivery(UpdataOrderStatusByRetailOrderID)", ex);
                throw ex;
            }
        }
        #region GetDeliverySplit
        /// <summary>
        /// 根据订单获取拆分表
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public DataSet GetDeliverySplit(string RetailOrderID, string EOrderID)
        {
            try
            {
                KS2_DeliverySplit dalDeliverySplit = new KS2_DeliverySplit();
                // Passes both IDs through and returns the DataSet unchanged; this method adds only
                // the logging around the call.
                return dalDeliverySplit.GetDeliverySplit(RetailOrderID, EOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetDeliverySplit)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetDeliverySplit)", ex);
                throw;
            }
        }
        #endregion


        #region GetEOrderGoodsIDByRetailOrderID
        /// <summary>
        /// 通过订单获取EOrderGoodsID
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID)
        {
            // The two-argument form always asks for the split variant by passing isSplit as true.
            return GetEOrderGoodsIDByRetailOrderID(RetailOrderID, EOrderID, true);
        }
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID, bool isSplit)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // isSplit is forwarded unchanged, and the string result is returned as is.
                return dalKS2_RetailOrderDelivery.GetEOrderGoodsIDByRetailOrderID(RetailOrderID, EOrderID, isSplit);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetEOrderGoodsIDByRetailOrderID)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetEOrderGoodsIDByRetailOrderID)", ex);
                throw ex;
            }
        }

        #endregion
        #region GetEOrderGoodsIDByRetailOrderID

        /// <summary>
        /// This overload reads the database directly: it returns the order's goods rows that also
        /// have a KS2_SortingTemp row, matched on AutoID = KBAutoID and the same order. Goods
        /// without a sorting row are absent, so an order with no sorting rows yields an empty
        /// table.
        /// </summary>
        public DataSet GetEOrderGoodsIDByRetailOrderID(string retailOrderID)
        {
            Database db = DatabaseService.NewDatabase();//生成数据库访问器对象
            StringBuilder sbSQL = new StringBuilder();//存储当前执行的SQL语句，便于在执行出错时向用户提供更多数据

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT A.RetailOrderID,A.EOrderGoodsID ");
                    sbSQL.AppendLine("FROM KS2_RetailOrderGoods A");
                    sbSQL.AppendLine("INNER JOIN KS2_SortingTemp B ON A.AutoID = B.KBAutoID AND A.RetailOrderID = B.RetailOrderID");
                    sbSQL.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        // Bound as an AnsiString parameter, so the order ID is never spliced into
                        // the SQL.
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        return myDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetEOrderGoodsIDByRetailOrderID)", ex, sbSQL.ToString());
                throw ex;
            }
        }

        #endregion

        #region UpdateDeliveryNum

        /// <summary>
        /// 更新订单独发券数量
        /// </summary>
        /// <param name="dtDeliveryNum"></param>
        public void UpdateDeliveryNum(DataTable dtDeliveryNum)
        {
            try
            {
                KS2_DeliverySplit dalDeliverySplit = new KS2_DeliverySplit();
                // The table is handed over as is; no check of its rows, or for null, is made here.
                dalDeliverySplit.UpdateDeliveryNum(dtDeliveryNum);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(UpdateDeliveryNum)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(UpdateDeliveryNum)", ex);
                throw;
            }
        }
        #endregion

        #region GetDeliveryFeature
        /// <summary>
        /// 通过订单得到中台的是否独发单或者是一般订单的信息
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet GetDeliveryFeature(string retailOrderID)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Returns the inner DataSet unchanged. Failures are logged, with the SQL when it
                // is available, and rethrown.
                return dalKS2_RetailOrderDelivery.GetDeliveryFeature(retailOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryFeature)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryFeature)", ex);
                throw;
            }
        }
        #endregion

        #region InsertOrderStatusUploadLog
        /// <summary>
        /// 更新订单状态时日志
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <param name="isSucceed"></param>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        public int InsertOrderStatusUploadLog(string eOrderID, bool isSucceed, string request, string response)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Unlike the other pass-through methods, both catch blocks below only log. A
                // failed log write therefore never reaches the caller, and the method falls
                // through to return 0.
                return dalKS2_RetailOrderDelivery.InsertOrderStatusUploadLog(eOrderID, isSucceed, request, response);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(InsertOrderStatusUploadLog)", sqlEx, sqlEx.sql);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(InsertOrderStatusUploadLog)", ex);
            }
            // Reached only after a caught failure. A caller cannot tell this 0 apart from a 0
            // returned by the inner call.
            return 0;
        }
        #endregion


        #region GetGoodsByRetailOrderIDAndEOrderID
        /// <summary>
        /// 通过订单获取该订单商品信息
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string RetailOrderID, string EOrderID)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Passes both IDs through and returns the goods DataSet unchanged.
                return dalKS2_RetailOrderDelivery.GetGoodsByRetailOrderIDAndEOrderID(RetailOrderID, EOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetGoodsByRetailOrderIDAndEOrderID)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetGoodsByRetailOrderIDAndEOrderID)", ex);
                throw ex;
            }
        }
        #endregion

        #region 拆分订单数据整合
        /// <summary>
        /// 通过订单得到订单是否深拆
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <returns></returns>
        public int GetIsNotDeliverySplitRetailOrderByRetailOrderID(string RetailOrderID)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Returns the inner integer unchanged. No meaning is assigned to its values here.
                return dalKS2_RetailOrderDelivery.GetIsNotDeliverySplitRetailOrderByRetailOrderID(RetailOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetIsNotDeliverySplitRetailOrderByRetailOrderID)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetIsNotDeliverySplitRetailOrderByRetailOrderID)", ex);
                throw ex;
            }
        }
        #endregion


        #region GetJITXDeliveryInfo
        /// <summary>
        /// 获取京东自营订单中台商品的京东商品编号，供发京东使用
        /// </summary>
        /// <param name="strRetailOrderID"></param>
        /// <returns></returns>
        public DataTable GetJITXDeliveryInfo(string strRetailOrderID)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Returns the inner DataTable as is and adds only the logging around the call.
                return dalKS2_RetailOrderDelivery.GetJITXDeliveryInfo(strRetailOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetJITXDeliveryInfo)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetJITXDeliveryInfo)", ex);
                throw ex;
            }
        }
        #endregion

        #region 获取iTMS订单上传商品信息
        public DataSet GetDeliveryGoods(string strRetailOrderID)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // Forwards the order ID and returns the DataSet unchanged; failures are logged and
                // rethrown.
                return dalKS2_RetailOrderDelivery.GetDeliveryGoods(strRetailOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryGoods)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryGoods)", ex);
                throw ex;
            }
        }
        #endregion

        #region VIP升级
        /// <summary>
        /// 近三个月有积分记录的会员自动升级VIP等级
        /// </summary>
        public void ExecNeedUPVIP()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder(500);

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // With no qualifying members, dt has zero rows, the loop below is skipped and
                    // the method returns without writing anything.
                    DataTable dt = null;

                    #region 获取满足VIP升级的会员
                    sbSQL.Clear();
                    // Selects every CustomerVIP row that has at least one KS2_RetailOrderIntegral
                    // record with an InputTime inside the last three months.
                    sbSQL.AppendLine("SELECT *");
                    sbSQL.AppendLine("FROM CustomerVIP A");
                    sbSQL.AppendLine("WHERE 1=1");
                    sbSQL.AppendLine("AND EXISTS(SELECT 1 FROM KS2_RetailOrderIntegral CA");
                    sbSQL.AppendLine("                    WHERE 1=1");
                    sbSQL.AppendLine("\t\t\t\t\tAND A.VIP=CA.VIP");
                    // Style 23 turns GETDATE() into a date-only yyyy-mm-dd string, so the cutoff
                    // is midnight of the day three calendar months back, and InputTime must be
                    // strictly after it. DATEADD clamps to month end: run on the 31st, when the
                    // month three back has 30 days, it gives a cutoff of the 30th at 00:00.
                    sbSQL.AppendLine("\t\t\t\t\tAND CA.InputTime>DATEADD(MONTH,-3,convert(varchar(50),GETDATE(),23))");   //最近三个月
                    sbSQL.AppendLine("           )");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        dt = db.ExecuteDataSet(cmd).Tables[0];
                    }
                    #endregion

                    #region VIP升级
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Rows with a blank or NULL VIP are skipped before any transaction
                            // starts.
                            string strVIP = CommonExtend.ConvertService.ConvertToString(dr["VIP"]);
                            if (String.IsNullOrWhiteSpace(strVIP))
                            {
                                continue;
                            }

                            string strOldGrade = "";
                            string strNewGrade = "";

                            #region 升级前VIP等级
                            // The old grade is read before the transaction begins, on the
                            // connection alone. The later commands all set cmd.Transaction because
                            // they run while the transaction is open.
                            sbSQL.Clear();
                            sbSQL.AppendLine("SELECT VipGrade FROM CustomerVip WHERE Vip=@Vip");
                            using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                            {
                                db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVIP);
                                cmd.Connection = conn;
                                strOldGrade = CommonExtend.ConvertService.ConvertToString(cmd.ExecuteScalar());
                            }
                            #endregion

                            #region VIP升级
                            // One transaction per member: p_VipUp, the re-read and both inserts
                            // commit together, so a grade change is never saved without its change
                            // record and its log row.
                            DbTransaction transaction = conn.BeginTransaction();
                            try
                            {
                                using (DbCommand cmd = db.GetStoredProcCommand("p_VipUp"))
                                {
                                    db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVIP);
                                    cmd.Connection = conn;
                                    cmd.Transaction = transaction;
                                    cmd.ExecuteNonQuery();
                                }

                                #region 升级后VIP等级
                                sbSQL.Clear();
                                sbSQL.AppendLine("SELECT VipGrade FROM CustomerVip WHERE Vip=@Vip");
                                using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                                {
                                    db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVIP);
                                    cmd.Connection = conn;
                                    cmd.Transaction = transaction;
                                    // Read inside the same transaction, so it sees the grade that
                                    // p_VipUp has just written but not yet committed.
                                    strNewGrade = CommonExtend.ConvertService.ConvertToString(cmd.ExecuteScalar());
                                }
                                #endregion

                                // Grades are compared as strings. When p_VipUp leaves the grade
                                // unchanged, nothing is recorded and the transaction is still
                                // committed.
                                if (strOldGrade != strNewGrade)
                                {
                                    #region 保存VIP等级调整明细
                                    sbSQL.Clear();
                                    // Stores the old and new grade with the current server time,
                                    // an empty CheckID and 自动 as the remark.
                                    sbSQL.AppendLine("INSERT VipGradeChangeList (Vip ,OldVipGrade ,NewVipGrade ,ChangeDate ,CheckID ,Remark)");
                                    sbSQL.AppendLine("VALUES(@Vip,@OldVipGrade,@NewVipGrade,GETDATE(),'','自动')");
                                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                                    {
                                        db.AddInParameter(cmd, "Vip", DbType.AnsiString, strVIP);
                                        db.AddInParameter(cmd, "OldVipGrade", DbType.AnsiString, strOldGrade);
                                        db.AddInParameter(cmd, "NewVipGrade", DbType.AnsiString, strNewGrade);
                                        db.AddInParameter(cmd, "retailOrderID", DbType.AnsiString, "");
                                        cmd.Connection = conn;
                                        cmd.Transaction = transaction;
                                        cmd.ExecuteNonQuery();
                                    }
                                    #endregion
                                    #region 记录日志
                                    sbSQL.Clear();
                                    // Adds a SysLog row with fixed client and user values and the
                                    // VIP as the log text.
                                    sbSQL.AppendLine("INSERT SysLog (LogTime ,ClientHost ,UserNo ,ModuleName ,Action ,Remark ,F1 ,F2)");
                                    sbSQL.AppendLine("VALUES(GETDATE(),@Customer_ID,@UserNo,'销售','VIP升级',@Log,'Delivery',@retailOrderID)");
                                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                                    {
                                        db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, "StockSyncTool");
                                        db.AddInParameter(cmd, "UserNo", DbType.AnsiString, "ToolSystem");
                                        db.AddInParameter(cmd, "Log", DbType.AnsiString, strVIP);
                                        db.AddInParameter(cmd, "retailOrderID", DbType.AnsiString, "");
                                        cmd.Connection = conn;
                                        cmd.Transaction = transaction;
                                        cmd.ExecuteNonQuery();
                                    }
                                    #endregion
                                }

                                transaction.Commit();
                                // Clearing the reference after Commit keeps the catch below from
                                // calling Rollback on a transaction that has already been
                                // committed.
                                transaction = null;
                            }
                            catch (Exception ex)
                            {
                                // A failure rolls back only this member's changes and rethrows,
                                // which ends the loop: members processed earlier stay committed,
                                // and later ones are not tried.
                                if (transaction != null)
                                {
                                    transaction.Rollback();
                                }
                                throw ex;
                            }
                            #endregion
                        }
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Logs the last statement built, which is the one for the member whose processing
                // failed.
                Log.SaveLog("KS2_RetailOrder(GetNeedUPVIP)", ex, sbSQL.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetCentralDeliveryGoodsInfoByRetailOrderID
        /// <summary>
        /// 通过订单获取要发货的已经经过秒杀审核的商品信息和秒杀审核不通过但商家不愿意退款的商品信息
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID)
        {
            // The three-argument form is called with IsAutoRemoveUnqualified set to false, so this
            // form keeps unqualified goods.
            return GetCentralDeliveryGoodsInfoByRetailOrderID(RetailOrderID, EOrderID, false);
        }
        /// <summary>
        /// 通过订单获取要发货的已经经过秒杀审核的商品信息和秒杀审核不通过但商家不愿意退款的商品信息
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <param name="IsAutoRemoveUnqualified">是否自动移除不合格商品</param>
        /// <returns></returns>
        public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID, bool IsAutoRemoveUnqualified)
        {
            try
            {
                KS2_RetailOrderDelivery dalRetailOrderDelivery = new KS2_RetailOrderDelivery();
                // All three arguments are forwarded and the DataSet is returned unchanged.
                return dalRetailOrderDelivery.GetCentralDeliveryGoodsInfoByRetailOrderID(RetailOrderID, EOrderID, IsAutoRemoveUnqualified);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetCentralDeliveryGoodsInfoByRetailOrderID)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetCentralDeliveryGoodsInfoByRetailOrderID)", ex);
                throw ex;
            }
        }
        #endregion


        #region SaveDeliverySplitYouZan
        /// <summary>
        /// 保存有赞订单拆单信息
        /// </summary>
        /// <param name="dtDeliverySplit"></param>
        public void SaveDeliverySplitYouZan(DataTable dtDeliverySplit)
        {
            try
            {
                KS2_DeliverySplit dalDeliverySplit = new KS2_DeliverySplit();
                // The table is passed through untouched. SQL errors are logged with their
                // statement text and rethrown.
                dalDeliverySplit.SaveDeliverySplitYouZan(dtDeliverySplit);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(SaveDeliverySplitYouZan)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(SaveDeliverySplitYouZan)", ex);
                throw;
            }
        }
        #endregion

        #region ExcludeHasDeliveryEOrderGoodsID  有赞
        /// <summary>
        /// 根据已保存的订单拆单表数据进行排除已处理的商品数量，得到最新的未处理的商品信息
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public DataTable ExcludeHasDeliveryEOrderGoodsID(DataTable dt, string EOrderID)
        {
            try
            {
                KS2_DeliverySplit dalDeliverySplit = new KS2_DeliverySplit();
                // Returns the DataTable produced from dt and EOrderID as is; no filtering happens
                // in this method.
                return dalDeliverySplit.ExcludeHasDeliveryEOrderGoodsID(dt, EOrderID);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(ExcludeHasDeliveryEOrderGoodsID)", sqlEx, sqlEx.sql);
                throw;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(ExcludeHasDeliveryEOrderGoodsID)", ex);
                throw;
            }
        }
        #endregion

        #region 通过RetailOrderID返回收获单
        /// <summary>
        /// 通过RetailOrderID返回收获单
        /// </summary>
        /// <param name="retailOrderID">零售单号</param>
        /// <returns></returns>
        public DataSet SelectDeliveryByID(string retailOrderID)
        {
            Database db = DatabaseService.NewDatabase();//生成数据库访问器对象
            StringBuilder sbSQL = new StringBuilder();//存储当前执行的SQL语句，便于在执行出错时向用户提供更多数据

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSQL.Length = 0;
                    // Reads one order's status, type, merchant and EOrderID fields by its
                    // RetailOrderID.
                    sbSQL.AppendLine("SELECT A.RetailOrderID, A.IsFx, A.OrderStatusID, A.SplitRetailOrderID, A.PaymentTypeID, A.OrderType,A.ActivityID,A.KSCustomer_ID,A.EOrderID");
                    sbSQL.AppendLine(" FROM KS2_RetailOrder A");
                    sbSQL.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        // Renamed KS2_RetailOrder so callers can look the table up by name. With
                        // no matching order the table is still present, with zero rows.
                        myDataSet.Tables[0].TableName = "KS2_RetailOrder";
                        return myDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(SelectDeliveryByID)", ex, sbSQL.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetDeliveryInfoByOrderID
        /// <summary>
        /// 订单ID获取物流信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetDeliveryInfoByOrderID(string retailOrderID, string eorderID, int platformID)
        {
            // The four-argument form is called with isIncludeCurrent set to true, so the order
            // itself is included.
            return GetDeliveryInfoByOrderID(retailOrderID, eorderID, platformID, true);
        }
        /// <summary>
        /// 订单ID获取物流信息
        /// </summary>
        /// <param name="isIncludeCurrent">是否包含自己</param>
        /// <returns></returns>
        public DataTable GetDeliveryInfoByOrderID(string retailOrderID, string eorderID, int platformID, bool isIncludeCurrent)
        {
            try
            {
                KS2_RetailOrderDelivery dalKS2_RetailOrderDelivery = new KS2_RetailOrderDelivery();
                // All four arguments are forwarded, and the DataTable is returned unchanged.
                return dalKS2_RetailOrderDelivery.GetDeliveryInfoByOrderID(retailOrderID, eorderID, platformID, isIncludeCurrent);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryInfoByOrderID)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Delivery(GetDeliveryInfoByOrderID)", ex);
                throw ex;
            }
        }

        #endregion

        #region CheckOfflineRefunseStatus
        /// <summary>
        /// 检查订单是否存在已进入中台（或已指定发货商家）且退款申请为等待卖家同意或退款成功的商品
        /// </summary>
        /// <returns></returns>
        public static bool CheckOfflineRefunseStatus(string strRetailOrderID)
        {
            // Static, unlike the other methods, so it can be called without creating an instance.
            StringBuilder sbSQL = new StringBuilder();
            //生成数据库访问器对象
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string strTempFlowTable = DatabaseService.NewTempTableName(); //临时流程表
                    sbSQL.Clear();
                    // Returns the order row only if at least one of its goods rows passes both
                    // tests. First, the goods row has a KS2_SortingTemp entry for this order, or
                    // the order's Customer_id is non-empty. Second, its RefundStatus is exactly
                    // WAIT_SELLER_AGREE or SUCCESS. Example: goods with SUCCESS on an order whose
                    // Customer_id is set gives true. The same goods on an order with an empty
                    // Customer_id and no sorting entry gives false.
                    sbSQL.AppendLine("SELECT A.RetailOrderID");
                    sbSQL.AppendLine("FROM KS2_RetailOrder A");
                    sbSQL.AppendLine("WHERE 1=1");
                    sbSQL.AppendLine("AND A.RetailOrderID=@RetailOrderID");
                    sbSQL.AppendLine("AND EXISTS(");
                    sbSQL.AppendLine("SELECT 1 FROM KS2_RetailOrderGoods CA ");
                    sbSQL.AppendLine("        WHERE A.RetailOrderID=CA.RetailOrderID ");
                    sbSQL.AppendLine("       AND ((EXISTS(SELECT 1 FROM KS2_SortingTemp KT WHERE KT.RetailOrderID=A.RetailOrderID AND KT.KBAutoID=CA.AutoID)");
                    sbSQL.AppendLine("              OR ISNULL(A.Customer_id,'')<>'')      ");
                    sbSQL.AppendLine("\t\t  AND ((ISNULL(CA.RefundStatus,'') ='WAIT_SELLER_AGREE')");
                    sbSQL.AppendLine("\t\t   OR ISNULL(CA.RefundStatus,'') ='SUCCESS'))");
                    sbSQL.AppendLine("\t\t  )");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                        // Any returned row means at least one goods row matched, so the answer is
                        // true.
                        if (dt.Rows.Count > 0)
                        {
                            return true;
                        }
                    }
                }
                // Reached when the query found nothing, which includes the case where the order
                // does not exist at all.
                return false;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(CheckOfflineRefunseStatus)", ex, sbSQL.ToString());
                throw ex;
            }
        }
        #endregion
    }

}
