// Stand-in: SendWareMessage / SendCustMessage stand in for sending the sorting SMS through the ERP's SMS gateway,
// which this project does not have; they only write each message to the log.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 拆分订单
        // 拆分结构：新订单（UpdateStock 为 true 时用本行的仓库/门店，否则沿用原单）
        private DataTable GetNewSplitRetailOrder()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID", typeof(string));
            dt.Columns.Add("UpdateStock", typeof(bool));
            dt.Columns.Add("Warehouse_No", typeof(string));
            dt.Columns.Add("Customer_id", typeof(string));
            return dt;
        }

        // 拆分结构：新订单商品（原单商品行 AutoID 及分到的数量）
        private DataTable GetNewSplitRetailOrderGoods()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID", typeof(string));
            dt.Columns.Add("AutoID", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            return dt;
        }

        // 按拆分结构把原单拆成新订单：表头、商品从原单复制，金额按所分商品金额占原单的比例分摊，原单标记为已拆分
        private void SplitRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, DataTable dtNewRetailOrder, DataTable dtNewRetailOrderGoods, string userNo, bool isExistIsGiftGoods)
        {
            string tbOrder = db.DataTableToSqlTmpTable(conn, trans, dtNewRetailOrder);
            string tbGoods = db.DataTableToSqlTmpTable(conn, trans, dtNewRetailOrderGoods);
            const string rate = "ISNULL(P.Fee / NULLIF(S.Fee, 0), 0)";
            Dictionary<string, string> orderValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "RetailOrderID", "T.RetailOrderID" },
                { "SplitRetailOrderID", "A.RetailOrderID" },
                { "IsSplit", "0" },
                { "Warehouse_No", "CASE WHEN T.UpdateStock = 1 THEN T.Warehouse_No ELSE A.Warehouse_No END" },
                { "Customer_id", "CASE WHEN T.UpdateStock = 1 THEN T.Customer_id ELSE A.Customer_id END" },
                { "isLackStock", "CASE WHEN T.UpdateStock = 1 THEN 0 ELSE A.isLackStock END" },
                { "PaymentAmount", "A.PaymentAmount * " + rate },
                { "PostFee", "A.PostFee * " + rate },
                { "Modi_Date", "GETDATE()" }
            };
            if (dtNewRetailOrder.Columns.Contains("EOrderIDSuffix"))
            {
                orderValues["EOrderID"] = "A.EOrderID + ISNULL(T.EOrderIDSuffix, '')";
            }
            Dictionary<string, string> goodsValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "RetailOrderID", "T.RetailOrderID" },
                { "Quantity", "T.Quantity" },
                { "TotalFee", "A.TotalFee * T.Quantity / NULLIF(A.Quantity, 0)" }
            };
            if (!isExistIsGiftGoods)
            {
                // 调用方判定赠品列不可用（零售单商品表或其临时表没有 IsGiftGoods）时，新订单商品不带赠品标记
                goodsValues["IsGiftGoods"] = "0";
            }
            string orderInsert = GetCopyInsertSql(db, conn, trans, "KS2_RetailOrder", orderValues);
            string goodsInsert = GetCopyInsertSql(db, conn, trans, "KS2_RetailOrderGoods", goodsValues);

            sb.Length = 0;
            sb.AppendLine(orderInsert);
            sb.AppendLine("  FROM KS2_RetailOrder A CROSS JOIN [" + tbOrder + "] T");
            sb.AppendLine("  LEFT JOIN (SELECT CA.RetailOrderID, SUM(CB.TotalFee * CA.Quantity / NULLIF(CB.Quantity, 0)) Fee");
            sb.AppendLine("               FROM [" + tbGoods + "] CA INNER JOIN KS2_RetailOrderGoods CB ON CAST(CB.AutoID AS VARCHAR(50)) = CA.AutoID");
            sb.AppendLine("              WHERE CB.RetailOrderID = @RetailOrderID GROUP BY CA.RetailOrderID) P ON P.RetailOrderID = T.RetailOrderID");
            sb.AppendLine("  CROSS JOIN (SELECT SUM(TotalFee) Fee FROM KS2_RetailOrderGoods WHERE RetailOrderID = @RetailOrderID) S");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
            sb.AppendLine(goodsInsert);
            sb.AppendLine("  FROM KS2_RetailOrderGoods A INNER JOIN [" + tbGoods + "] T ON CAST(A.AutoID AS VARCHAR(50)) = T.AutoID");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
            sb.AppendLine("UPDATE KS2_RetailOrder SET IsSplit = 1 WHERE RetailOrderID = @RetailOrderID;");
            sb.AppendLine("INSERT INTO KS2_RetailOrderRemarkLog(AutoID, RetailOrderID, Remark, Operator, ModifyTime, LogType, AssociatedOrder)");
            sb.AppendLine("SELECT NEWID(), RetailOrderID, '拆分订单，原零售单号：[' + @RetailOrderID + ']', @UserNo, GETDATE(), 1, '' FROM [" + tbOrder + "]");
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT NEWID(), @RetailOrderID, '拆分订单，拆分后零售单号：[' + STUFF((SELECT ',' + RetailOrderID FROM [" + tbOrder + "] FOR XML PATH('')), 1, 1, '') + ']', @UserNo, GETDATE(), 1, ''");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.ExecuteNonQuery();
            }
        }

        // 复制本表一行的 INSERT … SELECT（不含 FROM）：各列取 A 的同名列，values 中的列取给定表达式
        private static string GetCopyInsertSql(Database db, DbConnection conn, DbTransaction trans, string tableName, Dictionary<string, string> values)
        {
            List<string> columns;
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@TableName) AND is_identity = 0 AND is_computed = 0 AND TYPE_NAME(system_type_id) <> 'timestamp' AND name <> 'AutoID' ORDER BY column_id"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                columns = db.ExecuteDataSet(cmd, trans).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ConvertToString()).ToList();
            }
            return "INSERT INTO " + tableName + " (" + string.Join(", ", columns.Select(c => "[" + c + "]")) + ")"
                + Environment.NewLine + "SELECT " + string.Join(", ", columns.Select(c => values.ContainsKey(c) ? values[c] : "A.[" + c + "]"));
        }

        // 按配货方案拆单：每个库存一张订单，配不到的商品另成一张缺货订单（UpdateStock 为 false），不配货的退款商品随第一张。
        // 由第三方系统处理的订单（isNoSplit）和聚意的缺货订单（isJuyi）不拆分，只把拆分方案记入 splitFailure；聚意的原单作为缺货单返回。
        private DataTable SplitRetailOrder(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, KS2_RetailOrderSorting.AllocateSolution solution, string retailOrderID
            , string maxRetailOrderID, ref int maxRetailOrderIDNo, string userNo, bool isExistIsGiftGoods, string customerID, string platFromOrderID
            , List<List<KS2_RetailOrderInfo>> splitFailure, bool isNoSplit, bool isJuyi)
        {
            DataTable dtOrder = GetNewSplitRetailOrder();
            DataTable dtGoods = GetNewSplitRetailOrderGoods();
            KS2_RetailOrderSorting.SortingRetailOrder order = solution.RetailOrder;
            var parts = solution.Stocks.Select(s => (Warehouse: s.StockType == 1 ? "" : s.StockID, Customer: s.StockType == 1 ? s.StockID : "", UpdateStock: true, Goods: new Dictionary<string, int>(s.Goods))).ToList();
            Dictionary<string, int> lack = new Dictionary<string, int>();
            foreach (DataRow g in order.Goods.Rows)
            {
                string autoID = g["AutoID"].ConvertToString();
                int n = g["Quantity"].ConvertToInt() - solution.Stocks.Sum(s => s.Goods.ContainsKey(autoID) ? s.Goods[autoID] : 0);
                if (n > 0) lack[autoID] = n;
            }
            if (lack.Count > 0) parts.Add((Warehouse: "", Customer: "", UpdateStock: false, Goods: lack));
            if (parts.Count == 0) return dtOrder;
            foreach (DataRow g in order.CullingRefundGoodsTable.Rows)
            {
                parts[0].Goods[g["AutoID"].ConvertToString()] = g["Quantity"].ConvertToInt();
            }

            if (isNoSplit || (isJuyi && solution.State == KS2_RetailOrderSorting.AllocateSolutionState.缺货))
            {
                DataRow[] goods = order.Goods.Select().Concat(order.CullingRefundGoodsTable.Select()).ToArray();
                splitFailure?.Add(parts.Select(p => new KS2_RetailOrderInfo
                {
                    RetailOrderID = retailOrderID,
                    KSCustomer_ID = customerID,
                    EOrderID = platFromOrderID,
                    Warehouse_No = p.Warehouse,
                    Customer_id = p.Customer,
                    KS2_RetailOrderGoods = p.Goods.Select(kv => goods.First(g => g["AutoID"].ConvertToString() == kv.Key)).Select(g => new KS2_RetailOrderGoodsInfo
                    {
                        AutoID = g["AutoID"].ConvertToString(),
                        BarCode = g["BarCode"].ConvertToString(),
                        EOrderGoodsID = g["EOrderGoodsID"].ConvertToString(),
                        Quantity = p.Goods[g["AutoID"].ConvertToString()]
                    }).ToList()
                }).ToList());
                if (isJuyi) dtOrder.Rows.Add(retailOrderID, false, "", "");
                return dtOrder;
            }

            foreach (var p in parts)
            {
                string newID = isKS_AutoSortingSplitRandomID ? GetRandomRetailOrderID(db, conn, tran, sb) : GetNextRetailOrderID(db, conn, tran, sb, maxRetailOrderID, maxRetailOrderIDNo++);
                dtOrder.Rows.Add(newID, p.UpdateStock, p.Warehouse, p.Customer);
                foreach (var kv in p.Goods)
                {
                    dtGoods.Rows.Add(newID, kv.Key, kv.Value);
                }
            }
            SplitRetailOrder(db, conn, tran, sb, retailOrderID, dtOrder, dtGoods, userNo, isExistIsGiftGoods);
            return dtOrder;
        }

        // 合单过的临时订单按库存拆分（与普通订单相同的拆法，不走第三方不拆分的流程）
        private DataTable MergeSplitRetailOrderByStock(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, KS2_RetailOrderSorting.AllocateSolution solution, string retailOrderID
            , string maxRetailOrderID, ref int maxRetailOrderIDNo, string userNo, bool isExistIsGiftGoods, string customerID, string platFromOrderID)
        {
            return SplitRetailOrder(db, conn, tran, sb, solution, retailOrderID, maxRetailOrderID, ref maxRetailOrderIDNo, userNo, isExistIsGiftGoods, customerID, platFromOrderID, null, false, false);
        }
        #endregion

        #region 零售单号
        // 当前最大零售单号（'O' + 11 位），新单号由 GetNextRetailOrderID 在其后顺延
        private string GetMaxRetailOrderID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb)
        {
            using (DbCommand cmd = db.GetStoredProcCommand("pn_GetMaxBillIdByCustomerID"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "PreFix", DbType.AnsiString, "O");
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, "KS2_RetailOrder");
                db.AddInParameter(cmd, "FieldName", DbType.AnsiString, "RetailOrderID");
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, "");
                db.AddInParameter(cmd, "BillIDLen", DbType.Int16, 11);
                db.AddOutParameter(cmd, "MaxBillID", DbType.AnsiString, 50);
                cmd.ExecuteNonQuery();
                return db.GetParameterValue(cmd, "MaxBillID").ConvertToString();
            }
        }

        // 最大单号之后的第 index 个单号（与导入订单时的编号规则相同）
        private string GetNextRetailOrderID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string maxRetailOrderID, int index)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT dbo.KS2_Get_MaxBillID('O', @MaxBillID, @NoID)");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "MaxBillID", DbType.AnsiString, maxRetailOrderID);
                db.AddInParameter(cmd, "NoID", DbType.Int32, index);
                return cmd.ExecuteScalar().ConvertToString();
            }
        }

        // 不按单号规则的新零售单号
        private string GetRandomRetailOrderID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb)
        {
            return DatabaseService.NewOrderID(db, conn, trans);
        }
        #endregion

        // 关闭未处理的订单
        private void CloseRetailOrderByID(string retailOrderID, string userNo, Database db, DbConnection conn, StringBuilder sb, DbTransaction trans)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE KS2_RetailOrder SET OperatorStatusID = 6 WHERE RetailOrderID = @RetailOrderID AND OperatorStatusID = 0");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                if (cmd.ExecuteNonQuery() > 0)
                {
                    InsertRetailOrderRemarkLog(db, conn, trans, sb, retailOrderID, "关闭订单", userNo, 1);
                }
            }
        }

        private void RemoveDataRowsToDataTable(DataTable dt, string columnName, string value)
        {
            foreach (DataRow dr in dt.Rows.Cast<DataRow>().Where(r => r[columnName].ConvertToString() == value).ToList())
            {
                dt.Rows.Remove(dr);
            }
        }

        // 订单的关联单据：单据类型 -> 单号（多张以逗号分隔）
        private Dictionary<string, string> GetAssociatedOrderByRetailOrderID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT BillType, BillID FROM vKS2_RetailOrderRelationBill WHERE RetailOrderID = @RetailOrderID ORDER BY DisplayIndex, BillDate");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                return db.ExecuteDataSet(cmd, trans).Tables[0].Rows.Cast<DataRow>().GroupBy(r => r["BillType"].ConvertToString())
                    .ToDictionary(g => g.Key, g => string.Join(",", g.Select(r => r["BillID"].ConvertToString()).Distinct()));
            }
        }

        // 配货方式：PostType 为 '1' 的订单按店铺在 KS2_Stock 设置的库存来源配货，'0' 的按订单已指定的仓库或门店配货
        private DataTable dtGetPostMethod(DataTable dtRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID, ISNULL(A.KSCustomer_ID,'') KSCustomer_ID");
                    sb.AppendLine("     , CASE WHEN EXISTS(SELECT 1 FROM KS2_Stock CA WHERE CA.KSCustomer_ID = A.KSCustomer_ID) THEN '1' ELSE '0' END PostType");
                    sb.AppendLine("  FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbID + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(dtGetPostMethod)", ex, sb.ToString());
                throw;
            }
        }

        // 信用额度检查：应收方（与生成配货单时相同）设有信用额度时，其订单金额超出额度则不参与本次配货。返回超额的合作伙伴。
        private DataTable CheckLineCredit(DataTable dtRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataTable dtOrder;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    sb.Length = 0;
                    sb.AppendLine("SELECT X.RetailOrderID, X.Customer_ID, ISNULL(X.Amount,0) Amount FROM (");
                    sb.AppendLine("  SELECT B.RetailOrderID");
                    sb.AppendLine("       , CASE WHEN ISNULL(B.SaleTypeID,0) <> 0 THEN B.CheckCustomer_ID");
                    sb.AppendLine("              ELSE CASE WHEN RTRIM(ISNULL(B.DefaultCheckCustomer_ID,'')) = '' THEN K.Customer_ID ELSE B.DefaultCheckCustomer_ID END END Customer_ID");
                    sb.AppendLine("       , (SELECT SUM(ISNULL(G.DiscountPrice,0) * ISNULL(G.Quantity,0)) FROM KS2_RetailOrderGoods G WHERE G.RetailOrderID = B.RetailOrderID AND ISNULL(G.RefundStatus,'') <> 'SUCCESS') Amount");
                    sb.AppendLine("    FROM KS2_RetailOrder B INNER JOIN KS2_Customer K ON B.KSCustomer_ID = K.KSCustomer_ID");
                    sb.AppendLine("   WHERE EXISTS(SELECT 1 FROM [" + tbID + "] CA WHERE CA.RetailOrderID = B.RetailOrderID)) X");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM Customer C WHERE C.Customer_ID = X.Customer_ID AND ISNULL(C.Credit,0) <> 0)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        dtOrder = db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
                DataTable dtPerson = new DataTable();
                dtPerson.Columns.Add("Customer_ID", typeof(string));
                dtPerson.Columns.Add("Amount", typeof(decimal));
                foreach (var customer in dtOrder.Rows.Cast<DataRow>().GroupBy(r => r["Customer_ID"].ConvertToString()))
                {
                    decimal amount = customer.Sum(r => r["Amount"].ConvertToDecimal());
                    string message;
                    if (FgsCommon.CheckCredit(customer.Key, amount, out message)) continue;
                    dtPerson.Rows.Add(customer.Key, amount);
                    List<string> ids = customer.Select(r => r["RetailOrderID"].ConvertToString()).ToList();
                    ids.ForEach(id => RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", id));
                    Log.SaveLog("KS2_RetailOrderProcess(CheckLineCredit)", "合作伙伴“" + customer.Key + "”超出信用额度，订单不配货：" + string.Join(",", ids));
                }
                return dtPerson;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(CheckLineCredit)", ex, sb.ToString());
                throw;
            }
        }

        // 退款拆分：有退款商品的未处理订单拆成未退款和退款两张，退款全部成功的退款单关闭；商品全部退款成功的订单直接关闭。
        // 第三方接入的订单不拆分，拆分方案记入 OrdersListE3。
        public DataTable AutoSplitSortingRetailOrder(DataTable dtRetailOrderID, DataTable dtResult, string userNo, bool IsExistIsGiftGoods, List<List<KS2_RetailOrderInfo>> OrdersListE3)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID, CAST(A.AutoID AS VARCHAR(50)) AutoID, A.Quantity, A.BarCode, A.EOrderGoodsID, ISNULL(A.RefundStatus,'') RefundStatus");
                    sb.AppendLine("     , " + (IsExistIsGiftGoods ? "ISNULL(A.IsGiftGoods,0)" : "0") + " IsGiftGoods, B.KSCustomer_ID, B.EOrderID");
                    sb.AppendLine("     , ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sb.AppendLine("     , CASE WHEN " + KS2_RetailOrderSorting.CullingRefundWhere("A", "B") + " THEN 1 ELSE 0 END IsRefund");
                    sb.AppendLine("  FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbID + "] CA WHERE CA.RetailOrderID = B.RetailOrderID)");
                    sb.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CG WHERE CG.RetailOrderID = B.RetailOrderID AND " + KS2_RetailOrderSorting.CullingRefundWhere("CG", "B") + ")");
                    // 合并订单的退款由 AutoSplitSortingMergeRetailOrder 处理
                    sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID = B.RetailOrderID)");
                    sb.AppendLine("   AND B.OperatorStatusID = 0");
                    sb.AppendLine("   AND ISNULL(B.IsSplit,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsMerge,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.PaymentTypeID,2) <> 1");
                    sb.AppendLine("   AND ISNULL(B.NoSource,0) = 0");
                    sb.AppendLine("   AND ISNULL(B.IsLock,0) = 0");
                    if (Utils.lstNoSplitByPlatformID.Count > 0)
                    {
                        sb.AppendLine("   AND B.PlatformID NOT IN (" + string.Join(",", Utils.lstNoSplitByPlatformID.Select((id, i) => "@NoSplitPlatformID" + i)) + ")");
                    }
                    DataTable dtGoods;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        for (int i = 0; i < Utils.lstNoSplitByPlatformID.Count; i++)
                        {
                            db.AddInParameter(cmd, "NoSplitPlatformID" + i, DbType.Int32, Utils.lstNoSplitByPlatformID[i]);
                        }
                        dtGoods = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    foreach (var order in dtGoods.Rows.Cast<DataRow>().GroupBy(r => r["RetailOrderID"].ConvertToString()))
                    {
                        string retailOrderID = order.Key;
                        string type = order.First()["AccessThridPartType"].ConvertToString();
                        var refund = order.Where(r => r["IsRefund"].ConvertToBool()).ToList();
                        var normal = order.Where(r => !r["IsRefund"].ConvertToBool()).ToList();
                        bool isSuccess = refund.All(r => r["RefundStatus"].ConvertToString() == "SUCCESS");
                        DbTransaction trans = null;
                        try
                        {
                            if (normal.All(r => r["IsGiftGoods"].ConvertToBool()))
                            {
                                // 除赠品外全部退款：退款都成功则关闭，不再配货
                                if (isSuccess)
                                {
                                    RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", retailOrderID);
                                    CloseRetailOrderByID(retailOrderID, userNo, db, conn, sb, null);
                                    dtResult.Rows.Add(retailOrderID, 0, "退款自动关闭", "商品全部退款成功，自动关闭订单");
                                }
                                continue;
                            }
                            var parts = new[] { normal, refund };
                            if (type == "1" || type == "3" || (type == "2" && KS2_Options.GetOptionsDataStatic("KS_JushuitanMode") != "1"))
                            {
                                OrdersListE3.Add(parts.Select(p => new KS2_RetailOrderInfo
                                {
                                    RetailOrderID = retailOrderID,
                                    KSCustomer_ID = p[0]["KSCustomer_ID"].ConvertToString(),
                                    EOrderID = p[0]["EOrderID"].ConvertToString(),
                                    KS2_RetailOrderGoods = p.Select(g => new KS2_RetailOrderGoodsInfo { BarCode = g["BarCode"].ConvertToString(), Quantity = g["Quantity"].ConvertToInt(), EOrderGoodsID = g["EOrderGoodsID"].ConvertToString() }).ToList()
                                }).ToList());
                                RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", retailOrderID);
                                dtResult.Rows.Add(retailOrderID, 0, "退款自动拆分", "存在退款商品，由第三方系统拆单");
                                continue;
                            }

                            DataTable dtOrder = GetNewSplitRetailOrder();
                            DataTable dtOrderGoods = GetNewSplitRetailOrderGoods();
                            if (type == "6") dtOrder.Columns.Add("EOrderIDSuffix", typeof(string));
                            trans = conn.BeginTransaction();
                            string maxRetailOrderID = isKS_AutoSortingSplitRandomID ? "" : GetMaxRetailOrderID(db, conn, trans, sb);
                            for (int i = 0; i < parts.Length; i++)
                            {
                                string newID = isKS_AutoSortingSplitRandomID ? GetRandomRetailOrderID(db, conn, trans, sb) : GetNextRetailOrderID(db, conn, trans, sb, maxRetailOrderID, i + 1);
                                DataRow dr = dtOrder.Rows.Add(newID, false);
                                if (type == "6") dr["EOrderIDSuffix"] = "_" + (i + 1);
                                parts[i].ForEach(g => dtOrderGoods.Rows.Add(newID, g["AutoID"], g["Quantity"]));
                            }
                            SplitRetailOrder(db, conn, trans, sb, retailOrderID, dtOrder, dtOrderGoods, userNo, IsExistIsGiftGoods);
                            string keepID = dtOrder.Rows[0]["RetailOrderID"].ConvertToString(), refundID = dtOrder.Rows[1]["RetailOrderID"].ConvertToString();
                            if (isSuccess)
                            {
                                CloseRetailOrderByID(refundID, userNo, db, conn, sb, trans);
                            }
                            trans.Commit();
                            trans = null;

                            // 未退款的部分代替原单参与配货
                            RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", retailOrderID);
                            DataRow drAdd = dtRetailOrderID.NewRow();
                            drAdd["RetailOrderID"] = keepID;
                            dtRetailOrderID.Rows.Add(drAdd);
                            dtResult.Rows.Add(retailOrderID, 0, "退款自动拆分", "存在退款商品，自动拆单：" + keepID + "," + refundID + "(退" + (isSuccess ? ",关闭" : "") + ")");
                        }
                        catch (Exception ex)
                        {
                            Log.SaveLog("KS2_RetailOrderProcess.AutoSplitSortingRetailOrder.foreach", ex, sb.ToString());
                            if (trans != null) trans.Rollback();
                            RemoveDataRowsToDataTable(dtRetailOrderID, "RetailOrderID", retailOrderID);
                            dtResult.Rows.Add(retailOrderID, 0, "未处理", "自动拆分退款商品时出现异常：" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.AutoSplitSortingRetailOrder", ex, sb.ToString());
                throw;
            }
            return dtRetailOrderID;
        }

        // 记录订单商品日志，remarkSql 为对临时表 A（各行商品）的备注表达式
        private void InsertRetailOrderQuantityLog(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, DataTable dtGoods, string remarkSql, string userNo)
        {
            string tbGoods = db.DataTableToSqlTmpTable(conn, tran, dtGoods);
            sb.Length = 0;
            sb.AppendLine("INSERT INTO KS2_RetailOrderRemarkLog(AutoID, RetailOrderID, Remark, Operator, ModifyTime, LogType, AssociatedOrder)");
            sb.AppendLine("SELECT NEWID(), A.RetailOrderID, '[' + ISNULL(A.BarCode,'') + '×' + CONVERT(VARCHAR(20), A.Quantity) + ']' + " + remarkSql + ", @Operator, GETDATE(), 1, ''");
            sb.AppendLine("  FROM [" + tbGoods + "] A");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                cmd.ExecuteNonQuery();
            }
        }

        private void UpdateRetailOrderIsLackStock(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, string retailOrderID, bool isLackStock)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE KS2_RetailOrder SET isLackStock = @IsLackStock WHERE RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "IsLackStock", DbType.Boolean, isLackStock);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }
        }

        // 订单配齐：指定发货仓库或门店（另一项置空），去掉缺货标记
        private void UpdateRetailOrderStockID(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, string retailOrderID, string warehouseID, string customerID)
        {
            sb.Length = 0;
            sb.AppendLine("UPDATE KS2_RetailOrder SET Warehouse_No = @Warehouse_No, Customer_id = @Customer_id, isLackStock = 0 WHERE RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouseID);
                db.AddInParameter(cmd, "Customer_id", DbType.AnsiString, customerID);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }
        }

        #region 配货短信
        // 配货短信（isSend1/Content1、isSend2/Content2，发往 Tel1）记入订单日志
        private void InsertWareSendMessage(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataTable dt, string userNo)
        {
            foreach (string[] message in GetSendMessages(dt))
            {
                InsertRetailOrderRemarkLog(db, conn, trans, sb, message[0], "配货短信[" + message[1] + "]：" + message[2], userNo, 1);
            }
        }

        private void InsertCustSendMessage(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataTable dt, string userNo)
        {
            InsertWareSendMessage(db, conn, trans, sb, dt, userNo);
        }

        // 本程序没有短信网关，配货短信只写入日志文件
        private void SendWareMessage(DataTable dt, string userNo)
        {
            foreach (string[] message in GetSendMessages(dt))
            {
                Log.SaveLog("KS2_RetailOrderProcess(SendMessage)", "没有短信网关，短信未发送：[" + message[1] + "]" + message[2]);
            }
        }

        private void SendCustMessage(DataTable dt, string userNo)
        {
            SendWareMessage(dt, userNo);
        }

        private static IEnumerable<string[]> GetSendMessages(DataTable dt)
        {
            return from DataRow dr in dt.Rows
                   from i in new[] { "1", "2" }
                   where dr["isSend" + i].ConvertToBool() && dr["Content" + i].ConvertToString().Trim().Length > 0
                   select new[] { dr["RetailOrderID"].ConvertToString(), dr["Tel1"].ConvertToString(), dr["Content" + i].ConvertToString() };
        }
        #endregion

        #region 合并
        // 自动合并后核对：合并单商品数量与合并前订单不一致的，删除合并
        private void CheckMergeData(List<string> merResult)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    foreach (string mergeRetailOrderID in merResult)
                    {
                        sb.Length = 0;
                        sb.AppendLine("SELECT (SELECT ISNULL(SUM(Quantity),0) FROM KS2_RetailOrderGoods WHERE RetailOrderID = @RetailOrderID)");
                        sb.AppendLine("     - (SELECT ISNULL(SUM(B.Quantity),0) FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID WHERE A.MergeRetailOrderID = @RetailOrderID)");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, mergeRetailOrderID);
                            if (cmd.ExecuteScalar().ConvertToDecimal() == 0) continue;
                        }
                        DbTransaction trans = conn.BeginTransaction();
                        try
                        {
                            DeleteMergeRetailOrder(db, conn, trans, sb, mergeRetailOrderID, "ToolSystem");
                            trans.Commit();
                        }
                        catch
                        {
                            trans.Rollback();
                            throw;
                        }
                        Log.SaveLog("KS2_RetailOrderProcess(CheckMergeData)", "合并订单“" + mergeRetailOrderID + "”的商品数量与合并前订单不一致，已删除合并");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(CheckMergeData)", ex, sb.ToString());
                throw;
            }
        }

        // 删除合并时：合并单上有、合并前订单都没有的赠品，放回第一张合并前订单（用 @RetailOrderID 即合并单号）
        private void AppendHandleGiftSql(StringBuilder sb)
        {
            if (!Tool.ExistColumn("KS2_RetailOrderGoods", "IsGiftGoods")) return;
            sb.AppendLine("     INSERT INTO KS2_RetailOrderGoods(RetailOrderID, EOrderGoodsID, Barcode, Goods_No, ColorID, Long, Size, Quantity, WebGoodsName, SkuPropertiesName, UnitPrice, DiscountPrice, Discount, TotalFee, IsGiftGoods)");
            sb.AppendLine("     SELECT (SELECT MIN(CA.RetailOrderID) FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID = @RetailOrderID)");
            sb.AppendLine("          , A.EOrderGoodsID, A.Barcode, A.Goods_No, A.ColorID, A.Long, A.Size, A.Quantity, A.WebGoodsName, A.SkuPropertiesName, A.UnitPrice, A.DiscountPrice, A.Discount, A.TotalFee, A.IsGiftGoods");
            sb.AppendLine("       FROM KS2_RetailOrderGoods A");
            sb.AppendLine("      WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.IsGiftGoods,0) = 1");
            sb.AppendLine("        AND EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID = @RetailOrderID)");
            sb.AppendLine("        AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrderGoods CB INNER JOIN KS2_RetailOrder CC ON CB.RetailOrderID = CC.RetailOrderID");
            sb.AppendLine("                        WHERE CC.MergeRetailOrderID = @RetailOrderID AND CB.Barcode = A.Barcode AND ISNULL(CB.IsGiftGoods,0) = 1)");
        }
        #endregion
    }
}
