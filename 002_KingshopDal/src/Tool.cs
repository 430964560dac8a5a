/*
 * Provides static SQL Server helpers for a data layer. They build SQL fragments over a variable
 * number of size columns S1..SN, create indexes, check whether tables, columns, functions and
 * procedures exist, generate bill numbers and pivot size rows into a temp table. A size count of
 * zero or less is resolved by calling GetSizeCount, which costs one database round trip. Methods
 * that take a Database and DbConnection run on the caller's connection, while the others create
 * and open their own. The *ForLog wrappers start a background watcher through a shared logFlag; if
 * the command is still running after about ten seconds, the watcher dumps suspended requests and
 * their blockers into a daily log file through SaveLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;
using System.Threading;
using System.Data.SqlClient;
using System.IO;

namespace Kingshop.Dal
{
    /// <summary>
    /// Apart from UpdateBySql, which is an instance method, every method here is static, so callers
    /// use the class without creating it.
    /// </summary>
    public class Tool
    {
        public static int GetSizeCount()
        {
            // Opens its own connection, so this method can be called without any caller-side
            // connection.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = db.GetStoredProcCommand("GetSizeCount"))
                {
                    cmd.Connection = conn;
                    // The size count comes back as an output parameter declared AnsiString of
                    // length 4, and ConvertToInt turns it into the int returned.
                    db.AddOutParameter(cmd, "SizeCount", DbType.AnsiString, 4);
                    db.ExecuteNonQuery(cmd);
                    return ConvertService.ConvertToInt(db.GetParameterValue(cmd, "SizeCount"));
                }
            }
        }

        //返回多个尺码的列相加的字符串；如 "ISNULL(XXX.S1,0)+ISNULL(XXX.S2,0)+……+ISNULL(XXX.SN,0)"
        public static string GetPlusSizeString()
        {
            // An empty prefix gives bare column names, as in "ISNULL(S1,0)+ISNULL(S2,0)".
            return GetPlusSizeString("");
        }

        //返回多个尺码的列相加的字符串；如 "ISNULL(XXX.S1,0)+ISNULL(XXX.S2,0)+……+ISNULL(XXX.SN,0)"
        public static string GetPlusSizeString(string pre)
        {
            // Passing -1 forces the count to be read from the database by the overload below.
            return GetPlusSizeString(-1, pre);
        }

        //返回多个尺码的列相加的字符串；如 "ISNULL(pre.S1,0)+ISNULL(pre.S2,0)+……+ISNULL(pre.SN,0)"
        public static string GetPlusSizeString(int sizeCount, string pre)
        {
            // Any count of zero or less is taken as "unknown" and replaced by the database value.
            if (sizeCount <= 0)
            {
                sizeCount = GetSizeCount();
            }
            StringBuilder plusSize = new StringBuilder();
            for (int iIndex = 1; iIndex <= sizeCount; iIndex++)
            {
                // The prefix is inserted verbatim, so it must include its own dot: pre "A." with
                // count 3 gives "+ISNULL(A.S1,0)+ISNULL(A.S2,0)+ISNULL(A.S3,0)".
                plusSize.AppendFormat("+ISNULL({0}S{1},0)", pre, iIndex);
            }

            // Removes the leading "+" of the first term; if the count is still zero or less,
            // nothing was appended and an empty string is returned.
            if (plusSize.Length >= 1)
                return plusSize.Remove(0, 1).ToString();

            return plusSize.ToString();
        }

        //返回多个尺码的列相加的字符串；如 "SUM(0+ISNULL(XXX.S1,0)+……+ISNULL(XXX.SN,0))"
        public static string GetSumSizeString(string pre)
        {
            // The count is fetched here and passed on; the overload only fetches again if this
            // value is zero or less.
            int sizeCount = GetSizeCount();
            return GetSumSizeString(sizeCount, pre);
        }

        //返回多个尺码的列相加的字符串；如 "SUM(0+ISNULL(pre.S1,0)+……+ISNULL(pre.SN,0))"
        public static string GetSumSizeString(int sizeCount, string pre)
        {
            if (sizeCount <= 0)
            {
                sizeCount = GetSizeCount();
            }

            StringBuilder strSize = new StringBuilder();
            // Seeding with "SUM(0" keeps the expression valid with no size columns: count 0 gives
            // "SUM(0)", and count 2 with pre "T." gives "SUM(0+ISNULL(T.S1,0)+ISNULL(T.S2,0))", so
            // no leading "+" needs stripping.
            strSize.Append("SUM(0");
            for (int iIndex = 1; iIndex <= sizeCount; iIndex++)
            {
                strSize.AppendFormat("+ISNULL({0}S{1},0)", pre, iIndex);
            }
            strSize.Append(")");

            return strSize.ToString();
        }

        //返回pre.S1,pre.S2,……,pre.SN；后面为自动判断尺码个数
        public static string GetListSizeString()
        {
            // No prefix and no aliases, with the count looked up: "S1,S2,...,SN".
            return GetListSizeString(-1, "", false);
        }

        //返回pre.S1,pre.S2,……,pre.SN；后面为自动判断尺码个数
        public static string GetListSizeString(string pre)
        {
            // With a prefix, each column is aliased back to its bare name, e.g. pre "A." gives
            // "A.S1 AS S1,A.S2 AS S2,...", which keeps result column names stable.
            return GetListSizeString(-1, pre, true);
        }

        //返回pre.S1,pre.S2,……,pre.SN
        public static string GetListSizeString(int sizeCount, string pre, bool hasAs)
        {
            // Defaults to plain columns without SUM.
            return GetListSizeString(sizeCount, pre, hasAs, false);
        }

        //返回pre.S1,pre.S2,……,pre.SN
        public static string GetListSizeString(int sizeCount, string pre, bool hasAs, bool hasSum)
        {
            // Defaults to positive (non-negated) columns.
            return GetListSizeString(sizeCount, pre, hasAs, hasSum, true);
        }

        //返回pre.S1,pre.S2,……,pre.SN
        public static string GetListSizeString(int sizeCount, string pre, bool hasAs, bool hasSum, bool isPlus)
        {
            if (sizeCount <= 0)
            {
                sizeCount = GetSizeCount();
            }
            // When isPlus is false, each column (or its SUM) is prefixed with a minus sign.
            string plus = isPlus ? "" : "-";

            StringBuilder strSize = new StringBuilder();
            for (int iIndex = 1; iIndex <= sizeCount; iIndex++)
            {
                // Example: sizeCount 2, pre "A.", hasAs true, hasSum true, isPlus false produces
                // ",-SUM(A.S1) AS S1,-SUM(A.S2) AS S2" before the leading comma is removed.
                strSize.AppendFormat(",{0}{1}S{2}{3}{4}",
                    hasSum ? plus + "SUM(" : plus, pre, iIndex, hasSum ? ")" : "",
                    hasAs ? string.Format(" AS S{0}", iIndex) : string.Empty);
            }

            // Drops the leading comma; an empty builder (no size columns) is returned as an empty
            // string.
            if (strSize.Length >= 1)
                return strSize.Remove(0, 1).ToString();

            return strSize.ToString();
        }

        //创建聚集索引
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            // sb is a caller-supplied scratch buffer that is cleared first, so its earlier
            // contents are lost, and afterwards it holds the executed statement.
            sb.Length = 0;
            // The index name is derived from the column: table "#T" and column "GoodsID" give
            // "CREATE CLUSTERED INDEX IX_GoodsID ON [#T](GoodsID)".
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                // Runs on the caller's open connection without a transaction.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        //创建索引
        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            // Delegates with a null transaction, so the command runs outside any transaction.
            CreateIndex(db, conn, null, sb, tableName, columnName);
        }

        //创建索引
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName)
        {
            // Clears the shared buffer the same way as the clustered variant; index naming follows
            // the same IX_<column> pattern.
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // The transaction is attached only when given; SqlClient rejects a command without
                // it on a connection that has a pending local transaction.
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }
                cmd.ExecuteNonQuery();
            }
        }


        //判断表是否存在
        public static bool ExistsTable(string tableName)
        {
            // A null or empty name returns false without touching the database.
            if (string.IsNullOrEmpty(tableName))
            {
                return false;
            }

            Database db = DatabaseService.NewDatabase();

            StringBuilder sqlscript = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sqlscript.Length = 0;
                    // Local temp tables (a leading "#" or "[#") live in tempdb, so their name is
                    // prefixed with "tempdb.." before OBJECT_ID; the 'U' type limits the match to
                    // user tables.
                    if (tableName.StartsWith("#") || tableName.StartsWith("[#"))
                    {
                        sqlscript.AppendLine("SELECT OBJECT_ID(N'tempdb..' + @TableName, N'U') AS TableObjectID");
                    }
                    else
                    {
                        sqlscript.AppendLine("SELECT OBJECT_ID(@TableName, N'U') AS TableObjectID");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sqlscript.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                        object iExitNum = db.ExecuteScalar(cmd);
                        // OBJECT_ID yields NULL (DBNull here) when no matching user table exists;
                        // null covers an empty result.
                        if (iExitNum == null || iExitNum == DBNull.Value)
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the error together with the SQL text, then rethrows, so callers still see
                // the failure.
                Log.SaveLog("Tool(ExistsTable)", ex, sqlscript.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 检查某个表中某个字段是否存在
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="columnName">字段名</param>
        /// <returns>存在返回true 不存在 返回false</returns>
        public static bool ExistColumn(string tableName, string columnName)
        {
            // Only the table name is checked; a null column name still reaches the query.
            if (string.IsNullOrEmpty(tableName))
            {
                return false;
            }

            StringBuilder sqlscript = new StringBuilder();

            try
            {
                sqlscript.Length = 0;
                // A table that does not exist gives OBJECT_ID NULL, which matches no syscolumns
                // row, so the count is 0 and the result is false.
                sqlscript.AppendLine("SELECT COUNT(0) FROM syscolumns");
                sqlscript.AppendLine("WHERE id = OBJECT_ID(@TableName) AND [name]=@ColumnName");

                Database db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(sqlscript.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                        db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName);

                        return ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("Tool(ExistColumn)", ex, sqlscript.ToString());
                throw ex;
            }
        }

        //执行非查询类型的sql
        public static int ExecuteNonQuery(Database db, DbConnection conn, string sqlText)
        {
            // Runs on the caller's connection with no transaction; the returned value is the
            // affected-row count from ExecuteNonQuery.
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText))
            {
                cmd.Connection = conn;
                //增加执行超时时间为10分钟
                cmd.CommandTimeout = 600;
                return cmd.ExecuteNonQuery();
            }
        }

        //调用p_DropTable删除临时表
        public static void DropTable(Database db, DbConnection conn, string tableName)
        {
            // The table name is passed to the stored procedure p_DropTable as is; dropping it is
            // left to that procedure.
            using (DbCommand cmd = db.GetStoredProcCommand("p_DropTable"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                cmd.ExecuteNonQuery();
            }
        }

        //创建聚集索引
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName,
            string indexName, string columnName)
        {
            // The index name is given explicitly: ("T", "PK_T", "ID") yields "CREATE CLUSTERED
            // INDEX PK_T ON [T](ID)"; the buffer is cleared first, as in the other variant.
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX {1} ON [{0}]({2})", tableName, indexName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Calls getStr once per column name "S1".."SN" and joins the results with ", "; e.g. s
        /// =&gt; "SUM(" + s + ")" with count 2 gives "SUM(S1), SUM(S2)". A count of zero or less
        /// returns an empty string, since this method does no database lookup.
        /// </summary>
        public static string GetSizeStr(Func<string, string> getStr, int intSizeCount)
        {
            StringBuilder mStrSize = new StringBuilder();
            string strSizeField;
            for (int i = 1; i <= intSizeCount; i++)
            {
                // The separator is added only between items, so there is no leading or trailing
                // comma.
                if (mStrSize.Length > 0)
                {
                    mStrSize.Append(", ");
                }
                strSizeField = "S" + i.ToString();
                mStrSize.Append(getStr(strSizeField));
            }
            return mStrSize.ToString();
        }

        #region 单据自动生成单据编码

        /// <summary>
        /// 自动生成8位的单据编号
        /// </summary>
        /// <param name="prefix">前缀(大写字母)</param>
        /// <param name="tableName">单据编码所在表名</param>
        /// <param name="fieldName">单据编码所在表字段名</param>
        /// <param name="customer_ID">客户ID</param>
        /// <param name="billIDLength">单据编码不包含前缀的长度</param>
        /// <returns>单据编码</returns>
        public static string GetBillNo(string prefix, string tableName, string fieldName, string customer_ID, int billIDLength)
        {
            // The stored procedure pn_GetMaxBillIdByCustomerID builds the number from the prefix,
            // the table and field that hold existing numbers, the customer and the length; this
            // method only passes inputs and reads the result.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                using (DbCommand command = db.GetStoredProcCommand("pn_GetMaxBillIdByCustomerID"))
                {
                    command.Connection = connection;
                    db.AddInParameter(command, "PreFix", DbType.AnsiString, prefix);
                    db.AddInParameter(command, "TableName", DbType.AnsiString, tableName);
                    db.AddInParameter(command, "FieldName", DbType.AnsiString, fieldName);
                    db.AddInParameter(command, "Customer_ID", DbType.AnsiString, customer_ID);
                    // The length is sent as Int16.
                    db.AddInParameter(command, "BillIDLen", DbType.Int16, billIDLength);
                    // The output parameter can carry up to 50 characters.
                    db.AddOutParameter(command, "MaxBillID", DbType.AnsiString, 50);


                    db.ExecuteNonQuery(command);
                    // The value is read back under the "@"-prefixed name, so this relies on
                    // AddOutParameter having stored the parameter under that name; a DBNull value
                    // turns into an empty string through ToString.
                    string maxBillID = (command.Parameters["@MaxBillID"].Value).ToString();
                    return maxBillID;
                }
            }
        }

        public static string GetBillNo(string prefix, string tableName, string fieldName, string customer_ID)
        {
            // Defaults the length, without prefix, to 6.
            return GetBillNo(prefix, tableName, fieldName, customer_ID, 6);
        }

        public static string GetBillNo(string prefix, string tableName, string fieldName)
        {
            // An empty customer ID is passed when none is given.
            return GetBillNo(prefix, tableName, fieldName, "");
        }
        #endregion

        //调用存储过程p_GetColDataFromSize将SZ1,SZ2,...,SZN列对应值由行转mSql保存在数据表中,后续需要自行手动删除该mSql表
        //返回值为存储mSql的数据名
        public static string ConvertSizeRowToCol(Database db, DbConnection conn, string rowDataTable)
        {
            // A fresh temp table name is generated for each call, so repeated calls never reuse
            // the output table; the returned name is what the caller must later drop.
            string colDataTable = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, rowDataTable);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, colDataTable);
                // The connection must already be open; no transaction is attached in this
                // overload.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            return colDataTable;
        }

        public static string ConvertSizeRowToCol(Database db, DbConnection conn, DbTransaction trans, string rowDataTable)
        {
            // Same as the overload above, but the command is enlisted in the caller's transaction.
            string colDataTable = DatabaseService.NewTempTableName();
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
            {
                db.AddInParameter(cmd, "RowTable", DbType.AnsiString, rowDataTable);
                db.AddInParameter(cmd, "ColTable", DbType.AnsiString, colDataTable);
                cmd.Connection = conn;
                // Assigned unconditionally, so passing null runs the command without a
                // transaction.
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            return colDataTable;
        }

        //检查是否存在某个数据库函数
        public static bool ExistsFunction(Database db, DbConnection conn, string functionName)
        {
            // Delegates with no transaction.
            return ExistsFunction(db, conn, null, functionName);
        }

        //检查是否存在某个数据库函数
        public static bool ExistsFunction(Database db, DbConnection conn, DbTransaction trans, string functionName)
        {
            // A null or empty name returns false without a query.
            if (string.IsNullOrEmpty(functionName))
            {
                return false;
            }

            // The name is wrapped as [dbo].[name], so only functions in the dbo schema match, and
            // type 'FN' restricts the match to scalar functions, so table-valued functions count
            // as absent.
            string strSql = "SELECT COUNT(1) FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[' + @FunctionName + N']') AND type = N'FN'";

            using (DbCommand cmd = db.GetSqlStringCommand(strSql))
            {
                cmd.Connection = conn;
                if (trans != null)
                    cmd.Transaction = trans;
                // Sent as DbType.String (Unicode), matching the N'' literals it is concatenated
                // with.
                db.AddInParameter(cmd, "FunctionName", DbType.String, functionName);
                return ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Convenience overload that opens its own connection for the check.
        /// </summary>
        public static bool ExistsFunction(string functionName)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return ExistsFunction(db, conn, functionName);
            }
        }

        public static bool ExistsProcedure(string procedureName)
        {
            // A null or empty name returns false without a query.
            if (string.IsNullOrEmpty(procedureName))
            {
                return false;
            }
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The 'P' type makes OBJECT_ID match only stored procedures, returning NULL
                    // otherwise.
                    using (DbCommand cmd = db.GetSqlStringCommand("SELECT OBJECT_ID(@ProcedureName, N'P') AS TableObjectID"))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ProcedureName", DbType.AnsiString, procedureName);
                        object iExitNum = db.ExecuteScalar(cmd);
                        // A NULL object id means no such procedure.
                        if (iExitNum == null || iExitNum == DBNull.Value)
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // No SQL text is logged here, only the exception, before it is rethrown.
                Log.SaveLog("Tool(ExistsProcedure)", ex, string.Empty);
                throw ex;
            }
        }

        /// <summary>
        /// Maps a platform-specific refund status code (B.MappingID for the given PlatformID) to
        /// the internal status A.MappingID through the join on A.MappingID = B.StatusID.
        /// </summary>
        public static string ConvertResultID(int platformID, string mappingID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sqlscript = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sqlscript.Length = 0;

                    sqlscript.AppendLine("SELECT A.MappingID ");
                    sqlscript.AppendLine("FROM KS2_OrderGoodsRefundStatus A");
                    sqlscript.AppendLine("INNER JOIN KS2_OrderGoodsRefundStatusAdd B ON A.MappingID=B.StatusID ");
                    sqlscript.AppendLine(" WHERE B.PlatformID = @PlatformID AND B.MappingID=@MappingID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sqlscript.ToString()))
                    {
                        cmd.Connection = conn;
                        // PlatformID is sent as Int16.
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);
                        db.AddInParameter(cmd, "MappingID", DbType.AnsiString, mappingID);

                        // ExecuteScalar returns the first column of the first row, so if several
                        // rows match, only one of them is used.
                        string resultID = ConvertService.ConvertToString(cmd.ExecuteScalar());
                        // A missing row and a blank mapped value both come back as null, so
                        // callers only need one check.
                        if (string.IsNullOrWhiteSpace(resultID))
                            return null;
                        return resultID;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("Tool(ConvertResultID)", ex, sqlscript.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Scans rows in order and returns the first for which fc returns true, or null if none
        /// match or the table is empty.
        /// </summary>
        public static DataRow FirstRow(DataTable dt, Func<DataRow, bool> fc)
        {
            foreach (var row in dt.Rows)
            {
                if (fc((DataRow)row))
                {
                    return (DataRow)row;
                }
            }
            return null;
        }

        public static DataTable GetDataTable(string tableName, string fieldName, string fieldValue)
        {
            // Table and column names are bracketed and inserted into the SQL text, while the
            // compared value is sent as a parameter.
            string strSql = string.Format("SELECT * FROM [{0}] WHERE [{1}] = @fieldValue", tableName, fieldName);

            Database db = DatabaseService.NewDatabase();

            using (DbConnection conn = db.CreateConnection())
            {
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "fieldValue", DbType.AnsiString, fieldValue);
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                // A null DataSet gives a null result instead of an exception.
                if (ds == null)
                    return null;

                DataTable dataTable = ds.Tables[0];
                // A DataTable can belong to only one DataSet, so it is detached before being
                // returned, which lets the caller add it to another DataSet.
                ds.Tables.Remove(dataTable);

                return dataTable;
            }
        }

        /// <summary>
        /// 根据表名获取数据内容
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereStr"></param>
        /// <returns></returns>
        public static DataTable GetTableALLData(string tableName, string whereStr)
        {
            // whereStr is appended after "WHERE 1=1", so it must be empty or start with a
            // connective: " AND Status=1" gives "SELECT * FROM [T] WHERE 1=1  AND Status=1".
            string Sql = string.Format(@"SELECT * FROM [{0}] WHERE 1=1 {1}", tableName, whereStr);
            return GetTableALLData(Sql);
        }

        /// <summary>
        /// 根据SQL获取数据内容
        /// </summary>
        /// <param name="Sql"></param>
        /// <returns></returns>
        public static DataTable GetTableALLData(string Sql)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                // The cast requires the factory to produce a SqlConnection; SqlDataAdapter.Fill
                // opens a closed connection itself and closes it again afterwards.
                SqlDataAdapter da = new SqlDataAdapter(Sql, (SqlConnection)conn);
                DataSet ds = new DataSet();
                da.Fill(ds);
                // Only the first result set is returned.
                return ds.Tables[0];
            }
        }


        /// <summary>
        /// ExcuteNotQuery记录执行时间 超过10秒者 记录当前系统内执行的SQL
        /// </summary>
        /// <param name="cmd"></param>
        public static int ExecuteNonQueryForLog(DbCommand cmd)
        {
            // The logFlag object is shared with the watcher: flag 0 means the command is still
            // running, and 1 tells the watcher to stop.
            var log = new logFlag { flag = 0 };
            GetOutTimeDelegate func = GetOutTimeSql;
            // BeginInvoke runs GetOutTimeSql on a thread-pool thread, with no callback and no wait
            // for its result.
            func.BeginInvoke(log, null, null);
            try
            {
                int rv = cmd.ExecuteNonQuery();
                log.flag = 1;
                return rv;
            }
            finally
            {
                // Also set when ExecuteNonQuery throws, so the watcher stops early instead of
                // logging a command that has already failed.
                log.flag = 1;
            }
        }
        /// <summary>
        /// ExecuteScalar记录执行时间 超过10秒者 记录当前系统内执行的SQL
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static object ExecuteScalarForLog(DbCommand cmd)
        {
            var log = new logFlag { flag = 0 };
            GetOutTimeDelegate func = GetOutTimeSql;
            // Same watcher pattern as ExecuteNonQueryForLog, here around ExecuteScalar.
            func.BeginInvoke(log, null, null);
            try
            {
                var rv = cmd.ExecuteScalar();
                log.flag = 1;
                return rv;
            }
            finally
            {
                log.flag = 1;
            }
        }
        /// <summary>
        /// ExecuteQuery记录执行时间 超过10秒者 记录当前系统内执行的SQL
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataSet ExecuteQueryForLog(Database db, DbCommand cmd, DbTransaction trans = null)
        {
            var log = new logFlag { flag = 0 };
            GetOutTimeDelegate func = GetOutTimeSql;
            func.BeginInvoke(log, null, null);
            try
            {
                // Chooses the ExecuteDataSet overload that enlists the command in the transaction
                // only when one was supplied.
                DataSet ds = trans == null ? db.ExecuteDataSet(cmd) : db.ExecuteDataSet(cmd, trans);
                log.flag = 1;
                return ds;
            }
            finally
            {
                log.flag = 1;
            }
        }

        /// <summary>
        /// Delegate type whose BeginInvoke starts GetOutTimeSql asynchronously.
        /// </summary>
        delegate void GetOutTimeDelegate(logFlag flag);
        /// <summary>
        /// A class rather than a struct, so the caller and the watcher thread hold the same
        /// instance and see each other's writes to flag.
        /// </summary>
        class logFlag
        {
            public int flag;
        }
        /// <summary>
        /// 异步方法，等待10秒后若仍未执行完成，获取系统当前执行SQL
        /// </summary>
        private static void GetOutTimeSql(logFlag flag)
        {
            //先等待10秒，这样减少影响系统性能
            int i = 100;
            // Polls 100 times with 100 ms sleeps, about 10 seconds in all, and returns as soon as
            // the flag becomes 1.
            while (i > 0)
            {
                if (flag.flag == 1)
                {
                    return;
                }

                System.Threading.Thread.Sleep(100);
                i--;
            }

            // Reaching this point means the command took about 10 seconds or more; the diagnostics
            // run on a new connection from the factory.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                StringBuilder str = new StringBuilder();
                str.Clear();
                str.AppendLine("SELECT s.loginame");
                // statement_start_offset and statement_end_offset are byte offsets into Unicode
                // text, hence the division by 2; an end offset of -1 means "to the end of the
                // batch", so the full text length times 2 is used instead.
                str.AppendLine(",[Individual Query] = SUBSTRING (qr.text,qs.statement_start_offset/2,");
                str.AppendLine("(CASE WHEN qs.statement_end_offset = -1 THEN LEN(CONVERT(NVARCHAR(MAX), qr.text)) * 2");
                str.AppendLine("ELSE qs.statement_end_offset");
                str.AppendLine("END - qs.statement_start_offset)/2)");
                str.AppendLine(",qs.session_id ,s.counts AS [进程个数],qs.status ,qs.blocking_session_id");
                str.AppendLine(",qs.wait_type ,qs.wait_time ,qs.wait_resource");
                str.AppendLine(",qs.transaction_id");
                str.AppendLine("FROM SYS.DM_EXEC_REQUESTS qs");
                str.AppendLine("LEFT JOIN (");
                // Groups sysprocesses by spid to get one login name and a row count per session,
                // shown as the process count.
                str.AppendLine("SELECT spid,MAX(loginame)AS loginame,COUNT(0)AS counts FROM SYS.SYSPROCESSES GROUP BY spid");
                str.AppendLine(") s ON qs.session_id=s.spid");
                str.AppendLine("OUTER APPLY SYS.DM_EXEC_SQL_TEXT(qs.sql_handle) AS qr");
                // Only requests in the suspended (waiting) state are listed, the longest wait
                // first.
                str.AppendLine("WHERE qs.status = N'suspended'");
                str.AppendLine("ORDER BY qs.wait_time DESC");

                using (DbCommand cmd = db.GetSqlStringCommand(str.ToString()))
                {
                    DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        //初始化
                        StringBuilder strLock = new StringBuilder();

                        // Builds a plain-text dump: a header line of column names separated by
                        // spaces, then one line per request.
                        foreach (DataColumn col in dt.Columns)
                        {
                            strLock.Append(col.ColumnName + " ");
                        }
                        strLock.AppendLine("");

                        foreach (DataRow row in dt.Rows)
                        {
                            foreach (DataColumn col in dt.Columns)
                            {
                                strLock.Append(row[col.ColumnName] + " ");
                            }
                            strLock.AppendLine("");
                        }

                        // Second pass: for each request blocked by another session
                        // (blocking_session_id > 0), DBCC INPUTBUFFER fetches that blocker's last
                        // submitted statement from its EventInfo column.
                        foreach (DataRow row in dt.Rows)
                        {
                            int lockess = ConvertService.ConvertToInt(row["blocking_session_id"]);
                            if (lockess <= 0)
                            {
                                continue;
                            }
                            str.Clear();
                            str.AppendLine("dbcc inputbuffer(" + lockess + ")");
                            using (DbCommand cmdLock = db.GetSqlStringCommand(str.ToString()))
                            {
                                try
                                {
                                    DataTable dtLock = db.ExecuteDataSet(cmdLock).Tables[0];
                                    foreach (DataRow rowLock in dtLock.Rows)
                                    {
                                        strLock.AppendLine(lockess + ": " + rowLock["EventInfo"]);
                                    }
                                }
                                catch (Exception)
                                {
                                    //如果执行长SQL被杀掉会抛系统异常，不处理
                                }
                            }
                        }
                        // Written only when at least one suspended request was found, always under
                        // this fixed title.
                        Tool.SaveLog("KS2_Customer(GetApiInfo)", strLock.ToString());
                    }

                    str.Clear();
                }
            }
            catch (Exception)
            {
                //不处理
            }
        }

        /// <summary>
        /// Appends to SystemLog\dNet_&lt;year&gt;-&lt;month&gt;-&lt;day&gt;.log under the
        /// application base directory, with month and day not zero-padded, so each day gets its own
        /// file. The folder is created if missing, and every exception is swallowed so that logging
        /// never breaks the caller.
        /// </summary>
        public static void SaveLog(string Title, string Str)
        {
            try
            {
                string path = "dNet_" + System.DateTime.Now.Year + "-" + System.DateTime.Now.Month + "-" + System.DateTime.Now.Day + ".log";
                string rootPath = AppDomain.CurrentDomain.BaseDirectory + "SystemLog";
                string filePath = rootPath + "\\" + path;
                DirectoryInfo dir = new DirectoryInfo(rootPath + "\\");
                if (!dir.Exists) dir.Create();
                StreamWriter sw = File.Exists(filePath) ? File.AppendText(filePath) : File.CreateText(filePath);

                // Each entry is a title line with a timestamp, the text, then two blank lines as a
                // separator.
                sw.WriteLine(Title + "--------------------------------------------------------------------[ " + System.DateTime.Now.ToString() + " ] ");
                sw.WriteLine(Str);
                sw.WriteLine(" ");
                sw.WriteLine(" ");
                sw.Flush();
                sw.Close();
            }
            catch { }
        }

        /// <summary>
        /// Instance method that runs the given SQL on a new connection from the factory and returns
        /// the affected-row count.
        /// </summary>
        public int UpdateBySql(string sql)
        {
            Database db = DatabaseService.NewDatabase();

            using (DbConnection conn = db.CreateConnection())
            {
                DbCommand dbCommand = db.GetSqlStringCommand(sql);
                dbCommand.Connection = conn;
                return db.ExecuteNonQuery(dbCommand);
            }
        }

        // Writes one call of a platform API for the shop (before the request is sent) to the call log.
        public static void CallApiSuccess(string sellerNo, string platformName, string method)
        {
            // The message format is "[seller][platform]method", e.g. sellerNo "S01", platformName
            // "P" and method "m" give "[S01][P]m".
            Log.SaveLog("Tool(CallApiSuccess)", "[" + sellerNo + "][" + platformName + "]" + method);
        }

    }
}
