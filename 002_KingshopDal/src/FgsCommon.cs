/*
 * Answers three kinds of questions from SQL data: an option value for a channel, which partners a
 * bill between a warehouse or shop and another shop involves (and with which receivable label),
 * and whether a partner's credit covers a new order. Several queries come in pairs: one opens its
 * own connection from DatabaseService.NewDatabase, and one runs on a Database, DbConnection and
 * DbTransaction the caller passes in. Partner chains are walked with recursive CTEs over
 * Customer.AccountCustomer_ID and staged in temp tables named by DatabaseService.NewTempTableName,
 * which later commands on the same connection read. CheckCredit resolves the account unit, lists
 * its partners in a temp table, then gathers balances, unsent goods, payments and limits through
 * helpers that share one StringBuilder.
 */
using CommonExtend;
using DatabaseExtend;
using Kingshop.Tool;
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Kingshop.Dal
{
    /// <summary>
    /// The class declares no fields, so every result comes only from the arguments and the
    /// database. Instance and static members can be called in any order without setting anything up
    /// first.
    /// </summary>
    public class FgsCommon
    {
        #region 获取客户信息方法

        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="Customer_ID">客户编码</param>
        /// <param name="optionName">选项名称</param>
        /// <returns></returns>
        public string GetCustomerOptionData(string customer_id, string optionName)
        {
            // Passing three nulls makes the full overload create its own Database and run the
            // query with no caller connection or transaction.
            return GetCustomerOptionData(null, null, null, customer_id, optionName);
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="Customer_ID"></param>
        /// <param name="optionName"></param>
        /// <returns></returns>
        public string GetCustomerOptionData(Database db, DbConnection conn, DbTransaction trans, string customer_id, string optionName)
        {
            object result = null;
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // Looks up one ChannelOptions row with OptionType 'Customer', keyed by ChannelID (the
            // customer id) and the option Name. ISNULL turns a stored NULL Data into an empty
            // string, so only a missing row gives a null scalar.
            sb.AppendLine(" SELECT ISNULL([Data],'') As [Data]");
            sb.AppendLine(" FROM ChannelOptions ");
            sb.AppendLine(" WHERE [OptionType] = 'Customer'");
            sb.AppendLine("   AND ChannelID = @ChannelID");
            sb.AppendLine("   AND [Name] = @Name");

            // A null db is replaced by a new one, so a caller may supply only conn and trans and
            // still get a working command.
            if (db == null)
                db = DatabaseService.NewDatabase();

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ChannelID", DbType.AnsiString, customer_id);
            db.AddInParameter(cmd, "Name", DbType.AnsiString, optionName);

            // Connection and transaction are attached independently of each other. The branch
            // below that picks how to execute tests only conn.
            if (conn != null)
                cmd.Connection = conn;

            if (trans != null)
                cmd.Transaction = trans;

            // With a caller connection, the command runs directly on it and therefore joins that
            // session and any transaction set above. Without one, the Database object executes it.
            if (conn == null)
                result = db.ExecuteScalar(cmd);
            else
                result = cmd.ExecuteScalar();

            // The scalar (the Data string, or null when no row matched) is passed through
            // ConvertService.ConvertToString, so callers always receive the converted value rather
            // than a raw object.
            return ConvertService.ConvertToString(result);
        }
        #endregion

        #region SelectParentChannel
        /// <summary>
        /// 查询客户的上级渠道
        /// </summary>
        /// <param name="customer_id">客户编码</param>
        /// <param name="columnNames">所需列</param>
        public DataSet SelectParentChannel(string customer_id, string columnNames)
        {
            // A null or empty column list means all columns. The text is spliced in right after
            // "a.", so "Customer_ID,Name" becomes "a.Customer_ID,Name" and only the first name is
            // qualified by the alias.
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder cmdText = new StringBuilder();
                // The CTE starts at the given customer and repeatedly joins the customer named in
                // ParentChannelID, which yields the customer and every ancestor. Any step that
                // would reach the starting customer again is dropped, so a chain looping back to
                // the start ends there. Example: C3 with parent C2, whose parent is C1, gives rows
                // C3, C2 and C1.
                cmdText.AppendLine(@"With RootNodeCTE(Customer_ID, ParentChannelID)
                    As ( 
	                    SELECT Customer_ID, ParentChannelID FROM Customer WHERE Customer_ID = @Customer_ID
	                    UNION ALL
	                    SELECT ct.Customer_ID, ct.ParentChannelID FROM RootNodeCTE
	                    INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.ParentChannelID
	                    WHERE ct.Customer_id <> @Customer_ID
	                    )
                ");

                // The outer SELECT reads the requested columns from Customer for each chain member
                // and sorts by Customer_ID. Rows therefore come back in code order, not in order
                // of level in the chain.
                cmdText.AppendFormat("SELECT a.{0} FROM [Customer] a\n", columnNames);
                cmdText.AppendLine("     INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
                cmdText.AppendLine("ORDER BY a.Customer_ID");

                DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
                // The command is bound to the connection opened above before ExecuteDataSet runs.
                // The using block disposes that connection once the DataSet has been built.
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                return ds;
            }
        }
        /// <summary>
        /// 查询客户的应收增加
        /// </summary>
        /// <param name="frmID">来源合作伙伴</param>
        /// <param name="toID">目标合作伙伴</param>
        /// <returns></returns>
        public DataSet SelectParentChannel(string frmID, string toID, int billType, string columnNames)
        {
            // billType chooses the query. Values 1 and 2 both go to SelectParentChannel1, which
            // treats frmID as a warehouse number and toID as a customer id. Value 3 goes to
            // SelectParentChannel3 with two customer ids. Any other value returns null, so callers
            // must handle a null DataSet.
            switch (billType)
            {
                case 1:
                    return SelectParentChannel1(frmID, toID, columnNames, billType);
                case 2:
                    return SelectParentChannel1(frmID, toID, columnNames, billType);
                case 3:
                    return SelectParentChannel3(frmID, toID, columnNames);
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// 查询客户的应收增加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="frmID">来源合作伙伴</param>
        /// <param name="toID">目标合作伙伴</param>
        /// <param name="columnNames"></param>
        /// <returns></returns>
        public DataSet SelectParentChannel(Database db, DbConnection conn, DbTransaction trans, string frmID, string toID, int billType, string columnNames)
        {
            // Same dispatch as the overload above, except that every command runs on the caller's
            // connection and transaction. Temp tables and reads therefore share that session.
            switch (billType)
            {
                case 1:
                    return SelectParentChannel1(db, conn, trans, frmID, toID, columnNames, billType);
                case 2:
                    return SelectParentChannel1(db, conn, trans, frmID, toID, columnNames, billType);
                case 3:
                    return SelectParentChannel3(db, conn, trans, frmID, toID, columnNames);
                default:
                    break;
            }
            return null;
        }
        #region 仓库->店铺，往来账查询当前仓库，指定店铺的上级店铺
        #region 是否同账结单位
        /// <summary>
        /// 源单据仓库与基准方合作伙伴的账结单位是否相同
        /// </summary>
        /// <param name="warehouse_Code">仓库Code</param>
        /// <param name="customer_ID"></param>
        /// <returns></returns>
        public static bool IsTheSameAccountCustomerID(string warehouse_No, string customer_ID)
        {
            // Each filter is built by string concatenation, with single quotes doubled by
            // EscapeSqlValue, and handed to Tool.GetTableData along with the table and column
            // list. Only Tables[0] of each result is read.
            DataSet dsW = Kingshop.Tool.Tool.GetTableData("Warehouse", "AccountCustomer_ID", "AND Warehouse_no = '" + EscapeSqlValue(warehouse_No) + "'", true);
            DataSet dsC = Kingshop.Tool.Tool.GetTableData("Customer", "AccountCustomer_ID,Mathod", "AND Customer_ID = '" + EscapeSqlValue(customer_ID) + "'", true);

            DataTable dt = dsW.Tables[0];
            DataTable dtC = dsC.Tables[0];

            // Both lookups must return at least one row; otherwise the answer is false. Only the
            // first row of each table is compared.
            if (dt != null && dt.Rows.Count > 0 && dtC != null && dtC.Rows.Count > 0)
            {
                string Mathod = ConvertService.ConvertToString(dtC.Rows[0]["Mathod"]);
                // First rule: the warehouse and the customer share an account customer (compared
                // after trimming, ignoring case) and the customer's Mathod is one of the two
                // listed values. Example: warehouse account " A01" and customer account "a01" with
                // a listed Mathod give true; any other Mathod falls through to the second rule.
                if (ConvertService.ConvertToString(dt.Rows[0]["AccountCustomer_ID"]).Trim().Equals(ConvertService.ConvertToString(dtC.Rows[0]["AccountCustomer_ID"]).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    if (Mathod == "自营" || Mathod == "专柜")
                    {
                        //客户是自营店铺
                        return true;
                    }
                }

                // Second rule: the warehouse's account customer is the customer itself, compared
                // after trimming and lower-casing. Example: warehouse account "S9 " with
                // customer_ID "s9" gives true whatever Mathod holds. customer_ID must not be null
                // here, because Trim is called on it.
                if (ConvertService.ConvertToString(dt.Rows[0]["AccountCustomer_ID"]).Trim().ToLower() == customer_ID.Trim().ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 转义SQL字符串值中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays one string literal between the quotes
            // the caller adds. A null input returns null, which string concatenation then turns
            // into an empty literal.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 源单据仓库与基准方合作伙伴的账结单位是否相同
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="warehouse_Code">仓库Code</param>
        /// <param name="customer_ID"></param>
        /// <returns></returns>
        public static bool IsTheSameAccountCustomerID(Database db, DbConnection conn, DbTransaction trans, string warehouse_No, string customer_ID)
        {
            // Applies the same two rules, but reads Warehouse and Customer through parameterized
            // commands on the caller's connection and transaction. Rows written earlier in that
            // transaction are therefore part of the comparison.
            StringBuilder cmdText = new StringBuilder();
            cmdText.Clear();
            cmdText.AppendLine("SELECT A.AccountCustomer_ID FROM Warehouse A WHERE A.Warehouse_no = @Warehouse_No");
            DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            DataSet dsW = db.ExecuteDataSet(cmd, trans);

            cmdText.Clear();
            cmdText.AppendLine("SELECT A.AccountCustomer_ID, A.Mathod FROM Customer A WHERE A.Customer_ID = @Customer_ID");
            cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            DataSet dsC = db.ExecuteDataSet(cmd, trans);

            // Only the first row of each result is used; any further rows for the same warehouse
            // number or customer id are ignored.
            DataTable dt = dsW.Tables[0];
            DataTable dtC = dsC.Tables[0];
            if (dt != null && dt.Rows.Count > 0 && dtC != null && dtC.Rows.Count > 0)
            {
                string Mathod = ConvertService.ConvertToString(dtC.Rows[0]["Mathod"]);
                if (ConvertService.ConvertToString(dt.Rows[0]["AccountCustomer_ID"]).Trim().Equals(ConvertService.ConvertToString(dtC.Rows[0]["AccountCustomer_ID"]).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    if (Mathod == "自营" || Mathod == "专柜")
                    {
                        //客户是自营店铺
                        return true;
                    }
                }

                if (ConvertService.ConvertToString(dt.Rows[0]["AccountCustomer_ID"]).Trim().ToLower() == customer_ID.Trim().ToLower())
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
        /// <summary>
        /// 查询单据的往来单位
        /// </summary>
        /// <param name="warehouse_No">仓库编码</param>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="columnNames">所需列</param>
        /// <param name="billType"></param>
        /// <returns></returns>
        private DataSet SelectParentChannel1(string warehouse_No, string customer_ID, string columnNames, int billType)
        {
            // With the default "*", each UNION branch below returns every column of its temp table
            // and of Customer cus, in the same order in both branches. UNION ALL needs matching
            // column counts.
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            DbCommand cmd = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder cmdText = new StringBuilder();
                // Three temp-table names are drawn up front: one for the warehouse row, one for
                // the customer's account chain, and one for the chain reached from the warehouse's
                // account customer.
                string tempWarehouse = DatabaseService.NewTempTableName();
                string tempCustomer = DatabaseService.NewTempTableName();
                string tempWarehouseCustomer = DatabaseService.NewTempTableName();

                #region 判断基准方合作伙伴和源单据仓库的账结单位是否相同，如果不同则获取往来单位
                // When the warehouse and the customer count as the same account unit, there are no
                // counterparties. A TOP 0 query still returns an empty table with AccountingName
                // (VARCHAR 50) plus the requested columns, so callers get the same shape either
                // way.
                if (IsTheSameAccountCustomerID(warehouse_No, customer_ID))
                {
                    cmdText.Clear();
                    cmdText.AppendFormat("SELECT TOP 0 CAST('' AS VARCHAR(50)) AS AccountingName,{0} \n", columnNames);
                    cmdText.AppendLine("  FROM Customer cus ");
                    cmd = db.GetSqlStringCommand(cmdText.ToString());
                    cmd.Connection = conn;
                    DataSet dataSet = db.ExecuteDataSet(cmd);
                    return dataSet;
                }
                #endregion 判断基准方合作伙伴和源单据仓库的账结单位是否相同

                // The warehouse row is staged by its own command before the main batch. The batch
                // below reads it inside a NOT EXISTS, so this insert must run first, on the same
                // connection.
                cmdText.Length = 0;
                cmdText.AppendLine("--仓库");
                cmdText.AppendLine("");
                cmdText.AppendLine("SELECT Warehouse_No,AccountCustomer_ID ");
                cmdText.AppendLine("INTO " + tempWarehouse);
                cmdText.AppendLine("FROM Warehouse");
                cmdText.AppendLine("WHERE Warehouse_No=@Warehouse_No");
                cmd = db.GetSqlStringCommand(cmdText.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                cmd.ExecuteNonQuery();

                cmdText.Length = 0;
                cmdText.AppendLine("--店铺");
                // Walks up from the customer through AccountCustomer_ID; the anchor turns a NULL
                // account into an empty string. A step is dropped when it reaches the starting
                // customer, or when the parent's own account points back to the current row, so
                // two partners pointing at each other stop after one step. Flag is 1 for partners
                // whose Mathod is one of the two listed values.
                cmdText.AppendLine("With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
                cmdText.AppendLine("As ( ");
                cmdText.AppendLine("SELECT Customer_ID, ISNULL(AccountCustomer_ID,'') As AccountCustomer_ID FROM Customer WHERE Customer_ID = @Customer_ID");
                cmdText.AppendLine("UNION ALL");
                cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
                cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
                cmdText.AppendLine("WHERE ct.Customer_id <> @Customer_ID");
                cmdText.AppendLine("  AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
                cmdText.AppendLine(")");
                cmdText.AppendLine("");
                cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
                cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
                cmdText.AppendLine("INTO " + tempCustomer);
                cmdText.AppendLine("FROM [Customer] A");
                cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
                cmdText.AppendLine(" ORDER BY a.Customer_ID");
                cmdText.AppendLine("");

                cmdText.AppendLine("--仓库应收减少");
                // The leading semicolon ends the SELECT INTO before it in the same batch, which a
                // WITH clause needs when it is not the first statement. This chain is anchored on
                // the warehouse LEFT JOINed to its account customer, so the anchor row is kept
                // even when that customer is missing. It then climbs under the same stop rules as
                // above.
                cmdText.AppendLine(";With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
                cmdText.AppendLine("As ( ");
                cmdText.AppendLine("SELECT Customer_ID, ISNULL(b.AccountCustomer_ID,'') As AccountCustomer_ID FROM Warehouse a");
                cmdText.AppendLine("Left Join Customer b On a.AccountCustomer_ID = b.Customer_ID WHERE a.Warehouse_No = @Warehouse_No");
                cmdText.AppendLine("UNION ALL");
                cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
                cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
                cmdText.AppendLine("WHERE ct.Customer_id <> @Customer_ID");
                cmdText.AppendLine("  AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
                cmdText.AppendLine(")");
                cmdText.AppendLine("");
                cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
                cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
                cmdText.AppendLine("INTO " + tempWarehouseCustomer);
                cmdText.AppendLine("FROM [Customer] A");
                cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
                cmdText.AppendLine(" ORDER BY a.Customer_ID");
                cmdText.AppendLine("");


                // The first branch labels the customer side '应收增加' for billType 1 and '应收减少' for
                // billType 2; the second branch uses the opposite label, so the two sides of one
                // bill never share a label. The dispatchers pass only 1 or 2 to this method.
                cmdText.AppendLine("SELECT");
                if (billType == 1)
                    cmdText.AppendLine(" '应收增加' AccountingName");
                if (billType == 2)
                    cmdText.AppendLine(" '应收减少' AccountingName");
                cmdText.AppendLine("," + columnNames);
                cmdText.AppendLine(string.Format("FROM {0} a", tempCustomer));
                cmdText.AppendLine("INNER JOIN Customer cus ON a.Customer_id=cus.Customer_id");
                // Only Flag 0 partners are listed. The NOT EXISTS drops the chain member that is
                // the warehouse's own account customer when that member has an empty account.
                // Example: S1 under A, the warehouse under A, and A's account empty: tempCustomer
                // holds S1 and A, A matches tempWarehouse and is dropped, so only S1 remains.
                cmdText.AppendLine("WHERE a.Flag=0");
                cmdText.AppendLine(string.Format("AND NOT EXISTS(SELECT * FROM {0} b WHERE b.AccountCustomer_ID = a.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='')", tempWarehouse));

                cmdText.AppendLine("UNION ALL");
                cmdText.AppendLine("SELECT");
                if (billType == 1)
                    cmdText.AppendLine(" '应收减少' AccountingName");
                if (billType == 2)
                    cmdText.AppendLine(" '应收增加' AccountingName");
                cmdText.AppendLine("," + columnNames);
                // The warehouse side reads its own chain and drops a member whose account is empty
                // when some row of the customer chain names it as its account customer. A top
                // shared by both chains is removed from both sides. The extra condition sits in
                // the join's ON clause, which has the same effect here as putting it in WHERE.
                cmdText.AppendLine(string.Format("FROM {0} a", tempWarehouseCustomer));
                cmdText.AppendLine("INNER JOIN Customer cus ON a.Customer_id=cus.Customer_id");
                cmdText.AppendLine(string.Format("AND NOT EXISTS(SELECT * FROM {0} b WHERE b.AccountCustomer_ID = a.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='')", tempCustomer));
                cmdText.AppendLine("WHERE a.Flag=0");
                cmdText.AppendLine("");
                // The three temp tables are dropped at the end of the same batch, so nothing is
                // left on the connection. The final SELECT's result set is still returned to
                // ExecuteDataSet.
                cmdText.AppendLine("DROP TABLE " + tempWarehouse);
                cmdText.AppendLine("DROP TABLE " + tempCustomer);
                cmdText.AppendLine("DROP TABLE " + tempWarehouseCustomer);

                // The main batch uses both @Customer_ID and @Warehouse_No, so both are bound here.
                // The staging command above had its own parameter.
                cmd = db.GetSqlStringCommand(cmdText.ToString());
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                cmd.Connection = conn;

                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 查询单据的往来单位
        /// </summary>
        /// <param name="warehouse_No">仓库编码</param>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="columnNames">所需列</param>
        /// <param name="billType"></param>
        /// <returns></returns>
        private DataSet SelectParentChannel1(Database db, DbConnection conn, DbTransaction trans, string warehouse_No, string customer_ID, string columnNames, int billType)
        {
            // Builds the same SQL as the overload above, but runs it on the caller's connection
            // and transaction. This batch has no DROP TABLE, so the three temp tables remain on
            // that connection after the call.
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            DbCommand cmd = null;
            StringBuilder cmdText = new StringBuilder();
            string tempWarehouse = DatabaseService.NewTempTableName();
            string tempCustomer = DatabaseService.NewTempTableName();
            string tempWarehouseCustomer = DatabaseService.NewTempTableName();

            #region 判断基准方合作伙伴和源单据仓库的账结单位是否相同，如果不同则获取往来单位
            // The same-unit test also runs inside the caller's transaction, so it sees uncommitted
            // changes made to Warehouse or Customer rows.
            if (IsTheSameAccountCustomerID(db, conn, trans, warehouse_No, customer_ID))
            {
                cmdText.Clear();
                cmdText.AppendFormat("SELECT TOP 0 CAST('' AS VARCHAR(50)) AS AccountingName,{0} \n", columnNames);
                cmdText.AppendLine("  FROM Customer cus ");
                cmd = db.GetSqlStringCommand(cmdText.ToString());
                cmd.Connection = conn;
                cmd.Transaction = trans;
                DataSet dataSet = db.ExecuteDataSet(cmd, trans);
                return dataSet;
            }
            #endregion 判断基准方合作伙伴和源单据仓库的账结单位是否相同

            cmdText.Length = 0;
            cmdText.AppendLine("--仓库");
            cmdText.AppendLine("");
            cmdText.AppendLine("SELECT Warehouse_No,AccountCustomer_ID ");
            cmdText.AppendLine("INTO " + tempWarehouse);
            cmdText.AppendLine("FROM Warehouse");
            cmdText.AppendLine("WHERE Warehouse_No=@Warehouse_No");
            cmd = db.GetSqlStringCommand(cmdText.ToString());
            cmd.Connection = conn;
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
            cmd.Transaction = trans;
            // The staging insert must run before the main batch, and on the same connection and
            // transaction, because the batch reads tempWarehouse.
            cmd.ExecuteNonQuery();

            cmdText.Length = 0;
            cmdText.AppendLine("--店铺");
            cmdText.AppendLine(" With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
            cmdText.AppendLine(" As ( ");
            cmdText.AppendLine("SELECT Customer_ID, ISNULL(AccountCustomer_ID,'') As AccountCustomer_ID FROM Customer WHERE Customer_ID = @Customer_ID");
            cmdText.AppendLine("UNION ALL");
            cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
            cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            cmdText.AppendLine("   WHERE ct.Customer_id <> @Customer_ID");
            cmdText.AppendLine("     AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
            cmdText.AppendLine(" )");
            cmdText.AppendLine("");
            cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
            cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            cmdText.AppendLine("INTO " + tempCustomer);
            cmdText.AppendLine("FROM [Customer] A");
            cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            cmdText.AppendLine(" ORDER BY a.Customer_ID");
            cmdText.AppendLine("");

            cmdText.AppendLine("--仓库应收减少");
            cmdText.AppendLine(";With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
            cmdText.AppendLine("As ( ");
            cmdText.AppendLine("SELECT Customer_ID, ISNULL(b.AccountCustomer_ID,'') As AccountCustomer_ID FROM Warehouse a");
            cmdText.AppendLine("Left Join Customer b On a.AccountCustomer_ID = b.Customer_ID WHERE a.Warehouse_No = @Warehouse_No");
            cmdText.AppendLine("UNION ALL");
            cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
            cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            cmdText.AppendLine("WHERE ct.Customer_id <> @Customer_ID");
            cmdText.AppendLine("  AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
            cmdText.AppendLine(")");
            cmdText.AppendLine("");
            cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
            cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            cmdText.AppendLine("INTO " + tempWarehouseCustomer);
            cmdText.AppendLine("FROM [Customer] A");
            cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            cmdText.AppendLine(" ORDER BY a.Customer_ID");
            cmdText.AppendLine("");

            cmdText.AppendLine(" SELECT");
            if (billType == 1)
                cmdText.AppendLine(" '应收增加' AccountingName");
            if (billType == 2)
                cmdText.AppendLine(" '应收减少' AccountingName");
            cmdText.AppendLine(" ," + columnNames);
            cmdText.AppendLine(string.Format("FROM {0} a", tempCustomer));
            cmdText.AppendLine(" INNER JOIN Customer cus ON a.Customer_id=cus.Customer_id");
            cmdText.AppendLine(" WHERE a.Flag=0");
            cmdText.AppendLine(string.Format("AND NOT EXISTS(SELECT * FROM {0} b WHERE b.AccountCustomer_ID = a.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='')", tempWarehouse));

            cmdText.AppendLine("UNION ALL");
            cmdText.AppendLine("SELECT");
            if (billType == 1)
                cmdText.AppendLine(" '应收减少' AccountingName");
            if (billType == 2)
                cmdText.AppendLine(" '应收增加' AccountingName");
            cmdText.AppendLine("," + columnNames);
            cmdText.AppendLine(string.Format("FROM {0} a", tempWarehouseCustomer));
            cmdText.AppendLine("INNER JOIN Customer cus ON a.Customer_id=cus.Customer_id");
            cmdText.AppendLine(string.Format("AND NOT EXISTS(SELECT * FROM {0} b WHERE b.AccountCustomer_ID = a.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='')", tempCustomer));
            cmdText.AppendLine("WHERE a.Flag=0");
            cmdText.AppendLine("");

            // Both parameters are bound and the command is enlisted in trans before ExecuteDataSet
            // runs with that same transaction.
            cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
            cmd.Connection = conn;
            cmd.Transaction = trans;

            return db.ExecuteDataSet(cmd, trans);
        }
        #endregion

        #region 仓库->仓库
        /// <summary>
        /// 查询单据的往来单位
        /// </summary>
        /// <param name="Customer_ID">客户编码</param>
        /// <param name="warehouse_No">仓库编码</param>
        /// <param name="columnNames">所需列</param>
        /// <returns></returns>
        private DataSet SelectParentChannel2(string Customer_ID, string warehouse_No, string columnNames)
        {
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder cmdText = new StringBuilder();

                return null;
            }
        }

        #endregion

        #region 店铺->店铺
        /// <summary>
        /// 查询单据的往来单位
        /// </summary>
        /// <param name="frmCustomer_ID">客户编码</param>
        /// <param name="toCustomer_ID">客户编码</param>
        /// <param name="columnNames">所需列</param>
        /// <returns></returns>
        private DataSet SelectParentChannel3(string frmCustomer_ID, string toCustomer_ID, string columnNames)
        {
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder cmdText = new StringBuilder();
                string tempFrmCustomer = DatabaseService.NewTempTableName();
                string tempToCustomer = DatabaseService.NewTempTableName();

                // Stages the from-customer's account chain into tempFrmCustomer under the same
                // stop rules as SelectParentChannel1. Unlike that method, the anchor keeps a NULL
                // account as NULL.
                cmdText.Length = 0;
                cmdText.AppendLine("With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
                cmdText.AppendLine("As ( ");
                cmdText.AppendLine("SELECT Customer_ID, AccountCustomer_ID FROM Customer WHERE Customer_ID = @FrmCustomer_ID");
                cmdText.AppendLine("UNION ALL");
                cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
                cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
                cmdText.AppendLine("WHERE ct.Customer_id <> @FrmCustomer_ID");
                cmdText.AppendLine("  AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
                cmdText.AppendLine(")");
                cmdText.AppendLine("");
                cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
                cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
                cmdText.AppendLine("INTO " + tempFrmCustomer);
                cmdText.AppendLine("FROM [Customer] A");
                cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
                cmdText.AppendLine(" ORDER BY a.Customer_ID");

                DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
                db.AddInParameter(cmd, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);
                cmd.Connection = conn;
                // This first batch runs on its own so that tempFrmCustomer already exists when the
                // second batch refers to it.
                cmd.ExecuteNonQuery();

                // The second batch builds the to-customer's chain the same way, then runs the
                // final query and drops both tables.
                cmdText.Length = 0;
                cmdText.AppendLine(" With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
                cmdText.AppendLine("As ( ");
                cmdText.AppendLine("SELECT Customer_ID, AccountCustomer_ID FROM Customer WHERE Customer_ID = @ToCustomer_ID");
                cmdText.AppendLine("UNION ALL");
                cmdText.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
                cmdText.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
                cmdText.AppendLine("WHERE ct.Customer_id <> @ToCustomer_ID");
                cmdText.AppendLine("  AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
                cmdText.AppendLine(")");
                cmdText.AppendLine("");
                cmdText.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
                cmdText.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
                cmdText.AppendLine("INTO " + tempToCustomer);
                cmdText.AppendLine("FROM [Customer] A");
                cmdText.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
                cmdText.AppendLine(" ORDER BY a.Customer_ID");
                cmdText.AppendLine("");

                // The final query merges both chains. Rows from the from chain carry CID equal to
                // their own Customer_id and are labelled '应收减少'. Rows from the to chain carry a
                // NULL CID, which never matches, so they get '应收增加'. UNION also removes any exact
                // duplicate rows.
                cmdText.AppendLine(" SELECT CASE t.Customer_id WHEN T.CID THEN '应收减少' ELSE '应收增加' END AccountingName");
                cmdText.AppendLine("," + columnNames);
                cmdText.AppendLine(" FROM ");
                cmdText.AppendLine(" (");
                cmdText.AppendLine(string.Format(" SELECT a.Customer_id CID,* FROM {0} a", tempFrmCustomer));
                // A partner found in both chains with an empty account on both sides (their common
                // top) is removed from each side. Example: S1 and S2 both under A, A's account an
                // empty string: the from table holds S1 and A, the to table holds S2 and A. A is
                // dropped, leaving S1 as '应收减少' and S2 as '应收增加' if both have Flag 0.
                cmdText.AppendLine(string.Format(" WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", tempToCustomer));
                cmdText.AppendLine(" UNION ");
                cmdText.AppendLine(string.Format(" SELECT NULL CID,* FROM {0} a", tempToCustomer));
                cmdText.AppendLine(string.Format("  WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", tempFrmCustomer));
                cmdText.AppendLine(" ) T");
                cmdText.AppendLine("INNER JOIN Customer cus ON T.Customer_id=cus.Customer_id");
                
                // Only partners whose Mathod is not one of the two listed values are returned.
                cmdText.AppendLine(" WHERE T.Flag=0");
                cmdText.AppendLine("");
                cmdText.AppendLine("DROP TABLE " + tempFrmCustomer);
                cmdText.AppendLine("DROP TABLE " + tempToCustomer);

                cmd = db.GetSqlStringCommand(cmdText.ToString());
                db.AddInParameter(cmd, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);
                db.AddInParameter(cmd, "ToCustomer_ID", DbType.AnsiString, toCustomer_ID);
                cmd.Connection = conn;

                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 查询单据的往来单位
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="frmCustomer_ID">客户编码</param>
        /// <param name="toCustomer_ID">客户编码</param>
        /// <param name="columnNames">所需列</param>
        /// <returns></returns>
        private DataSet SelectParentChannel3(Database db, DbConnection conn, DbTransaction trans, string frmCustomer_ID, string toCustomer_ID, string columnNames)
        {
            // Runs the same two batches on the caller's connection and transaction. There is no
            // DROP TABLE at the end, so both temp tables stay on that connection.
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            StringBuilder cmdText = new StringBuilder();
            string tempFrmCustomer = DatabaseService.NewTempTableName();
            string tempToCustomer = DatabaseService.NewTempTableName();

            cmdText.Length = 0;
            cmdText.AppendLine(" With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
            cmdText.AppendLine(" As ( ");
            cmdText.AppendLine("     SELECT Customer_ID, AccountCustomer_ID FROM Customer WHERE Customer_ID = @FrmCustomer_ID");
            cmdText.AppendLine("     UNION ALL");
            cmdText.AppendLine("     SELECT ct.Customer_ID, ct.AccountCustomer_ID ");
            cmdText.AppendLine("     FROM RootNodeCTE   INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            cmdText.AppendLine("     WHERE ct.Customer_id <> @FrmCustomer_ID");
            cmdText.AppendLine("       AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
            cmdText.AppendLine("  )");
            cmdText.AppendLine();
            cmdText.AppendLine(" SELECT a.Customer_id,a.AccountCustomer_ID");
            cmdText.AppendLine("      , CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            cmdText.AppendLine(" INTO " + tempFrmCustomer);
            cmdText.AppendLine(" FROM [Customer] A");
            cmdText.AppendLine("      INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            cmdText.AppendLine(" ORDER BY a.Customer_ID");

            DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            // The from chain is written first, inside trans; the batch below reads tempFrmCustomer
            // in the same transaction.
            cmd.ExecuteNonQuery();

            cmdText.Length = 0;
            cmdText.AppendLine(" With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
            cmdText.AppendLine(" As ( ");
            cmdText.AppendLine("       SELECT Customer_ID, AccountCustomer_ID FROM Customer WHERE Customer_ID = @ToCustomer_ID");
            cmdText.AppendLine("       UNION ALL");
            cmdText.AppendLine("       SELECT ct.Customer_ID, ct.AccountCustomer_ID ");
            cmdText.AppendLine("       FROM RootNodeCTE INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            cmdText.AppendLine("       WHERE ct.Customer_id <> @ToCustomer_ID");
            cmdText.AppendLine("         AND RootNodeCTE.Customer_ID <> ct.AccountCustomer_ID");
            cmdText.AppendLine("    )");
            cmdText.AppendLine();
            cmdText.AppendLine(" SELECT a.Customer_id,a.AccountCustomer_ID");
            cmdText.AppendLine("      , CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            cmdText.AppendLine(" INTO " + tempToCustomer);
            cmdText.AppendLine(" FROM [Customer] A");
            cmdText.AppendLine("      INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            cmdText.AppendLine(" ORDER BY a.Customer_ID");
            cmdText.AppendLine();

            cmdText.AppendLine(" SELECT CASE t.Customer_id WHEN T.CID THEN '应收减少' ELSE '应收增加' END AccountingName");
            cmdText.AppendLine("        ," + columnNames);
            cmdText.AppendLine(" FROM ");
            cmdText.AppendLine(" (");
            cmdText.AppendLine(string.Format(" SELECT a.Customer_id CID,* FROM {0} a", tempFrmCustomer));
            cmdText.AppendLine(string.Format(" WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", tempToCustomer));
            cmdText.AppendLine(" UNION ");
            cmdText.AppendLine(string.Format(" SELECT NULL CID,* FROM {0} a", tempToCustomer));
            cmdText.AppendLine(string.Format("  WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", tempFrmCustomer));
            cmdText.AppendLine(" ) T");
            cmdText.AppendLine("      INNER JOIN Customer cus ON T.Customer_id = cus.Customer_id");
            cmdText.AppendLine(" WHERE T.Flag = 0");
            cmdText.AppendLine();

            // Both customer ids are bound, because the second batch's text uses both names.
            cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);
            db.AddInParameter(cmd, "ToCustomer_ID", DbType.AnsiString, toCustomer_ID);
            cmd.Connection = conn;
            cmd.Transaction = trans;

            return db.ExecuteDataSet(cmd, trans);
        }
        #endregion
        #endregion

        #region 获取定价方案

        /// <summary>
        /// 根据定价方案的临时表名字获取定价表名字
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="customer_ID"></param>
        /// <param name="goodsTable"></param>
        /// <returns></returns>
        public static string GetPriceTableByBatch(Database db, DbConnection conn, DbTransaction trans, string customer_ID, string goodsTable)
        {
            // A fresh temp-table name is passed to p_GetPriceByBatch as DataTable, along with the
            // customer and the goods table name. The method returns that same name so the caller
            // can query the table the procedure was told to fill, using the same connection.
            string priceTable = DatabaseService.NewTempTableName();
            DbCommand cmd = db.GetStoredProcCommand("p_GetPriceByBatch");
            cmd.Connection = conn;
            cmd.Transaction = trans;
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, priceTable);
            cmd.ExecuteNonQuery();

            return priceTable;
        }
        #endregion

        #region 获取自定义表格的指定列的某些行

        /// <summary>
        /// 获取自定义表格的指定列的某些行
        /// </summary>
        /// <param name="tableName">自定义表名</param>
        /// <param name="whereColumsNames">过滤条件中的列名，以,分开</param>
        /// <param name="whereColumsValues">过滤条件中的列值，以,分开</param>
        /// <param name="selectColumnsNames">所需的列名，以,分开</param>
        /// <returns></returns>
        public static DataSet GetCustomTableColumns(string tableName, string whereColumsNames, string whereColumsValues, string selectColumnsNames)
        {
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder cmdText = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    cmdText.Length = 0;
                    // The selected columns are inserted exactly as given. The table name is placed
                    // inside brackets.
                    cmdText.AppendLine(string.Format("SELECT {0} ", selectColumnsNames));
                    cmdText.AppendLine("FROM [" + tableName + "]");
                    // "WHERE 2=2" is always true and lets every filter start with AND, so the SQL
                    // is valid even with no filters.
                    cmdText.AppendLine("WHERE 2=2 ");
                    string[] wColsName = null;
                    string[] wColRow = null;
                    // Filters apply only when both lists are non-empty. Names and values are split
                    // on commas and paired by position. Extra values are ignored, while fewer
                    // values than names makes wColRow[i] throw. Example: names "Code, Type" and
                    // values "A1,2" give [Code]=@WhereValue0 AND [Type]=@WhereValue1 with 'A1' and
                    // '2'. Values are trimmed and cannot contain commas.
                    if (!string.IsNullOrEmpty(whereColumsNames) && !string.IsNullOrEmpty(whereColumsValues))
                    {
                        wColsName = whereColumsNames.Split(',');
                        wColRow = whereColumsValues.Split(',');
                        for (int i = 0; i < wColsName.Length; i++)
                        {
                            cmdText.AppendLine(" AND [" + wColsName[i].Trim() + "]=@WhereValue" + i);
                        }
                    }
                    using (cmd = db.GetSqlStringCommand(cmdText.ToString()))
                    {
                        cmd.Connection = conn;
                        if (wColsName != null)
                        {
                            for (int i = 0; i < wColsName.Length; i++)
                            {
                                // Parameter names follow the same index as the WHERE text, so
                                // WhereValue0 binds to the first column name.
                                db.AddInParameter(cmd, "WhereValue" + i, DbType.AnsiString, wColRow[i].Trim());
                            }
                        }
                        ds = db.ExecuteDataSet(cmd);
                    }
                }
                return ds;
            }
            catch (Exception ex)
            {
                // On failure, the exception and the SQL text built so far are logged under
                // KS2_Commons(GetCustomTableColumns), then the exception is rethrown to the
                // caller.
                Log.SaveLog("KS2_Commons(GetCustomTableColumns)", ex, cmdText.ToString());
                throw ex;
            }
        }
        #endregion

        #region 信用额度检查

        /// <summary>
        /// 信用额度检查
        /// </summary>
        /// <param name="paramStrCustomerID">合作伙伴编码，应收方</param>
        /// <param name="paramOrderAmount">所下单据金额</param>
        /// <param name="resultMessage">信息提示</param>
        /// <returns>true:超额度50%以内，false：超过50%</returns>
        public static bool CheckCredit(string paramStrCustomerID, decimal paramOrderAmount, out string resultMessage)
        {
            KS2_Options bll = new KS2_Options();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            bool isOrder = true;
            resultMessage = string.Empty;

            // The version option picks the branch below: "1" or an empty value runs the full
            // calculation, and any other value runs the simplified one. It is read before the
            // connection opens.
            string version = bll.GetOptionsData("KS2_SystemVersion");
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // 获取当前账结单位的客户编码
                    string accountCustomer = GetAccountCustomer(db, conn, sb, paramStrCustomerID);

                    //获取某一账结单位下所有的合作伙伴ID
                    string tbCustomer = GetCustomerTableByAccount(db, conn, accountCustomer);

                    //掌中宝的预警金额=SUM((不同月份营业额*） 0.05)
                    decimal aPercent = ConvertService.ConvertToDecimal(bll.GetOptionsData("OutAmountJZB")) * 0.01m;
                    //当前日期的年-月-日的日期对象
                    DateTime endDate = DateTime.Now.Date;

                    if (version.Trim() == "1" || version == "")
                    {
                        #region 正常版本，资料完整，业务逻辑完整

                        // 注意：以合作伙伴为计算方式的合作伙伴，是不会产生账结单位的，所以不存在账结单位不一致的情况。而只有以合作伙伴为计算方式的合作伙伴才会启用财务核对余额功能，所以这里修改为如果不一致，则设置该合作伙伴为账结单位。

                        #region 过滤账结单位不正确的情况

                        // 如果传过来的客户ID与通过客户ID查询出来的账结单位不一致，那么我们默认判断该合作伙伴已为账结单位。
                        if (!paramStrCustomerID.Equals(accountCustomer, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sb.Clear();
                            sb.AppendLine(" SELECT Mathod,CAST(ISNULL(AccountCustomerFlag,0) AS VARCHAR(20)) AS AccountCustomerFlag");
                            sb.AppendLine(" FROM Customer");
                            sb.AppendLine(" WHERE 1=1");
                            sb.AppendLine(" AND Customer_ID=@Customer_ID");
                            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                            {
                                cmd.Connection = conn;
                                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                                DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                                if (dt.Rows.Count == 1)
                                {
                                    if (dt.Rows[0]["AccountCustomerFlag"].ToString() == "1")
                                    {
                                        accountCustomer = paramStrCustomerID;
                                    }
                                }
                            }
                        }

                        #endregion 过滤账结单位不正确的情况

                        #region 获取账结日以后的应收款金额

                        //如果账结单位信用额度=-1，则该客户的信用额度=-1，则该客户禁止交易
                        //'H应收月结：后台定时运行
                        //'1、当发生箱号配货、配货、转机、专柜发货、收货、结单会减少客户应收
                        //'2、客户账目每月1号自动月结，账目结存金额记入H应收月结表
                        //'3、H应收月结与H应收数据表结存日期之后的客户调拨（业务和财务）款项金额导入临时表A，临时表的正负值是这样的：
                        //'发生调出方为客户，应收增加，反之应收减少
                        //'4、临时表有数据则在月结记录的金额上进行加减，再判断该客户是否已经超限额。
                        decimal deAmount = 0;
                        // The latest month-end balance saved before today gives the opening amount
                        // and the start date. With no saved row, the balance is 0 and the start is
                        // 1 January 1900, so every later windowed query covers the whole history.
                        DateTime strBeginDate = new DateTime(1900, 1, 1);//截止日期
                        sb.Clear();
                        sb.AppendLine(" SELECT TOP 1 SaveDate,Amount");
                        sb.AppendLine(" FROM HReceivable");
                        sb.AppendLine(" WHERE Customer_ID=@AccountCustomer");
                        sb.AppendLine(" AND SaveDate<@EndDate");
                        sb.AppendLine(" ORDER BY SaveDate DESC");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "AccountCustomer", DbType.AnsiString, accountCustomer);
                            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                            if (dt.Rows.Count > 0)
                            {
                                deAmount = ConvertService.ConvertToDecimal(dt.Rows[0]["Amount"]);
                                // A SaveDate that converts to null also falls back to the 1900
                                // start date.
                                strBeginDate = ConvertService.ConvertToDateTime(dt.Rows[0]["SaveDate"]) == null ? new DateTime(1900, 1, 1) : ConvertService.ConvertToDateTime(dt.Rows[0]["SaveDate"]).Value;
                            }
                        }
                        decimal deReadySortingAmount = 0.0m;//未发发货金额
                        decimal deReadySortingAmountFu = 0.0m;
                        decimal deReadySortingAmountBase = 0.0m;
                        //获取当期未发货金额
                        CreditInfo currentReadySortingAmount = GetReadySortingAmountEx_MR(db, conn, sb, paramStrCustomerID, new DateTime(1900, 1, 1), endDate, false, accountCustomer);
                        deReadySortingAmount = currentReadySortingAmount.CurrentReadySortingAmount;
                        deReadySortingAmountFu = currentReadySortingAmount.ReadySortingAmount;
                        //获取当期期货未发货金额
                        CreditInfo currentReadySortingAmount2 = GetReadySortingAmountEx_MR(db, conn, sb, paramStrCustomerID, new DateTime(1900, 1, 1), endDate, true, accountCustomer);
                        deReadySortingAmountBase = currentReadySortingAmount2.CurrentReadySortingAmount;
                        //掌上派款金额（前段时间）
                        decimal deAmountPay = GetPaymentAmount(db, conn, sb, strBeginDate, endDate, false, tbCustomer);
                        decimal deAmountPayFinancial = GetPaymentAmount(db, conn, sb, strBeginDate, endDate, true, tbCustomer);
                        //当期发生的财务调账金额
                        decimal deAmountNow = GetHappenAmount_MR(db, conn, sb, accountCustomer, strBeginDate, endDate, false);
                        //额度
                        decimal CreditAmt = 0.000m;
                        decimal CreditAmtShortAmount = 0.000m;
                        decimal CreditAmtSum = 0.000m;
                        decimal CreditAmtOrgn = 0.000m;

                        #region 获取可用额度

                        // The total limit is the unit's Customer.Credit plus the sum of its
                        // CreditShortExec amounts. Example: Credit 10000 with short-term rows of
                        // 2000 and 500 gives CreditAmtSum 12500.
                        CreditAmt = GetCreditAmountByCustomer_MR(db, conn, accountCustomer);
                        CreditAmtShortAmount = GetCreditShortAmountByCustomer(db, conn, accountCustomer);
                        CreditAmtSum = CreditAmt + CreditAmtShortAmount;//总额度
                        CreditAmtOrgn = CreditAmt + CreditAmtShortAmount;//额度

                        //可用额度
                        decimal deCredit = 0.00m;
                        //认筹申请确认用款：系统根据客户的月结余额+当期未发货发货总金额+当期赠退、结存金额+认筹申请确认用款(日结一次)得到客户的可用额度，客户的实际可用额度中抛去当天已经申请确认的用款金额，既是该客户今日可用的额度（掌中宝的追打金额的计算公式==SUM（（不同月份营业额*）0.05））；当掌中宝的预警金额大于客户可用的额度时，客户会被禁止交易
                        deCredit = CreditAmt + CreditAmtShortAmount - (deAmount + deAmountNow + deAmountPay);

                        //获取访问量
                        decimal deAmountVisitcount = GetSubScriptionAmount(db, conn, sb, tbCustomer, strBeginDate, endDate);
                        //获取退款
                        decimal deAmountVisitcountCF = GetSubScriptionCFAmount(db, conn, sb, tbCustomer, strBeginDate, endDate);
                        //得到访问量金额
                        decimal deAmountVmV = deAmountVisitcount - deAmountVisitcountCF;
                        decimal customerAvailableCredit = 0.00m;//检查可用额度
                        decimal deTempAmount = 0.00m;
                        decimal deTempCreditAmount = 0.00m;

                        deTempAmount = deAmount;
                        //公式中的当前发货金额要加上当前订单金额，金额由前台界面传入，方便后续复用此方法的地方。

                        deTempCreditAmount = deTempAmount + deAmountNow + deReadySortingAmount + paramOrderAmount - (deAmountPay + deAmountPayFinancial);
                        //可用额度 new 
                        customerAvailableCredit = CreditAmtSum - (deTempCreditAmount - paramOrderAmount);
                        //可用额度 old
                        deCredit = CreditAmtSum - (deTempAmount + deAmountNow + deReadySortingAmount + paramOrderAmount - (deAmountPay + deAmountPayFinancial));


                        decimal deTempAmountVmv = 0.00m;
                        decimal deTempAmountVmvResult = 0.00m;
                        // The futures reserve is the unsent futures amount times aPercent. If the
                        // reserve is larger than deAmountVmV, the order may use deAmountVmV as its
                        // offset; otherwise the reserve itself is deducted. The sum is rounded to
                        // two places away from zero and must not exceed CreditAmtSum. Example:
                        // reserve 2000×0.05=100 > 80, so 80 is deducted: 1000+200−400+500−80+300 =
                        // 1520, above a limit of 1500, so isOrder is false.
                        if (Math.Round(deReadySortingAmountBase * aPercent, 2, MidpointRounding.AwayFromZero) > Math.Round(deAmountVmV, 2, MidpointRounding.AwayFromZero))
                        {
                            deTempAmountVmv = deAmountVmV;
                            //最终判断
                            isOrder = (Math.Round(deTempAmount + deAmountNow - (deAmountPay + deAmountPayFinancial) + deReadySortingAmount - deTempAmountVmv + paramOrderAmount, 2, MidpointRounding.AwayFromZero) <= CreditAmtSum);
                        }
                        else
                        {
                            //最终判断
                            isOrder = (Math.Round(deTempAmount + deAmountNow - (deAmountPay + deAmountPayFinancial) + deReadySortingAmount - deReadySortingAmountBase * aPercent + paramOrderAmount, 2, MidpointRounding.AwayFromZero) <= CreditAmtSum);
                            
                        }

                        #endregion 获取可用额度

                        #endregion

                        #endregion
                    }
                    else
                    {
                        #region 简版，资料和业务逻辑都做了简约化处理，过滤很多业务单据

                        decimal deAmount = 0;
                        decimal deDeliveryToShopAmount = 0;//配货应收未预收金额
                        decimal deAmountPay = 0;
                        decimal deAmountPayFinancial = 0;
                        DateTime StrBeginDate = new DateTime(1900, 1, 1);

                        //由于简版不一定就有账结单位，所以账结单位不一样的情形是传入合作伙伴的id不为空
                        if (string.IsNullOrWhiteSpace(accountCustomer))
                        {
                            accountCustomer = paramStrCustomerID;
                        }
                        #region 获取上一个账结日到客户账结单位的应收款项余额

                        // This branch takes the latest saved balance with no date bound, so a row
                        // saved today also counts.
                        sb.Clear();
                        sb.AppendLine(" SELECT TOP 1 SaveDate,Amount");
                        sb.AppendLine(" FROM HReceivable");
                        sb.AppendLine(" WHERE Customer_ID=@AccountCustomer");
                        sb.AppendLine(" ORDER BY SaveDate DESC");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "AccountCustomer", DbType.AnsiString, accountCustomer);
                            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                            if (dt.Rows.Count > 0)
                            {
                                deAmount = ConvertService.ConvertToDecimal(dt.Rows[0]["Amount"]);
                                StrBeginDate = ConvertService.ConvertToDateTime(dt.Rows[0]["SaveDate"]) == null ? new DateTime(1900, 1, 1) : ConvertService.ConvertToDateTime(dt.Rows[0]["SaveDate"]).Value;
                            }
                        }
                        #endregion

                        #region 获取政策兑付的金额
                        //获取期货金额：用户所在账结单位下的合作伙伴发生的政策兑付的期初到当前感觉的金额
                        decimal deHappenAmount = GetCustomerHappenAmount_820(db, conn, sb, accountCustomer, StrBeginDate);
                        #endregion

                        #region 获取派款金额
                        deAmountPay = GetPaymentAmount(db, conn, sb, StrBeginDate, endDate, false, tbCustomer);
                        deAmountPayFinancial = GetPaymentAmount(db, conn, sb, StrBeginDate, endDate, true, tbCustomer);
                        #endregion

                        #region 获取发货金额以及仓库配货给客户预收的金额
                        decimal deReadySortingAmount = 0.0m;
                        decimal deTempAmount = 0.0m;
                        decimal deReadySortingAmountBasis = 0.0m;
                        decimal deTempAmountBasis = 0.0m;
                        //获取发货金额
                        GetReadySortingAmount_820(db, conn, sb, tbCustomer, StrBeginDate, false, endDate, out deReadySortingAmount, out deTempAmount);
                        //获取期货金额
                        GetReadySortingAmount_820(db, conn, sb, tbCustomer, StrBeginDate, true, endDate, out deReadySortingAmountBasis, out deTempAmountBasis);
                        //获取仓库配货给客户预收的金额
                        deDeliveryToShopAmount = GetReadyPreReceiveBoxToCustAmount(db, conn, sb, tbCustomer);
                        #endregion

                        #region 获取客户信用额度

                        // The limit and the subscription balance are both read for the partner
                        // itself, not for the account unit.
                        decimal CheckCreditCustomerCreditAmount = GetCustomerCreditAudit(db, conn, sb, paramStrCustomerID);

                        #endregion

                        #region 获取客户已兑付有效的认筹确认单余额

                        // The balance is taken as of today; the procedure is called with an empty
                        // company id.
                        decimal CheckCreditCustomerSubscriptionBalance = GetSubscriptionBalance(db, conn, sb, paramStrCustomerID, endDate);

                        #endregion

                        #region 判断客户可用额度是否满足这笔订单金额

                        // Here the reserve uses the posted-only futures total (deTempAmountBasis).
                        // The smaller of the reserve and the subscription balance is deducted, and
                        // the order passes when the total stays within the limit. Math.Round
                        // without a mode rounds halves to even. Example: 10000×0.05 = 500 > 300,
                        // so 300 is deducted: 2000+0−500+800+100−300+400 = 2500, which passes a
                        // 3000 limit.
                        if (Math.Round(deTempAmountBasis * aPercent, 2) > CheckCreditCustomerSubscriptionBalance)
                        {
                            isOrder = (deAmount + deHappenAmount - deAmountPay - deAmountPayFinancial + deReadySortingAmount + deDeliveryToShopAmount - CheckCreditCustomerSubscriptionBalance + paramOrderAmount <= CheckCreditCustomerCreditAmount);
                        }
                        else
                        {
                            isOrder = (deAmount + deHappenAmount - deAmountPay - deAmountPayFinancial + deReadySortingAmount + deDeliveryToShopAmount - (deTempAmountBasis * aPercent) + paramOrderAmount <= CheckCreditCustomerCreditAmount);
                        }
                        #endregion 判断客户可用额度是否满足这笔订单金额

                        #endregion
                    }
                }

                // isOrder starts true, but each branch above overwrites it, so the result always
                // comes from one of the final comparisons.
                return isOrder;
            }
            catch (Exception ex)
            {
                // Failures are logged with whatever SQL the last helper left in sb, then rethrown.
                Log.SaveLog("KS2_Commons(CheckCredit)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获得账结单位
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb">SQL语句</param>
        /// <param name="paramStrCustomerID">合作伙伴ID</param>
        /// <returns>账结单位ID</returns>
        private static string GetAccountCustomer(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID)
        {
            //当前账结单位
            string accountCustomer = string.Empty;

            #region 获取当前账结单位的客户编码
            // Reads the partner's own AccountCustomer_ID as a scalar. A missing row or a NULL
            // value both convert to a blank string.
            sb.Clear();
            sb.AppendLine(" SELECT A.AccountCustomer_ID");
            sb.AppendLine(" FROM Customer A");
            sb.AppendLine(" WHERE A.Customer_ID=@Customer_ID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                accountCustomer = ConvertService.ConvertToString(cmd.ExecuteScalar());
            }
            // 当从客户表中没有查询到没应的账结结单客户，则有可能这个账结单位原来就没有进行认筹登记或者这个账结单位就是本身
            // 走到这里说明账结单位有问题
            if (string.IsNullOrWhiteSpace(accountCustomer))
            {
                // 如果传入的ID存在(上面必须要有CustomerID为null的过滤)
                if (CheckTableData(db, conn, sb, "Customer", "AccountCustomer_ID", paramStrCustomerID))
                {
                    accountCustomer = paramStrCustomerID;

                    // 下面因为查询不到账结单位，并且当前传入的会员ID本身就是账结单位了。所以仍然使用联营作为账结单位
                }
                else
                {
                    accountCustomer = paramStrCustomerID;
                }
            }
            // 如果能查询到账结单位，则还需要再检测一次
            else
            {
                // 如果客户没有登记在认筹申请单的账结单位，则检测是否以本联营的方式登记，如果不是，则使用传入的合作伙伴
                // 注意：这里可能会包含自身也可能包括享受该账结单位额度的合作伙伴
                if (!CheckTableData(db, conn, sb, "Customer", "Customer_ID", accountCustomer))
                {
                    accountCustomer = paramStrCustomerID;
                }
            }

            #endregion 获取当前账结单位的客户编码
            return accountCustomer;
        }

        /// <summary>
        /// 检查表里是否存在符合筛选条件条件的数据行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="paramTableName">待检测的表名</param>
        /// <param name="paramColumnName">检测的列名</param>
        /// <param name="paramConditionValue">检测的值</param>
        /// <returns>表中是否存在检测数据</returns>
        public static bool CheckTableData(Database db, DbConnection conn, StringBuilder sb, string paramTableName, string paramColumnName, string paramConditionValue)
        {
            // The table name goes inside brackets and the column name is inserted as given; the
            // value is sent as a parameter, with null sent as an empty string. SELECT TOP 1 1
            // yields 1 when any row matches, and the method returns true only when the converted
            // scalar is above zero.
            sb.Clear();
            sb.AppendLine(" SELECT TOP 1 1");
            sb.AppendLine(" FROM [" + paramTableName + "]");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND " + paramColumnName + "=@ConditionValue");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ConditionValue", DbType.AnsiString, paramConditionValue ?? string.Empty);
                int recordCount = ConvertService.ConvertToInt(cmd.ExecuteScalarForLog());
                if (recordCount > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// 获得认筹余额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="paramStrCustomerID">合作伙伴ID</param>
        /// <param name="endDate"></param>
        /// <returns>认筹余额</returns>
        private static decimal GetSubscriptionBalance(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID, DateTime endDate)
        {
            // Calls p_GetSubscriptionBalance with an empty Company_ID and false for
            // IsJoinCustomerFilterCompany. The decimal output parameter is read only after the
            // procedure has run.
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetSubscriptionBalance"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                db.AddInParameter(cmd, "Company_ID", DbType.AnsiString, string.Empty);
                db.AddInParameter(cmd, "Date", DbType.Date, endDate);
                db.AddInParameter(cmd, "IsJoinCustomerFilterCompany", DbType.Boolean, 0);
                db.AddOutParameter(cmd, "SubscriptionBalance", DbType.Decimal, 20);
                db.ExecuteNonQuery(cmd);
                return Torvoza.Core.ConvertService.ConvertToDecimal(db.GetParameterValue(cmd, "SubscriptionBalance"));
            }
        }
        /// <summary>
        /// 获得客户的信用额度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="paramStrCustomerID">合作伙伴ID</param>
        /// <returns>客户的信用额度</returns>
        private static decimal GetCustomerCreditAudit(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID)
        {
            decimal CheckCreditCustomerCreditAmount;
            CheckCreditCustomerCreditAmount = 0;
            sb.Clear();
            // p_GetCreditAudit is invoked through a text EXEC. CreditTotal is added up over every
            // returned row, so several rows give their sum (for example 5000 and 1500 give 6500),
            // and no rows give 0.
            sb.AppendLine("EXEC p_GetCreditAudit @Customer_ID=@Customer_ID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                DataTable resultCreditDataTable = db.ExecuteDataSet(cmd).Tables[0];
                if (resultCreditDataTable != null && resultCreditDataTable.Rows.Count > 0)
                {
                    foreach (DataRow dr in resultCreditDataTable.Rows)
                    {
                        CheckCreditCustomerCreditAmount += ConvertService.ConvertToDecimal(dr["CreditTotal"]);
                    }
                }
            }
            return CheckCreditCustomerCreditAmount;
        }

        /// <summary>
        /// 获取客户的信用额度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        protected static decimal GetCreditAmountByCustomer_MR(Database db, DbConnection conn, string customer_id)
        {
            // SUM over the Customer rows with this id. With no matching row, SUM is NULL and the
            // value then goes through ConvertToDecimal.
            string cmdText = @"SELECT SUM(a.Credit) FROM Customer a WHERE a.Customer_ID=@Customer_ID";
            DbCommand cmd = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
            cmd.Connection = conn;

            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }

        /// <summary>
        /// 获取客户的短期信用额度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        protected static decimal GetCreditShortAmountByCustomer(Database db, DbConnection conn, string customer_id)
        {
            // Sums every CreditShortExec row for the customer. There is no date filter, so every
            // stored short-term amount counts toward the limit.
            string cmdText = @"SELECT SUM(a.Amount) FROM CreditShortExec a WHERE a.Customer_ID = @Customer_ID";
            DbCommand cmd = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
            cmd.Connection = conn;

            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }
        #endregion

        #region 仓库配货给客户预收金额

        /// <summary>
        /// 仓库配货给客户预收金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbCustomer">客户Code临时表</param>
        /// <returns>金额</returns>
        private static decimal GetReadyPreReceiveBoxToCustAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer)
        {
            // The size count and a per-column template build an expression that sums each size
            // quantity column, counting NULL as 0. That expression supplies the piece count
            // multiplied by the price below.
            int sizeCount = Tool.GetSizeCount();
            string sizeStrJoin = Tool.GetSizeStr((str) => string.Format("SUM(ISNULL({0},0)) {0}", str), sizeCount);

            sb.Clear();
            sb.AppendLine("SELECT SUM(X.Amount) AS Amount");
            sb.AppendLine(" FROM (");
            // The price is the order line's UnitPrice. When that is 0 or NULL, the goods UnitPrice
            // is used instead.
            sb.AppendLine("         SELECT CASE ISNULL(D.UnitPrice,0) WHEN 0 THEN ISNULL(G.UnitPrice,0) ELSE ISNULL(D.UnitPrice,0) END * (" + sizeStrJoin + ") AS Amount");
            sb.AppendLine("         FROM PreReceiveBoxToCust A INNER JOIN PreReceiveBoxToCustGoods B ON A.PreReceiveBoxToCustID = B.PreReceiveBoxToCustID");
            sb.AppendLine("             INNER JOIN BoxDetail C ON B.BoxNo=C.BoxNo");
            sb.AppendLine("             LEFT JOIN OrderGoods D ON  A.OrderID=D.OrderID AND C.Goods_No=D.Goods_No");
            sb.AppendLine("             LEFT JOIN Goods G ON C.Goods_No=G.Goods_No");
            sb.AppendLine("         WHERE 1=1 ");
            // Only pre-receipts addressed to partners listed in tbCustomer are counted.
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] CA WHERE CA.Customer_ID=A.Customer_ID)");
            sb.AppendLine("         UNION ALL");
            // Accepted boxes are multiplied by −1, so boxes already checked in reduce the total.
            // They are tied to partners through their pre-receipt record, and their price comes
            // from the order line or the goods.
            sb.AppendLine("         SELECT (-1) * CASE ISNULL(O.UnitPrice,0) WHEN 0 THEN ISNULL(G.UnitPrice,0) ELSE ISNULL(O.UnitPrice,0) END * (" + sizeStrJoin + ") AS Amount");
            sb.AppendLine("         FROM AgentCheckAcceptBox A INNER JOIN AgentCheckAcceptBoxGoods B ON A.AgentCheckAcceptBoxID = B.AgentCheckAcceptBoxID");
            sb.AppendLine("             INNER JOIN AgentCheckAcceptBoxDetail C ON B.AgentCheckAcceptBoxGoodsID=C.AgentCheckAcceptBoxGoodsID");
            sb.AppendLine("             LEFT JOIN PreReceiveBoxToCust D ON  A.PreReceiveBoxToCustID=D.PreReceiveBoxToCustID");
            sb.AppendLine("             LEFT JOIN OrderGoods O ON  O.OrderID=D.OrderID AND O.Goods_No=C.Goods_No");
            sb.AppendLine("             LEFT JOIN Goods G ON C.Goods_No=G.Goods_No");
            sb.AppendLine("         WHERE 1=1 ");
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] CA WHERE CA.Customer_ID=D.Customer_ID)");
            sb.AppendLine(" ) X");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                decimal result = ConvertService.ConvertToDecimal(cmd.ExecuteScalarForLog());
                return result;
            }
        }
        #endregion

        #region 825以前的版本，用于信用额度检测的查询方法

        /// <summary>
        /// 获取期货发货金额（到上个账结日到指定截止日期之间的发货金额）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbCustomer">客户Code临时表</param>
        /// <param name="beginDate">查询开始时间</param>
        /// <param name="IsFutures">判断是否为期货</param>
        /// <param name="endDate">查询截止时间</param>
        /// <param name="deCurrentReadySortingAmount">当期发货金额</param>
        /// <param name="deReadySortingAmount">发货金额</param>
        private static void GetReadySortingAmount_820(Database db, DbConnection conn, StringBuilder sb, string tbCustomer, DateTime beginDate, bool IsFutures, DateTime endDate, out decimal deCurrentReadySortingAmount, out decimal deReadySortingAmount)
        {
            // Both outs start at 0 and keep that value if the final query returns no row.
            deCurrentReadySortingAmount = 0;
            deReadySortingAmount = 0;

            string a = tbCustomer;
            string table = DatabaseService.NewTempTableName();
            //创建临时表
            sb.Clear();
            // The TOP 0 SELECT INTO creates an empty staging table with StatusID INT, Quantity
            // NUMERIC(12,0) and Amount NUMERIC(18,4). Each section below inserts rows into it.
            sb.AppendLine(" SELECT TOP 0 CAST(0 AS INT) As StatusID,CAST(0 As Numeric(12,0)) As Quantity,CAST(0 As Numeric(18,4)) AS Amount");
            sb.AppendLine(" INTO [" + table + "]");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            // The futures filter is written with column name Type. Later sections rewrite it to
            // mode for Delivery and LoadInMode for ShopApplyout; String.Replace is case-sensitive,
            // so the capital T must stay as it is.
            string strIsFutues = string.Empty;
            if (IsFutures)
            {
                //期货
                strIsFutues = " AND A.Type = '期货'";
            }

            #region 配货发货主表
            //新增配货发货主表记录
            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + table + "](StatusID,Quantity,Amount)");
            // Sorting lines get StatusID 1 when posted and 2 otherwise. Only unflagged sortings of
            // the unit's partners count, dated after beginDate up to endDate, and not yet
            // referenced by a Delivery of type 1 or 2 belonging to those partners.
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("        Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount ");
            sb.AppendLine(" FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
            sb.AppendLine(" WHERE ISNULL(Flag,0)=0 " + strIsFutues);
            sb.AppendLine("    AND EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.Customer_ID)");
            sb.AppendLine("    AND Sorting_Date>@SaveDate");
            sb.AppendLine("    AND Sorting_Date<=@EndDate");
            sb.AppendLine("    AND A.SortingID NOT IN ");
            sb.AppendLine("      ( SELECT A.SortingID ");
            sb.AppendLine("        FROM Delivery A INNER JOIN [" + a + "] B ON A.Customer_ID = B.Customer_ID");
            sb.AppendLine("        WHERE A.Type IN (1,2) ");
            sb.AppendLine("          AND NOT A.SortingID IS NULL)");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            #endregion 配货发货主表

            #region 配货发货从表
            //新增配货发货从表记录
            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + table + "](StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 As StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine(" WHERE 1 = 1 ");
            // The BusinessBillCalcMode option picks the open-delivery test: mode 2 keeps
            // deliveries whose JiZhang is 0 or NULL, and any other mode keeps those whose Posted
            // is 0 or NULL. The option is read on every call. Delivery rows get StatusID 0.
            int bussinessBillCalcMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData("BusinessBillCalcMode"));
            if (bussinessBillCalcMode == 2)
            {
                sb.AppendLine(" AND ISNULL(JiZhang,0)=0");
            }
            else
            {
                sb.AppendLine(" AND ISNULL(Posted,0)=0");
            }
            sb.AppendLine("     " + strIsFutues.Replace("Type", "mode"));
            sb.AppendLine("   AND EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.Customer_ID)");
            sb.AppendLine("   AND Delivery_Date>@SaveDate");
            sb.AppendLine("   AND Delivery_Date<=@EndDate");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            #endregion 

            #region 在途调拨主表
            //新增在途调拨主表记录
            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + table + "](StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("        ISNULL(Quantity,0) AS Quantity, ISNULL(LoadInPrice,0) * ISNULL(Quantity,0) AS Amount ");
            sb.AppendLine(" FROM ShopApplyout A INNER JOIN ShopApplyoutGoods B ON A.ShopApplyoutID=B.ShopApplyoutID");
            // ShopApplyout lines for transfers into the unit (TInShop listed) from outside it
            // (ToutShop not listed), within the window, and not yet turned into a ShopTOut for the
            // unit. They are priced by LoadInPrice, so transfers within the unit are left out.
            sb.AppendLine(" WHERE ISNULL(Flag,0)=0 ");
            sb.AppendLine("    AND NOT EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.ToutShop)");
            sb.AppendLine("    AND EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.TInShop)");
            sb.AppendLine("    AND A.Esti_Date>@SaveDate");
            sb.AppendLine("    AND A.Esti_Date<=@EndDate");
            sb.AppendLine("    AND A.ShopApplyoutID NOT IN ");
            sb.AppendLine("      ( SELECT A.ShopApplyoutID ");
            sb.AppendLine("        FROM ShopTOut A INNER JOIN [" + a + "] B ON A.TInShop = B.Customer_ID");
            sb.AppendLine("        WHERE NOT A.ShopApplyoutID IS NULL)");
            sb.AppendLine("    " + strIsFutues.Replace("Type", "LoadInMode"));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            #endregion 在途调拨主表

            #region 在途调拨从表
            //新增在途调拨从表记录
            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + table + "](StatusID,Quantity,Amount)");
            // Unposted ShopTOut lines coming into the unit from outside, priced by InPrice, dated
            // within the window, with StatusID 0.
            sb.AppendLine(" SELECT 0 AS StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(InPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID");
            sb.AppendLine(" WHERE ISNULL(Posted,0)=0 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.ToutShop)");
            sb.AppendLine("   AND EXISTS( SELECT Customer_ID FROM [" + a + "] WHERE Customer_ID = A.TInShop)");
            sb.AppendLine("   AND TOut_Date > @SaveDate");
            sb.AppendLine("   AND TOut_Date <= @EndDate");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                cmd.ExecuteNonQueryForLog();
            }
            #endregion 在途调拨从表

            #region 掌中派金额
            //计算
            sb.Clear();
            // CurrentReadySortingAmount sums every staged row; ReadySortingAmount counts StatusID
            // 2 (unposted sorting and applyout) as 0. Example: rows (1,100), (2,50) and (0,30)
            // give 180 and 130.
            sb.AppendLine(" SELECT SUM(Amount) as CurrentReadySortingAmount,SUM(CASE WHEN ISNULL(StatusID,0)=2 THEN 0 ELSE Amount END) ReadySortingAmount");
            sb.AppendLine(" FROM [" + table + "]");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                if (dt != null && dt.Rows.Count > 0)
                {
                    deCurrentReadySortingAmount = ConvertService.ConvertToDecimal(dt.Rows[0]["CurrentReadySortingAmount"]);
                    deReadySortingAmount = ConvertService.ConvertToDecimal(dt.Rows[0]["ReadySortingAmount"]);
                }
            }
            #endregion
        }

        #endregion

        #region 掌中保业务单据金额

        /// <summary>
        /// 获取掌中保的业务单据金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="customer_ID">客户编码</param>
        /// <param name="beginDate">查询开始日期</param>
        /// <param name="endDate">查询截止日期</param>
        /// <param name="isFutures">查询单据中是否含有期货</param>
        /// <param name="accountCustomer_ID">账结单位</param>
        /// <returns>CurrentReadySortingAmount :当期未发发货金额，ReadySortingAmount：未发货金额</returns>
        public static CreditInfo GetReadySortingAmountEx_MR(Database db, DbConnection conn, StringBuilder sb, string customer_ID, DateTime beginDate, DateTime endDate, bool isFutures, string accountCustomer_ID)
        {
            #region 获取相关数据
            //计算掌中保结存的过程中，是否需要计算调拨金额或者订单金额，这里是控制整个系统掌中保方案的计算方式的。
            int bussinessBillCalcMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData("BusinessBillCalcMode"));

            //获取通过期货筛选的SQL语句
            //判断是否为期货
            //true:期货，false：非期货
            string strIsFutues = string.Empty;
            if (isFutures)
            {
                // The filter uses a lowercase "type" here, and later sections replace that exact
                // lowercase text with mode and LoadInMode.
                strIsFutues = " AND A.type = '期货'";
            }

            // Builds its own temp table of the unit's partners from accountCustomer_ID, separate
            // from any table the caller built.
            string tbCustomer = GetCustomerTableByAccount(db, conn, accountCustomer_ID);

            string table = DatabaseService.NewTempTableName();

            //创建临时表
            sb.Length = 0;
            // An empty staging table with the same three columns as in GetReadySortingAmount_820.
            // StatusID uses the same meanings: 1 posted, 2 unposted, 0 delivery or transfer-out.
            sb.AppendLine(" SELECT TOP 0 CAST(0 AS INT) As StatusID,CAST(0 As Numeric(12,0)) As Quantity,");
            sb.AppendLine("        CAST(0 As Numeric(18,4)) AS Amount");
            sb.AppendLine(" INTO [" + table + "]");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            #endregion
            #region 配货发货主表相关金额纪录
            //新增配货发货主表记录
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + table + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID, ");
            sb.AppendLine("        Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
            sb.AppendLine(" LEFT JOIN Customer ct ON A.Customer_ID = ct.Customer_ID");
            sb.AppendLine(" LEFT JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No");
            sb.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.Customer_ID = Customer_ID )");
            // A sorting already followed by any Delivery of type 1 or 2 is left out, whoever that
            // delivery's customer is.
            sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM Delivery d WHERE d.Type IN (1,2) AND a.SortingID=d.SortingID)");
            //如果是专柜的情况下，账结单位的仓库和客户不屏蔽
            string Mathod = GetAccountCustomer2(customer_ID);
            if (!string.IsNullOrWhiteSpace(Mathod) && !string.IsNullOrEmpty(Mathod)) sb.AppendLine("   AND (ct.AccountCustomer_ID <> w.AccountCustomer_ID)");
            sb.AppendLine(strIsFutues);
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            #endregion
            #region 配货发货从表相关金额纪录
            //新增配货发货从表记录
            string strIsJizhang = string.Empty;
            if (bussinessBillCalcMode == 2)
            {
                strIsJizhang = " AND ISNULL(JiZhang,0)=0";
            }
            else
            {
                strIsJizhang = " AND ISNULL(Posted,0)=0";
            }
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + table + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 As StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            // The JiZhang or Posted test chosen above decides which deliveries count as still
            // open.
            sb.AppendLine(" WHERE 1=1 " + strIsJizhang);
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.Customer_ID = Customer_ID )");
            sb.AppendLine(strIsFutues.Replace("type", "mode"));
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            #endregion
            #region 在途调拨主表相关金额纪录
            //新增在途调拨主表记录
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + table + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("     ISNULL(Quantity,0) AS Quantity, ISNULL(LoadInPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopApplyout A INNER JOIN ShopApplyoutGoods B ON A.ShopApplyoutID=B.ShopApplyoutID");
            sb.AppendLine(" WHERE ISNULL(a.Flag,0)=0 ");
            // Applyouts into the unit from outside it that have no ShopTOut yet; the last
            // condition excludes any applyout already shipped.
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.TInShop = Customer_ID )");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.ToutShop = Customer_ID )");
            sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM ShopTOut d WHERE a.ShopApplyoutID=d.ShopApplyoutID)");
            sb.AppendLine(strIsFutues.Replace("type", "LoadInMode"));
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            #endregion
            #region 在途调拨从表相关金额纪录
            //新增在途调拨从表记录
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + table + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 AS StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(InPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID");
            // Unposted ShopTOut lines into the unit from outside it, priced by InPrice, are added
            // with StatusID 0.
            sb.AppendLine(" WHERE ISNULL(a.Posted,0) = 0 ");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.TInShop = Customer_ID )");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + tbCustomer + "] WHERE A.ToutShop = Customer_ID )");
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            #endregion
            #region 获取掌中宝的未发货金额
            // The totals are summed in C#. Every row adds to CurrentReadySortingAmount; rows with
            // StatusID other than 2 also add to ReadySortingAmount. Example: (1,100), (2,50) and
            // (0,30) give 180 and 130.
            CreditInfo result = new CreditInfo();
            result.ReadySortingAmount = 0;
            result.CurrentReadySortingAmount = 0;
            string cmdText = string.Format("SELECT StatusID,Amount FROM [{0}]", table);
            DbCommand db_cmd = db.GetSqlStringCommand(cmdText);
            db_cmd.Connection = conn;
            DataTable dt = db.ExecuteDataSet(db_cmd).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                if (ConvertService.ConvertToInt(dr["StatusID"]) != 2)
                {
                    result.ReadySortingAmount += ConvertService.ConvertToDecimal(dr["Amount"]);//未发货金额
                }
                result.CurrentReadySortingAmount += ConvertService.ConvertToDecimal(dr["Amount"]);//当期未发货金额
            }
            #endregion

            return result;
        }
        #endregion

        #region 掌中宝方案

        #region 掌中宝的政策兑付

        #region 掌中宝的政策兑付（825以前的方法，已废弃）
        /// <summary>
        /// 获取掌中宝的政策兑付， 这个方法在920以前使用， 已经废弃， 使用下面的方法
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="paramStrCustomerID">合作伙伴编码</param>
        /// <param name="beginDate">计算期初日期</param>
        /// <returns></returns>
        private static decimal GetCustomerHappenAmount_820(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID, DateTime beginDate)
        {
            string tempTable = DatabaseService.NewTempTableName();

            sb.Clear();
            // Runs p_GetCustomerHappenAmount with HavePayment false and IsTotalAccount true,
            // passing a fresh temp-table name as DataTable. The next command sums Amount from that
            // table on the same connection.
            sb.AppendLine(" EXEC p_GetCustomerHappenAmount @Customer_ID=@Customer_ID,@BeginDate=@BeginDate,@HavePayment=@HavePayment,@DataTable=@DataTable,@IsTotalAccount=@IsTotalAccount");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "HavePayment", DbType.Boolean, false);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tempTable);
                db.AddInParameter(cmd, "IsTotalAccount", DbType.Boolean, true);
                cmd.ExecuteNonQueryForLog();
            }

            sb.Clear();
            sb.AppendLine(" SELECT SUM(Amount) FROM [" + tempTable + "]");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                decimal returnvalue = ConvertService.ConvertToDecimal(cmd.ExecuteScalarForLog());
                return returnvalue;
            }
        }
        #endregion

        /// <summary>
        /// 获取掌中宝的政策兑付金额，825版本以后的方法
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="customer_ID">客户ID</param>
        /// <param name="beginDate">开始计算日期</param>
        /// <param name="endDate">结束计算日期</param>
        /// <param name="havePayment">是否包含支付， false 会返回兑付给客户的兑付单的金额</param>
        /// <returns></returns>
        public static decimal GetHappenAmount_MR(Database db, DbConnection conn, StringBuilder sb, string customer_ID, DateTime beginDate, DateTime endDate, bool havePayment)
        {
            string temptable = DatabaseService.NewTempTableName();

            //计算出发生的兑付金额
            using (DbCommand cmd = db.GetStoredProcCommand("pn_GetCustomerHappenAmount"))
            {
                db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
                // StartDate is the day after beginDate, so the saved date itself is excluded, in
                // line with the "> @SaveDate" windows used elsewhere. Example: a balance saved on
                // the last day of a month starts the count on the first day of the next month.
                db.AddInParameter(cmd, "StartDate", DbType.Date, beginDate.Date.AddDays(1));
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, temptable);
                db.AddInParameter(cmd, "HavePayment", DbType.Boolean, havePayment);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            // 最后计算出所得的临时表金额汇总
            string cmdText = string.Format("SELECT SUM(ReceiveType*Amount) FROM [{0}]", temptable);
            DbCommand cmd2 = db.GetSqlStringCommand(cmdText);
            cmd2.Connection = conn;
            decimal result = ConvertService.ConvertToDecimal(cmd2.ExecuteScalar());
            return result;
        }

        #endregion

        #region 获取派款金额
        /// <summary>
        /// 获取派款金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="beginDate">开始日期</param>
        /// <param name="deEndDate">结束日期</param>
        /// <param name="isZaiTu">false: 已经过账的派款，true: 包含在途的派款</param>
        /// <param name="tbCustomer">客户Code临时表</param>
        /// <returns>金额</returns>
        private static decimal GetPaymentAmount(Database db, DbConnection conn, StringBuilder sb, DateTime beginDate, DateTime deEndDate, bool isZaiTu, string tbCustomer)
        {
            sb.Clear();
            sb.AppendLine(" SELECT SUM(Amount) AS Amount");
            sb.AppendLine(" FROM Payment A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND Received_Date > @SaveDate");
            sb.AppendLine(" AND Received_Date<=@EndDate");
            // The window runs after beginDate up to deEndDate and covers only partners listed in
            // tbCustomer.
            sb.AppendLine(" AND ISNULL(Posted,0) = @IsZaiTu");
            sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID=a.Customer_ID)");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, deEndDate);
                // isZaiTu true binds 0 and keeps unposted payments; false binds 1 and keeps posted
                // ones. Posted NULL counts as 0.
                db.AddInParameter(cmd, "IsZaiTu", DbType.Int16, isZaiTu ? 0 : 1); //参数 0 不是在途 ，1 表示是在途为0的单据
                decimal result = ConvertService.ConvertToDecimal(cmd.ExecuteScalarForLog());
                return result;
            }
        }
        #endregion

        #region 获取某一账结单位下的合作伙伴

        /// <summary>
        /// 获取某一账结单位下的合作伙伴
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="accountCustomer_ID">账结单位编码</param>
        /// <returns>存放该账结单位下合作伙伴的临时表名，Customer_ID列名为客户编码</returns>
        public static string GetCustomerTableByAccount(Database db, DbConnection conn, string accountCustomer_ID)
        {
            string tbName = DatabaseService.NewTempTableName();
            // Copies the Customer_ID of every partner whose AccountCustomer_ID is the given id,
            // plus the unit's own row, into a new temp table. Example: unit A, with S1 and S2
            // pointing to it, gives A, S1 and S2. Other helpers filter by this table through
            // EXISTS.
            string strSql = string.Format("SELECT Customer_ID INTO [{0}] FROM Customer WHERE AccountCustomer_ID=@AccountCustomer_ID OR Customer_ID=@AccountCustomer_ID", tbName);
            using (DbCommand cmd = db.GetSqlStringCommand(strSql))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "AccountCustomer_Id", DbType.AnsiString, accountCustomer_ID);
                cmd.ExecuteNonQuery();
                return tbName;
            }
        }
        #endregion

        #region 访问量和退款的获取
        /// <summary>
        /// 访问量的获取
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbCustomer">客户Code临时表</param>
        /// <param name="beginDate">开始时间</param>
        /// <param name="endDate">结束时间</param>
        /// <returns>访问量</returns>
        protected static decimal GetSubScriptionAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer, DateTime beginDate, DateTime endDate)
        {
            sb.Clear();
            sb.AppendLine(" SELECT SUM(a.Amount) ");
            sb.AppendLine(" FROM SubScription a   ");
            // Counts every posted subscription dated on or before endDate for the listed partners.
            // The date is passed without a time part.
            sb.AppendLine(" WHERE a.Posted=1 AND a.SubScription_Date<=@EndDate");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID = a.Customer_ID)");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            cmd.Connection = conn;

            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }
        /// <summary>
        /// 退款的获取
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="tbCustomer">客户Code临时表</param>
        /// <param name="beginDate">开始时间</param>
        /// <param name="endDate">结束时间</param>
        /// <returns>退款</returns>
        protected static decimal GetSubScriptionCFAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer, DateTime beginDate, DateTime endDate)
        {
            sb.Clear();
            sb.AppendLine(" SELECT SUM(a.Amount) ");
            sb.AppendLine(" FROM SubScriptionCf a   ");
            // Counts every posted refund dated on or before endDate for the listed partners,
            // matching the subscription sum it is subtracted from.
            sb.AppendLine(" WHERE a.Posted=1 AND a.SubScriptionCf_Date<=@EndDate");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID = a.Customer_ID)");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            cmd.Connection = conn;
            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }
        #endregion

        /// <summary>
        /// 获取账结客户
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public static string GetAccountCustomer2(string customerId)
        {
            // A NULL unit becomes an empty string and surrounding spaces are trimmed, so an empty
            // result means the partner has no unit recorded.
            string cmdText = @"SELECT RTRIM(LTRIM(ISNULL(AccountCustomer_ID,''))) AS AccountCustomer_ID FROM Customer WHERE Customer_ID=@Customer_ID";

            Database db = DatabaseService.NewDatabase();

            // Runs on a Database of its own, outside any caller connection or transaction.
            using (DbCommand cmd = db.GetSqlStringCommand(cmdText))
            {
                db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customerId);
                string accountcustomerId = ConvertService.ConvertToString(db.ExecuteScalar(cmd));
                return accountcustomerId.Trim();
            }
        }
        #endregion

        #region 获取对应表，对应ID的行数据
        /// <summary>
        /// 获取对应表，对应ID的行数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="idFieldName">ID列</param>
        /// <param name="idValue">ID值</param>
        /// <returns></returns>
        public static DataTable SelectTableDataByID(string tableName, string columnNames, string idFieldName, string idValue)
        {
            // The shorter overload always passes false for usingPt.
            return SelectTableDataByID(tableName, columnNames, idFieldName, idValue, false);
        }
        /// <summary>
        /// 获取对应表，对应ID的行数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="idFieldName">ID列</param>
        /// <param name="idValue">ID值</param>
        /// <param name="usingPt">是否打洞查询，以空洞值来识别其列更新状态，默认不打洞 false</param>
        /// <returns></returns>
        public static DataTable SelectTableDataByID(string tableName, string columnNames, string idFieldName, string idValue, bool usingPt)
        {
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder cmdText = new StringBuilder();
                // The table name goes inside brackets; the column list is inserted as given, with
                // "*" when it is empty.
                cmdText.AppendFormat("SELECT {0} FROM [{1}]\n", columnNames, tableName);

                // The command is created from the text before the WHERE clause is appended.
                // CommandText is set again below so that the command carries the full text.
                // Without idFieldName, every row of the table is returned.
                DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
                if (!string.IsNullOrEmpty(idFieldName))
                {
                    cmdText.AppendFormat("WHERE [{0}]=@Value", idFieldName);
                    db.AddInParameter(cmd, "Value", DbType.AnsiString, idValue);
                }
                cmd.CommandText = cmdText.ToString();
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                // The returned table is renamed to tableName, so callers can tell which table the
                // rows came from.
                ds.Tables[0].TableName = tableName;
                return ds.Tables[0];
            }
        }
        #endregion
    }
}
