/*
 * Reads customer records from the KS2_Customer table for scheduled jobs and, in two places, writes
 * refreshed tokens back. Most list methods get their column list from GetKS2_CustomerBaseSql,
 * passing option-based subquery columns as extra pairs. They then add WHERE filters that test rows
 * in KS2_Options and turn each result row into a KSCustomerEx. Every public method creates its own
 * Database and opens its own connection. On failure most log the SQL text built so far and
 * rethrow. State shared between calls is limited to the static SQL fragments and the cached
 * column-check flag in IsContainDeliveryCustomer.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using Kingshop.Tool;


using System.Data.SqlClient;
using CommonExtend;
using DatabaseExtend;
using Torvoza.Kingshop.Commons;


namespace Kingshop.Dal
{
    /// <summary>
    /// Has no instance fields, so one instance can serve many callers. Every method rebuilds its
    /// SQL on each call, and the only state shared between calls is the static SQL fragments and
    /// the cached column-check flag in IsContainDeliveryCustomer.
    /// </summary>
    public class KS2_Customer
    {
        /// <summary>
        /// Correlated subquery that becomes one column of the customer SELECT. It refers to the
        /// outer alias A, so it only works inside SQL whose KS2_Customer table is aliased A, as
        /// GetKS2_CustomerBaseSql does. It yields NULL when the customer has no 'LastAutoOrderTime'
        /// option row. The Data text must convert to DATETIME, or the whole query raises an error.
        /// The outer column name comes from the pair key, not from the inner AS.
        /// </summary>
        private static readonly string LastAutoOrderTime = "(SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoOrderTime "
                                                    + " FROM KS2_Options CA WITH(NOLOCK)"
                                                    + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                    + " AND CA.[Key] = 'LastAutoOrderTime')";
        /// <summary>
        /// Same shape as LastAutoOrderTime but reads the 'LastAutoStockTime' option. It is also
        /// converted to DATETIME, so the stored text must be a parseable date.
        /// </summary>
        private static readonly string LastAutoStockTime = "(SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoStockTime "
                                                    + " FROM KS2_Options CA WITH(NOLOCK)"
                                                    + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                    + " AND CA.[Key] = 'LastAutoStockTime')";
        /// <summary>
        /// Returns the raw Data text of the 'KS2_IsFenXiao' option with no conversion. The column
        /// is NULL when the customer has no such option row.
        /// </summary>
        private static readonly string IsFenXiao = "(SELECT TOP(1) CA.Data "
                                                + " FROM KS2_Options CA WITH(NOLOCK)"
                                                + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                + " AND CA.[Key] = 'KS2_IsFenXiao')";
        /// <summary>
        /// Returns the raw Data text of the 'KS2_MatchByGoodsNo' option. It is NULL when no row
        /// exists and is never converted.
        /// </summary>
        private static readonly string MatchByGoodsNo = "(SELECT TOP(1) CA.Data "
                                                + " FROM KS2_Options CA WITH(NOLOCK)"
                                                + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                + " AND CA.[Key] = 'KS2_MatchByGoodsNo')";
        /// <summary>
        /// Unlike the other fragments, this one wraps the subquery in ISNULL. A customer without a
        /// 'KS2_AccessThridPartType' row therefore reads as '0' rather than NULL. It also carries
        /// no NOLOCK hint. GetApiInfo repeats the same expression inline.
        /// </summary>
        private static readonly string AccessThridPartType = "ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0')";
        /// <summary>
        /// Date subquery for the 'LastAutoExchangeTime' option. Of the methods shown, only
        /// GetKS2CustomerForAutoExchange selects it, in place of the order and stock timestamps.
        /// </summary>
        private static readonly string LastAutoExchangeTime = "(SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoExchangeTime "
                                                    + " FROM KS2_Options CA WITH(NOLOCK)"
                                                    + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                    + " AND CA.[Key] = 'LastAutoExchangeTime')";
        /// <summary>
        /// Date subquery for the 'LastAutoDownLoadGoodsTime' option. Of the methods shown, only
        /// GetKS2CustomerForAutoDownloadOnlineGoods selects it.
        /// </summary>
        private static readonly string LastAutoDownLoadGoodsTime = "(SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoDownLoadGoodsTime "
                                                    + " FROM KS2_Options CA WITH(NOLOCK)"
                                                    + " WHERE CA.KSCustomer_ID = A.KSCustomer_ID"
                                                    + " AND CA.[Key] = 'LastAutoDownLoadGoodsTime')";

        /// <summary>
        ///说明：获取所有需自动下载订单的客户档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoDownload()
        {
            // A fresh Database object and a new connection are made on each call, and the using
            // block disposes the connection before the list is returned. Each KSCustomerEx is
            // therefore built while the reader is open, not later.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // None of these keys are base column names, so GetKS2_CustomerBaseSql removes
                    // nothing. It only appends the four subqueries after the base columns, each
                    // aliased by its key.
                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    // A customer qualifies only if it is not frozen and has a 'KS2_IsAutoDownLoad'
                    // option whose Data is 'TRUE' in any letter case or exactly '1'. Any other
                    // value, including 'yes' or a missing row, leaves it out.
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1 AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoDownLoad'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.[Data] = '1')");
                    sql.AppendLine("             )");
                    // This exclusion runs after the auto-download test. A customer flagged for
                    // auto download is still dropped when it also has a 'KS2_NotDownloadOrder'
                    // option equal to '1'. Other values of that option, such as 'True', do not
                    // exclude it.
                    sql.AppendLine("AND NOT EXISTS(SELECT 1 FROM KS2_Options WHERE KSCustomer_ID=A.KSCustomer_ID  AND DATA='1' AND [Key]='KS2_NotDownloadOrder') ");
                    // Rows come grouped by platform and then by customer ID. This order is fixed
                    // by SQL, so callers receive the list already sorted.
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        // The command is bound to the connection opened above. Without this,
                        // ExecuteReader would not use that open connection.
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                // KSCustomerEx reads its fields from the reader's current row. It
                                // therefore depends on the column aliases that
                                // GetKS2_CustomerBaseSql produces, which are the dictionary keys.
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text is logged with the exception. If the failure happened before any
                // SQL was appended, for example when opening the connection, the logged text is
                // empty. The exception is then rethrown, so callers never receive a partial list.
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoDownload)", ex, sql.ToString());
                throw ex;
            }
            // When no customer matches, the result is an empty list, never null.
            return ks2CustomerEx;
        }

        /// <summary>
        /// 客户档案基础SQL
        /// </summary>
        /// <param name="pairs">不需要的字段，Key是需替换的字段，Value是替换成的值</param>
        private string GetKS2_CustomerBaseSql(Dictionary<string, string> pairs)
        {
            // Maps each output column alias (the key) to its source expression (the value).
            // MarketID and DeliveryType are wrapped in ISNULL, so those two columns come back as
            // '' instead of NULL. Most of the other columns pass through unchanged.
            var dic = new Dictionary<string, string>
            {
                { "KSCustomer_ID", "A.KSCustomer_ID" },
                { "PlatformID", "A.PlatformID" },
                { "SellerNo", "A.SellerNo" },
                { "AppKey", "A.AppKey" },
                { "AppSecret", "A.AppSecret" },
                { "SessionKey", "A.SessionKey" },
                { "LogisticsID", "A.LogisticsID" },
                { "StockBeginTime", "A.StockBeginTime" },
                { "StockInterval", "A.StockInterval" },
                { "OrderBeginTime", "A.OrderBeginTime" },
                { "ExchangeBeginTime", "A.ExchangeBeginTime" },
                { "OrderInterval", "A.OrderInterval" },
                { "MarketID", "ISNULL(a.MarketID,'')" },
                { "DeliveryType", "ISNULL(A.DeliveryType ,'')" },
                { "EExpressType", "A.EExpressType" },
                { "RealUserId", "A.RealUserId" },
                { "SessionKeyOverdue", "A.SessionKeyOverdue" },
                { "GoodsBeginTime", "A.GoodsBeginTime" },
                { "GoodsInterval", "A.GoodsInterval" },
            };
            // The delivery columns are only selected when KS2_Customer actually has both
            // StockIDPriority and DelCustomer_ID. The result of that check is cached, so repeated
            // builds do not hit the database each time.
            if (IsContainDeliveryCustomer())
            {
                // The first character of StockIDPriority decides which column holds a value. For
                // example, '31' starts with '3', so Warehouse_No becomes '' and DelCustomer_ID
                // keeps its value. '1' gives the reverse: Warehouse_No keeps its value and
                // DelCustomer_ID becomes ''.
                dic.Add("Warehouse_No", "CASE WHEN SUBSTRING(A.StockIDPriority, 1, 1) IN('2', '3') THEN '' ELSE A.Warehouse_No END ");
                dic.Add("DelCustomer_ID", "CASE WHEN SUBSTRING(A.StockIDPriority, 1, 1) IN('2', '3') THEN A.DelCustomer_ID ELSE '' END ");
            }
            else
            {
                // On a table without the delivery columns, Warehouse_No is selected as stored and
                // no DelCustomer_ID column appears at all.
                dic.Add("Warehouse_No", "A.Warehouse_No"); 
            }
            // Any base column whose alias also appears in pairs is removed. The replacement
            // expression from pairs is then appended later, so a key is never selected twice. For
            // example, passing {"SellerNo", "x"} drops A.SellerNo and adds "x AS SellerNo" at the
            // end.
            if (pairs != null)
            {
                foreach (var p in pairs)
                {
                    if (dic.ContainsKey(p.Key))
                    {
                        dic.Remove(p.Key);
                    }
                }
            }
            StringBuilder sqlbase = new StringBuilder();
            sqlbase.AppendLine("SELECT ");
            // Produces "expr AS alias" items joined by commas. For example, "A.PlatformID AS
            // PlatformID,ISNULL(a.MarketID,'') AS MarketID".
            sqlbase.AppendLine(string.Join(",", dic.Select(s => s.Value + " AS " + s.Key)));
            // The Count check keeps an empty dictionary from adding a lone leading comma. Null
            // pairs likewise yield only the base columns. Extra columns always come after the base
            // ones.
            if (pairs != null && pairs.Count > 0)
            {
                sqlbase.AppendLine("," + string.Join(",", pairs.Select(s => s.Value + " AS " + s.Key)));
            }
            // The statement stops after FROM with alias A, and callers append their own JOIN,
            // WHERE and ORDER BY clauses. The option subqueries and those appended clauses all
            // rely on this alias.
            sqlbase.AppendLine(" FROM KS2_Customer A");
            return sqlbase.ToString();
        }


        /// <summary>
        ///说明：获取所有需自动同步库存的客户档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoStockSync(DataTable dtBarcode)
        {
            // Returns the non-frozen customers that have auto stock sync turned on. When dtBarcode
            // is given, it further limits them to customers that own at least one online-goods row
            // with one of those barcodes.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    string tmpOnlineGoods = string.Empty;
                    // A null dtBarcode leaves tmpOnlineGoods empty, and then no barcode filter is
                    // added.
                    if (dtBarcode != null)
                    {   
                        // The DataTable is copied into a temporary table through this same open
                        // connection, and the method returns that table's name. The index and the
                        // later query must run on this connection too, so that they can see the
                        // table.
                        tmpOnlineGoods = DatabaseService.DataTableToSqlTmpTable(database, dbConnection, dtBarcode);
                        sql.Length = 0;
                        // Builds a clustered index on Barcode to speed up the later join. The
                        // DataTable therefore needs a Barcode column, or this statement fails.
                        sql.AppendLine("CREATE CLUSTERED INDEX IX_" + tmpOnlineGoods + " ON [" + tmpOnlineGoods + "](Barcode)");
                        using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                        {
                            dbCommand.Connection = dbConnection;
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                    
                    sql.Length = 0;
                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    // The platform join adds no columns here, because the base column list does
                    // not reference plat. It is a LEFT JOIN, so customers without a matching
                    // platform row are kept.
                    sql.AppendLine(" LEFT JOIN KS2_Platform plat ON plat.ID=A.PlatformID");
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1  AND EXISTS(SELECT 1"); //客户档案如果冻结（null或0为不冻结，1为已冻结）
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    // Sync is on when the 'KS2_IsAutoSync' option holds 'TRUE' in any letter case
                    // or '1'.
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoSync'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.[Data] = '1')");
                    sql.AppendLine("             )");
                    // Only applied when a temp table was made. If dtBarcode was non-null but had
                    // no rows, this EXISTS cannot match anything, so the method returns an empty
                    // list.
                    if (tmpOnlineGoods.Length > 0)
                    {
                        sql.AppendLine(" AND EXISTS(SELECT 1");
                        sql.AppendLine("             FROM KS2_OnlineGoods CA");
                        sql.AppendLine("             INNER JOIN [" + tmpOnlineGoods + "] CB ON CA.Barcode = CB.Barcode");
                        sql.AppendLine("             WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sql.AppendLine("             )");
                    }
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.GetKS2CustomerForAutoStockSync(DataTable dtBarcode)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        ///说明：根据KS2_Customer_ID获取KS2_Customer档案
        /// </summary>
        public KSCustomerEx GetKS2Customer(string ksCustomer_ID)
        {
            // Looks up one non-frozen customer by ID with the same extended columns as the sync
            // query. It returns null when the ID is unknown or the record is frozen.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" LEFT JOIN KS2_Platform plat ON plat.ID=A.PlatformID");
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1 AND A.KSCustomer_ID = @KSCustomer_ID"); //客户档案如果冻结（null或0为不冻结，1为已冻结）
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        // The ID is bound as a non-Unicode string parameter, not concatenated into
                        // the SQL text.
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            // The method returns right after reading the first row. If the ID
                            // matched several rows, only the first one would be used.
                            while (rd.Read())
                            {
                                KSCustomerEx ks2CustomerEx = new KSCustomerEx(rd);
                                return ks2CustomerEx;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2Customer)", ex, sql.ToString());
                throw ex;
            }
            // Reached only when the reader yields no row.
            return null;
        }
        /// <summary>
        /// 获取其他客户与某个客户有相同库存的客户档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerHasSameOnlineGoods(string ksCustomer_ID, DataTable dtBarcode)
        {
            // Finds customers whose online goods share at least one barcode with the given
            // customer and that have auto download turned on. A non-null dtBarcode narrows the
            // shared barcodes to the ones it lists.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    string tmpOnlineGoods = string.Empty;
                    if (dtBarcode != null)
                    {
                        tmpOnlineGoods = DatabaseService.DataTableToSqlTmpTable(database, dbConnection, dtBarcode);
                        sql.Length = 0;
                        sql.AppendLine("CREATE CLUSTERED INDEX IX_" + tmpOnlineGoods + " ON [" + tmpOnlineGoods + "](Barcode)");
                        using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                        {
                            dbCommand.Connection = dbConnection;
                            dbCommand.ExecuteNonQuery();
                        }
                    }
                    sql.Length = 0;
                    // The first statement of the batch stores the matching customer IDs in the
                    // session temp table #TA. SELECT INTO produces no result set, so the reader
                    // later sees only the customer SELECT that follows.
                    sql.AppendLine("SELECT DISTINCT A.KSCustomer_ID");
                    sql.AppendLine(" INTO #TA");
                    sql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    sql.AppendLine(" WHERE EXISTS(SELECT 1 ");
                    sql.AppendLine("               FROM KS2_OnlineGoods CA WITH(NOLOCK)");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = @KSCustomer_ID");
                    // The given customer's own rows match their own barcodes. The customer is
                    // therefore part of #TA and appears in the result as well, provided its
                    // auto-download flag is on.
                    sql.AppendLine("               AND A.Barcode = CA.Barcode) ");
                    if (tmpOnlineGoods.Length > 0)
                    {
                        // With a temp table, a barcode counts only if it is both among the
                        // customer's goods and in dtBarcode. An empty dtBarcode makes #TA empty.
                        sql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tmpOnlineGoods + "] CA WHERE A.Barcode = CA.Barcode)");
                    }

                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    // The customer SELECT runs in the same batch as the SELECT INTO above, which
                    // is why it can read #TA.
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" LEFT JOIN KS2_Platform plat ON A.PlatformID=plat.ID");
                    sql.AppendLine(" WHERE EXISTS(SELECT 1");
                    sql.AppendLine("               FROM #TA CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sql.AppendLine("             )");
                    // This method applies no Status filter. Frozen customers can be returned as
                    // long as they share goods and have 'KS2_IsAutoDownLoad' set to 'TRUE' or '1'.
                    sql.AppendLine(" AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoDownLoad'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.[Data] = '1')");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        // The single @KSCustomer_ID parameter is used only by the #TA statement.
                        // The customer SELECT itself takes no parameter.
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.GetKS2CustomerHasSameOnlineGoods(string ksCustomer_ID)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }

        //是否存在当前配送商字段已经升级
        private bool IsContainDeliveryCustomer()
        {
            // Reports whether KS2_Customer has both the StockIDPriority and DelCustomer_ID
            // columns. GetKS2_CustomerBaseSql uses the answer to pick its Warehouse_No expression.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Length = 0;
                // COL_LENGTH returns NULL for a missing column. The query therefore yields 1 only
                // when both columns exist and 0 otherwise.
                sql.AppendLine("IF (COL_LENGTH('KS2_Customer','StockIDPriority') IS NOT NULL AND COL_LENGTH('KS2_Customer','DelCustomer_ID') IS NOT NULL)");
                sql.AppendLine("  SELECT 1 AS ID");
                sql.AppendLine("ELSE");
                sql.AppendLine("  SELECT 0 AS ID");
                // The cache key is the ToMD5 form of this fixed query text, so every call uses the
                // same key. A null flag means nothing is cached yet or the entry has expired.
                var flag = CacheHelper.GetCache<bool?>(sql.ToString().ToMD5());
                if (flag == null)
                {
                    using (DbConnection dbConnection = database.CreateConnection())
                    {
                        dbConnection.Open();
                        using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                        {
                            dbCommand.Connection = dbConnection;
                            // The scalar 1 maps to true and anything else maps to false. A
                            // separate connection is opened just for this check.
                            flag = (Convert.ToInt32(database.ExecuteScalar(dbCommand)) == 1);
                        }
                    }
                    // The result is kept for six minutes, absolute rather than sliding. During
                    // that time the column check runs against the database at most once for each
                    // cache store.
                    CacheHelper.SetCacheAbsolute(sql.ToString().ToMD5(), flag, new TimeSpan(0, 6, 0));
                }
                return flag.Value;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.IsContainDeliveryCustomer", ex, sql.ToString());
                // Rethrows after logging. Nothing is cached when the check fails, so the next call
                // tries again.
                throw;
            }
        }
        /// <summary>
        /// 退货同步
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoReturn()
        {
            // Returns the non-frozen customers whose 'KS2_IsAutoReturn' option is 'TRUE' or '1',
            // with the same extra columns as the sync query.
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    
                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE  ISNULL(A.Status,0)<>1 AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoReturn'");
                    // The ISNULL maps a NULL Data value to '0', which then fails the '1' test. A
                    // NULL option value therefore does not turn auto return on.
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR ISNULL(CA.[Data],'0') = '1')");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoReturn)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }

        public List<KSCustomerEx> GetKS2CustomerForAutoReturnCentral()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;

                    // A fixed starting set of platform IDs. Platforms from the central parameter
                    // list are merged into it below.
                    List<int> PlatformIDs = new List<int>() { 18, 20, 34, 36, 39 };
                    // Adds every platform whose central parameters have IsRefundStatus set,
                    // skipping IDs already in the list so the IN clause gets no duplicates.
                    var otherPlatIDs = Utils.CentralParameterList.Where(s => s.Value.IsRefundStatus && !PlatformIDs.Contains(s.Key)).Select(s => s.Key);
                    if (otherPlatIDs.Count() > 0)
                    {
                        PlatformIDs.AddRange(otherPlatIDs);
                    }

                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE 1=1 ");
                    sql.AppendLine(" AND ISNULL(A.Status,0)<>1");
                    // The integers are joined into the SQL text. For example, an extra platform 50
                    // from the central list gives "IN (18,20,34,36,39,50)". No KS2_Options flag is
                    // checked, so every non-frozen customer on these platforms is returned.
                    sql.AppendLine(" AND A.PlatformID IN (" + string.Join(",", PlatformIDs) + ") ");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoReturnCentral)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        /// 换货同步
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoExchange()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // These extra columns are the exchange timestamp plus the two raw option
                    // flags. The order and stock timestamps and AccessThridPartType are not
                    // selected here.
                    var pairs = new Dictionary<string, string>{ 
                        { "LastAutoExchangeTime", LastAutoExchangeTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                        
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE  ISNULL(A.Status,0)<>1 AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    // Customers qualify through the 'KS2_IsAutoDownLoadExchange' option, which
                    // must be 'TRUE' or '1'.
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoDownLoadExchange'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.[Data] = '1')");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoExchange)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }

        /// <summary>
        /// 进销存网店出库
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForOXOOutStock()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;

                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    // Selects every customer on platform 27. There is no Status filter and no
                    // option check, so frozen records are included too.
                    sql.AppendLine(" WHERE  a.PlatformID=27");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoReturn)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        /// 愛購物接口
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAG()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    var pairs = new Dictionary<string, string> { 
                        { "LastAutoOrderTime", LastAutoOrderTime },
                        { "LastAutoStockTime", LastAutoStockTime },
                        { "IsFenXiao", IsFenXiao },
                        { "MatchByGoodsNo", MatchByGoodsNo },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1 AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    // Qualifying customers are not frozen and have a 'KS2_IsSetAG' option of
                    // 'TRUE' or '1'.
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsSetAG'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR ISNULL(CA.[Data],'0') = '1')");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoReturn)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        /// 获取唯品会JIT预约到货单的档案ID
        /// </summary>
        public List<KSCustomerEx> GetJITXWaitOrderCustomerID()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // Null pairs means only the base columns are selected, with no option
                    // subqueries.
                    sql.AppendLine(GetKS2_CustomerBaseSql(null));
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine(" AND ISNULL(A.Status,0)<>1");//客户档案如果冻结（null或0为不冻结，1为已冻结）
                    sql.AppendLine(" AND A.PlatformID=17");
                    sql.AppendLine(" AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    // Platform 17 customers qualify only when their 'KS2_VipJITModule' option is
                    // exactly '2'. Any other value or a missing row excludes them.
                    sql.AppendLine("               AND CA.[Key] = 'KS2_VipJITModule'");
                    sql.AppendLine("               AND CA.[Data] = '2'");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetJITXWaitOrderCustomerID)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        /// 获取满源全链客户
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForFullLink()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    sql.AppendLine(GetKS2_CustomerBaseSql(null));
                    sql.AppendLine(" WHERE EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsFenXiao'");
                    // The EXISTS needs an actual 'KS2_IsFenXiao' row holding 'FALSE' in any letter
                    // case, '0' or NULL. A platform 1 customer with no such row at all is
                    // therefore not returned.
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'FALSE' OR ISNULL(CA.[Data],'0') = '0')");
                    sql.AppendLine("             )");
                    // This query has no Status filter, so frozen platform 1 customers that meet
                    // the option test are included.
                    sql.AppendLine("     AND A.PlatformID = 1");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForFullLink)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }





        /// <summary>
        /// 获取配送客户信息
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerInfoForDelivery(string ksCustomer)
        {
            System.Data.Common.DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // PlatformCode reads from the alias plat. That alias is declared only by the
                    // LEFT JOIN appended right after the base SQL, so the two must stay together.
                    var pairs = new Dictionary<string, string> { 
                        { "PlatformCode", "plat.PlatformCode" },
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" LEFT JOIN KS2_Platform plat ON A.PlatformID=plat.ID");
                    sql.AppendLine(" WHERE 1=1");
                    // Matches on ID alone, without a Status filter. The list is empty when the ID
                    // is unknown.
                    sql.AppendLine(" AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer);
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerInfoForDelivery)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }

        /// <summary>
        /// 获取套装获取淘宝的订单客户档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerInfoForDownAgIntentRefund()
        {
            System.Data.Common.DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    sql.AppendLine(GetKS2_CustomerBaseSql(null));
                    sql.AppendLine(" WHERE 1=1");
                    // Returns every non-frozen platform 1 customer with only the base columns. No
                    // option filter is applied.
                    sql.AppendLine(" AND A.PlatformID=1 AND ISNULL(A.Status,0)<>1");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerInfoForDownAgIntentRefund)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
        /// <summary>
        /// 获取当前档案的有效期
        /// </summary>
        /// <param name="KSCustomerID">档案ID</param>
        public DataTable GetCustomerRefresh(string KSCustomerID)
        {
            StringBuilder sql = new StringBuilder();
            Database database = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    sql.Clear();
                    // Returns only the expiry and refresh fields for one customer. Callers get an
                    // empty table when the ID does not exist.
                    sql.AppendLine("Select A.SessionKeyOverdue,A.RefreshKey,A.RefreshKeyOverdue");
                    sql.AppendLine(" From KS2_Customer A");
                    sql.AppendLine(" Where 1=1");
                    sql.AppendLine(" And A.KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, KSCustomerID);
                        // A copy of the first table is returned, so the result does not stay tied
                        // to the DataSet created inside this call.
                        return database.ExecuteDataSet(dbCommand).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetCustomerRefresh)", ex, sql.ToString());
                throw;
            }
        }
        /// <summary>
        /// 刷新TOKEN
        /// </summary>
        public int RefreshToken(string KS_CustomerID, DataTable dtTokeninfo)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    String SessionKey = "";
                    String SessionKeyExpireTime = "";
                    String RefreshKey = "";
                    String RefreshKeyExpireTime = "";
                    DataRow dr;
                    // dtTokeninfo holds Code/Data pairs. Each of the four codes is searched for
                    // separately and its Data is trimmed. A missing code leaves its value as "".
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "sessionkey");
                    if (dr != null)
                    {
                        SessionKey = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "access_expires_in");
                    if (dr != null)
                    {
                        SessionKeyExpireTime = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "refresh_token");
                    if (dr != null)
                    {
                        RefreshKey = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "refresh_expires_in");
                    if (dr != null)
                    {
                        RefreshKeyExpireTime = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    // Concatenating all four values tests whether every one of them is empty. If
                    // so, no UPDATE runs and the method falls through to return 0.
                    if (!string.IsNullOrEmpty(SessionKey + SessionKeyExpireTime + RefreshKey + RefreshKeyExpireTime))
                    {
                        sql.Clear();
                        sql.AppendLine("Update KS2_Customer Set");
                        // A SET item is added only for a non-empty value, so a field missing from
                        // dtTokeninfo keeps its stored value. Each item ends with a comma that is
                        // trimmed below.
                        if (!string.IsNullOrEmpty(SessionKey))
                        {
                            sql.AppendLine(" SessionKey=@SessionKey,");
                        }
                        if (!string.IsNullOrEmpty(SessionKeyExpireTime))
                        {
                            sql.AppendLine(" SessionKeyOverdue=@Access_Expires_In,");
                        }
                        if (!string.IsNullOrEmpty(RefreshKey))
                        {
                            sql.AppendLine(" RefreshKey=@Refresh_Token,");
                        }
                        if (!string.IsNullOrEmpty(RefreshKeyExpireTime))
                        {
                            sql.AppendLine(" RefreshKeyOverdue=@Refresh_Expires_In,");
                        }
                        // Assuming AppendLine wrote CRLF, the text ends with ",\r\n". The first
                        // Remove drops the '\r' and leaves ",\n". The second Remove then drops the
                        // comma, so the last SET item has no trailing comma before WHERE.
                        sql = sql.Remove(sql.Length - 2, 1);
                        sql = sql.Remove(sql.Length - 2, 1);
                        sql.AppendLine(" Where 1=1");
                        sql.AppendLine(" And KSCustomer_ID=@KSCustomer_ID");
                        using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                        {
                            dbCommand.Connection = dbConnection;
                            database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, KS_CustomerID);
                            if (!string.IsNullOrEmpty(SessionKey))
                            {
                                database.AddInParameter(dbCommand, "SessionKey", DbType.AnsiString, SessionKey);
                            }
                            if (!string.IsNullOrEmpty(SessionKeyExpireTime))
                            {
                                // The expiry arrives as text but is bound as DbType.DateTime. It
                                // must therefore be a string the provider can convert to a
                                // date-time, or the command fails and the exception is logged and
                                // rethrown.
                                database.AddInParameter(dbCommand, "Access_Expires_In", DbType.DateTime, SessionKeyExpireTime);
                            }
                            if (!string.IsNullOrEmpty(RefreshKey))
                            {
                                database.AddInParameter(dbCommand, "Refresh_Token", DbType.AnsiString, RefreshKey);
                            }
                            if (!string.IsNullOrEmpty(RefreshKeyExpireTime))
                            {
                                database.AddInParameter(dbCommand, "Refresh_Expires_In", DbType.DateTime, RefreshKeyExpireTime);
                            }
                            // Returns the number of KS2_Customer rows updated, which is 0 when the
                            // ID matches nothing.
                            return dbCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(RefreshToken)", ex, sql.ToString());
                throw ex;
            }
            return 0;
        }
        /// <summary>
        /// 更加平台获取ApiURL
        /// </summary>
        /// <param name="PlatformID">平台ID</param>
        /// <returns>ApiURL</returns>
        public string GetApiUrlForPlatformID(Int32 PlatformID)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Clear();
                    // ISNULL turns a NULL ApiUrl into ''. A platform row with no URL therefore
                    // returns an empty string.
                    sql.AppendLine("Select ISNULL(A.ApiUrl,'') apiUrl");
                    sql.AppendLine(" From KS2_Platform A");
                    sql.AppendLine(" Where 1=1");
                    sql.AppendLine(" And A.ID=@PlatformID");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "PlatformID", DbType.Int16, PlatformID);
                        return CommonExtend.ConvertService.ConvertToString(dbCommand.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetApiUrlForPlatformID)", ex, sql.ToString());
                throw ex;
            }
        }

        public DataTable GetKS2Area()
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Clear();
                    // Loads the entire KS2_Area table with every column and returns a copy of it.
                    sql.AppendLine("Select A.*");
                    sql.AppendLine(" From KS2_Area A");
                    sql.AppendLine(" Where 1=1");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        return database.ExecuteDataSet(dbCommand).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKSArea)", ex, sql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取拉取配送商请求的合作号
        /// </summary>
        /// <param name="ksCustomerID">档案ID</param>
        public DataTable GetCooperationNo(string ksCustomerID)
        {
            DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // Returns every KS2_JITCooperationNo row for the customer. Unlike GetKS2Area,
                    // the table itself is returned rather than a copy.
                    sql.AppendLine("SELECT * FROM KS2_JITCooperationNo A");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                        return database.ExecuteDataSet(dbCommand).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.GetCooperationNo", ex, sql.ToString());
                throw ex;
            }

        }
        /// <summary>
        /// 根据平台ID查询所有客户档案信息
        /// </summary>
        public List<KSCustomerEx> GetAllKsCustomerForPlatformID(Int32 platFormID)
        {
            try
            {
                // Returns all non-frozen customers on the given platform with only the base
                // columns. The platform ID is bound as an Int32 parameter.
                List<KSCustomerEx> ksCustomerExList = new List<KSCustomerEx>();
                Database database = DatabaseService.NewDatabase();
                DbCommand dbCommand;
                StringBuilder sql = new StringBuilder();
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Clear();
                    sql.AppendLine(GetKS2_CustomerBaseSql(null));
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("   AND A.PlatformID=@platFormID");
                    sql.AppendLine("   AND ISNULL(A.Status,0)<>1");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "platFormID", DbType.Int32, platFormID);
                        using (System.Data.IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx ksCustomerEx = new KSCustomerEx(rd);
                                ksCustomerExList.Add(ksCustomerEx);
                            }
                        }
                    }
                    return ksCustomerExList;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this one rethrows without calling Log.SaveLog, so its
                // failures leave no SQL text in the log.
                throw ex;
            }
        }
        /// <summary>
        /// 根据客户档案ID获取达西多仓信息
        /// </summary>
        /// <param name="ksCustomerID">客户档案ID</param>
        public DataTable GetKS2_StoreInfoByksCustomerID(string ksCustomerID)
        {
            DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // Returns every KS2_StoreInfo row for the customer, with all columns.
                    sql.AppendLine("SELECT * FROM KS2_StoreInfo A");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                        return database.ExecuteDataSet(dbCommand).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.GetKS2_StoreInfoByksCustomerID", ex, sql.ToString());
                throw ex;
            }
        }
        

        /// <summary>
        /// 根据客户档案ID获取连锁门店仓库
        /// </summary>
        /// <param name="ksCustomerID">客户档案ID</param>
        public DataTable GetKS2_RetailChainWarehouseByksCustomerID(string ksCustomerID)
        {
            DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    sql.AppendLine("SELECT DISTINCT A.WarehouseNo FROM KS2_RetailChainWarehouse A");
                    // Here Status must equal 1, and a NULL Status counts as 0 and is excluded.
                    // DISTINCT returns each WarehouseNo once even if several rows repeat it.
                    sql.AppendLine(" WHERE 1=1 AND ISNULL(A.[Status],0) = 1");
                    sql.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                        return database.ExecuteDataSet(dbCommand).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer.GetKS2_StoreInfoByksCustomerID", ex, sql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取小工具版本信息
        /// </summary>
        public DataSet GetCustomerSoftInfo()
        {
            DbCommand dbCommand;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // 用户机器码、单位名称
                    sql.AppendLine("SELECT (SELECT [Data] FROM Options A WHERE A.[Name] = 'CustomerUniqueID') AS CustomerUniqueID");
                    sql.AppendLine("    , (SELECT [Data] FROM Options A WHERE A.[Name] = 'CompanyName') AS CompanyName");
                    // The version is '3.1' when the Accounting table has an AccountingID column
                    // and '3.0' otherwise.
                    sql.AppendLine("    , CASE WHEN (SELECT COUNT(0) FROM syscolumns WHERE id = OBJECT_ID('Accounting') AND [name]='AccountingID') = 1 THEN '3.1' ELSE '3.0' END AS MyRegentVersion");
                    sql.AppendLine("");
                    // 档案信息
                    sql.AppendLine("SELECT A.KSCustomer_ID, A.SellerNo, COALESCE(B.AppKey, A.AppKey) AS AppKey, COALESCE(B.AppSecret, A.AppSecret) AS AppSecret");
                    sql.AppendLine("    , COALESCE(B.SessionKey, A.SessionKey) AS SessionKey, A.PlatformID, COALESCE(B.SessionKeyExpireTime, A.SessionKeyOverdue) AS SessionKeyOverdue");
                    sql.AppendLine("    , COALESCE(B.RefreshKey, A.RefreshKey) AS RefreshKey, COALESCE(B.RefreshKeyExpireTime, A.RefreshKeyOverdue) AS RefreshKeyOverdue");
                    sql.AppendLine("FROM KS2_Customer A");
                    sql.AppendLine("LEFT JOIN ThirdPlatformManagement B ON A.ThirdPlatformManagementAutoID = B.AutoID");
                    sql.AppendLine("WHERE ISNULL(A.Status,0)<>1");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        // The returned DataSet holds the two result sets in order: Tables[0] has
                        // the machine row and Tables[1] has the customer list.
                        return database.ExecuteDataSet(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetCustomerSoftInfo)", ex, sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取需要全量上传库存的档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerByFullUploadStock(string ksCustomer_IDs)
        {
            List<KSCustomerEx> ksCustomerExList = new List<KSCustomerEx>();
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    var pairs = new Dictionary<string, string>{ 
                        { "AccessThridPartType", AccessThridPartType },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1");//客户档案如果冻结（null或0为不冻结，1为已冻结）
                    string[] customerIDs = new string[0];
                    // A non-empty string selects customers by ID. Otherwise, customers are
                    // selected by their access-type option.
                    if (!string.IsNullOrEmpty(ksCustomer_IDs))
                    {
                        customerIDs = ksCustomer_IDs.Split(',');
                        // The IDs are split on commas without trimming and given numbered
                        // parameters. For example, "A,B" becomes IN
                        // (@KSCustomer_ID0,@KSCustomer_ID1), and "A, B" would look up " B" with
                        // its leading space.
                        sql.AppendLine(" AND A.KSCustomer_ID in (" + string.Join(",", customerIDs.Select((s, index) => "@KSCustomer_ID" + index)) + ")");
                    }
                    else
                    {
                        // When no IDs are given, the query selects customers whose
                        // 'KS2_AccessThridPartType' row holds '2', '3' or '6'. A NULL Data value
                        // counts as '0' and is excluded, as is a missing row.
                        sql.AppendLine(" AND EXISTS(SELECT 1");
                        sql.AppendLine("               FROM KS2_Options CA");
                        sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                        sql.AppendLine("               AND CA.[Key] = 'KS2_AccessThridPartType'");
                        sql.AppendLine("               AND ISNULL(CA.[Data],'0') IN ('2','3','6')");
                        sql.AppendLine("             )");
                    }
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        // Binds one parameter per split ID, using the same index numbering as the
                        // IN list built above. In the fallback case the array is empty and nothing
                        // is bound.
                        for (int index = 0; index < customerIDs.Length; index++)
                        {
                            database.AddInParameter(dbCommand, "KSCustomer_ID" + index, DbType.AnsiString, customerIDs[index]);
                        }
                        using (System.Data.IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx ksCustomerEx = new KSCustomerEx(rd);
                                ksCustomerExList.Add(ksCustomerEx);
                            }
                        }

                    }
                    return ksCustomerExList;
                }

            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerByFullUploadStock)", ex, sql.ToString());
                throw ex;
            }
        }

        public void GetAlphaWaybillKey(string KSCustomer_ID, ref string AppKey, ref string AppSecret, ref string SessionKey, ref string MarketID, ref string SellerNo)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // The first branch returns the requested customer when it is on platform 2 or
                    // 43 and its 'KS2_EAlphaExpressNo' option is 'True' or '1'. The SessionKey
                    // from the linked ThirdPlatformManagement row is used when one exists.
                    sql.AppendLine("SELECT ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,RealUserId,SellerNo,A.PlatformID");
                    sql.AppendLine("FROM KS2_Customer A");
                    sql.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                    sql.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                    sql.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') AND A.KSCustomer_ID = @KSCustomer_ID");
                    sql.AppendLine("UNION ALL");
                    // The second branch adds one arbitrary qualifying customer with no ID
                    // condition. A result is available even when the requested customer does not
                    // qualify.
                    sql.AppendLine("SELECT TOP 1 ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,MarketID,SellerNo,A.PlatformID");
                    sql.AppendLine("FROM KS2_Customer A");
                    sql.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                    sql.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                    sql.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1')");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        // A null ID becomes an empty string. With an empty ID, normally only the
                        // fallback branch can supply a row.
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID ?? string.Empty);
                        DataTable dt = database.ExecuteDataSet(dbCommand).Tables[0];
                        // Only the first returned row is read. If no customer qualifies, the ref
                        // arguments keep whatever values the caller passed in.
                        if (dt.Rows.Count > 0)
                        {
                            AppKey = dt.Rows[0]["AppKey"].ToString().Trim();
                            AppSecret = dt.Rows[0]["AppSecret"].ToString().Trim();
                            SessionKey = dt.Rows[0]["SessionKey"].ToString().Trim();
                            // MarketID receives the RealUserId column, not the customer's MarketID
                            // column.
                            MarketID = dt.Rows[0]["RealUserId"].ToString().Trim();
                            SellerNo = dt.Rows[0]["SellerNo"].ToString().Trim();
                            if (dt.Rows[0]["PlatformID"].ToString().Trim() == "43")//阿里零售通内网版才需要解密
                            {
                                AppKey = Torvoza.Kingshop.Commons.Common.Decode(AppKey, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetKEY, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetVI);
                                AppSecret = Torvoza.Kingshop.Commons.Common.Decode(AppSecret, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetKEY, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetVI);
                                SessionKey = Torvoza.Kingshop.Commons.Common.Decode(SessionKey, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetKEY, Torvoza.Kingshop.Commons.GlobalStaticVariable.SetVI);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetAlphaWaybillKey)", ex, sql.ToString());
                throw ex;
            }
        }


        public DataTable GetWaybillKS2Customer(string ksCustomer_ID, int platformID, string keyName)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    sql.AppendLine("SELECT A.*");
                    sql.AppendLine("FROM KS2_Customer A");
                    sql.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]= @Key ");
                    // First branch: the requested customer on the given platform whose option
                    // named by keyName is 'True' or '1'. Both the key and the platform arrive as
                    // parameters.
                    sql.AppendLine("WHERE A.PlatformID = @PlatformID AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1' ) AND A.KSCustomer_ID = @KSCustomer_ID");
                    sql.AppendLine("UNION ALL");
                    sql.AppendLine("SELECT TOP 1 A.*");
                    sql.AppendLine("FROM KS2_Customer A");
                    sql.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]= @Key");
                    // Second branch: one qualifying customer of the platform without an ID
                    // condition. That customer may be the same one the first branch already
                    // returned.
                    sql.AppendLine("WHERE A.PlatformID = @PlatformID AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') ");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        database.AddInParameter(dbCommand, "Key", DbType.AnsiString, keyName);
                        database.AddInParameter(dbCommand, "PlatformID", DbType.AnsiString, platformID);
                        DataTable dt = database.ExecuteDataSet(dbCommand).Tables[0];
                        // The caller receives all union rows, and must decide itself which row to
                        // use.
                        return dt;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetWaybillSessionKey)", ex, sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取连接信息
        /// </summary>
        public DataRow GetApiInfo(string ksCustomer_ID)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // For AppKey, AppSecret and SessionKey, ISNULL takes the linked
                    // ThirdPlatformManagement value when it is non-null and falls back to the
                    // customer's own value otherwise. The same rule applies to the expiry times
                    // and RefreshKey.
                    sql.AppendLine("SELECT a.PlatformID, a.SellerNo, ISNULL(C.AppKey,a.AppKey) AppKey,ISNULL(C.AppSecret,a.AppSecret) AppSecret,ISNULL(C.SessionKey,a.SessionKey) AS SessionKey, ISNULL(a.DeliveryType,'') AS DeliveryType");
                    sql.AppendLine("       , ISNULL(a.MarketID,'') AS MarketID ,ISNULL(a.RealUserId,'') RealUserId");
                    sql.AppendLine(" ,b.PlatformCode,c.AutoID,ISNULL(C.SessionKeyExpireTime,a.SessionKeyOverdue) SessionKeyExpireTime,ISNULL(C.RefreshKeyExpireTime,a.RefreshKeyOverdue) RefreshKeyExpireTime");
                    sql.AppendLine(",ISNULL(c.RefreshKey,a.RefreshKey) RefreshKey");
                    sql.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sql.AppendLine(" FROM KS2_Customer a");
                    sql.AppendLine(" LEFT JOIN KS2_Platform b ON a.PlatformID=b.ID");
                    sql.AppendLine(" LEFT JOIN ThirdPlatformManagement C ON A.ThirdPlatformManagementAutoID=C.AutoID");
                    sql.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                    using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataTable dt = database.ExecuteDataSet(dbCommand).Tables[0];
                        // Returns the first matching row, or null when the ID is unknown. There is
                        // no Status filter, so frozen customers are returned too.
                        if (dt.Rows.Count > 0)
                        {
                            return dt.Rows[0];
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetApiInfo)", ex, sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 刷新第三方公共授权表的TOKEN
        /// </summary>
        public int RefreshTokenByThirdPlatform(string KS_CustomerID, DataTable dtTokeninfo)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    String SessionKey = "";
                    String SessionKeyExpireTime = "";
                    String RefreshKey = "";
                    String RefreshKeyExpireTime = "";
                    DataRow dr;
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "sessionkey");
                    if (dr != null)
                    {
                        SessionKey = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "access_expires_in");
                    if (dr != null)
                    {
                        SessionKeyExpireTime = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "refresh_token");
                    if (dr != null)
                    {
                        RefreshKey = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    dr = Tool.FirstRow(dtTokeninfo, a => CommonExtend.ConvertService.ConvertToString(a["Code"]) == "refresh_expires_in");
                    if (dr != null)
                    {
                        RefreshKeyExpireTime = CommonExtend.ConvertService.ConvertToString(dr["Data"]).Trim();
                    }
                    if (!string.IsNullOrEmpty(SessionKey + SessionKeyExpireTime + RefreshKey + RefreshKeyExpireTime))
                    {
                        sql.Clear();
                        // This is the UPDATE-with-JOIN form. It writes to ThirdPlatformManagement,
                        // aliased A, not to KS2_Customer. Its column names for the expiry times
                        // also differ from the ones RefreshToken updates.
                        sql.AppendLine("UPDATE A SET");
                        if (!string.IsNullOrEmpty(SessionKey))
                        {
                            sql.AppendLine(" A.SessionKey=@SessionKey,");
                        }
                        if (!string.IsNullOrEmpty(SessionKeyExpireTime))
                        {
                            sql.AppendLine(" A.SessionKeyExpireTime=@Access_Expires_In,");
                        }
                        if (!string.IsNullOrEmpty(RefreshKey))
                        {
                            sql.AppendLine(" A.RefreshKey=@Refresh_Token,");
                        }
                        if (!string.IsNullOrEmpty(RefreshKeyExpireTime))
                        {
                            sql.AppendLine(" A.RefreshKeyExpireTime=@Refresh_Expires_In,");
                        }
                        // Performs the same two-step trim as RefreshToken, which removes the comma
                        // after the last SET item so that FROM follows directly.
                        sql = sql.Remove(sql.Length - 2, 1);
                        sql = sql.Remove(sql.Length - 2, 1);
                        sql.AppendLine(" FROM ThirdPlatformManagement A ");
                        // The INNER JOIN follows the customer's ThirdPlatformManagementAutoID. A
                        // customer without a linked row updates nothing, and the method returns 0.
                        sql.AppendLine(" INNER JOIN KS2_Customer B ON A.AutoID = B.ThirdPlatformManagementAutoID ");
                        sql.AppendLine(" Where 1=1");
                        sql.AppendLine(" AND B.KSCustomer_ID = @KSCustomer_ID");
                        using (DbCommand dbCommand = database.GetSqlStringCommand(sql.ToString()))
                        {
                            dbCommand.Connection = dbConnection;
                            database.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, KS_CustomerID);
                            if (!string.IsNullOrEmpty(SessionKey))
                            {
                                database.AddInParameter(dbCommand, "SessionKey", DbType.AnsiString, SessionKey);
                            }
                            if (!string.IsNullOrEmpty(SessionKeyExpireTime))
                            {
                                database.AddInParameter(dbCommand, "Access_Expires_In", DbType.DateTime, SessionKeyExpireTime);
                            }
                            if (!string.IsNullOrEmpty(RefreshKey))
                            {
                                database.AddInParameter(dbCommand, "Refresh_Token", DbType.AnsiString, RefreshKey);
                            }
                            if (!string.IsNullOrEmpty(RefreshKeyExpireTime))
                            {
                                database.AddInParameter(dbCommand, "Refresh_Expires_In", DbType.DateTime, RefreshKeyExpireTime);
                            }
                            // Returns how many ThirdPlatformManagement rows were updated, which is
                            // normally 0 or 1 for one customer.
                            return dbCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(RefreshTokenByThirdPlatform)", ex, sql.ToString());
                throw ex;
            }
            return 0;
        }

        /// <summary>
        /// 获取所有需自动下载商品的客户档案
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoDownloadOnlineGoods()
        {
            Database database = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            StringBuilder sql = new StringBuilder();
            List<KSCustomerEx> ks2CustomerEx = new List<KSCustomerEx>();
            try
            {
                using (DbConnection dbConnection = database.CreateConnection())
                {
                    dbConnection.Open();
                    sql.Length = 0;
                    // Only the goods-download timestamp is appended. The order, stock and
                    // option-flag columns are absent from this result.
                    var pairs = new Dictionary<string, string> {
                        { "LastAutoDownLoadGoodsTime", LastAutoDownLoadGoodsTime },
                    };
                    sql.AppendLine(GetKS2_CustomerBaseSql(pairs));
                    sql.AppendLine(" WHERE ISNULL(A.Status,0)<>1 AND EXISTS(SELECT 1");
                    sql.AppendLine("               FROM KS2_Options CA");
                    sql.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    // Customers qualify when not frozen and their 'KS2_IsAutoDownLoadOnlineGoods'
                    // option is 'TRUE' in any letter case or '1'.
                    sql.AppendLine("               AND CA.[Key] = 'KS2_IsAutoDownLoadOnlineGoods'");
                    sql.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.[Data] = '1')");
                    sql.AppendLine("             )");
                    sql.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (dbCommand = database.GetSqlStringCommand(sql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        using (IDataReader rd = database.ExecuteReader(dbCommand))
                        {
                            while (rd.Read())
                            {
                                KSCustomerEx item = new KSCustomerEx(rd);
                                ks2CustomerEx.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetKS2CustomerForAutoDownloadOnlineGoods)", ex, sql.ToString());
                throw ex;
            }
            return ks2CustomerEx;
        }
    }
}
