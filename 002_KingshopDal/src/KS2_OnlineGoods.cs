using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DatabaseExtend;
using Kingshop.Entity;
using Kingshop.Dal;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Dal
{
    /// <summary>
    /// Instance methods keep no fields of their own, so any instance can be used for any call. Each
    /// temp table is uploaded and read within a single call on that call's connection. The two
    /// static members are process-wide caches of schema checks that shape the template tables and
    /// the insert lists.
    /// </summary>
    public class KS2_OnlineGoods
    {
        /// <summary>
        /// 判断货品属性是否存在
        /// </summary>
        private static string _isHaveProperties;
        /// <summary>
        /// 判断表KS2_OnlineGoods是否存在某字段
        /// </summary>
        private static Dictionary<string, bool> _OnlineGoodsExistColumn;

        /// <summary>
        /// 是否存在货品属性字段
        /// </summary>
        public static bool isHaveProperties
        {
            get
            {
                // An empty or whitespace string means the column has not been checked yet. Once
                // the value is set to "1" or "0", it is cached for the life of the process, so a
                // Properties column added to the database later is only seen after a restart.
                // Storing text rather than a bool is what lets the empty value mean "not checked".
                if (string.IsNullOrWhiteSpace(_isHaveProperties))
                    _isHaveProperties = Tool.ExistColumn("KS2_OnlineGoods", "Properties") ? "1" : "0";

                return ConvertService.ConvertToBool(_isHaveProperties);
            }
        }

        /// <summary>
        /// 判断表KS2_OnlineGoods是否存在某字段
        /// </summary>
        public static Dictionary<string, bool> OnlineGoodsExistColumn
        {
            get
            {
                // Built on first use and then kept for the process. Each entry costs one
                // Tool.ExistColumn check against KS2_OnlineGoods, eight in all, and later calls
                // reuse the stored answers without touching the database.
                if (_OnlineGoodsExistColumn == null)
                {
                    // Each key is the exact text placed into SQL column lists, while the name
                    // passed to ExistColumn is the bare column. For Long the key carries brackets,
                    // so code that compares keys with DataTable column names trims them first. An
                    // entry whose value is false leaves that column out of every generated list.
                    _OnlineGoodsExistColumn = new Dictionary<string, bool>() {
                          { "biddingNo",  Tool.ExistColumn("KS2_OnlineGoods", "biddingNo") },
                          { "biddingType",  Tool.ExistColumn("KS2_OnlineGoods", "biddingType") },
                          { "Goods_no",  Tool.ExistColumn("KS2_OnlineGoods", "Goods_no") },
                          { "ColorID", Tool.ExistColumn("KS2_OnlineGoods", "ColorID") },
                          { "[Long]", Tool.ExistColumn("KS2_OnlineGoods", "Long") },
                          { "Size", Tool.ExistColumn("KS2_OnlineGoods", "Size") },
                          { "WebStatus", Tool.ExistColumn("KS2_OnlineGoods", "WebStatus") },
                          { "WebEditStatus", Tool.ExistColumn("KS2_OnlineGoods", "WebEditStatus") },
                          
                    };
                }

                return _OnlineGoodsExistColumn;
            }
        }

        #region GetOnlineGoodsEmpty 获取空的货品网址表
        /// <summary>
        /// 获取空的货品网址表
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetOnlineGoodsEmpty()
        {
            // The returned table has the column layout that the save worker reads from its source
            // table, including SkuType and any optional columns the database has, but it holds no
            // rows.
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // This fixed list has to stay in step with the insert list in the private
                    // SaveOnlineGoods. WebOrderOccucyQuantity and WebActivityOccucyQuantity appear
                    // here but are not in that insert, so values set in them are not saved by it.
                    strSql.AppendLine("SELECT KSCustomer_ID, Barcode, WebGoods_No, WebGoods_Name, Heavy, WebGoodsNum");
                    strSql.AppendLine("    , WebBarcodeNum, WebQuantity, GoodsStatus, CanAutoOnSale, Price, ListTime, IsFenxiao,WebFreezeQty,IsGongxiao,WebOrderOccucyQuantity,WebActivityOccucyQuantity, LastSyncQuantity");
                    strSql.AppendLine("    , SkuType");

                    // Uses the cached database check. The save worker differs: it tests whether
                    // the incoming DataTable has a Properties column.
                    if (isHaveProperties)
                    {
                        strSql.AppendLine(",Properties");
                    }

                    // Only the database check applies here because there is no source table yet.
                    // Every optional column the table has is appended after a single comma; for
                    // example, with only Goods_no and Size present the added text is
                    // ",Goods_no,Size".
                    if (OnlineGoodsExistColumn.Count(s => s.Value) > 0)
                    {
                        strSql.Append(",");
                        strSql.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value).Select(s => s.Key)));
                    }

                    strSql.AppendLine(" FROM KS2_OnlineGoods WITH(NOLOCK)");
                    // 1 = 2 is never true, so the query returns the schema with zero rows.
                    // WITH(NOLOCK) keeps this schema-only read from waiting on locks held by
                    // writers.
                    strSql.AppendLine(" WHERE 1 = 2");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL built so far is logged with the exception, which shows the statement
                // that failed, and the exception is then thrown on to the caller.
                Log.SaveLog("KS2_OnlineGoods(GetOnlineGoodsEmpty)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetNumIdByBarcode 通过条码获取商品编号
        /// <summary>
        /// 通过条码获取商品编号
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="dtBarcode">条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {   
            // Each call creates its own Database object and connection. Nothing is shared between
            // calls except the static column caches.
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The caller's barcodes are uploaded as a temp table created through conn, so
                    // every statement below that reads it runs on this same open connection.
                    // dtBarcode must contain a Barcode column, because both the index and the
                    // EXISTS test use it.
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);

                    strSql.Length = 0;
                    // The index name is built from the temp table name, which keeps it distinct
                    // for each upload. A clustered index on Barcode lets the EXISTS probe below
                    // seek rather than scan the uploaded list.
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarcode + " ON [" + tbBarcode + "](Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    // DISTINCT collapses several SKUs of one web item into a single NumId. For
                    // example, barcodes B1 and B2 both listed under WebGoodsNum 100 give one row,
                    // 100.
                    strSql.AppendLine("SELECT DISTINCT A.WebGoodsNum AS NumId");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] CA WHERE A.Barcode = CA.Barcode)");
                    // Distribution rows are excluded. ISNULL makes a NULL IsFenxiao count as 0, so
                    // rows that were never flagged are included.
                    strSql.AppendLine(" AND ISNULL(A.IsFenxiao, 0) = 0");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // The customer id is passed as a parameter, while the temp table name is
                        // concatenated into the text because a table name cannot be a parameter.
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion


       

        #region GetFenxiaoNumIdByBarcode 通过条码获取商品分销编号
        /// <summary>
        /// 通过条码获取商品分销编号
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="dtBarcode">条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetFenxiaoNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Same upload-then-index sequence as GetNumIdByBarcode; the index must exist
                    // before the lookup runs on this connection.
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);

                    strSql.Length = 0;
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarcode + " ON [" + tbBarcode + "](Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT DISTINCT A.WebGoodsNum AS NumId");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] CA WHERE A.Barcode = CA.Barcode)");
                    // Only rows flagged exactly 1 are returned. A NULL IsFenxiao fails this test,
                    // whereas GetNumIdByBarcode treats NULL as 0, so no row is returned by both
                    // methods.
                    strSql.AppendLine(" AND A.IsFenxiao = 1");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetFenxiaoNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetWebBarcodeNumByBarcode 通过条码获取商品网址条码
        /// <summary>
        /// 通过条码获取商品网址条码
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="dtBarcode">条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetWebBarcodeNumByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);

                    strSql.Length = 0;
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarcode + " ON [" + tbBarcode + "](Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    // Returns the web SKU numbers of every matching row with no filter on
                    // IsFenxiao or GoodsStatus, so distribution rows and ordinary rows both
                    // appear.
                    strSql.AppendLine("SELECT DISTINCT A.WebBarcodeNum");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] CA WHERE A.Barcode = CA.Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetWebBarcodeNumByBarcode(string ksCustomer_ID, DataTable dtBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetWebGoodsNumByBarcode 通过条码获取商品网址编号
        /// <summary>
        /// 通过条码获取商品网址编号
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="dtBarcode">条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetWebGoodsNumByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The upload and index follow the same pattern as the other barcode lookups;
                    // the index name reuses the temp table name.
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    strSql.Length = 0;
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarcode + " ON [" + tbBarcode + "](Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    // The same lookup as GetNumIdByBarcode, but without the IsFenxiao filter, and
                    // the column keeps its stored name WebGoodsNum instead of NumId.
                    strSql.AppendLine("SELECT DISTINCT A.WebGoodsNum");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] CA WHERE A.Barcode = CA.Barcode)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetWebGoodsNumByBarcode(string ksCustomer_ID, DataTable dtBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region SaveOnlineGoodsByUpdateWebQuantityOption 保存网上货品(受更新网上库存选项限制)
        /// <summary>
        /// 保存网上货品(受更新网上库存选项限制)
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists">删除网上不存在的数据</param>
        /// <returns></returns>
        [Obsolete]
        public bool SaveOnlineGoodsByUpdateWebQuantityOption(string ksCustomer_ID, DataTable dtOnlineGoods, bool isRemoveNotExists)
        {
            // Differs from the public SaveOnlineGoods only in how the temp table is prepared
            // before the shared private worker runs. Here LastSyncQuantity is left exactly as the
            // caller sent it, and stock may be taken from the stored rows.
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    #region 判断保留线上实物库存
                    //获取设置 更新网上库存时保留线上实物库存
                    bool isRetainedOfflineInventory = ConvertService.ConvertToBool(new KS2_Options().GetOptions(ksCustomer_ID, EOptionsKey.UpdateWebRetainedOfflineInventory));
                    //将临时表里的线上库存改为修改前的值
                    if (isRetainedOfflineInventory)
                    {
                        strSql.Length = 0;
                        // Runs only when the customer's option is on. Rows already stored, matched
                        // on customer, WebGoodsNum and WebBarcodeNum, get their stored WebQuantity
                        // back; new rows keep the incoming value. For example, stored 5 and
                        // incoming 9 saves 5, while an unseen SKU sent with 9 is saved as 9.
                        strSql.AppendLine("UPDATE A SET A.WebQuantity = B.WebQuantity");
                        strSql.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                        strSql.AppendLine(" INNER JOIN KS2_OnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                        strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                        using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                    }
                    #endregion
                    

                    
                    // Runs on the same connection, so the worker reads the adjusted temp table.
                    // The worker's transaction starts only inside the worker, so the stock
                    // adjustment above is not part of it.
                    SaveOnlineGoods(db, conn, strSql, ksCustomer_ID, dtOnlineGoods, isRemoveNotExists, tbOnLineGoods);
                    // Failures are thrown rather than reported, so this method returns true or
                    // throws and never returns false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion


        #region SaveOnlineGoods 保存网上货品
        /// <summary>
        /// 保存网上货品(最后同步数量沿用已保存的值,新货品为-1)
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists">删除网上不存在的数据</param>
        /// <returns></returns>
        public bool SaveOnlineGoods(string ksCustomer_ID, DataTable dtOnlineGoods, bool isRemoveNotExists)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    //临时表的最后同步数量先置为-1,再取已保存的最后同步数量
                    strSql.Length = 0;
                    // Example: an incoming SKU already stored with LastSyncQuantity 7 ends up with
                    // 7, while a SKU not yet stored keeps -1. The worker copies this column
                    // straight into KS2_OnlineGoods, so whatever the temp table holds here is what
                    // gets saved.
                    strSql.AppendLine("UPDATE [" + tbOnLineGoods + "] SET LastSyncQuantity = -1; ");
                    strSql.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    strSql.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                    strSql.AppendLine(" INNER JOIN KS2_OnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }

                    // tbOnLineGoods and dtOnlineGoods describe the same rows. The worker reads
                    // column presence from the DataTable but reads all data values from the temp
                    // table.
                    SaveOnlineGoods(db, conn, strSql, ksCustomer_ID, dtOnlineGoods, isRemoveNotExists, tbOnLineGoods);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region SaveOnlineGoods 保存网上货品
        /// <summary>
        /// 保存网上货品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists">删除网上不存在的数据</param>
        /// <param name="tbOnLineGoods">货品临时表</param>
        /// <returns></returns>
        private static void SaveOnlineGoods(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID,
            DataTable dtOnlineGoods, bool isRemoveNotExists, string tbOnLineGoods)
        {
            // Unlike the static property, this local tests the incoming DataTable, and it hides
            // that property inside this method. Properties is copied only when the source table
            // has that column.
            bool isHaveProperties = dtOnlineGoods.Columns.Contains("Properties");

            // Only the name is reserved here. The table itself is created later by the SELECT INTO
            // that numbers duplicate rows.
            string tbOnLineGoodsRowNum = DatabaseService.NewTempTableName();

            // Stays 0 when the customer row is missing. With 0, both platform-specific branches
            // below fall through to the general behaviour.
            int platformID = 0;

            sb.Clear();
            // Reads the customer's PlatformID once. It decides whether the partial delete also
            // matches WebBarcodeNum and whether stored statuses are reset.
            sb.AppendLine("SELECT A.PlatformID");
            sb.AppendLine("FROM KS2_Customer A");
            sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                DataSet ds =db.ExecuteDataSet(dbCmd);

                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    platformID = ConvertService.ConvertToInt(dr["PlatformID"]);
                }
            }

            // Step stock is processed only when the incoming table has a multiTimeStocksData
            // column. Each non-empty value there holds a JSON list of time steps for one SKU.
            if (dtOnlineGoods.Columns.Contains("multiTimeStocksData"))
            {
                #region 阶梯库存
                
                            // Rows with an empty or whitespace JSON value are skipped. The query
                            // is lazy, so it is enumerated again by Count() and again by the
                            // foreach below.
                            var dtJsonTimeStocks = dtOnlineGoods.AsEnumerable().Where(a => !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(a["multiTimeStocksData"])));

                if (dtJsonTimeStocks != null && dtJsonTimeStocks.Count() > 0)
                {
                    // Flattened result with one row per time step, keyed by customer, Barcode,
                    // WebGoodsNum, WebBarcodeNum and TimeEffect. LastSyncStepStockQuantity and
                    // StepStockQuantity stay empty here because the insert below supplies them.
                    DataTable dtResult = new DataTable();
                    dtResult.Columns.Add("KSCustomer_ID");
                    dtResult.Columns.Add("Barcode");
                    dtResult.Columns.Add("WebGoodsNum");
                    dtResult.Columns.Add("WebBarcodeNum");
                    dtResult.Columns.Add("TimeEffect", typeof(decimal));
                    dtResult.Columns.Add("TimeDesc");
                    dtResult.Columns.Add("WebStepStockQuantity", typeof(int));
                    dtResult.Columns.Add("LastSyncStepStockQuantity", typeof(int));
                    dtResult.Columns.Add("StepStockQuantity", typeof(int));
                    foreach (var dr in dtJsonTimeStocks)
                    {
                        #region dr -> dtResult
                        string v_KSCustomer_ID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);
                        string v_Barcode = ConvertService.ConvertToString(dr["Barcode"]);
                            string v_WebGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                        string v_WebBarcodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);

                        // Each JSON entry must provide TimeEffect, TimeDesc and StepStockQuantity,
                        // since indexing a missing DataTable column throws. For example, a value
                        // with two entries, TimeEffect 1 and 3, adds two rows that share the
                        // parent's four key columns; StepStockQuantity is stored as
                        // WebStepStockQuantity.
                        DataTable dtJsonTemp = UstomConvert.JsonToDataTable(ConvertService.ConvertToString(dr["multiTimeStocksData"]), "");
                        foreach (DataRow drJsonTemp in dtJsonTemp.Rows)
                        {
                            var newRow = dtResult.NewRow();
                            newRow["KSCustomer_ID"] = v_KSCustomer_ID;
                            newRow["Barcode"] = v_Barcode;
                            newRow["WebGoodsNum"] = v_WebGoodsNum;
                            newRow["WebBarcodeNum"] = v_WebBarcodeNum;
                            newRow["TimeEffect"] = ConvertService.ConvertToDecimal(drJsonTemp["TimeEffect"]);
                            newRow["TimeDesc"] = ConvertService.ConvertToString(drJsonTemp["TimeDesc"]);
                            newRow["WebStepStockQuantity"] = ConvertService.ConvertToInt(drJsonTemp["StepStockQuantity"]);
                            dtResult.Rows.Add(newRow);
                        }
                        #endregion
                    }

                    if (dtResult != null && dtResult.Rows.Count > 0)
                    {
                        // The flattened steps go into a second temp table on the same connection
                        // so they can be joined with the stored steps.
                        string tbOnLineGoodsTimeStocks = DatabaseService.DataTableToSqlTmpTable(db, conn, dtResult);

                        #region SkuType
                        // Copies SkuType from the incoming temp table onto matching stored goods
                        // rows. Because it sits in the same batch as the step SQL, it runs only
                        // when at least one step row was produced.
                        sb.Clear();
                        sb.AppendLine("UPDATE a SET a.SkuType = b.SkuType ");
                        sb.AppendLine("     FROM KS2_OnlineGoods a ");
                        sb.AppendLine("        INNER JOIN " + tbOnLineGoods + " b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum");
                        sb.AppendLine("");
                        #endregion

                        #region TimeStocksData
                        // Existing steps matched on all five key columns get the new description
                        // and web quantity. Their LastSyncStepStockQuantity and StepStockQuantity
                        // are left unchanged.
                        sb.AppendLine("UPDATE a SET TimeDesc = b.TimeDesc, WebStepStockQuantity = b.WebStepStockQuantity ");
                        sb.AppendLine(" FROM KS2_OnlineGoodsTimeStocks a");
                        sb.AppendLine("    INNER JOIN " + tbOnLineGoodsTimeStocks + " b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.Barcode = b.Barcode AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect ");

                        sb.AppendLine("");
                            // Steps not yet stored are inserted with LastSyncStepStockQuantity -1
                            // and StepStockQuantity equal to the web quantity. For example, a new
                            // step with web quantity 20 is stored with 20 and -1.
                            sb.AppendLine("INSERT INTO KS2_OnlineGoodsTimeStocks ( KSCustomer_ID, Barcode, WebGoodsNum, WebBarcodeNum ");
                        sb.AppendLine("                            , TimeEffect, TimeDesc, WebStepStockQuantity");
                        sb.AppendLine("                            , LastSyncStepStockQuantity, StepStockQuantity");
                        sb.AppendLine("                            ) ");

                        sb.AppendLine("SELECT a.KSCustomer_ID, a.Barcode, a.WebGoodsNum, a.WebBarcodeNum ");
                        sb.AppendLine("     , a.TimeEffect, a.TimeDesc, a.WebStepStockQuantity  ");
                        sb.AppendLine("     , -1 LastSyncStepStockQuantity, a.WebStepStockQuantity StepStockQuantity "); 
                        sb.AppendLine("    FROM " + tbOnLineGoodsTimeStocks + " a");
                        sb.AppendLine(" WHERE 1=1  ");
                        sb.AppendLine("    AND NOT EXISTS (SELECT 1 FROM KS2_OnlineGoodsTimeStocks b WHERE a.KSCustomer_ID = b.KSCustomer_ID AND a.Barcode = b.Barcode AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect) ");

                        // The batch runs on conn outside the transaction that begins below, so
                        // step changes remain even if a later part of the save fails. Stored steps
                        // absent from the JSON are neither deleted nor changed.
                        using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.ExecuteNonQuery(dbCmd);
                        }
                        #endregion
                    }
                }
                #endregion
            }

            // From here until Commit, every statement on KS2_OnlineGoods and on the temp tables is
            // tied to tran. This makes the deletions and the reinsertion commit as one unit.
            DbTransaction tran = conn.BeginTransaction();

            // Full refresh: all of this customer's rows are removed, and only what the incoming
            // table holds is written back.
            if (isRemoveNotExists)
            {
                #region 删除网上不存在的数据
                sb.Length = 0;
                sb.AppendLine("DELETE [KS2_OnlineGoods]");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbCmd.Transaction = tran;
                    dbCmd.ExecuteNonQuery();
                }
                #endregion
            }
            else
            {
                #region 删除网上不存在的数据
                // Partial refresh: only stored rows that also appear in the upload are removed, to
                // be replaced by the insert below. The customer's other SKUs are left as they are.
                sb.Length = 0;
                sb.AppendLine("DELETE [KS2_OnlineGoods]");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] CA");
                sb.AppendLine("              WHERE CA.KSCustomer_ID = [KS2_OnlineGoods].KSCustomer_ID");
                sb.AppendLine("              AND WebGoodsNum = [KS2_OnlineGoods].WebGoodsNum");
                // For platform 36 the match uses WebGoodsNum alone, so every stored SKU of an
                // uploaded item is removed. For example, with stored item 100 having SKUs a and b
                // and an upload holding only 100/a, platform 36 removes both rows, while other
                // platforms remove only a.
                if (platformID != 36)
                {
                    sb.AppendLine("              AND WebBarcodeNum = [KS2_OnlineGoods].WebBarcodeNum");
                }
                sb.AppendLine(")");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.Transaction = tran;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbCmd.ExecuteNonQuery();
                }

                #region 更新货品状态
                sb.Length = 0;
                // For platform 38 only, all of this customer's remaining stored rows are set to
                // 'instock' before reinsertion; the rows inserted next carry the incoming status
                // instead. The join back to KS2_Customer repeats the platform test inside the SQL.
                if (platformID == 38)
                {
                    sb.AppendLine("UPDATE A SET A.GoodsStatus = 'instock' ");
                    sb.AppendLine(" FROM [KS2_OnlineGoods] A ");
                    sb.AppendLine(" INNER JOIN [KS2_Customer] B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("     AND B.PlatformID = 38");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.Transaction = tran;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                }
                #endregion

                #endregion
            }

            #region 删除下架的货品
            sb.Length = 0;
            // 'delete' rows are removed from the temp table only after the deletes above, so the
            // stored rows they matched are already gone and are not written back. WHERE 2=2 is
            // always true and only anchors the AND.
            sb.AppendLine("DELETE [" + tbOnLineGoods + "]");
            sb.AppendLine("WHERE 2=2");
            sb.AppendLine(" AND GoodsStatus = 'delete' ");

            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.Transaction = tran;
                dbCmd.ExecuteNonQuery();
            }
            #endregion

            #region 以货品为最小单位更新库存

                sb.Length = 0;
                // SELECT INTO creates tbOnLineGoodsRowNum from the upload. Its column list must
                // match the INSERT list and the SELECT list below, column for column.
                sb.AppendLine("SELECT KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
                 sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                sb.AppendLine("       ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");
                sb.AppendLine("       , SkuType");

                if (isHaveProperties)
                {
                    sb.AppendLine(",Properties");
                }
                    
                // Optional columns go in only if they exist in the database and also in the source
                // table, where "[Long]" is the plain column Long. The SELECT INTO, the INSERT list
                // and the SELECT list must apply the same filter so their columns line up.
                if (OnlineGoodsExistColumn.Count(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))) > 0)
                {
                    sb.Append(",");
                    sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))).Select(s => s.Key)));
                }

                // Duplicates of customer, WebGoodsNum and WebBarcodeNum are numbered from 1.
                // Because the ORDER BY column is constant within a partition, the server chooses
                // which duplicate gets number 1.
                sb.AppendLine("       ,ROW_NUMBER() OVER(PARTITION BY KSCustomer_ID,WebGoodsNum,WebBarcodeNum ORDER BY KSCustomer_ID) RowNum");
            sb.AppendLine("  INTO [" + tbOnLineGoodsRowNum + "]");
                sb.AppendLine("  FROM [" + tbOnLineGoods + "]");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.Transaction = tran;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbCmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // Properties and the optional columns use the same tests here as in the SELECT
                // INTO, which keeps the insert list aligned with the numbered copy.
                sb.AppendLine("INSERT INTO [KS2_OnlineGoods](KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                sb.AppendLine("                            ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");
                sb.AppendLine("                            , SkuType");
                if (isHaveProperties)
                {
                    sb.AppendLine(",Properties");
                }
                if (OnlineGoodsExistColumn.Count(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))) > 0)
                {
                    sb.Append(",");
                    sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))).Select(s => s.Key)));
                }
                sb.AppendLine("                            )");
                sb.AppendLine("SELECT KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
                sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                sb.AppendLine("       ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");
                sb.AppendLine("       , SkuType");
                if (isHaveProperties)
                {
                    sb.AppendLine(",Properties");
                }
                if (OnlineGoodsExistColumn.Count(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))) > 0)
                {
                    sb.Append(",");
                    sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value && dtOnlineGoods.Columns.Contains(s.Key.Trim('[', ']'))).Select(s => s.Key)));
                }
                sb.AppendLine("  FROM [" + tbOnLineGoodsRowNum + "]");
                // RowNum = 1 keeps exactly one row per key. For example, three uploaded rows for
                // 100/a become one stored row.
                sb.AppendLine(" WHERE RowNum = 1");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.Transaction = tran;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    db.ExecuteNonQuery(dbCmd);
                }
            #endregion


            // Commit ends the transaction. The relation cleanup below runs afterward on plain
            // commands, so if it fails the goods stay saved, but the error still reaches the
            // public caller.
            tran.Commit();

            #region 删除网上已不存在的货品关联
                string tbWebBarcodeNum = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Takes a snapshot of this customer's relations that no longer have a goods row
                // with the same WebGoodsNum and WebBarcodeNum. Only customers on the TaoBao
                // platform are included.
                sb.AppendLine("SELECT A.KSCustomer_ID, A.WebGoodsNum, A.WebBarcodeNum, A.SkuOuterID, A.Barcode ");
                sb.AppendLine("INTO [" + tbWebBarcodeNum + "] ");
                sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A ");
                sb.AppendLine("INNER JOIN [KS2_Customer] B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                // The enum value is written into the SQL text as a number, while the customer id
                // remains a parameter.
                sb.AppendLine("WHERE B.PlatformID = " + (int)EPlatform.TaoBao + " AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("      AND NOT EXISTS (SELECT 1 ");
                sb.AppendLine("                      FROM [KS2_OnlineGoods] CA");
                sb.AppendLine("                      WHERE CA.KSCustomer_ID = A.KSCustomer_ID AND CA.WebGoodsNum = A.WebGoodsNum ");
                sb.AppendLine("                            AND CA.WebBarcodeNum = A.WebBarcodeNum) ");
                // Item-level relations are kept. For example, a relation 100/100, or 100 with an
                // empty WebBarcodeNum, survives even with no matching goods row, whereas 100/a is
                // collected once goods row 100/a is gone.
                sb.AppendLine("      AND NOT (A.WebGoodsNum = A.WebBarcodeNum OR ISNULL(A.WebBarcodeNum, '') = ''); ");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    db.ExecuteNonQuery(dbCmd);
                }

                sb.Length = 0;
                // Deletes exactly the relations in the snapshot by joining on it. The snapshot
                // table is kept so the log writer below can list what was removed.
                sb.AppendLine("DELETE A");
                sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A");
                sb.AppendLine("INNER JOIN [" + tbWebBarcodeNum + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum");
                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.ExecuteNonQuery();
                }

                // The delete log is skipped when KS2_Commons.IsVersion30 returns true. The empty
                // customer id passed here makes the log writer take the id from the first deleted
                // row.
                if (!KS2_Commons.IsVersion30())
                {
                    WriteDeleteGoodsRelateLogDetail(db, conn, sb, string.Empty, "自动同步库存", "下载后删除货品", tbWebBarcodeNum);
                }
            #endregion
        }
        #endregion

         /// <summary>
        /// 插入删除的现有销售货品日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="module"></param>
        /// <param name="action"></param>
        /// <param name="tbDeleteData"></param>
        public static  void WriteDeleteGoodsRelateLogDetail(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID,
            string module, string action, string tbDeleteData)
        {
            // Any error inside is logged and swallowed rather than rethrown, so a failure to write
            // the log never fails the save that called it.
            try
            {
                sb.Clear();
                // One batch returns three result sets: the deleted relations, then empty LogData
                // and LogDataDetail tables used only as templates for rows with the right columns.
                // WHERE 1 = 1 keeps every row of the snapshot.
                sb.AppendLine("SELECT * FROM [" + tbDeleteData + "] WHERE 1 = 1");
                sb.AppendLine("SELECT * FROM LogData WHERE 1 = 2");
                sb.AppendLine("SELECT * FROM LogDataDetail WHERE 1 = 2");

                DataSet ds = new DataSet();
                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    ds = db.ExecuteDataSet(dbCmd);
                }

                // Nothing is logged when no relation was deleted. Tables[1] and Tables[2] are
                // reached only once the first set has rows.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    var delDt = ds.Tables[0];
                    var dt = ds.Tables[1];
                    var dt2 = ds.Tables[2];
                    // When no id is passed, the first deleted row supplies it. The rows share one
                    // customer because the snapshot query filtered on a single id.
                    if (string.IsNullOrWhiteSpace(ksCustomer_ID))
                    {
                        ksCustomer_ID = ConvertService.ConvertToString(delDt.Rows[0]["KSCustomer_ID"]);
                    }

                    // Each call writes one header row. Its BillNo carries the customer id, and its
                    // Module and Action come from the caller.
                    DataRow drLog = dt.NewRow();
                    drLog["LogTypeID"] = 0;
                    drLog["UserNo"] = "System";
                    drLog["FileName"] = "Kingshop.Dal.dll";
                    drLog["Source"] = "ObraZo";
                    drLog["Module"] = module;
                    drLog["Action"] = action;
                    drLog["BillNo"] = ksCustomer_ID;
                    drLog["Version"] = CommonExtend.Utils.Version;
                    dt.Rows.Add(drLog);
                    foreach (DataRow delDr in delDt.Rows)
                    {

                        // Each deleted relation becomes one detail row whose OldValue lists its
                        // keys, for example
                        // WebGoodsNum:100,WebBarcodeNum:a,SkuOuterID:X1,Barcode:B1. The empty
                        // NewValue marks the removal.
                        var tmpOldValue = string.Format("WebGoodsNum:{0},WebBarcodeNum:{1},SkuOuterID:{2},Barcode:{3}", delDr["WebGoodsNum"], delDr["WebBarcodeNum"], delDr["SkuOuterID"], delDr["Barcode"]);

                        DataRow drLogDetail = dt2.NewRow();
                        drLogDetail["TableName"] = "KS2_OnlineGoodsRelate";
                        drLogDetail["BillNo"] = ksCustomer_ID;
                        drLogDetail["ItemName"] = "KS2_OnlineGoodsRelate";
                        drLogDetail["OldValue"] = tmpOldValue;
                        drLogDetail["NewValue"] = string.Empty;
                        dt2.Rows.Add(drLogDetail);
                    }

                    // The header and the details are passed on together. The header was added to
                    // its table only to give it the LogData columns.
                    KS2_Commons.WriteLogDetail(drLog, dt2);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoodsRelate(WriteDeleteGoodsRelateLogDetail)", ex, sb.ToString());
            }
        }

        #region UpdateWebQuantity 修改网上库存(线上库存不受更新网上库存选项限制)
        /// <summary>
        /// 修改网上库存
        /// </summary> 
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <returns></returns>
        public int UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            // Passing null skips the step-stock part of the full overload.
            return UpdateWebQuantity(ksCustomer_ID, dtOnlineGoods, null);
        }

        /// <summary>
        /// 修改网上库存
        /// </summary> 
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="dtTimeStocksResult">阶梯库存结果</param>
        /// <returns></returns>
         public int UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods, DataTable dtTimeStocksResult)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    #region 先修改阶梯库存的最后同步数量
                    // Stays empty when no step results are given, and in that case the step update
                    // is skipped entirely.
                    string tbOnLineGoodsTimeStocksResult = "";
                    if (dtTimeStocksResult != null && dtTimeStocksResult.Rows.Count > 0)
                    {
                        tbOnLineGoodsTimeStocksResult = DatabaseService.DataTableToSqlTmpTable(db, conn, dtTimeStocksResult);
                        // The index name is fixed rather than derived from the temp table. It
                        // covers the four columns the step update joins on.
                        using (DbCommand dbCmd = db.GetSqlStringCommand("CREATE NonClustered INDEX IX_TimeStocks ON " + tbOnLineGoodsTimeStocksResult + " (KSCustomer_ID, WebGoodsNum, WebBarcodeNum, TimeEffect)"))
                        {
                            dbCmd.Connection = conn;
                            dbCmd.ExecuteNonQuery();
                        }

                        strSql.Clear();
                        // Writes back the quantity last pushed for each time step. The match uses
                        // customer, WebGoodsNum, WebBarcodeNum and TimeEffect but not Barcode, so
                        // one result row updates every stored step that shares those four values.
                        strSql.AppendLine("UPDATE a");
                        strSql.AppendLine("     SET a.LastSyncStepStockQuantity = b.LastSyncStepStockQuantity");
                        strSql.AppendLine(" FROM KS2_OnlineGoodsTimeStocks a");
                        strSql.AppendLine("    INNER JOIN [" + tbOnLineGoodsTimeStocksResult + "] b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect");
                        strSql.AppendLine(" WHERE a.KSCustomer_ID = @KSCustomer_ID");
                        using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                    }
                    #endregion

                    // The goods upload is separate from the step upload. It must carry
                    // WebBarcodeNum, WebQuantity and LastSyncQuantity for the update below.
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);
                    strSql.Length = 0;
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_WebBarcodeNum ON [" + tbOnLineGoods + "](WebBarcodeNum)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    // Rows are matched on WebBarcodeNum only, within this customer, so every
                    // stored row with that SKU number is updated whatever its WebGoodsNum.
                    // WebQuantity and LastSyncQuantity are overwritten. The step update above has
                    // already run on its own, outside any transaction.
                    strSql.AppendLine("UPDATE A");
                    strSql.AppendLine(" SET A.WebQuantity = B.WebQuantity");
                    strSql.AppendLine("     , A.LastSyncQuantity = B.LastSyncQuantity");
                    // Platform 38 rows whose incoming LastSyncQuantity is NULL, 0 or negative
                    // become 'instock'. For example, 0 sets 'instock' while 5 keeps the stored
                    // status; other platforms always keep their status.
                    strSql.AppendLine("     , A.GoodsStatus = CASE WHEN C.PlatformID = 38 AND ISNULL(B.LastSyncQuantity,0) <= 0 THEN 'instock' ELSE A.GoodsStatus END ");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A");
                    strSql.AppendLine(" INNER JOIN [" + tbOnLineGoods + "] B ON A.WebBarcodeNum = B.WebBarcodeNum");
                    strSql.AppendLine(" INNER JOIN KS2_Customer C ON A.KSCustomer_ID = C.KSCustomer_ID");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        // The count of rows this update changed is returned to the caller.
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods))", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region UpdateMultiStoreWebQuantity 修改设置了多点库存的网上货品网上库存
        /// <summary>
        /// 修改网上库存
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <returns></returns>
        public int UpdateMultiStoreWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            

            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);
                    strSql.Length = 0;
                    // Index on the two join columns, named after the temp table so the name is
                    // distinct for each upload.
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tbOnLineGoods + " ON [" + tbOnLineGoods + "](WebBarcodeNum,OnlineArea_ID)");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("UPDATE A");
                    strSql.AppendLine(" SET A.WebQuantity = B.WebQuantity");
                    strSql.AppendLine("     , A.LastSyncQuantity = B.LastSyncQuantity");
                    strSql.AppendLine(" FROM KS2_MultiPointOnlineGoods A");
                    // The area id is part of the join, so an upload row updates only the matching
                    // SKU in that area. Unlike UpdateWebQuantity, GoodsStatus is not changed.
                    strSql.AppendLine(" INNER JOIN [" + tbOnLineGoods + "] B ON A.WebBarcodeNum = B.WebBarcodeNum AND A.OnlineArea_ID=B.OnlineArea_ID");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // CommandTimeout is measured in seconds, so this update may run up to 6000
                        // seconds. The other commands in this method keep the provider's default
                        // timeout.
                        dbCmd.CommandTimeout= 6000;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(UpdateMultiStoreWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods))", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetWebGoodsNumInStock 获取网店中已上架的网店编号
        /// <summary>
        /// 获取网店中已上架的网店编号
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtBarcode">条码数据</param>
        /// <returns></returns>
        public DataTable GetWebGoodsNumInStock(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    strSql.Length = 0;
                    //因为商品重复上架，描述含，B2C导入上架数量不一致，现改为对应网店编号库存之和
                    strSql.AppendLine("SELECT A.WebGoodsNum, SUM(ISNULL(WebQuantity,0)) WebQuantity, A.Barcode, A.WebGoods_Name, A.WebGoods_No");
                    strSql.AppendLine("FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    // The inner join to BarCode drops online rows whose barcode is missing from
                    // BarCode, and it supplies Goods_No for the exclusion test below.
                    strSql.AppendLine(" INNER JOIN BarCode B ON A.BarCode = B.BarCode");
                    strSql.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND A.GoodsStatus = 'instock'");
                    strSql.AppendLine(" AND A.CanAutoOnSale = 1");
                    // Alias B is reused for the temp table inside this subquery only; outside the
                    // subquery, B still refers to BarCode.
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode)");
                    // KS2_NoAutoStockGoods is checked for existence on every call. When it exists,
                    // goods whose Goods_No is listed there for this customer are dropped, using
                    // Goods_No from the outer BarCode join.
                    if (Tool.ExistsTable("KS2_NoAutoStockGoods"))
                    {
                        strSql.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_NoAutoStockGoods CA WHERE CA.Goods_No = B.Goods_No AND A.KSCustomer_ID=CA.KSCustomer_ID)");
                    }
                    // Grouping by web item and barcode sums stock over duplicate rows. For
                    // example, rows with 3 and NULL under item 100 and barcode B1 give one row
                    // with 3.
                    strSql.AppendLine("GROUP BY A.WebGoodsNum,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");


                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetWebGoodsNumByBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetWebBarCodeNumInStock 获取网店中已上架的网店商品条码
        /// <summary>
        /// 获取网店中已上架的网店编号
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtBarcode">条码数据</param>
        /// <returns></returns>
        public DataTable GetWebBarCodeNumInStock(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    strSql.Length = 0;
                    //因为商品重复上架，描述含，B2C导入上架数量不一致，现改为对应网店编号库存之和
                    strSql.AppendLine("SELECT A.WebGoodsNum, SUM(ISNULL(WebQuantity,0)) WebQuantity, A.Barcode, A.WebGoods_Name, A.WebGoods_No, A.WebBarCodeNum");
                    strSql.AppendLine("FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND A.GoodsStatus = 'instock'");
                    strSql.AppendLine(" AND A.CanAutoOnSale = 1");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode)");
                    strSql.AppendLine("GROUP BY A.WebGoodsNum,A.Barcode,A.WebGoods_Name,A.WebGoods_No,A.WebBarCodeNum");                   

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetWebGoodsNumByBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region UpdateGoodsStatus 更新货品在网店上的货品状态
        /// <summary>
        /// 更新货品在网店上的货品状态
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtBarcode">条码数据</param>
        /// <returns></returns>
        public int UpdateGoodsStatus(string ksCustomer_ID, DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    strSql.Length = 0;
                    // Every row of the customer that has one of the listed barcodes becomes
                    // 'onsale', across all web items and SKUs. The return value is the number of
                    // rows changed.
                    strSql.AppendLine("UPDATE A");
                    strSql.AppendLine(" SET A.GoodsStatus = 'onsale'");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A");
                    strSql.AppendLine(" INNER JOIN [" + tbBarcode + "] B ON A.Barcode = B.Barcode");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(UpdateGoodsStatus(string ksCustomer_ID, DataTable dtBarcode))", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetBarcodeAll 获取全部条码对应的信息
        /// <summary>
        /// 获取全部条码对应的信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetBarcodeAll()
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // Reads the whole BarCode table with no filter and no customer scope.
                    strSql.AppendLine("SELECT A.Goods_no");
                    strSql.AppendLine("    , A.ColorID");
                    strSql.AppendLine("    , A.Long");
                    strSql.AppendLine("    , A.Size");
                    strSql.AppendLine("    , A.BarCode");
                    strSql.AppendLine(" FROM BarCode A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE 1 = 1");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcodeAll()", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetBarcode 获取条码对应的信息
        /// <summary>
        /// 获取条码对应的信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public DataRow GetBarcode(string barcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.Goods_no");
                    strSql.AppendLine("    , A.ColorID");
                    strSql.AppendLine("    , A.Long");
                    strSql.AppendLine("    , A.Size");
                    strSql.AppendLine("    , A.BarCode");
                    strSql.AppendLine(" FROM BarCode A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.Barcode = @Barcode");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Barcode", DbType.AnsiString, barcode);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        // Returns the first row, or null when the barcode is unknown. The row
                        // remains attached to its DataTable after the connection closes.
                        return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcode(string barcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetBarcodeByGoodsNo 通过货品编号获取条码信息
        /// <summary>
        /// 通过货品编号获取条码信息
        /// </summary>
        /// <param name="goodsNo">货品编号</param>
        /// <returns></returns>
        public DataRow GetBarcodeByGoodsNo(string goodsNo)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // TOP(1) with ascending order returns the lowest barcode string for the goods
                    // number, for example B01 before B02. The method returns null when the goods
                    // number has no barcodes.
                    strSql.AppendLine("SELECT TOP(1) A.Goods_no");
                    strSql.AppendLine("    , A.ColorID");
                    strSql.AppendLine("    , A.Long");
                    strSql.AppendLine("    , A.Size");
                    strSql.AppendLine("    , A.BarCode");
                    strSql.AppendLine(" FROM BarCode A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.Goods_no = @Goods_no");
                    strSql.AppendLine(" ORDER BY A.BarCode ASC");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Goods_no", DbType.AnsiString, goodsNo);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcodeByGoodsNo(string goodsNo)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetBarcodeCorresponding 获取自定义条码对应的信息
        /// <summary>
        /// 获取自定义条码对应的信息
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <returns></returns>
        public DataTable GetBarcodeCorresponding(string ksCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.BarCode");
                    strSql.AppendLine("    , A.WebBarCodeNum");
                    strSql.AppendLine(" FROM KS2_BarCodeCorresponding A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    // Comparing with '' drops NULL and empty values on either side. Under SQL
                    // Server's trailing-space rules, a value made only of spaces also equals ''
                    // and is dropped.
                    strSql.AppendLine(" AND A.BarCode > ''");
                    strSql.AppendLine(" AND A.WebBarCodeNum > ''");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcodeCorresponding(string ksCustomer_ID)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetBarcodeCorresponding 获取自定义条码对应的信息
        /// <summary>
        /// 获取自定义条码对应的信息
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="webBarCodeNum">网店条码</param>
        /// <returns></returns>
        public DataRow GetBarcodeCorresponding(string ksCustomer_ID, string webBarCodeNum)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.BarCode");
                    strSql.AppendLine("    , A.WebBarCodeNum");
                    strSql.AppendLine(" FROM KS2_BarCodeCorresponding A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND A.WebBarCodeNum = @WebBarCodeNum");
                    // Only the barcode is checked for blanks, since WebBarCodeNum is matched
                    // exactly. When several mappings exist, the first row returned is used, in no
                    // set order.
                    strSql.AppendLine(" AND A.BarCode > ''");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "WebBarCodeNum", DbType.AnsiString, webBarCodeNum);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcodeCorresponding(string ksCustomer_ID, string webBarCodeNum)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetNoQuantityWebGoodsNum 获取网上库存为0的网店编号
        /// <summary>
        /// 获取网上库存为0的网店编号
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <returns></returns>
        public DataTable GetNoQuantityWebGoodsNum(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    strSql.Length = 0;
                    strSql.Length = 0;
                    // Finds uploaded items whose stored SKUs that are missing from the upload
                    // total zero stock. The EXISTS keeps items present in the upload, the NOT
                    // EXISTS keeps only stored SKUs the upload does not list, and the sum runs
                    // over those SKUs.
                    strSql.AppendLine("SELECT A.WebGoodsNum");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS(SELECT 1 ");
                    strSql.AppendLine("             FROM [" + tbOnLineGoods + "] B ");
                    strSql.AppendLine("             WHERE A.WebGoodsNum = B.WebGoodsNum");
                    strSql.AppendLine("            )");
                    strSql.AppendLine(" AND NOT EXISTS(SELECT 1 ");
                    strSql.AppendLine("             FROM [" + tbOnLineGoods + "] B ");
                    strSql.AppendLine("             WHERE A.WebGoodsNum = B.WebGoodsNum");
                    strSql.AppendLine("             AND A.WebBarcodeNum = B.WebBarcodeNum");
                    strSql.AppendLine("            )");
                    strSql.AppendLine(" GROUP BY A.WebGoodsNum");
                    // Example: item 100 is stored with SKU a at 0 and b at 5, and the upload holds
                    // 100/b. Only a is summed, giving 0, so 100 is returned. An item whose counted
                    // SKUs are all NULL sums to NULL and fails = 0.
                    strSql.AppendLine(" HAVING SUM(A.WebQuantity) = 0 ");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetNoQuantityWebGoodsNum)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 获取网上库存为0的网店编号
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <returns></returns>
        public DataTable GetNoQuantityWebGoodsNo(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    strSql.Length = 0;
                    strSql.Length = 0;
                    // The same SQL as GetNoQuantityWebGoodsNum, returning WebGoodsNum under the
                    // same column name. Its log entry also uses that method's label.
                    strSql.AppendLine("SELECT A.WebGoodsNum");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND EXISTS(SELECT 1 ");
                    strSql.AppendLine("             FROM [" + tbOnLineGoods + "] B ");
                    strSql.AppendLine("             WHERE A.WebGoodsNum = B.WebGoodsNum");
                    strSql.AppendLine("            )");
                    strSql.AppendLine(" AND NOT EXISTS(SELECT 1 ");
                    strSql.AppendLine("             FROM [" + tbOnLineGoods + "] B ");
                    strSql.AppendLine("             WHERE A.WebGoodsNum = B.WebGoodsNum");
                    strSql.AppendLine("             AND A.WebBarcodeNum = B.WebBarcodeNum");
                    strSql.AppendLine("            )");
                    strSql.AppendLine(" GROUP BY A.WebGoodsNum");
                    strSql.AppendLine(" HAVING SUM(A.WebQuantity) = 0 ");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetNoQuantityWebGoodsNum)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存AM商城上架商品到网店货品表
        /// </summary>
        /// <param name="KSCustomer_ID">客商ID</param>
        public void SaveAMGoods(string KSCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataTable dt = new DataTable();
            try
            {
                strSql.Length = 0;
                // Reads each on-sale product's goods number, name and price, plus three ';'-joined
                // lists built from the stock rows with FOR XML PATH. SUBSTRING from position 2
                // drops the leading separator, so ';R;B' becomes 'R;B', and it caps each list at
                // 4000 characters.
                strSql.AppendLine("SELECT A.ID,A.ProductID,b.Goods_no,b.Goods_name,salePrice");
                strSql.AppendLine(",substring((");
                strSql.AppendLine("select ';'+colorid from android_mall_product_stock ");
                strSql.AppendLine("where ProductID=A.ProductID");
                strSql.AppendLine("For XML PATH('')),2,4000) as colors");
                strSql.AppendLine(",substring((");
                strSql.AppendLine("select ';'+LONG from android_mall_product_stock ");
                strSql.AppendLine("where ProductID=A.ProductID");
                strSql.AppendLine("For XML PATH('')),2,4000) as longs");
                strSql.AppendLine(",substring((");
                strSql.AppendLine("select ';'+size from android_mall_product_stock ");
                strSql.AppendLine("where ProductID=A.ProductID");
                strSql.AppendLine("For XML PATH('')),2,4000) as sizes");
                strSql.AppendLine("FROM android_mall_on_sale A");
                strSql.AppendLine("INNER JOIN android_mall_product B ON A.ProductID=B.ID");
                // Products flagged IsDelete are skipped; a NULL flag counts as not deleted.
                strSql.AppendLine("WHERE ISNULL(B.IsDelete,0)=0");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dt = db.ExecuteDataSet(dbCmd).Tables[0];
                    }

                    // When nothing is on sale, the method returns before the delete, so the
                    // customer's existing rows are kept.
                    if (dt == null || dt.Rows.Count == 0) return;

                    //将颜色和尺码拆开
                    string tbAMConvert = AMGoodsConvertColorSize(dt, conn);

                    strSql.Length = 0;
                    // The delete and insert run as one batch on the same connection without an
                    // explicit transaction, replacing all of the customer's rows with the
                    // converted ones.
                    strSql.AppendLine("DELETE [KS2_OnlineGoods]");
                    strSql.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID");
                    strSql.AppendLine("INSERT INTO [KS2_OnlineGoods]( KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                    strSql.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    strSql.AppendLine("                            ,Price,ListTime");
                    strSql.AppendLine("                            )");
                    // ProductID becomes WebGoods_No and the on-sale ID becomes WebGoodsNum. The
                    // barcode serves as both Barcode and WebBarcodeNum; weight and stock are 0,
                    // status is 'onsale', CanAutoOnSale is 0, and ListTime is the server time.
                    // DISTINCT merges repeated SKU rows.
                    strSql.AppendLine("SELECT distinct @KSCustomer_ID,A.Barcode,A.ProductID,A.Goods_name,0,A.OnSaleID");
                    strSql.AppendLine("       ,A.Barcode,0,'onsale',0,A.salePrice,GetDate()");
                    strSql.AppendLine("FROM [" + tbAMConvert + "] A");
                    // SKUs whose barcode lookup found nothing carry an empty string and are
                    // skipped here.
                    strSql.AppendLine("WHERE isNull(a.BarCode,'')<>''");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // A null customer id is sent as an empty string.
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID ?? string.Empty);
                        dbCmd.ExecuteNonQuery();
                    }

                }

            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveAMGoods)", ex, strSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// AM商城上架商品颜色尺码合并的拆分
        /// </summary>
        /// <param name="dtAM">AM商城上架商品信息</param>
        /// <returns></returns>
        private string AMGoodsConvertColorSize(DataTable dtAM, DbConnection conn)
        {
            string tbAMTemp = string.Empty;
            try
            {
                // Creates the empty staging table on conn and returns a DataTable with its
                // columns. The table name comes back through tbAMTemp.
                DataTable dtTemp = GetAMGoodsTemp(out tbAMTemp, conn);

                foreach (DataRow item in dtAM.Rows)
                {
                    string colors = item["colors"].ToString();
                    string longs = item["longs"].ToString();
                    string sizes = item["sizes"].ToString();
                    // Empty entries are removed by the split, so each array holds only the
                    // non-empty values in list order.
                    string[] colorIDs = colors.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] arrlongs = longs.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] arrSizes = sizes.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // The loop runs over sizes and takes the color and long at the same position.
                    // For example, 'R;B', '30;32' and 'M;L' give (R,30,M) and (B,32,L). A color or
                    // long list shorter than the size list throws IndexOutOfRangeException, which
                    // is logged and rethrown.
                    for (int i = 0; i < arrSizes.Length; i++)
                    {
                        DataRow newDr = dtTemp.NewRow();
                        newDr["OnSaleID"] = item["ID"];
                        newDr["ProductID"] = item["ProductID"];
                        newDr["Goods_no"] = item["Goods_no"];
                        newDr["Goods_name"] = item["Goods_name"];
                        newDr["salePrice"] = item["salePrice"];
                        newDr["ColorID"] = colorIDs[i];
                        newDr["Long"] = arrlongs[i];
                        newDr["Size"] = arrSizes[i];
                        // Each SKU makes one barcode query on its own connection. A combination
                        // with no match gets an empty barcode.
                        newDr["BarCode"] = GetTop1BarCode(item["Goods_no"].ToString(), colorIDs[i], arrlongs[i], arrSizes[i]);
                        dtTemp.Rows.Add(newDr);
                    }
                }

                // SqlBulkCopy needs the SqlConnection the staging table was created on, so any
                // other connection type fails the cast. The DataTable's columns come from that
                // same table, so they line up.
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)conn))
                {
                    bulkCopy.DestinationTableName = tbAMTemp;
                    bulkCopy.WriteToServer(dtTemp);
                }

                // The caller uses this table name in its insert, which runs on the same
                // connection.
                return tbAMTemp;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(AMGoodsConvertColorSize)", ex, "");
                throw ex;
            }
        }

        /// <summary>
        /// 新建AM商城上架商品信息临时表
        /// </summary>
        /// <param name="tbAMTemp">临时表名称</param>
        /// <returns></returns>
        private DataTable GetAMGoodsTemp(out string tbAMTemp, DbConnection conn)
        {
            // This Database object is used only to build the command; the command itself runs on
            // the caller's conn.
            Database db = DatabaseService.NewDatabase();
            tbAMTemp = DatabaseService.NewTempTableName();
            DataTable dt = new DataTable();
            try
            {
                StringBuilder strSql = new StringBuilder();
                // Fixed widths: color, long and size hold 10 characters and the barcode 40. Rows
                // bulk copied into this table must fit these widths.
                strSql.AppendLine("CREATE TABLE [" + tbAMTemp + "](");
                strSql.AppendLine("OnSaleID varchar(50),");
                strSql.AppendLine("ProductID varchar(50),");
                strSql.AppendLine("Goods_no varchar(50),");
                strSql.AppendLine("Goods_name varchar(200),");
                strSql.AppendLine("salePrice decimal(18,2),");
                strSql.AppendLine("ColorID varchar(10),");
                strSql.AppendLine("[Long] varchar(10),");
                strSql.AppendLine("Size varchar(10),");
                strSql.AppendLine("BarCode varchar(40)");
                strSql.AppendLine(")");
                // The trailing SELECT returns the new table's empty result set, and its schema
                // becomes the DataTable returned.
                strSql.AppendLine("SELECT * FROM " + tbAMTemp);

                using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    dbCmd.Connection = conn;
                    dt = db.ExecuteDataSet(dbCmd).Tables[0];
                }

                return dt;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetAMGoodsTemp)", ex, "");
                throw ex;
            }

        }

        /// <summary>
        /// 获取同货品编号和颜色尺码的条码
        /// </summary>
        /// <param name="Goods_No">货品编号</param>
        /// <param name="ColorID">颜色</param>
        /// <param name="Long">内长</param>
        /// <param name="Size"></param>
        /// <returns>条码</returns>
        private string GetTop1BarCode(string Goods_No, string ColorID, string Long, string Size)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                strSql.Length = 0;
                // TOP 1 without ORDER BY returns any one of the barcodes when several share the
                // same goods number, color, long and size.
                strSql.AppendLine("SELECT top 1 BarCode FROM BarCode");
                strSql.AppendLine("WHERE Goods_No=@Goods_No");
                strSql.AppendLine("AND ColorID=@ColorID");
                strSql.AppendLine("AND Long=@Long");
                strSql.AppendLine("AND Size=@Size");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Goods_No", DbType.AnsiString, Goods_No);
                        db.AddInParameter(dbCmd, "ColorID", DbType.AnsiString, ColorID);
                        db.AddInParameter(dbCmd, "Long", DbType.AnsiString, Long);
                        db.AddInParameter(dbCmd, "Size", DbType.AnsiString, Size);

                        object result = db.ExecuteScalar(dbCmd);
                        // No match, or a NULL barcode, gives an empty string rather than null, and
                        // the caller's insert later filters that out.
                        if (result == null || result == DBNull.Value) return "";

                        return result.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetTop1BarCode)", ex, "");
                throw ex;
            }
        }

        /// <summary>
        /// 根据客商ID获取上架货品列表
        /// </summary>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public DataTable GetOnLineGoods(string KSCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // Returns every stored row of the customer with six columns. Unlike most reads
                    // here, it has no NOLOCK hint, so it waits on locks held by writers.
                    strSql.AppendLine("SELECT A.Barcode");
                    strSql.AppendLine("    , A.WebBarcodeNum");
                    strSql.AppendLine("    , A.WebGoodsNum");
                    strSql.AppendLine("    , A.WebGoods_Name");
                    strSql.AppendLine("    , A.WebGoods_No");
                    strSql.AppendLine("    , A.KSCustomer_ID");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetOnLineGoods)", ex, strSql.ToString());
                throw ex;
            }
        }

        #region GetWebBarcodeNumByBarcode 通过条码获取商品网址条码
        /// <summary>
        /// 通过条码获取商品网址条码
        /// </summary>
        /// <param name="dtBarcode">条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetWebBarcodeNumByBarcode(DataTable dtBarcode)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    strSql.Length = 0;
                    // There is no customer parameter: the temp table must carry KSCustomer_ID and
                    // Barcode, and each row matches only its own customer, so one call can cover
                    // several customers. Only rows that are in stock and allowed to go on sale
                    // automatically are summed per web SKU.
                    strSql.AppendLine("SELECT A.WebBarcodeNum, A.WebGoodsNum,SUM(ISNULL(WebQuantity,0)) WebQuantity,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");
                    strSql.AppendLine("FROM KS2_OnlineGoods A");
                    strSql.AppendLine("WHERE GoodsStatus='instock' AND CanAutoOnSale=1");
                    strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode AND A.KSCustomer_ID=B.KSCustomer_ID   )");
                    strSql.AppendLine("GROUP BY A.WebBarcodeNum, A.WebGoodsNum,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetWebBarcodeNumByBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 通过条码获取商品网址条码
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public DataTable GetAllWebBarcodeNumByBarcode(DataTable dtBarcode,string KSCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // With a null table, no temp table is created and no barcode filter is added,
                    // so the result covers all of the customer's non-distribution SKUs.
                    string tbBarcode = "";
                    if(dtBarcode!=null)
                    {
                        tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.WebBarcodeNum,SUM(ISNULL(WebQuantity,0)) WebQuantity ");
                    strSql.AppendLine("FROM KS2_OnlineGoods A");
                    strSql.AppendLine("WHERE 2=2 AND ISNULL(A.IsFenxiao, 0) = 0 AND A.KSCustomer_ID = @KSCustomer_ID");
                    if(dtBarcode!=null)
                    {
                        strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode )");
                    }
                    // Stock is summed per web SKU across items. For example, SKU a stored under
                    // items 100 and 200 with 2 and 3 gives a with 5.
                    strSql.AppendLine("GROUP BY A.WebBarcodeNum");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // A null customer id is sent as an empty string, which matches only rows
                        // stored with an empty id.
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID ?? string.Empty);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetAllWebBarcodeNumByBarcode)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 通过网店条码获取货品条码
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="webBarcodeNum">网店条码</param>
        /// <returns>DataRow</returns>
        public DataRow GetBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarcodeNum)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // Returns DISTINCT pairs. When one web SKU maps to several barcodes, only the
                    // first row returned is used, in no set order.
                    strSql.AppendLine("SELECT DISTINCT A.WebBarcodeNum, A.Barcode");
                    strSql.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine(" AND A.WebBarcodeNum = @WebBarcodeNum");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "WebBarcodeNum", DbType.AnsiString, webBarcodeNum);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetBarcodeByWebBarcodeNum", ex, strSql.ToString());
                throw ex;
            }
        }
        #region GetAllBarcodeByWebBarcodeNum 通过网店条码获取对应的所有货品条码
        /// <summary>
        /// 通过网店条码获取对应的所有货品条码
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="webBarCodeNum">网店条码</param>
        /// <returns>DataTable</returns>
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum)
        {
            // Chains to the platform overload with platform 0, which selects the general filter.
            return GetAllBarcodeByWebBarcodeNum(ksCustomer_ID,webBarCodeNum,0);
        }

        /// <summary>
        /// 通过网店条码获取对应的所有货品条码
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="webBarCodeNum">网店条码</param>
        /// <param name="platformID">平台id</param>
        /// <returns>DataTable</returns>
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum,int platformID)
        {
            // Passes an empty web goods number. It affects only the TaoBao filter, which then
            // matches suite relations stored with an empty WebGoodsNum.
            return GetAllBarcodeByWebBarcodeNum(ksCustomer_ID, webBarCodeNum,string.Empty, platformID);
        }

        /// <summary>
        /// 通过网店条码获取对应的所有货品条码
        /// </summary>
        /// <param name="ksCustomer_ID">客户标识符</param>
        /// <param name="webBarCodeNum">网店条码</param>
        /// <param name="webGoodsNum">网店商品编号</param>
        /// <param name="platformID">平台id</param>
        /// <returns>DataTable</returns>
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum, string webGoodsNum, int platformID)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    strSql.Length = 0;
                    // First branch: plain goods relations, each standing for one unit of its own
                    // barcode at the relation's price, with an empty SuiteID. RelateBarcode
                    // repeats the barcode so both branches share one column layout.
                    strSql.AppendLine("SELECT A.KSCustomer_ID,A.Barcode, A.WebGoodsNum,A.WebBarcodeNum,A.Price,CAST(1 AS INT) AS Quantity, A.Barcode RelateBarcode, CAST('' AS VARCHAR(100)) SuiteID");
                    strSql.AppendLine(" FROM KS2_OnlineGoodsRelate A ");
                    strSql.AppendLine("WHERE A.RelateType = '货品' AND A.KSCustomer_ID = @KSCustomer_ID");
                    strSql.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum");
                    strSql.AppendLine("UNION ALL");
                    // Second branch: a suite relation's Barcode holds a suite id, and each suite
                    // member becomes a row with its own barcode, quantity and amount, while
                    // RelateBarcode keeps the suite id. LTRIM and RTRIM let a suite id stored with
                    // surrounding spaces still match.
                    strSql.AppendLine("SELECT A.KSCustomer_ID,C.Barcode, A.WebGoodsNum,A.WebBarcodeNum,C.Amount AS Price,C.Quantity, A.Barcode RelateBarcode, B.SuiteID");
                    strSql.AppendLine(" FROM KS2_OnlineGoodsRelate A ");
                    strSql.AppendLine(" INNER JOIN KS2_Suite B ON A.Barcode = LTRIM(RTRIM(B.SuiteID))");
                    strSql.AppendLine(" INNER JOIN KS2_SuiteGoods C ON B.SuiteID = C.SuiteID");
                    strSql.AppendLine("WHERE A.RelateType = '套餐' AND A.KSCustomer_ID = @KSCustomer_ID");

                    // The platform filter is appended after the second SELECT of the UNION ALL, so
                    // it narrows only the suite branch. The goods branch always matches on
                    // WebBarcodeNum.
                    if (platformID == (int)EPlatform.JD)
                    {
                        //京东的条码都是绑定在Barcode上面的
                        strSql.AppendLine("     AND A.Barcode = @WebBarcodeNum");
                    }
                    else if (platformID == (int)EPlatform.TaoBao)
                    {
                        //淘宝的条码都是绑定在网店商品数字编码上面的
                        strSql.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum AND A.WebGoodsNum = @WebGoodsNum");
                    }
                    else
                    {
                        strSql.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum");
                    }
                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // All three parameters are always added, even when the chosen filter does
                        // not use WebGoodsNum.
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "WebBarCodeNum", DbType.AnsiString, webBarCodeNum);
                        db.AddInParameter(dbCmd, "WebGoodsNum", DbType.AnsiString, webGoodsNum);

                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods.GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

         /// <summary>
        /// 获取空的货品网址表
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetMultiPointOnlineGoodsEmpty()
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Template for the multi-point save: the same fixed columns as
                    // GetOnlineGoodsEmpty plus OnlineArea_ID, without SkuType or the optional
                    // columns.
                    strSql.AppendLine("SELECT KSCustomer_ID, OnlineArea_ID, Barcode, WebGoods_No, WebGoods_Name, Heavy, WebGoodsNum");
                    strSql.AppendLine("    , WebBarcodeNum, WebQuantity, GoodsStatus, CanAutoOnSale, Price, ListTime, IsFenxiao,WebFreezeQty,IsGongxiao,WebOrderOccucyQuantity,WebActivityOccucyQuantity, LastSyncQuantity");

                    // This Properties test is the cached check on KS2_OnlineGoods, not a check of
                    // KS2_MultiPointOnlineGoods.
                    if (isHaveProperties)
                    {
                        strSql.AppendLine(",Properties");
                    }

                    strSql.AppendLine(" FROM KS2_MultiPointOnlineGoods WITH(NOLOCK)");
                    strSql.AppendLine(" WHERE 1 = 2");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(GetMultiPointOnlineGoodsEmpty)", ex, strSql.ToString());
                throw ex;
            }
        }

        #region SaveMultiPointOnlineGoods 保存网上货品(多点专用)
        /// <summary>
        /// 保存网上货品(多点专用)
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists">删除网上不存在的数据</param>
        /// <returns></returns>
        public bool SaveMultiPointOnlineGoods(string ksCustomer_ID, DataTable dtOnlineGoods,bool isRemoveNotExists)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    //临时表的最后同步数量先置为-1,再取已保存的最后同步数量
                    strSql.Length = 0;
                    // The same reset-to-minus-one-then-copy step as SaveOnlineGoods, but the match
                    // also includes OnlineArea_ID. So one SKU stored in two areas keeps two
                    // separate last-sync values.
                    strSql.AppendLine("UPDATE [" + tbOnLineGoods + "] SET LastSyncQuantity = -1; ");
                    strSql.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    strSql.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                    strSql.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.OnlineArea_ID = B.OnlineArea_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }

                    // The worker runs without a transaction, so each of its statements takes
                    // effect on its own.
                    SaveMultiPointOnlineGoods(db, conn, strSql, ksCustomer_ID, dtOnlineGoods, isRemoveNotExists,tbOnLineGoods);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveMultiPointOnlineGoods)", ex, strSql.ToString());
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 保存网上货品(多点专用)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists"></param>
        /// <param name="tbMultiPointOnlineGoods">货品临时表</param>
        /// <returns></returns>
        private void SaveMultiPointOnlineGoods(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID, DataTable dtOnlineGoods, bool isRemoveNotExists,string tbMultiPointOnlineGoods)
        {
            // As in the single-point worker, Properties is included only when the incoming table
            // has that column.
            bool isHaveProperties = dtOnlineGoods.Columns.Contains("Properties");

            string tbMultiPointOnlineGoodsRowNum = DatabaseService.NewTempTableName();

            if (isRemoveNotExists)
            {
                #region 删除网上不存在的数据
                // Full refresh per area: every stored row whose customer and area pair appears in
                // the upload is removed. For example, an upload for areas 1 and 2 clears those two
                // areas for that customer and leaves area 3 untouched.
                sb.Length = 0;
                sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND EXISTS (select 1 from [" + tbMultiPointOnlineGoods + "] A WHERE A.KSCustomer_ID=KS2_MultiPointOnlineGoods.KSCustomer_ID AND A.OnlineArea_ID=KS2_MultiPointOnlineGoods.OnlineArea_ID  )");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbCmd.ExecuteNonQuery();
                }
                #endregion
            }
            else
            {
                #region 删除网上不存在的数据
                // Partial refresh: only stored rows that match an uploaded row on customer, item,
                // area and SKU are removed before reinsertion.
                sb.Length = 0;
                sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbMultiPointOnlineGoods + "] CA");
                sb.AppendLine("              WHERE CA.KSCustomer_ID = [KS2_MultiPointOnlineGoods].KSCustomer_ID");
                sb.AppendLine("              AND CA.WebGoodsNum = [KS2_MultiPointOnlineGoods].WebGoodsNum");
                sb.AppendLine("              AND CA.OnlineArea_ID = [KS2_MultiPointOnlineGoods].OnlineArea_ID");
                sb.AppendLine("              AND CA.WebBarcodeNum = [KS2_MultiPointOnlineGoods].WebBarcodeNum)");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbCmd.ExecuteNonQuery();
                }
                #endregion
            }

            #region 删除下架的货品
            sb.Length = 0;
            // 'delete' rows are dropped from the upload after the deletes above, so they still
            // remove stored rows but are not written back.
            sb.AppendLine("DELETE [" + tbMultiPointOnlineGoods + "]");
            sb.AppendLine("WHERE 2=2");
            sb.AppendLine(" AND GoodsStatus = 'delete' ");

            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();
            }
            #endregion

            #region 以货品为最小单位更新库存
            sb.Length = 0;
            sb.AppendLine("SELECT KSCustomer_ID,OnlineArea_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
            sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("       ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");

            if (isHaveProperties)
            {
                sb.AppendLine(",Properties");
            }

            // Deduplication also partitions by area, so one SKU can be stored once per area. The
            // choice among duplicates is left to the server, as in the single-point worker.
            sb.AppendLine("       ,ROW_NUMBER() OVER(PARTITION BY KSCustomer_ID,OnlineArea_ID,WebGoodsNum,WebBarcodeNum ORDER BY KSCustomer_ID) RowNum");
            sb.AppendLine("  INTO [" + tbMultiPointOnlineGoodsRowNum + "]");
            sb.AppendLine("  FROM [" + tbMultiPointOnlineGoods + "]");

            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                dbCmd.ExecuteNonQuery();
            }

            sb.Length = 0;
            // Unlike the single-point insert, this insert has no SkuType and no optional columns.
            sb.AppendLine("INSERT INTO [KS2_MultiPointOnlineGoods](KSCustomer_ID,OnlineArea_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
            sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("                            ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");
            if (isHaveProperties)
            {
                sb.AppendLine(",Properties");
            }
            sb.AppendLine("                            )");
            sb.AppendLine("SELECT KSCustomer_ID,OnlineArea_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
            sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("       ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");
            if (isHaveProperties)
            {
                sb.AppendLine(",Properties");
            }
            sb.AppendLine("  FROM [" + tbMultiPointOnlineGoodsRowNum + "]");
            sb.AppendLine(" WHERE RowNum = 1");

            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.ExecuteNonQuery(dbCmd);
            }
            #endregion
        }

        /// <summary>
        /// Fills Goods_No, ColorID, Long, Size and BarCode on the caller's rows in memory by
        /// matching them to BarCode records; nothing is written to permanent tables. The table also
        /// needs WebGoods_No and skuPropertiesName columns.
        /// </summary>
        public void UpdateGoodsInfoNotDB(DataTable dtOnlineGoods, string ksCustomer_ID)
        {
            // Null or empty input returns at once, without opening a connection.
            if (dtOnlineGoods == null || dtOnlineGoods.Rows.Count <= 0)
            {
                return;
            }
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);
                    // Only the temp copy changes here: Goods_No takes the mapped goods number from
                    // KS2_BarCodeCorresponding for the same WebGoods_No, or WebGoods_No itself
                    // when there is no mapping. The caller's rows are not changed by this step.
                    strSql.AppendLine("UPDATE t1 set Goods_No=ISNULL(t2.Goods_No,t1.WebGoods_No) from " + tbOnLineGoods + " t1 LEFT JOIN KS2_BarCodeCorresponding t2 on t1.WebGoods_No = t2.WebGoods_No AND t2.KSCustomer_ID=@KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID ?? string.Empty);
                        db.ExecuteNonQuery(dbCmd);
                    }

                    strSql.Clear();
                    // Loads every barcode of the resolved goods numbers, along with the color name
                    // from vGoodsColor and the WebGoods_No it came through, so candidates can be
                    // filtered in memory for each web item.
                    strSql.AppendLine("select A.Goods_no,A.ColorID,A.Long,A.Size,A.BarCode,CA.WebGoods_No,VGC.Color from BarCode A ");
                    strSql.AppendLine("INNER JOIN  [" + tbOnLineGoods + "] CA on A.Goods_no=CA.Goods_No");
                    strSql.AppendLine("LEFT JOIN vGoodsColor VGC ON A.Goods_No = VGC.Goods_No AND A.ColorID = VGC.ColorID ");
                    DataTable dtBarcode;
                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dtBarcode = db.ExecuteDataSet(dbCmd).Tables[0];
                    }
                    // With no candidate barcodes, the caller's rows are left unchanged.
                    if (dtBarcode == null || dtBarcode.Rows.Count <= 0)
                    {
                        return;
                    }
                    foreach (DataRow dr in dtOnlineGoods.Rows)
                    {
                      // Filter text for DataTable.Select; 1=1 lets every condition start with AND.
                      string strWhere=" 1=1 ";
                        if (!string.IsNullOrEmpty(ConvertService.ConvertToString(dr["skuPropertiesName"])))
                           {
                        JObject jsonSkuPropertiesName=null;
                        try
                        {
                           
                 // Invalid JSON, or JSON that is not an object, ends in the empty catch and leaves
                 // null, and the next line then skips the row.
                 jsonSkuPropertiesName = (JObject)JsonConvert.DeserializeObject(dr["skuPropertiesName"].ToString());
                        }catch(Exception ex){
                           
                        }
                 if (jsonSkuPropertiesName == null) continue;

                    // The size, color and long values are read from the SKU properties JSON by
                    // these keys. A missing or blank value adds no condition.
                    string size = ConvertService.ConvertToString(jsonSkuPropertiesName["尺码"]).Trim().Replace("'", "''");
                    if (!string.IsNullOrEmpty(size))
                    {
                        // Values are placed inside DataTable.Select filter strings, so each
                        // quote is doubled.
                        strWhere = strWhere + " AND Size='" + size + "'";
                    }
                    string color = ConvertService.ConvertToString(jsonSkuPropertiesName["颜色"]).Trim().Replace("'", "''");
                    if (!string.IsNullOrEmpty(color))
                    {
                        // A color matches either the color code or the color name from
                        // vGoodsColor.
                        strWhere = strWhere + " AND (ColorID='" + color + "' OR Color='" + color + "')";
                    }
                    string inlong = ConvertService.ConvertToString(jsonSkuPropertiesName["内长"]).Trim().Replace("'", "''");
                    if (!string.IsNullOrEmpty(inlong))
                    {
                        strWhere = strWhere + " AND [long]='" + inlong + "'";
                    }
                    // The web item number is always part of the filter, which keeps matches within
                    // barcodes loaded for that item. For example, size L, color Red and item A1
                    // give 1=1 AND Size='L' AND (ColorID='Red' OR Color='Red') AND
                    // WebGoods_No='A1'.
                    strWhere = strWhere + " AND WebGoods_No='" + ConvertService.ConvertToString(dr["WebGoods_No"]).Trim().Replace("'", "''") + "' ";
                           }
                        else{
                               // Without SKU properties, only the web item number filters, so the
                               // first barcode found for that item is used.
                               strWhere = strWhere + " AND WebGoods_No='" + ConvertService.ConvertToString(dr["WebGoods_No"]).Trim().Replace("'", "''") + "' ";
}
                   


                    // The first matching row supplies all five values; rows with no match keep
                    // their current values.
                    DataRow[] upDrs = dtBarcode.Select(strWhere);
                    if (upDrs.Length <= 0)
                    {
                        continue;
                    }
                    dr["Goods_no"] = upDrs[0]["Goods_no"];
                    dr["ColorID"] = upDrs[0]["ColorID"];
                    dr["Long"] = upDrs[0]["Long"];
                    dr["Size"] = upDrs[0]["Size"];
                    dr["BarCode"] = upDrs[0]["BarCode"];
                }
                   
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Dispose();
                    }
                }

            }

        }

        #region SaveStoreOnlineGoods 保存网上货品(门店平台)
        /// <summary>
        /// 保存网上货品(门店平台)
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtOnlineGoods">网上货品数据</param>
        /// <param name="isRemoveNotExists">删除网上不存在的数据</param>
        /// <returns></returns>
        public bool SaveStoreOnlineGoods(string ksCustomer_ID, DataTable dtOnlineGoods,bool isRemoveNotExists)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Tested on the incoming table, as in the other save workers.
                    bool isHaveProperties = dtOnlineGoods.Columns.Contains("Properties");

                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    string tbOnLineGoodsRowNum = DatabaseService.NewTempTableName();

                    //临时表的最后同步数量先置为-1,再取已保存的最后同步数量
                    strSql.Length = 0;
                    // Last-sync values come from KS2_MultiPointOnlineGoods matched on customer,
                    // item and SKU without the area. When a SKU is stored for several warehouses,
                    // the value from one of them is taken.
                    strSql.AppendLine("UPDATE [" + tbOnLineGoods + "] SET LastSyncQuantity = -1; ");
                    strSql.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    strSql.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                    strSql.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }

                    // Full refresh removes every multi-point row, in all warehouses, of each
                    // customer that appears in the upload.
                    if(isRemoveNotExists)
                    {
                        #region 删除网上不存在的数据
                        strSql.Length = 0;
                        strSql.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                        strSql.AppendLine(" WHERE 1=1");
                        strSql.AppendLine(" AND EXISTS (select 1 from [" + tbOnLineGoods + "] A WHERE A.KSCustomer_ID=KS2_MultiPointOnlineGoods.KSCustomer_ID )");

                        using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                        #endregion
                    }
                    else
                    {
                        #region 删除网上不存在的数据
                        // Partial refresh removes matching SKUs in every warehouse, since the area
                        // is not part of the match.
                        strSql.Length = 0;
                        strSql.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                        strSql.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                        strSql.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] CA");
                        strSql.AppendLine("              WHERE CA.KSCustomer_ID = [KS2_MultiPointOnlineGoods].KSCustomer_ID");
                        strSql.AppendLine("              AND CA.WebGoodsNum = [KS2_MultiPointOnlineGoods].WebGoodsNum");
                        strSql.AppendLine("              AND CA.WebBarcodeNum = [KS2_MultiPointOnlineGoods].WebBarcodeNum)");

                        using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                        #endregion
                    }

                    #region 以货品为最小单位更新库存
                    // This method does not remove 'delete' rows from the upload, so they are
                    // stored like any other status.
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
                    strSql.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    strSql.AppendLine("       ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");

                    if (isHaveProperties)
                    {
                        strSql.AppendLine(",Properties");
                    }

                    // Deduplication ignores the area, because areas are added only at insert time
                    // from the warehouse list.
                    strSql.AppendLine("       ,ROW_NUMBER() OVER(PARTITION BY KSCustomer_ID,WebGoodsNum,WebBarcodeNum ORDER BY KSCustomer_ID) RowNum");
                    strSql.AppendLine("  INTO [" + tbOnLineGoodsRowNum + "]");
                    strSql.AppendLine("  FROM [" + tbOnLineGoods + "]");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO [KS2_MultiPointOnlineGoods](KSCustomer_ID,OnlineArea_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                    strSql.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    strSql.AppendLine("                            ,Price,ListTime,IsFenxiao,WebFreezeQty,IsGongxiao,LastSyncQuantity");

                    if (isHaveProperties)
                    {
                        strSql.AppendLine(",Properties");
                    }
                    strSql.AppendLine("                            )");
                    // Each kept row is inserted once per warehouse of the customer in
                    // KS2_RetailChainWarehouse, with WarehouseNo as OnlineArea_ID. For example, 2
                    // SKUs and 3 warehouses give 6 rows; a customer with no warehouse rows gets
                    // none, after its old rows were already deleted.
                    strSql.AppendLine("SELECT A.KSCustomer_ID, B.WarehouseNo, A.Barcode, A.WebGoods_No, A.WebGoods_Name, A.Heavy, A.WebGoodsNum");
                    strSql.AppendLine("       , A.WebBarcodeNum, A.WebQuantity, A.GoodsStatus, A.CanAutoOnSale");
                    strSql.AppendLine("       , A.Price, A.ListTime, A.IsFenxiao, A.WebFreezeQty, A.IsGongxiao, A.LastSyncQuantity");

                    if (isHaveProperties)
                    {
                        strSql.AppendLine(", A.Properties");
                    }

                    strSql.AppendLine("  FROM [" + tbOnLineGoodsRowNum + "] A");
                    strSql.AppendLine(" INNER JOIN KS2_RetailChainWarehouse B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                    strSql.AppendLine(" WHERE RowNum = 1");

                    using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.ExecuteNonQuery(dbCmd);

                        // Returns true after the insert. There is no transaction, so the earlier
                        // deletes stay in place if this insert fails.
                        return true;
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveStoreOnlineGoods)", ex, strSql.ToString());
                throw ex;
            }
        }

        #endregion

        #region SaveMultiPointOnlineGoodsAndRetainedOfflineInventory 保存网上货品(多点专用) - 保留线上实物库存
        /// <summary>
        /// 保存网上货品(多点专用) - 保留线上实物库存
        /// </summary>
        /// <param name="ksCustomer_ID">所属用户编号</param>
        /// <param name="dtMultiPointOnlineGoods">网上多点货品数据</param>
        /// <param name="isAll">删除网上不存在的数据</param>
        /// <param name="isRetainedOfflineInventory">是否保留线上实物库存(决定线上实物库存是否变更)</param>
        /// <returns></returns>
        [Obsolete]
        public bool SaveMultiPointOnlineGoodsAndRetainedOfflineInventory(string ksCustomer_ID, DataTable dtMultiPointOnlineGoods, bool isAll, bool isRetainedOfflineInventory)
        {
            // Differs from SaveMultiPointOnlineGoods in that LastSyncQuantity is not reset to -1,
            // so the caller's values are saved. The choice to keep stored stock also comes in as a
            // parameter rather than from an option lookup.
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //宝贝上传临时表
                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtMultiPointOnlineGoods);

                    // When set, SKUs already stored for the same area keep their stored
                    // WebQuantity, while new SKUs keep the incoming value. For example, stored 4
                    // and incoming 10 saves 4.
                    if (isRetainedOfflineInventory)
                    {
                        strSql.Length = 0;
                        strSql.AppendLine("UPDATE A SET A.WebQuantity = B.WebQuantity");
                        strSql.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                        strSql.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.OnlineArea_ID = B.OnlineArea_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                        strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                        using (DbCommand dbCmd = db.GetSqlStringCommand(strSql.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    // isAll is passed as the worker's isRemoveNotExists flag; true selects the
                    // per-area full refresh.
                    SaveMultiPointOnlineGoods(db, conn, strSql, ksCustomer_ID, dtMultiPointOnlineGoods, isAll, tbOnLineGoods);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(SaveMultiPointOnlineGoodsAndRetainedOfflineInventory)", ex, strSql.ToString());
                throw ex;
            }
        }

        #endregion
    }
}
