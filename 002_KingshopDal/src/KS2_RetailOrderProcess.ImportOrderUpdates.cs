/*
 * Carries imported order updates from temp tables into stored retail orders and fills derived
 * order fields. Refund data on order lines is merged from the goods temp table in two passes:
 * first by line ID, then by barcode for lines that have no line ID. Each pass writes a log row
 * before it changes a status. Other methods assign logistics companies in the order temp table,
 * fill logistics product codes, mark orders whose non-gift lines are all refunded, clear temp rows
 * by batch key, and hand orders with a changed mobile to a background VIP routine. Most methods
 * take the caller's Database, open connection and a shared StringBuilder, which each one clears
 * before building its SQL; DeleteTempData and UpdateOrderCloseOperatorStatusByRetailOrderId open
 * their own connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using DatabaseExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using CommonExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// Runs up to five statements on the caller's connection and transaction, so they commit or
        /// roll back with the caller's other work. tbExistsData is a table name spliced directly
        /// into the SQL. It must have RetailOrderID, and for the barcode pass also
        /// RetailOrderIDExists, which links the temp order to the stored order. Only stored orders
        /// with OrderStatusID of at least 2 are touched.
        /// </summary>
        private void UpdateRetailOrderGoods(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb,
            string tbExistsData, bool IsExistGoodsType)
        {
            // The log must be written before the update below. It selects lines whose stored
            // RefundStatus differs from the temp one, and after the update the two would be equal,
            // so nothing would be logged. NULL statuses are compared and shown as empty text.
            sb.Clear();
            //记录退单变更日志
            sb.AppendLine(" INSERT KS2_RetailOrderQuantityLog(AutoID,RetailOrderID, Goods_No, WebGoodsName, ColorID, Long, Size, Barcode, Quantity, Remark, Operator, ModifyTime)");
            sb.AppendLine(" SELECT newID() AS ID,A.RetailOrderID,A.Goods_No,A.WebGoodsName,A.ColorID,A.Long,A.Size,A.BarCode,A.Quantity");
            // The doubled quotes inside the literal become single quote characters, so the remark
            // shows the old and new status wrapped in quotes.
            sb.AppendLine(" ,'退款状态发生变更,旧值:'''+ISNULL(A.RefundStatus,'')+''' 新值:'''+ISNULL(t.RefundStatus,'')+'''','ToolSystem',GETDATE()");
            sb.AppendLine(" FROM KS2_RetailOrderGoods a");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.EOrderGoodsID = t.EOrderGoodsID");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder a1 WITH(NOLOCK) ON a.RetailOrderID = a1.RetailOrderID");
            sb.AppendLine(" INNER JOIN " + tbExistsData + " t1 ON t.RetailOrderID = t1.RetailOrderID");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" AND A1.OrderStatusID >= 2");
            sb.AppendLine(" And A1.PlatformID<>27");
            sb.AppendLine(" AND ISNULL(A.EOrderGoodsID,'')<>''");
            sb.AppendLine(" AND ISNULL(A.RefundStatus,'')<>ISNULL(T.RefundStatus,'')");
            using (DbCommand commandLog = db.GetSqlStringCommand(sb.ToString()))
            {
                commandLog.Connection = conn;
                commandLog.Transaction = trans;
                commandLog.ExecuteNonQuery();
            }
            //修改退款状态
            sb.Length = 0;
            // Unlike the log step, this update has no status-difference filter, so every matched
            // line is rewritten. RefundStatus always takes the temp value, even NULL. The other
            // fields keep the stored value when the temp value is NULL, empty or 0. For example, a
            // stored RefundAmount of 15 stays 15 when the temp value is 0 and becomes 20 when it
            // is 20. This pass therefore cannot clear those fields.
            sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET RefundStatus=t.RefundStatus");
            sb.AppendLine("                            ,RefundID=CASE WHEN ISNULL(t.RefundID,'')='' THEN A.RefundID ELSE t.RefundID END");
            sb.AppendLine("                            ,RefundAmount=CASE WHEN ISNULL(t.RefundAmount,0)=0 THEN A.RefundAmount ELSE t.RefundAmount END");
            sb.AppendLine("                            ,RefundApplyTime=CASE WHEN t.RefundApplyTime IS NULL THEN A.RefundApplyTime ELSE t.RefundApplyTime END");
            sb.AppendLine("                            ,RefundReason=CASE WHEN ISNULL(t.RefundReason,'')='' THEN A.RefundReason ELSE t.RefundReason END");
            sb.AppendLine("                            ,HasGoodsReturn=CASE WHEN ISNULL(t.HasGoodsReturn,0)=0 THEN A.HasGoodsReturn ELSE t.HasGoodsReturn END");
            sb.AppendLine("                            ,ReturnExpressNo=CASE WHEN ISNULL(t.ReturnExpressNo,'')='' THEN A.ReturnExpressNo ELSE T.ReturnExpressNo END");
            sb.AppendLine("                            ,ReturnLogisticsName=CASE WHEN ISNULL(t.ReturnLogisticsName,'')='' THEN A.ReturnLogisticsName ELSE T.ReturnLogisticsName END");
            sb.AppendLine("                            ,ReturnPostFee=CASE WHEN ISNULL(t.ReturnPostFee,0)=0 THEN A.ReturnPostFee ELSE t.ReturnPostFee END");
            sb.AppendLine(" FROM KS2_RetailOrderGoods a");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.EOrderGoodsID = t.EOrderGoodsID");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder a1 WITH(NOLOCK) ON a.RetailOrderID = a1.RetailOrderID");
            sb.AppendLine(" INNER JOIN " + tbExistsData + " t1 ON t.RetailOrderID = t1.RetailOrderID");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" AND A1.OrderStatusID >= 2");
            sb.AppendLine(" And A1.PlatformID<>27");
            sb.AppendLine(" AND ISNULL(A.EOrderGoodsID,'')<>''");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                command.Transaction = trans;
                command.ExecuteNonQuery();
            }

            //微店无订单明细ID，使用条码匹配
            sb.Clear();
            //记录退单变更日志
            sb.AppendLine(" INSERT KS2_RetailOrderQuantityLog(AutoID,RetailOrderID, Goods_No, WebGoodsName, ColorID, Long, Size, Barcode, Quantity, Remark, Operator, ModifyTime)");
            sb.AppendLine(" SELECT newID() AS ID,A.RetailOrderID,A.Goods_No,A.WebGoodsName,A.ColorID,A.Long,A.Size,A.BarCode,A.Quantity");
            sb.AppendLine(" ,'退款状态发生变更,旧值:'''+ISNULL(A.RefundStatus,'')+''' 新值:'''+ISNULL(t.RefundStatus,'')+'''','ToolSystem',GETDATE()");
            sb.AppendLine(" FROM KS2_RetailOrderGoods a");
            // Lines are matched by BarCode. The t1 join must link both the temp order and the
            // stored order, which keeps matches inside one order pair. Only platform 2 lines with
            // an empty EOrderGoodsID qualify, the opposite of the first pass's line-ID condition.
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.BarCode = t.BarCode");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder a1 WITH(NOLOCK) ON a.RetailOrderID = a1.RetailOrderID");
            sb.AppendLine(" INNER JOIN " + tbExistsData + " t1 ON t.RetailOrderID = t1.RetailOrderID AND A1.RetailOrderID = T1.RetailOrderIDExists");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" AND A1.OrderStatusID >= 2");
            sb.AppendLine(" And A1.PlatformID=2");
            sb.AppendLine(" AND ISNULL(A.RefundStatus,'')<>ISNULL(T.RefundStatus,'')");
            sb.AppendLine(" AND ISNULL(A.EOrderGoodsID,'')=''");
            using (DbCommand commandLog = db.GetSqlStringCommand(sb.ToString()))
            {
                commandLog.Connection = conn;
                commandLog.Transaction = trans;
                commandLog.ExecuteNonQuery();
            }
            //修改退款状态
            sb.Length = 0;
            // The barcode pass copies only RefundStatus; refund amount, reason and return details
            // stay as they are.
            sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET RefundStatus=t.RefundStatus");
            sb.AppendLine(" FROM KS2_RetailOrderGoods a");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.BarCode = t.BarCode");
            sb.AppendLine(" INNER JOIN KS2_RetailOrder a1 WITH(NOLOCK) ON a.RetailOrderID = a1.RetailOrderID");
            sb.AppendLine(" INNER JOIN " + tbExistsData + " t1 ON t.RetailOrderID = t1.RetailOrderID AND A1.RetailOrderID = T1.RetailOrderIDExists");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" AND A1.OrderStatusID >= 2");
            sb.AppendLine(" And A1.PlatformID=2");
            sb.AppendLine(" AND ISNULL(A.EOrderGoodsID,'')=''");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                command.Transaction = trans;
                command.ExecuteNonQuery();
            }

            // Runs last, after the merge above, so for the lines it matches it overrides the
            // keep-if-zero rule: RefundAmount takes the temp value as it is, 0 and NULL included.
            // A line must match on both EOrderGoodsID and BarCode, have a non-empty temp barcode
            // and have temp GoodsType 1.
            if (IsExistGoodsType)
            { 
                sb.Length = 0;
                sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET RefundAmount=t.RefundAmount");
                sb.AppendLine(" FROM KS2_RetailOrderGoods a");
                sb.AppendLine(" INNER JOIN KS2_RetailOrderGoodsTemp t WITH(NOLOCK) ON a.EOrderGoodsID = t.EOrderGoodsID AND A.BarCode = T.BarCode");
                sb.AppendLine(" INNER JOIN KS2_RetailOrder a1 WITH(NOLOCK) ON a.RetailOrderID = a1.RetailOrderID");
                sb.AppendLine(" INNER JOIN " + tbExistsData + " t1 ON t.RetailOrderID = t1.RetailOrderID");
                sb.AppendLine(" WHERE 1 = 1");
                sb.AppendLine(" AND A1.OrderStatusID >= 2");
                sb.AppendLine(" And A1.PlatformID<>27");
                sb.AppendLine(" AND ISNULL(A.EOrderGoodsID,'')<>''");
                sb.AppendLine(" AND ISNULL(T.BarCode,'')<>''");
                sb.AppendLine(" AND ISNULL(T.GoodsType,0)=1");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = trans;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes every row carrying the given batch key from the three temp tables, as one batch
        /// on a fresh connection. No transaction is used, so the delete does not roll back with the
        /// import work. A key with no rows deletes nothing.
        /// </summary>
        private void DeleteTempData(string guid)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sb.Length = 0;
                sb.AppendLine("Delete [KS2_RetailOrderPromotionTemp] where Guids=@Guids");
                sb.AppendLine("Delete [KS2_RetailOrderGoodsTemp] where Guids=@Guids");
                sb.AppendLine("Delete [KS2_RetailOrderTemp] where Guids=@Guids");
                using (DbCommand commandDeleteTemp = db.GetSqlStringCommand(sb.ToString()))
                {
                    // The three statements share this single non-Unicode parameter value.
                    db.AddInParameter(commandDeleteTemp, "Guids", DbType.AnsiString, guid);
                    commandDeleteTemp.Connection = conn;
                    commandDeleteTemp.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 为订单配送物流列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbTemp"></param>
        /// <param name="KSCustomer_ID"></param>
        private void UpdatePromotionLogisticsID(Database db, DbConnection conn, StringBuilder sb,
            string tbTemp, string KSCustomer_ID)
        {
            // Without the promotion setting table only the promotion rule is skipped; the province
            // and region rules that do not use that table still run.
            sb.Length = 0;
            // The promotion rule picks a logistics company when the order's payment amount and
            // order date both fall inside one setting's ranges for the same customer. BETWEEN
            // includes both ends, so an amount of 200 matches a range of 100 to 200. Only orders
            // listed in tbTemp are affected.
            if (Tool.ExistsTable("KS2_PromotionExpressSetting"))
            {
                sb.AppendLine("UPDATE A");
                sb.AppendLine("   SET A.LogisticsID = C.NewLogisticsID");
                sb.AppendLine("  FROM KS2_RetailOrderTemp A");
                sb.AppendLine(" INNER JOIN [" + tbTemp + "] B ON B.RetailOrderID = A.RetailOrderID");
                sb.AppendLine(" INNER JOIN KS2_PromotionExpressSetting C ON A.KSCustomer_ID = C.KSCustomer_ID");
                sb.AppendLine(" WHERE A.PaymentAmount BETWEEN C.StartAmount AND C.EndAmount");
                sb.AppendLine("   AND A.RetailOrderDate BETWEEN C.StartTime AND C.EndTime");
                // PaymentTypeID 1 is excluded here and by every later rule; NULL counts as 0 and
                // is included.
                sb.AppendLine("   AND ISNULL(A.PaymentTypeID,0)<>1");
                sb.AppendLine();
            }
            //确定适合下单的物流公司
            //如收件地址:广东深圳 配送物流支持范围必须包含 广东
            //如收件地址:北京北京 配送物流支持范围必须包含 北京
            sb.AppendLine("UPDATE A");
            // All statements go into one batch, so when several rules match an order the last one
            // wins. The region rules (when enabled) override this province rule, which overrides
            // the promotion rule. This rule and the region rules do not join tbTemp, so they reach
            // every non-excluded row of KS2_RetailOrderTemp.
            sb.AppendLine("   SET A.LogisticsID = T.LogisticsID");
            sb.AppendLine("  FROM KS2_RetailOrderTemp A");
            // Province and recipient state match as substrings in either direction; for example,
            // 'AB' and 'ABC' match each other. An empty ReceiverState gives the pattern '%%',
            // which matches every province row, and with several matches the row applied is not
            // defined. A NULL state matches none and keeps the earlier value.
            sb.AppendLine("  INNER JOIN KS2_LogisticsProvince T ON (A.ReceiverState LIKE '%'+T.Province+'%' OR T.Province LIKE '%'+A.ReceiverState+'%')  ");
            // Province rows are limited to the platform of the customer given as @KSCustomer_ID,
            // the only parameter used in the batch.
            sb.Append("INNER JOIN KS2_Customer C ON C.KSCustomer_ID=@KSCustomer_ID AND T.PlatformID=C.PlatformID \n");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("   AND ISNULL(A.PaymentTypeID,0)<>1");
            sb.AppendLine();
            // The two region statements are added only when this option is on for the customer.
            if (new KS2_Options().IsOptionsTrue(KSCustomer_ID, EOptionsKey.IsExpressByRegion))
            {
                //根据地区物流设置配送
                sb.AppendLine("UPDATE A");
                sb.AppendLine("   SET A.LogisticsID = B.LogisticsID ");
                sb.AppendLine("  FROM KS2_RetailOrderTemp A");
                // The specific rule removes fixed suffix characters from the setting's province,
                // city and region before substring matching. A setting written with or without a
                // suffix therefore still matches. Settings with any of the three values empty or
                // NULL are skipped.
                sb.AppendLine(" INNER JOIN KS2_ExpressCompanySetting B ON A.ReceiverState LIKE  '%'+REPLACE(REPLACE(B.Province,'省',''),'市','')+'%'  ");
                sb.AppendLine(" AND A.ReceiverCity LIKE '%'+REPLACE(B.City,'市','')+'%' AND A.ReceiverDistrict LIKE  '%'+REPLACE(REPLACE(B.Region,'区',''),'县','')+'%'");
                sb.AppendLine(" WHERE B.Province IS NOT NULL  AND B.Province<> '' AND B.City IS NOT NULL  AND B.City<>'' AND B.Region IS NOT NULL AND B.Region<>''");
                sb.AppendLine("   AND ISNULL(A.PaymentTypeID,0)<>1");
                // The wildcard rule runs after the specific one. A City equal to the fixed
                // wildcard literal matches any city in the province. A matching city with Region
                // equal to that literal matches any district. Where both rules match an order, the
                // wildcard setting's LogisticsID is the one that remains.
                sb.AppendLine("UPDATE A");
                sb.AppendLine("SET A.LogisticsID = B.LogisticsID ");
                sb.AppendLine("  FROM KS2_RetailOrderTemp A");
                sb.AppendLine(" INNER JOIN KS2_ExpressCompanySetting B ON A.ReceiverState LIKE  '%'+REPLACE(REPLACE(B.Province,'省',''),'市','')+'%'  ");
                sb.AppendLine(" AND (B.City='全部' OR (A.ReceiverCity LIKE '%'+REPLACE(B.City,'市','')+'%' AND B.Region='全部')) ");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND ISNULL(A.PaymentTypeID,0)<>1");
            }
            // No transaction is set, so these updates take effect outside any caller transaction.
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Picks rows in tbNotExistsData whose ReceiverMobile differs from
        /// ReceiverMobileStringIndexTemp; a NULL index counts as empty, and a NULL mobile never
        /// qualifies. The stored order ID is returned under the column name RetailOrderID, which is
        /// the table the VIP routine receives.
        /// </summary>
        private void GenerateVIP(Database db, DbConnection conn, StringBuilder sb, string tbNotExistsData, string ksCustomer_ID)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT A.RetailOrderIDExists AS RetailOrderID,A.ReceiverMobile,A.ReceiverNameOriginal,A.ReceiverAddressOriginal,A.ReceiverMobileStringIndexTemp ReceiverMobileStringIndex");
            sb.AppendLine(" FROM [" + tbNotExistsData + "] A");
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(" AND A.ReceiverMobile <> ISNULL(A.ReceiverMobileStringIndexTemp,'')");
            DataTable dt = new DataTable();
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                dt = db.ExecuteDataSet(command).Tables[0];
            }
            // When no row qualifies, no background work is started.
            if (dt.Rows.Count > 0)
            {
                //异步进行 生成vip
                GenerateVipInfoAndUpdateRetailOrderDelegate ss = new GenerateVipInfoAndUpdateRetailOrderDelegate(GenerateVipInfoAndUpdateRetailOrderThread);
                // BeginInvoke runs the routine on a thread-pool thread and returns at once. No
                // callback is given and EndInvoke is never called, so this method neither waits
                // for the result nor sees it. The routine therefore has to catch its own
                // exceptions.
                ss.BeginInvoke(dt, ksCustomer_ID, null, null);
            }
        }

        /// <summary>
        /// 更新订单关闭状态
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        private void UpdateOrderCloseOperatorStatus(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID)
        {
            // Runs without a transaction. An exception at any step is logged and not rethrown, and
            // the effects of earlier steps remain.
            try
            {
                // The name must be new: the first statement creates the table with SELECT INTO,
                // and the insert that follows relies on that table existing.
                string tbTemp = DatabaseService.NewTempTableName();

                sb.Length = 0;
                // For each order, GoodsCount is the number of non-gift lines and RefundCount is
                // the number of non-gift lines whose RefundStatus is exactly 'SUCCESS'. Candidates
                // are this customer's orders with OperatorStatusID 0 whose EOrderID appears
                // anywhere in KS2_RetailOrderTemp. An order whose lines are all gifts produces no
                // row.
                sb.AppendLine("SELECT A.RetailOrderID,COUNT(1) AS GoodsCount,(SELECT COUNT(1)");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tFROM KS2_RetailOrder CA");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tINNER JOIN KS2_RetailOrderGoods CB ON CA.RetailOrderID  = CB.RetailOrderID");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tWHERE CA.RetailOrderID = A.RetailOrderID AND ISNULL(CB.IsGiftGoods,0) = 0");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tAND ISNULL(CB.RefundStatus,'') = 'SUCCESS') AS RefundCount");
                sb.AppendLine("INTO [" + tbTemp + "]");
                sb.AppendLine("FROM KS2_RetailOrder A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID  = B.RetailOrderID");
                sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("AND EXISTS (SELECT 1 FROM KS2_RetailOrderTemp CA WHERE CA.EOrderID = A.EOrderID)");
                sb.AppendLine("AND A.OperatorStatusID = 0");
                sb.AppendLine("AND ISNULL(B.IsGiftGoods,0) = 0");
                sb.AppendLine("GROUP BY A.RetailOrderID");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    command.ExecuteNonQuery();
                }

                //合并单订单操作
                sb.Length = 0;
                // Adds orders that other orders were merged into: an order qualifies when some
                // order naming it in MergeRetailOrderID has its EOrderID in the temp table. An
                // order meeting both conditions gets two identical rows, and the update below sets
                // the same value either way.
                sb.AppendLine("INSERT INTO [" + tbTemp + "] (RetailOrderID, GoodsCount, RefundCount)");
                sb.AppendLine("SELECT A.RetailOrderID,COUNT(1) AS GoodsCount,(SELECT COUNT(1)");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tFROM KS2_RetailOrder CA");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tINNER JOIN KS2_RetailOrderGoods CB ON CA.RetailOrderID  = CB.RetailOrderID");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tWHERE CA.RetailOrderID = A.RetailOrderID AND ISNULL(CB.IsGiftGoods,0) = 0");
                sb.AppendLine("\t\t\t\t\t\t\t\t\tAND ISNULL(CB.RefundStatus,'') = 'SUCCESS') AS RefundCount");
                sb.AppendLine("FROM KS2_RetailOrder A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID  = B.RetailOrderID");
                sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("AND EXISTS (SELECT 1 FROM KS2_RetailOrder RO WHERE A.RetailOrderID = RO.MergeRetailOrderID AND EXISTS(SELECT 1 FROM KS2_RetailOrderTemp CA WHERE CA.EOrderID = RO.EOrderID))");
                sb.AppendLine("AND A.OperatorStatusID = 0");
                sb.AppendLine("AND ISNULL(B.IsGiftGoods,0) = 0");
                sb.AppendLine("GROUP BY A.RetailOrderID");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    command.ExecuteNonQuery();
                }

                sb.Length = 0;
                // An order is set to 6 only when every non-gift line is refunded: 3 lines with 3
                // 'SUCCESS' are updated, while 3 lines with 2 stay unchanged. The stored status is
                // checked again, so only orders still at 0 change.
                sb.AppendLine("UPDATE KS2_RetailOrder");
                sb.AppendLine("SET OperatorStatusID = 6");
                sb.AppendLine("FROM [" + tbTemp + "] A");
                sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                sb.AppendLine("WHERE A.GoodsCount = A.RefundCount");
                sb.AppendLine("AND B.OperatorStatusID = 0");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(UpdateOrderCloseOperatorStatus)", ex);
            }
        }

        /// <summary>
        /// 根据订单Id,更新订单关闭状态
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        public void UpdateOrderCloseOperatorStatusByRetailOrderId(string ksCustomer_ID, DataTable dtOrder)
        {
            // Applies the same closing rule as UpdateOrderCloseOperatorStatus, but to an explicit
            // set of orders, on its own connection, without a transaction and without the
            // merged-order step. dtOrder must have a RetailOrderID column, because the index and
            // the EXISTS filter both use it. Exceptions are logged and not rethrown, so callers
            // get no sign of failure.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOrder);
                    //加索引,优化速度
                    sb.Length = 0;
                    // The index name is built from the temp table name, so each call gets an index
                    // name that matches its own table.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tbTemp + " ON [" + tbTemp + "](RetailOrderID)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        Tool.ExecuteNonQueryForLog(command);
                    }

                    string tbStatusTemp = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,COUNT(1) AS GoodsCount,(SELECT COUNT(1)");
                    sb.AppendLine("\t\t\t\t\t\t\t\t\tFROM KS2_RetailOrder CA");
                    sb.AppendLine("\t\t\t\t\t\t\t\t\tINNER JOIN KS2_RetailOrderGoods CB ON CA.RetailOrderID  = CB.RetailOrderID");
                    sb.AppendLine("\t\t\t\t\t\t\t\t\tWHERE CA.RetailOrderID = A.RetailOrderID AND ISNULL(CB.IsGiftGoods,0) = 0");
                    sb.AppendLine("\t\t\t\t\t\t\t\t\tAND ISNULL(CB.RefundStatus,'') = 'SUCCESS') AS RefundCount");
                    sb.AppendLine("INTO [" + tbStatusTemp + "]");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID  = B.RetailOrderID");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    // Only orders listed in dtOrder are counted, in place of the temp-table
                    // EOrderID check used by the batch version.
                    sb.AppendLine("AND EXISTS (SELECT 1 FROM [" + tbTemp + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    sb.AppendLine("AND A.OperatorStatusID = 0");
                    sb.AppendLine("AND ISNULL(B.IsGiftGoods,0) = 0");
                    sb.AppendLine("GROUP BY A.RetailOrderID");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        command.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrder");
                    sb.AppendLine("SET OperatorStatusID = 6");
                    sb.AppendLine("FROM [" + tbStatusTemp + "] A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE A.GoodsCount = A.RefundCount");
                    sb.AppendLine("AND B.OperatorStatusID = 0");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(UpdateOrderCloseOperatorStatusByRetailOrderId)", ex);
            }
        }

        /// <summary>
        /// Fills an empty LogisticsProductCode in three steps of falling priority: warehouse
        /// setting, customer setting, then the logistics company's own ProductCode. Each step
        /// writes only rows that are still empty, so the first step that finds a value wins. For
        /// example, a warehouse ExpressType of 'X' is kept and the customer and company values are
        /// ignored. isDown picks the join column: RetailOrderIDExists when true, RetailOrderID
        /// otherwise.
        /// </summary>
        private void UpdateLogisticsProductCode(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, bool isDown = false)
        {
            try
            {
                sb.Length = 0;
                sb.AppendLine("\tUPDATE A SET LogisticsProductCode = WE.[Data]\t");
                sb.AppendLine("\tFROM KS2_RetailOrder A\t");
                if (isDown)
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists\t");
                }
                else
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID\t");
                }

                sb.AppendLine("\tINNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID\t");
                // The warehouse step needs two ChannelOptions rows for the order's warehouse: the
                // flag row with Data 1 and a non-empty ExpressType row. It also needs a logistics
                // name that matches the fixed pattern.
                sb.AppendLine("\tINNER JOIN ChannelOptions W ON A.Warehouse_No = W.ChannelID AND W.OptionType = 'Warehouse' AND W.[Name] = 'IsUseAloneSFConfig' AND W.[Data] = 1\t");
                sb.AppendLine("\tINNER JOIN ChannelOptions WE ON A.Warehouse_No = WE.ChannelID AND WE.OptionType = 'Warehouse' AND WE.[Name] = 'ExpressType'\t");
                sb.AppendLine("\tWHERE C.LogisticsName LIKE '%顺丰%'\t");
                sb.AppendLine("\t\tAND ISNULL(A.LogisticsProductCode,'') = ''\t");
                sb.AppendLine("\t\tAND ISNULL(WE.[Data],'') <> ''\t");


                //仓库是否有单独顺丰配置
                using (DbCommand cometWarehouse = db.GetSqlStringCommand(sb.ToString()))
                {
                    cometWarehouse.Connection = conn;
                    // The transaction is optional; when it is null the statement runs on the
                    // connection alone.
                    if (trans != null)
                    {
                        cometWarehouse.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cometWarehouse);
                }

                //客户是否有单独顺丰配置
                sb.Length = 0;

                sb.AppendLine("\tUPDATE A SET LogisticsProductCode = CE.[Data]\t");
                sb.AppendLine("\tFROM KS2_RetailOrder A\t");

                if (isDown)
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists\t");
                }
                else
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID\t");
                }

                sb.AppendLine("\tINNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID\t");
                // The same rule again, keyed by the order's Customer_ID with OptionType
                // 'Customer'.
                sb.AppendLine("\tINNER JOIN ChannelOptions CT ON A.Customer_ID = CT.ChannelID AND CT.OptionType = 'Customer' AND CT.[Name] = 'IsUseAloneSFConfig' AND CT.[Data] = 1\t");
                sb.AppendLine("\tINNER JOIN ChannelOptions CE ON A.Customer_ID = CE.ChannelID AND CE.OptionType = 'Customer' AND CE.[Name] = 'ExpressType'\t");
                sb.AppendLine("\tWHERE C.LogisticsName LIKE '%顺丰%'\t");
                sb.AppendLine("\t\tAND ISNULL(A.LogisticsProductCode,'') = ''\t");
                sb.AppendLine("\t\tAND ISNULL(CE.[Data],'') <> ''\t");

                using (DbCommand cometCustomer = db.GetSqlStringCommand(sb.ToString()))
                {
                    cometCustomer.Connection = conn;
                    if (trans != null)
                    {
                        cometCustomer.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cometCustomer);
                }

                sb.Length = 0;
                // The company step has no name pattern or flag condition; it applies to any
                // logistics company with a non-empty ProductCode.
                sb.AppendLine("\tUPDATE A SET LogisticsProductCode = C.ProductCode\t");
                sb.AppendLine("\tFROM KS2_RetailOrder A\t");

                if (isDown)
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists\t");
                }
                else
                {
                    sb.AppendLine("\tINNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID\t");
                }

                sb.AppendLine("\tINNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID\t");
                sb.AppendLine("\tWHERE 1 = 1\t");
                sb.AppendLine("\t\tAND ISNULL(A.LogisticsProductCode,'') = ''\t");
                sb.AppendLine("\t\tAND ISNULL(C.ProductCode,'') <> ''\t");


                //通用配置
                using (DbCommand cometAll = db.GetSqlStringCommand(sb.ToString()))
                {
                    cometAll.Connection = conn;
                    if (trans != null)
                    {
                        cometAll.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cometAll);
                }
            }
            catch (Exception ex)
            {
                // The catch covers all three steps, so an exception reaching it skips the
                // remaining steps and is logged, not rethrown.
                Log.SaveLog("KS2_RetailOrderProcess.UpdateLogisticsProductCode", ex);
            }

        }

        /// <summary>
        /// 异步源程序
        /// </summary>
        /// <param name="dtRetailOrderID"></param>
        /// <param name="ksCustomer_ID"></param>
        private void GenerateVipInfoAndUpdateRetailOrderThread(DataTable dtRetailOrderID, string ksCustomer_ID)
        {
            try
            {
                // The three steps run in this order on the same table. An exception from one skips
                // the rest and is only logged, since no caller waits on this method.
                CreateVipIndex(dtRetailOrderID, ksCustomer_ID);
                GenerateVipInfo(dtRetailOrderID, ksCustomer_ID);
                UpdateRetailOrderVip(dtRetailOrderID, ksCustomer_ID);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GenerateVipInfoAndUpdateRetailOrderThread(DataTable dtRetailOrderID, string ksCustomer_ID)", ex, string.Empty);
            }
        }
    }
}
