/*
 * Helpers for importing a staged order batch into KS2_RetailOrder, by building SQL text in a
 * shared StringBuilder and running it on the caller's connection. GetNotExistsData and
 * GetExistsData split the staging rows in KS2_RetailOrderTemp for one KSCustomer_ID and Guids
 * batch into scratch tables: rows with no matching order, and rows that match an existing one.
 * FillNewIDToNotExistsData writes new order IDs into RetailOrderIDExists using the 0-based NoID
 * that GetNotExistsData assigned. RemoveExistsData prunes the new-order table again, and the
 * SignIntercept, ReleaseOccupancy and JITX-closing helpers act on the same scratch tables. Two
 * finders select orders ready for the next posting step. Each method resets `sb` before use, so a
 * catch block that logs `sb.ToString()` records the statement that was being run.
 */
using System;
using System.Text;
using Kingshop.Entity;

using System.Data.Common;
using System.Data;

using DatabaseExtend;

using CommonExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 查找建ny寻仓前置单（有包含退款中的订单，放到订单处理第二步）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        private DataTable FindJITXPostOrder(Database db, DbConnection conn, StringBuilder sb)
        {
            // The option is read outside the try block, so a failure here is not logged by this
            // method's catch. When the option is true, orders that have a '订单还原' remark log are
            // dropped from the result.
            bool isNotAutoPostRestore = _dalKS2_Options.GetOptionsData("KS2_NotAutoPostRestore").ConvertToBool();

            try
            {
                // The scratch table is created by the SELECT INTO below on `conn`, so every later
                // statement that reads it must use the same connection.
                string tbJSX = DatabaseService.NewTempTableName();

                #region 过滤寻仓前置单

                sb.Length = 0;
                // DISTINCT is needed because the inner join to KS2_RetailOrderGoods gives one row
                // per goods line. For example, an order with three goods lines yields three joined
                // rows, which collapse to one. An order with no goods lines is dropped entirely.
                sb.AppendLine("SELECT DISTINCT A.RetailOrderID,A.Warehouse_No, A.Customer_ID");
                sb.AppendLine(" INTO [" + tbJSX + "]");
                sb.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                sb.AppendLine("WHERE 1=1");
                sb.AppendLine("   AND A.OperatorStatusID = 0");
                sb.AppendLine("   AND A.OrderStatusID = 3");                
                sb.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                sb.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                sb.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                sb.AppendLine("   AND ISNULL(A.IsLock,0) <> 1");
                sb.AppendLine("   AND A.PlatformID=17");
                sb.AppendLine("   AND A.IsJitx=1");
                sb.AppendLine("   AND ISNULL(A.ForbiddingDelivery,0)=0");

                // This excludes any order that is the MergeRetailOrderID of another order whose
                // MergedCode is null or empty.
                sb.AppendLine("   AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder TA WITH(NOLOCK) WHERE A.RetailOrderID = TA.MergeRetailOrderID AND ISNULL(TA.MergedCode,'') = '')");

                //只能传入已匹配到商品的订单
                sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=A.RetailOrderID");
                // An order is rejected if even one of its goods lines lacks any of these five
                // attributes. ISNULL makes a NULL value count the same as an empty string.
                sb.AppendLine("                                             AND (ISNULL(CA.Goods_No,'') = ''"); 
                sb.AppendLine("                                              OR ISNULL(CA.ColorID,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Long,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Size,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.BarCode,'') = '')");
                sb.AppendLine("                   )");

                // These statements run without a transaction, so the scratch table and its
                // contents exist as soon as each statement completes.
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.ExecuteNonQuery();
                }
                #endregion

                #region 去除还原的订单

                if (isNotAutoPostRestore)
                {
                    sb.Length = 0;
                    // The restore filter runs after the selection, so the option can only shrink
                    // the candidate set, never add to it.
                    sb.AppendLine("DELETE [" + tbJSX + "] ");
                    sb.AppendLine(" FROM [" + tbJSX + "] A");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM KS2_RetailOrderRemarkLog CA ");
                    sb.AppendLine("                 WHERE CA.RetailOrderID = A.RetailOrderID AND CA.Remark = '订单还原')");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    }
                }

                #endregion

                sb.Length = 0;
                sb.AppendLine("SELECT * FROM [" + tbJSX + "]");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;

                    // Returns the first result table, with columns RetailOrderID, Warehouse_No and
                    // Customer_ID. When no order qualifies, the table is empty rather than null.
                    return db.ExecuteDataSet(dbCommand).Tables[0];
                }
            }
            catch (Exception ex)
            {
                // `sb` still holds the statement that was being run when the exception occurred.
                // `throw;` rethrows and keeps the original stack trace.
                Log.SaveLog("FindJITXPostOrder", ex,sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 查找建立自提发货单单（有包含退款中的订单，放到订单处理第二步）
        /// 必须排除如果商品信息缺失则不生一并单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        private string FindOwnPickPostOrder(Database db, DbConnection conn, StringBuilder sb)
        {
            try
            {
                // Unlike FindJITXPostOrder, this method returns only the scratch table name. The
                // caller reads the rows itself on the same connection.
                string tbOwn = DatabaseService.NewTempTableName();

                #region 过滤自提单

                sb.Length = 0;
                // DISTINCT collapses the per-goods-line rows from the inner join. This step also
                // keeps the pickup fields OwnPickCustomer_ID, OwnPickSiteName, OnlineArea_ID and
                // PlatformID for the next step.
                sb.AppendLine("SELECT DISTINCT A.RetailOrderID,A.OwnPickCustomer_ID,A.Customer_ID,A.KSCustomer_ID,A.OwnPickSiteName,A.OnlineArea_ID,A.PlatformID");
                sb.AppendLine(" INTO [" + tbOwn + "]");
                sb.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                sb.AppendLine("WHERE 1=1");
                sb.AppendLine("   AND A.OperatorStatusID = 0");
                sb.AppendLine("   AND A.OrderStatusID = 3");
                sb.AppendLine("   AND A.OrderType=2");
                sb.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                sb.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                sb.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                // Only four platform IDs qualify here. There are no IsLock or ForbiddingDelivery
                // filters, unlike the JITX query.
                sb.AppendLine("   AND (A.PlatformID=18 OR A.PlatformID=20 OR A.PlatformID=50 OR A.PlatformID=37)");
                sb.AppendLine("   AND A.OwnPickStatus=0");
                // This test is stricter than the JITX one: an order is excluded if any order names
                // it as MergeRetailOrderID, whatever that order's MergedCode is.
                sb.AppendLine("   AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder TA WITH(NOLOCK) WHERE A.RetailOrderID = TA.MergeRetailOrderID)");
                sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CA WHERE CA.RetailOrderID=A.RetailOrderID");
                sb.AppendLine("                                             AND (ISNULL(CA.Goods_No,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.ColorID,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Long,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.Size,'') = ''");
                sb.AppendLine("                                              OR ISNULL(CA.BarCode,'') = '')");
                sb.AppendLine("                   )");

                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.ExecuteNonQuery();
                }
                #endregion

                // The returned name refers to a table built on `conn`. It is only usable on that
                // connection.
                return tbOwn;
            }
            catch (Exception ex)
            {
                Log.SaveLog("FindOwnPickPostOrder", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 关闭寻仓订单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID"></param>
        private void UpdateOrderCloseJITXCancal(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID)
        {
            // Only JITX orders on platform 17 that still have OperatorStatusID 0 and OrderStatusID
            // 15, 16 or 17 are touched. After the update they no longer match, so a second call
            // changes nothing more. The command runs on `conn` without a transaction.
            sb.Clear();
            sb.AppendLine("UPDATE A");
            sb.AppendLine(" SET A.OperatorStatusID=6");
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND A.KSCustomer_ID=@KSCustomer_ID");
            sb.AppendLine(" AND A.PlatformID=17");
            sb.AppendLine(" AND A.IsJitx=1");
            sb.AppendLine(" AND A.OperatorStatusID=0");
            sb.AppendLine(" AND A.OrderStatusID IN (15,16,17)");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCommand.Connection = conn;

                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 刷新的时候 如果遇到订单遇冲突的情况 更新预占数 更新寻仓数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        private void ReleaseOccupancy(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            // Stays 0 unless the presence query below returns a value that converts to a number
            // above zero. Both later blocks depend on it.
            int jitxCount = 0;
            #region//计算非新增 是否有需要更新寻仓的数据

            sb.Clear();
            // This is a presence check, not a count. ExecuteScalar returns the first row's 1 when
            // any platform-17 staging order joins the passed table, regardless of how many rows
            // match.
            sb.AppendLine("SELECT 1 FROM KS2_RetailOrderTemp CA WITH(NOLOCK) INNER JOIN [" + tbNotExistsData + "] CB ON CA.RetailOrderID=CB.RetailOrderID WHERE CA.PlatformID=17 ");
            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCommand.Connection = conn;
                dbCommand.Transaction = trans;

                jitxCount = dbCommand.ExecuteScalar().ConvertToInt();
            }
            if (jitxCount > 0)
            {
                #region 插入预占数 日志

                // Before anything is changed, each affected PreOccupyUsableStock row is written to
                // the log. These rows are matched by EOrderID = OrderSn for platform-17 staging
                // orders in the passed table.
                string strPreOccupyUsableStockRow = string.Empty;
                sb.Clear();
                sb.AppendLine("SELECT a.BillID,a.OrderSn,b.IsJitx,a.IsEffective ");
                sb.AppendLine("   FROM PreOccupyUsableStock A ");
                sb.AppendLine("   INNER JOIN KS2_RetailOrderTemp B WITH(NOLOCK) ON B.EOrderID=A.OrderSn AND B.PlatformID=17");
                sb.AppendLine("   INNER JOIN " + tbNotExistsData + " N ON B.RetailOrderID = N.RetailOrderID");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.Transaction = trans;

                    var ds = db.ExecuteDataSet(dbCommand, trans);
                    // Each row adds a ", BillID:…,OrderSn:…,IsJitx:…,IsEffective:…" fragment. The
                    // result therefore starts with a separator.
                    foreach (DataRow dataRow in ds.Tables[0].Rows)
                        strPreOccupyUsableStockRow += string.Format(", BillID:{0},OrderSn:{1},IsJitx:{2},IsEffective:{3}"
                            , dataRow["BillID"].ConvertToString()
                            , dataRow["OrderSn"].ConvertToString()
                            , dataRow["IsJitx"].ConvertToString()
                            , dataRow["IsEffective"].ConvertToString()
                            );
                    if (!string.IsNullOrWhiteSpace(strPreOccupyUsableStockRow))
                    {
                        // Substring(2) strips the leading ", " from the first fragment. For
                        // example, ", BillID:1,OrderSn:2,…" becomes "BillID:1,OrderSn:2,…". This
                        // runs only when at least one row was appended.
                        strPreOccupyUsableStockRow = strPreOccupyUsableStockRow.Substring(2);
                        Log.SaveLog("KS2_RetailOrderProcess(ReleaseOccupancy)", "释放预占数PreOccupyUsableStock：" + strPreOccupyUsableStockRow);
                    }
                }

                string strJitXDeliveryOrder = string.Empty;
                sb.Clear();
                // StatusOld captures the delivery order's current Status so the log keeps the
                // value from before the update.
                sb.AppendLine("SELECT a.OrderSn, a.IsEffective, A.[Status] StatusOld ");
                sb.AppendLine(" FROM KS2_JitXDeliveryOrder A");
                sb.AppendLine("   INNER JOIN KS2_RetailOrderTemp B WITH(NOLOCK) ON B.EOrderID=A.OrderSn AND B.PlatformID=17");
                sb.AppendLine("   INNER JOIN " + tbNotExistsData + " N ON B.RetailOrderID = N.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.Transaction = trans;

                    var ds = db.ExecuteDataSet(dbCommand);
                    foreach (DataRow dataRow in ds.Tables[0].Rows)
                        strJitXDeliveryOrder += string.Format(", OrderSn:{0},IsEffective:{1},StatusOld:{2}"
                            , dataRow["OrderSn"].ConvertToString()
                            , dataRow["IsEffective"].ConvertToString()
                            , dataRow["StatusOld"].ConvertToString()
                            );
                    if (!string.IsNullOrWhiteSpace(strJitXDeliveryOrder))
                    {
                        // Strips the leading ", " in the same way as the PreOccupyUsableStock log
                        // line.
                        strJitXDeliveryOrder = strJitXDeliveryOrder.Substring(2);
                        Log.SaveLog("KS2_RetailOrderProcess(ReleaseOccupancy)", "释放寻仓数KS2_JitXDeliveryOrder：" + strJitXDeliveryOrder);
                    }
                }

                #endregion
            }
            #endregion

            // The updates come after both log queries, so the logged IsEffective and status values
            // are the ones from before the release.
            if (jitxCount > 0)
            {
                #region 更新预占数 更新寻仓数

                sb.Clear();
                // Two UPDATE statements are sent as one batch, with the same join. They set
                // IsEffective to 0 in KS2_JitXDeliveryOrder and in PreOccupyUsableStock for every
                // platform-17 staging order in the passed table, inside `trans`.
                sb.AppendLine("   UPDATE A");
                sb.AppendLine("      SET A.IsEffective=0");
                sb.AppendLine("   FROM KS2_JitXDeliveryOrder A ");
                sb.AppendLine("   INNER JOIN KS2_RetailOrderTemp B WITH(NOLOCK) ON B.EOrderID=A.OrderSn AND B.PlatformID=17");
                sb.AppendLine("   INNER JOIN " + tbNotExistsData + " N ON B.RetailOrderID = N.RetailOrderID");
                sb.AppendLine("   WHERE 1 = 1");
                sb.AppendLine("   UPDATE A");
                sb.AppendLine("      SET A.IsEffective=0");
                sb.AppendLine("   FROM PreOccupyUsableStock A ");
                sb.AppendLine("   INNER JOIN KS2_RetailOrderTemp B WITH(NOLOCK) ON B.EOrderID=A.OrderSn AND B.PlatformID=17");
                sb.AppendLine("   INNER JOIN " + tbNotExistsData + " N ON B.RetailOrderID = N.RetailOrderID");
                sb.AppendLine("   WHERE 1 = 1");
                using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCommand.Connection = conn;
                    dbCommand.Transaction = trans;

                    dbCommand.ExecuteNonQuery();
                }
                #endregion
            }          
        }

        /// <summary>
        /// Sets SignIntercept on existing orders that gained a refund in the incoming batch. Goods
        /// lines are matched to staging goods by EOrderGoodsID, limited to staging RetailOrderIDs
        /// listed in `tbExistsData`. It runs inside `trans`, and on failure it logs the SQL and
        /// rethrows.
        /// </summary>
        private void updateSignInterceptForUpdate(Database db, DbConnection conn, DbTransaction trans
            , StringBuilder sb, string tbExistsData)
        {
            try
            {
                sb.Clear();
                sb.AppendLine(" UPDATE r");
                sb.AppendLine(" SET r.SignIntercept=1");
                sb.AppendLine(" FROM KS2_RetailOrder r");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND EXISTS(");
                sb.AppendLine(" Select 1 ");
                sb.AppendLine("            FROM KS2_RetailOrderGoods a");
                sb.AppendLine("            INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.EOrderGoodsID = t.EOrderGoodsID");
                sb.AppendLine("            WHERE EXISTS (SELECT 1 FROM " + tbExistsData + " t1 WHERE t.RetailOrderID = t1.RetailOrderID)");
                sb.AppendLine("                   AND a.RetailOrderID=R.RetailOrderID");
                // An order is flagged only when the stored goods line has no refund or a CLOSED
                // one, and its staging counterpart has a status that is neither empty nor CLOSED.
                // For example, stored '' with incoming 'WAIT' flags the order. Stored 'WAIT' with
                // incoming 'WAIT' does not.
                sb.AppendLine("            AND (ISNULL(A.RefundStatus,'')=''");
                sb.AppendLine("                  OR ISNULL(A.RefundStatus,'')='CLOSED')");
                sb.AppendLine("            AND ISNULL(t.RefundStatus,'')<>''");
                sb.AppendLine("            AND ISNULL(t.RefundStatus,'')<>'CLOSED'");
                sb.AppendLine("                   ");
                sb.AppendLine("           )");
                // Orders whose OperatorStatusID is 3 or higher keep their flag unchanged. A NULL
                // status counts as 0.
                sb.AppendLine(" AND ISNULL(r.OperatorStatusID,0)<3");

                using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch(Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(updateSignInterceptForUpdate)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Sets SignIntercept on orders just created from the new-order table when any of their
        /// staging goods lines carries a refund status other than empty or CLOSED. It runs inside
        /// `trans`, logs the SQL on failure and rethrows.
        /// </summary>
        private void UpdateSignInterceptForInsert(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            try
            {
                //退款成功就不会生成订单了
                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.SignIntercept=1");
                sb.AppendLine(" FROM KS2_RetailOrder A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND EXISTS(");
                sb.AppendLine("          SELECT 1  ");
                sb.AppendLine("          FROM KS2_RetailOrderGoodsTemp ta WITH(NOLOCK)");
                // The order is found through RetailOrderIDExists, which holds the ID assigned by
                // FillNewIDToNotExistsData. It only matches once an order with that ID exists in
                // KS2_RetailOrder.
                sb.AppendLine("          INNER JOIN " + tbNotExistsData + " n ON ta.RetailOrderID = n.RetailOrderID AND n.RetailOrderIDExists=A.RetailOrderID");
                sb.AppendLine("          WHERE 1=1");
                sb.AppendLine("            AND ISNULL(ta.RefundStatus,'')<>''");
                sb.AppendLine("            AND ISNULL(ta.RefundStatus,'')<>'CLOSED'");
                sb.AppendLine("           )");
                sb.AppendLine(" AND ISNULL(A.OperatorStatusID,0)<3");

                using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(UpdateSignInterceptForInsert)", ex, sb.ToString());
                throw ex;
            }
         
        }

        /// <summary>
        /// 获取不存在的数据
        /// 说明：
        /// 1、不存在的数据是指：在订单表和订单临时表相比较，没有的数据就是不存在的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID">平台商家ID</param>
        /// <param name="guid">临时订单表的批次号</param>
        /// <returns></returns>
        private string GetNotExistsData(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID, string guid)
        {
            string tbNotExistsData = DatabaseService.NewTempTableName();

            sb.Length = 0;
            // NoID is ROW_NUMBER minus 1, so IDs run 0, 1, 2… in EOrderID order.
            // FillNewIDToNotExistsData uses it as each row's offset.
            sb.AppendLine("SELECT ROW_NUMBER() OVER(ORDER BY A.EOrderID ASC) - 1 AS NoID");
            // A NULL varchar(50) column is created here as a slot. FillNewIDToNotExistsData later
            // fills it with the new order ID.
            sb.AppendLine("    , CONVERT(varchar(50), null) AS RetailOrderIDExists");

            sb.AppendLine("    , A.RetailOrderID");
            sb.AppendLine("    , A.EOrderID");
            sb.AppendLine("    , A.Guids");

            // Customers on platform 33 or 2 take ReceiverMobileYJ. All others, including rows with
            // no matching KS2_Customer because of the LEFT JOIN, take ReceiverMobile.
            sb.AppendLine("    , CASE WHEN C.PlatformID=33 OR C.PlatformID=2 THEN A.ReceiverMobileYJ ELSE A.ReceiverMobile END ReceiverMobile");
            sb.AppendLine("    , A.ReceiverNameOriginal");
            sb.AppendLine("    , A.ReceiverAddressOriginal");
            sb.AppendLine("    , A.ReceiverMobileStringIndex ReceiverMobileStringIndexTemp");

            sb.AppendLine(" INTO " + tbNotExistsData);
            sb.AppendLine(" FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine(" LEFT JOIN KS2_Customer C ON C.KSCustomer_ID=A.KSCustomer_ID");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine(" AND A.Guids = @Guids");
            // `> ''` excludes both empty and NULL EOrderIDs, since a NULL comparison is not true.
            sb.AppendLine(" AND A.EOrderID > ''");
            // A row counts as new when no order on the customer's platform has the same EOrderID.
            // If the customer ID has no KS2_Customer row, the subquery yields NULL, nothing
            // matches, and every staged row counts as new.
            sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.PlatformID = (SELECT CB.PlatformID FROM KS2_Customer CB WHERE CB.KSCustomer_ID = @KSCustomer_ID) AND A.EOrderID = CA.EOrderID)");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(dbCommand, "Guids", DbType.AnsiString, guid);
                dbCommand.Connection = conn;

                dbCommand.ExecuteNonQuery();
            }

            sb.Clear();
            // Extension rows are added only for the new orders of platforms '36' and '44'. These
            // statements run on `conn` without a transaction.
            sb.AppendLine("INSERT INTO KS2_OnlineOrderExtension (EOrderID, IsSingle, IsTransfer, IsCP_Notify, IsAccept, IsPrint, IsConfirm");
            sb.AppendLine("                                       , EwaybillOrderCode");
            sb.AppendLine("                                     )");
            // IsSingle is 1 when the staged goods quantities sum to exactly 1. For platform '36',
            // one line of quantity 1 gives 1, while two lines of 1 give 2 and therefore 0. For
            // '44', the subquery's PlatformID = '36' test leaves no rows, SUM is NULL, and
            // IsSingle is 0.
            sb.AppendLine("SELECT a.EOrderID, (SELECT (CASE WHEN SUM(b.Quantity) = 1 THEN 1 ELSE 0 END) FROM KS2_RetailOrderGoodsTemp b WHERE a.RetailOrderID = b.RetailOrderID AND a.PlatformID = '36') IsSingle ");
            sb.AppendLine("        , 0 IsTransfer, 0 IsCP_Notify, 0 IsAccept, 0 IsPrint, 0 IsConfirm ");
            sb.AppendLine("        , a.EwaybillOrderCode ");
            sb.AppendLine("    FROM KS2_RetailOrderTemp a");
            sb.AppendLine("        INNER JOIN [" + tbNotExistsData + "] x ON a.EOrderID = x.EOrderID ");
            sb.AppendLine("    WHERE 1=1 ");
            sb.AppendLine("         AND a.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine("         AND a.Guids = @Guids");
            sb.AppendLine("         AND a.PlatformID IN ('36', '44') ");//36 苏宁，44 苏宁海外 
            // Skips EOrderIDs that already have an extension row, so repeating the import adds no
            // duplicates.
            sb.AppendLine("        AND NOT EXISTS (SELECT 1 FROM KS2_OnlineOrderExtension y WHERE a.EOrderID = y.EOrderID) ");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(dbCommand, "Guids", DbType.AnsiString, guid);
                dbCommand.Connection = conn;

                dbCommand.ExecuteNonQuery();
            }

            return tbNotExistsData;
        }



        /// <summary>
        /// 获取存在的数据
        /// 说明：
        /// 1、存在的数据是指：在订单表和订单临时表相比较，还有的数据就是存在的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID">平台商家ID</param>
        /// <param name="guid">临时订单表的批次号</param>
        /// <returns></returns>
        private string GetExistsData(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID, string guid)
        {
            // A fresh KS2_Options instance is created here. The option below is read per customer,
            // with false as the default.
            KS2_Options dalKS2_Options = new KS2_Options();

            string stbExistsData = DatabaseService.NewTempTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT B.RetailOrderID AS RetailOrderIDExists");
            sb.AppendLine("    , A.RetailOrderID");
            sb.AppendLine("    , A.EOrderID");
            sb.AppendLine("    , A.Guids");
            if (dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.高级更新操作状态, false))
            {
                // With the option on, IsManualUpdateReceiverInfo is 1 when the existing order's
                // log has a change to any of these receiver fields by an operator other than
                // 'TOOLSYSTEM' or one starting with '-auto-'. Otherwise it is 0.
                sb.AppendLine("    ,ISNULL((SELECT Top 1 1 FROM KS2_RetailOrderLog C WHERE C.RetailOrderID=B.RetailOrderID AND Operator<>'TOOLSYSTEM' AND Operator not like '-auto-%'  AND ItemName in ('ReceiverDistrict','ReceiverCity','ReceiverState','ReceiverAddress','ReceiverAddressEncrypt','ReceiverName','ReceiverMobile','ReceiverNameEncrypt','ReceiverMobileEncrypt','ReceiverPhone','ReceiverPhoneEncrypt')),0) AS IsManualUpdateReceiverInfo");
            }
            else
            {
                sb.AppendLine(",0 AS IsManualUpdateReceiverInfo");
            }
            sb.AppendLine(" INTO " + stbExistsData);
            sb.AppendLine(" FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            // Existing orders are matched by EOrderID and KSCustomer_ID, while GetNotExistsData
            // matches by platform. A staged EOrderID that exists only under another customer of
            // the same platform therefore appears in neither table.
            sb.AppendLine(" INNER JOIN KS2_RetailOrder B WITH(NOLOCK) ON A.EOrderID = B.EOrderID");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine(" AND B.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine(" AND A.Guids = @Guids");
            sb.AppendLine(" AND A.EOrderID > ''");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(dbCommand, "Guids", DbType.AnsiString, guid);
                dbCommand.Connection = conn;

                dbCommand.ExecuteNonQuery();
            }
            return stbExistsData;
        }

        /// <summary>
        /// 赋予全局唯一的新编号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="tbNotExistsData">不存在的数据表</param>
        private void FillNewIDToNotExistsData(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData)
        {
            sb.Length = 0;
            // The stored procedure returns the current maximum ID for RetailOrderID with prefix
            // 'O' and length 11. Running it in the same batch and transaction as the UPDATE makes
            // both use the same @maxBillId.
            sb.AppendLine("declare @maxBillId varchar(20)");
            sb.AppendLine("exec pn_GetMaxBillIdByCustomerID @preFix='O',@tableName='KS2_RetailOrder',@fieldName='RetailOrderID'");
            sb.AppendLine("                                  ,@Customer_ID='', @maxBillId=@maxBillId OUTPUT,@BillIDLen='11'");
            sb.AppendLine("UPDATE A");
            // Each row passes its own NoID to KS2_Get_MaxBillID, so three rows send offsets 0, 1
            // and 2 against the same @maxBillId.
            sb.AppendLine(" SET A.RetailOrderIDExists = dbo.KS2_Get_MaxBillID('O', @maxBillId, A.NoID)");
            sb.AppendLine(" FROM [" + tbNotExistsData + "] AS A");
            sb.AppendLine(" WHERE 1 = 1");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCommand.Connection = conn;
                dbCommand.Transaction = trans;
                dbCommand.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// 删除存在的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="tbNotExistsData"></param>
        /// <param name="ksCustomer_ID"></param>
        private void RemoveExistsData(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, string ksCustomer_ID)
        {
            sb.Length = 0;
            sb.AppendLine("DELETE");
            sb.AppendLine(" FROM [" + tbNotExistsData + "]");
            // This repeats GetNotExistsData's platform and EOrderID test inside `trans`. Rows
            // whose order has appeared in KS2_RetailOrder since the table was built are dropped.
            // Remaining rows keep their original NoID.
            sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.PlatformID = (SELECT CB.PlatformID FROM KS2_Customer CB WHERE CB.KSCustomer_ID = @KSCustomer_ID) AND [" + tbNotExistsData + "].EOrderID = CA.EOrderID)");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                dbCommand.Connection = conn;
                dbCommand.Transaction = trans;
                dbCommand.ExecuteNonQuery();
            }
        }
    }
}
