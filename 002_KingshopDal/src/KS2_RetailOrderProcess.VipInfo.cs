/*
 * Turns downloaded retail orders into store members and links orders to members. It also fills
 * missing encrypted mobile indexes on members and runs automatic order merging, all through the
 * Database helper against SQL Server. Batches of order IDs travel as DataTables that are copied
 * into temp tables, indexed, and joined in UPDATE or SELECT statements. Most helpers open their
 * own connection, while GetCustomerInfo and the paged index routine work on a connection the
 * caller has already opened. GenerateVipInfo reads store options and the platform, asks
 * GetNotVipRetailOrder for orders whose mobile has no member yet, shapes new rows on the schema
 * from GetCustomerVIPEmpty, and writes them together with one task per member in a single
 * transaction. UpdateRetailOrderVip separately matches orders to members by wid, by mobile, or by
 * a per-platform index column.
 */
using Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DatabaseExtend;
using System.Data;
using System.Data.Common;
using CommonExtend;
using Kingshop.Dal;

using Kingshop.Tool;
using Kingshop.Safe.Controller;
using System.Security.Cryptography;
using Newtonsoft.Json;
using CommonExtend.EnumItems;

namespace Kingshop.Dal
{
    #region KS2_RetailOrderProcess
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// Fills CustomerVIP.MobileTelAkcIndex for members that have a mobile but no index, in
        /// pages of 50000, using the PlatformItem.爱库存 credentials of the given store. It runs on
        /// the caller's open connection and reuses sb, and cmd is reassigned for each statement.
        /// </summary>
        private static void UpdateVipEncryptStringIndexByAiKuCun(StringBuilder sb, Database db, DbCommand cmd, DbConnection conn, string ksCustomer_ID)
        {
            int length = 0;
            DataTable dt = null;

            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            // ISNULL treats NULL and '' alike, so rows with either value count as unindexed. The
            // count, the page query and the update must all use this same filter, or the count and
            // the paging drift apart.
            sb.AppendLine(" AND ISNULL(A.MobileTelAkcIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                length = ConvertService.ConvertToInt(cmd.ExecuteScalar());
            }

            if (length <= 0)
            {
                return;
            }

            var batchCount = 50000;
            int skipped = 0;
            // The count is taken only once. With 120000 pending rows, j runs 0, 1 and 2, so at
            // most three pages are read, and an empty page ends the loop early.
            for (int j = 0; j <= length / batchCount; j++)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                // The columns are renamed to RetailOrderID and ReceiverMobile so the table has the
                // shape that CalculateStringIndex and the update below use. ROW_NUMBER is
                // recomputed on every pass, over only the rows that are still unindexed.
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelAkcIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                // Rows updated on the last pass drop out of the CTE, so the window is not moved on
                // by batchCount; it starts after the rows that stayed unindexed. For example, if
                // 50000 rows are read and 49990 are updated, skipped becomes 10, and the next page
                // is rows 11 to 50010 of the new ranking.
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "PageBegin", DbType.Int32, skipped);
                    db.AddInParameter(cmd, "PageEnd", DbType.Int32, skipped + batchCount);
                    dt = db.ExecuteDataSet(cmd).Tables[0];
                }

                if (dt == null || dt.Rows.Count <= 0)
                {
                    break;
                }

                // Store credentials are looked up on every page. A missing store row aborts the
                // whole run with an exception, even though earlier pages have already been
                // written.
                DataRow info = new KS2_Customer().GetApiInfo(ksCustomer_ID);
                if (info == null)
                {
                    throw new Exception("没有找到对应的店铺信息!");
                }
                string appKey = info["AppKey"].ToString();
                string appSecret = info["AppSecret"].ToString();
                string sellerNo = info["SellerNo"].ToString();

                KSCustomerEx ksCustomer = new KSCustomerEx()
                {
                    PlatformID = (int)PlatformItem.爱库存,
                    AppKey = appKey,
                    AppSecret = appSecret,
                    SellerNo = sellerNo
                };

                // The update below reads ReceiverMobileStringIndex from this table, so
                // CalculateStringIndex must leave that column in dt. Rows it leaves empty are
                // skipped by the update's final filter.
                AiKuCunSafeController.CalculateStringIndex(ksCustomer, "AKC", dt);

                var tmpId = db.DataTableToSqlTmpTable(conn, dt);
                // The temp table is keyed on RetailOrderID, which here holds the member's VIP
                // value, so the join against CustomerVIP.VIP can use the clustered index.
                Tool.CreateClusteredIndex(db, conn, sb, tmpId, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelAkcIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tmpId + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    // ExecuteNonQuery returns the number of rows updated. Rows that were read but
                    // not updated stay in the ranking, so they are added to skipped and the next
                    // page does not read them again.
                    skipped += dt.Rows.Count - cmd.ExecuteNonQuery();
                }

                dt.Dispose();
                // Each page's temp table is dropped before the next page creates a new one on the
                // same connection.
                Tool.DropTable(db, conn, tmpId);
            }
        }

        /// <summary>
        /// Returns the KS2_Customer row for the store (ID, session key and its expiry, PlatformID)
        /// as a table, which is empty when the store is unknown. It runs on the caller's
        /// connection, and a null sb is replaced by a new builder.
        /// </summary>
        private static DataTable GetCustomerInfo(string ksCustomer_ID, StringBuilder sb, Database db, DbCommand cmd, DbConnection conn)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }
            DataTable dt_Customer = null;

            sb.Clear();
            sb.AppendLine(" SELECT A.KSCustomer_ID,A.SessionKey,A.PlatformID, A.SessionKeyOverdue");
            sb.AppendLine(" FROM KS2_Customer A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND A.KSCustomer_ID=@KSCustomer_ID");

            using (cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                dt_Customer = db.ExecuteDataSet(cmd).Tables[0];
            }

            return dt_Customer;
        }

 
        /// <summary>
        /// Creates CustomerVIP members for orders whose receiver mobile has no member yet. The
        /// option VIPID_Get_FromGoodsType decides the VIP value: "3" does nothing, "2" takes the
        /// value from GetNextVIPID with a prefix and a length, and any other value uses the trimmed
        /// mobile. Exceptions are logged and rethrown, and the connection is closed in finally.
        /// </summary>
        private void GenerateVipInfo(DataTable dtRetailOrderID, string ksCustomer_ID)
        {
            if (dtRetailOrderID == null || dtRetailOrderID.Rows.Count == 0)
            {
                return;
            }
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;

            try
            {
                // The value of the VIPID_LastVIPID option is later passed to GetDefaultVipGrade as
                // the grade group.
                var vipID_Get_FromGoodsType = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.VIPID_Get_FromGoodsType);
                var vipID_LastVIPID = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.VIPID_LastVIPID);

                // Returning here, before the connection opens, is fine because finally only closes
                // a connection that is not null.
                if (vipID_Get_FromGoodsType == "3")
                {
                    return;
                }

                conn = db.CreateConnection();
                conn.Open();

                string vipID_LastVIPID_FirstChar = string.Empty;
                int vipID_LastVIPID_Length = 8;

                if (vipID_Get_FromGoodsType == "2")
                {
                    vipID_LastVIPID_FirstChar = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.VIPID_LastVIPID_FirstChar);
                    var fLength = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.VIPID_LastVIPID_Length);
                    // An empty length option falls back to 8. A non-numeric value makes
                    // Convert.ToInt32 throw, and that exception is logged and rethrown.
                    vipID_LastVIPID_Length = string.IsNullOrEmpty(fLength) ? 8 : Convert.ToInt32(fLength);
                }
                DataTable dt_Customer = GetCustomerInfo(ksCustomer_ID, null, db, null, conn);
                int platformID = 0;
                // An unknown store leaves platformID at 0, which falls to the default branch and
                // does create members.
                if (dt_Customer != null && dt_Customer.Rows.Count > 0)
                {
                    platformID = ConvertService.ConvertToInt(dt_Customer.Rows[0]["PlatformID"]);
                }

                switch (platformID)
                {
                    // Orders from these platform IDs never get members here; only a log line is
                    // written for them.
                    case 29:
                    case 35:
                    case 37:
                    case (int)PlatformItem.淘宝:
                    case (int)PlatformItem.京东:
                    case 36:
                    case 20:
                    case 39:
                    case 42:
                    case (int)PlatformItem.小红书:
                    case 30:
                        Log.SaveLog("下载订单生成会员", "淘宝、京东、有赞、拼多多、唯品会MP、腾讯云Mall、小店、小红书、爱库存或者驿氪平台不生成会员");
                        break;
                    default:
                        DataTable dt_RetailOrderID_Valid = GetNotVipRetailOrder(dtRetailOrderID);

                        // When no order lacks a member, no transaction is started.
                        if (dt_RetailOrderID_Valid == null || dt_RetailOrderID_Valid.Rows.Count == 0)
                        {
                            return;
                        }

                        DataTable dt_DefaultVipGrade = GetDefaultVipGrade(vipID_LastVIPID);
                        DataTable dt_CustomerVIP = GetCustomerVIPEmpty();
                        dt_CustomerVIP.TableName = "CustomerVIP";

                        List<string> dupCheckReceiverMobile = new List<string>();
                        string vipGrade = null;
                        decimal? discount = null;
                        // Without a matching grade, VipGrade stays null, Discount stays unset and
                        // ExpireDate keeps this far-future default. With ValidDays of 30, the
                        // member expires 30 days after today's date.
                        DateTime expireDate = new DateTime(9999,1,1);
                        if (dt_DefaultVipGrade.Rows.Count > 0)
                        {
                            vipGrade = ConvertService.ConvertToString(dt_DefaultVipGrade.Rows[0]["VipGrade"]);
                            if (dt_DefaultVipGrade.Rows[0]["Discount"] != DBNull.Value)
                            {
                                discount = ConvertService.ConvertToDecimal(dt_DefaultVipGrade.Rows[0]["Discount"]);
                            }
                            if (dt_DefaultVipGrade.Rows[0]["ValidDays"] != DBNull.Value)
                            {
                                expireDate = DateTime.Now.Date.AddDays(ConvertService.ConvertToInt(dt_DefaultVipGrade.Rows[0]["ValidDays"]));
                            }
                        }
                        // The task rows are written inside trans as the loop runs. Members are
                        // only buffered in dt_CustomerVIP and are bulk copied in the same
                        // transaction just before commit, so both are committed together.
                        DbTransaction trans = conn.BeginTransaction();
                        List<int> lstTask = new List<int>();
                        foreach (DataRow dr in dt_RetailOrderID_Valid.Rows)
                        {
                            var mobileTel = dr["ReceiverMobile"].ToString().Trim();
                            if (string.IsNullOrWhiteSpace(mobileTel))
                            {
                                continue;
                            }
                            // GetNotVipRetailOrder can return several rows per mobile, because
                            // DISTINCT also covers name, address and buyer. Only the first row for
                            // each trimmed mobile is used.
                            if (dupCheckReceiverMobile.Contains(mobileTel))
                            {
                                continue;
                            }
                            dupCheckReceiverMobile.Add(mobileTel);
                            // In mode "2", each new member costs one stored procedure call on a
                            // separate connection, outside trans.
                            string vipID = vipID_Get_FromGoodsType == "2" ? GetNextVIPID(vipID_LastVIPID_FirstChar, vipID_LastVIPID_Length) : dr["ReceiverMobile"].ToString().Trim();
                            // The stored password is the MD5 hex of the VIP value followed by
                            // 888888; for example, VIP A001 is hashed as the text A001888888.
                            var passwords = Encrypt(vipID + "888888");
                            DataRow DrNew = dt_CustomerVIP.NewRow();
                            DrNew["VIP"] = vipID;
                            DrNew["BegainDate"] = DateTime.Now.Date;
                            DrNew["ExpireDate"] = expireDate;
                            DrNew["Name"] = dr["ReceiverName"];
                            DrNew["MobileTel"] = dr["ReceiverMobile"];
                            DrNew["Customer_ID"] = dr["Customer_ID"];
                            DrNew["EngName"] = dr["BuyerNo"];
                            DrNew["Address"] = dr["ReceiverAddress"];
                            if (discount.HasValue)
                            {
                                DrNew["Discount"] = discount;
                            }
                            DrNew["Status"] = "正常";
                            DrNew["Passwords"] = passwords;
                            DrNew["VipGrade"] = vipGrade;
                            DrNew["Input_Date"] = DateTime.Now;
                            DrNew["Posted"] = true;
                            DrNew["isExchange"] = false;
                            DrNew["BirthDate"] = "1900-01-01";
                            DrNew["UpdateTime"] = DateTime.Now;
                            // GetNotVipRetailOrder returns ReceiverMobileStringIndex as the
                            // literal '', so members made here get an empty string in this column.
                            DrNew["MobileTelPDDIndex"] = dr["ReceiverMobileStringIndex"];
                            dt_CustomerVIP.Rows.Add(DrNew);

                            // Each member gets a "member" task inside the transaction. Its ID is
                            // kept so the task can be run after commit.
                            lstTask.Add(Task.AddTask(db, conn, trans, "member", vipID, Task.TaskType.Default));
                        }
                        conn.SqlBulkCopyToTable(trans, dt_CustomerVIP);

                        trans.Commit();

                        // Tasks run one by one and only after commit. An exception from one task
                        // stops the rest and is logged and rethrown, while the members stay
                        // committed.
                        foreach (int taskID in lstTask)
                        {
                            Task.ExecuteTask(taskID);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GenerateVipInfo(DataTable dtRetailOrderID, string ksCustomer_ID)", ex, string.Empty);
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the MD5 of the text as 32 lowercase hex digits. Each byte is formatted with "x"
        /// and left-padded, so 0x0A becomes "0a" rather than "a". The bytes come from
        /// Encoding.Default, so for non-ASCII text the hash depends on the process's default
        /// encoding.
        /// </summary>
        private string Encrypt(string strPwd)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] t = Encoding.Default.GetBytes(strPwd);
            byte[] s = md5.ComputeHash(t);

            md5.Clear();

            string str = "";
            for (int i = 0; i < s.Length; i++)
            {
                str += s[i].ToString("x").PadLeft(2, '0');
            }
            return str;
        }

        /// <summary>
        /// Calls p_GetMaxID for CustomerVIP.VIP with the prefix and the maximum length, and returns
        /// its MaxID output (up to 50 characters) trimmed. Errors are logged with the procedure
        /// name and rethrown.
        /// </summary>
        private string GetNextVIPID(string vipFixedChar, int vipLength)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (cmd = db.GetStoredProcCommand("p_GetMaxID"))
                    {
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, "CustomerVIP");
                        db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, "VIP");
                        db.AddInParameter(cmd, "Prefix", DbType.AnsiString, vipFixedChar);
                        db.AddInParameter(cmd, "MaxLength", DbType.Int32, vipLength);
                        db.AddOutParameter(cmd, "MaxID", DbType.AnsiString, 50);
                        cmd.Connection = conn;
                        db.ExecuteNonQuery(cmd);
                        string result = db.GetParameterValue(cmd, "MaxID").ToString().Trim();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GetNextVIPID(string vipFixedChar, int vipLength)", ex, "p_GetMaxID");
                throw;
            }
        }

  

        /// <summary>
        /// Returns an empty table shaped like the CustomerVIP columns that GenerateVipInfo fills
        /// and SqlBulkCopyToTable writes; TOP(0) and WHERE 1 = 2 each guarantee that no rows come
        /// back. A column set in GenerateVipInfo but missing from this list makes the DataRow
        /// indexer throw.
        /// </summary>
        private DataTable GetCustomerVIPEmpty()
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP(0) A.VIP");
                    sbSql.AppendLine("    , A.BegainDate");
                    sbSql.AppendLine("    , A.ExpireDate");
                    sbSql.AppendLine("    , A.Name");
                    sbSql.AppendLine("    , A.MobileTel");
                    sbSql.AppendLine("    , A.Customer_ID");
                    sbSql.AppendLine("    , A.EngName");
                    sbSql.AppendLine("    , A.Address");
                    sbSql.AppendLine("    , A.Discount");
                    sbSql.AppendLine("    , A.Status");
                    sbSql.AppendLine("    , A.Passwords");
                    sbSql.AppendLine("    , A.VipGrade");
                    sbSql.AppendLine("    , A.Input_Date");
                    sbSql.AppendLine("    , A.Posted");
                    sbSql.AppendLine("    , A.isExchange");
                    sbSql.AppendLine("    , A.BirthDate");
                    sbSql.AppendLine("    , A.UpdateTime");
                    sbSql.AppendLine("    , A.MobileTelPDDIndex");
                    sbSql.AppendLine(" FROM CustomerVIP A WITH(NOLOCK)");
                    sbSql.AppendLine(" WHERE 1 = 2");
                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GetCustomerVIPEmpty()", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// With a group, takes one grade from that group and prefers IsDefault rows through the
        /// DESC ordering. Without a group, takes one grade flagged IsDefault = 1, with no ordering.
        /// Either way the table may be empty, and the caller handles that case.
        /// </summary>
        private DataTable GetDefaultVipGrade(string vipGradeGroup)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP(1) A.VipGrade");
                    sbSql.AppendLine("    , A.ValidDays");
                    sbSql.AppendLine("    , A.Discount");
                    sbSql.AppendLine(" FROM VipGrade A WITH(NOLOCK)");
                    sbSql.AppendLine(" WHERE 1=1");
                    // The parameter is added only when the clause that uses it is appended, so the
                    // SQL text and its parameters stay in step.
                    if (!string.IsNullOrEmpty(vipGradeGroup))
                    {
                        sbSql.AppendLine("AND A.VipGradeGroup=@VipGradeGroup");
                        sbSql.AppendLine("ORDER BY IsDefault DESC");
                    }
                    else
                    {
                        sbSql.AppendLine("AND A.IsDefault =1");
                    }
                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        if (!string.IsNullOrEmpty(vipGradeGroup))
                        {
                            db.AddInParameter(cmd, "VipGradeGroup", DbType.AnsiString, vipGradeGroup);
                        }
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GetDefaultVipGrade()", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// For the orders in dtRetailOrderID, returns receiver data for mobiles that no member
        /// already holds as MobileTel or VIP, limited to orders that have no VIP. The input must
        /// carry RetailOrderID and ReceiverMobile. It also needs ReceiverNameOriginal and
        /// ReceiverAddressOriginal, which are read for PlatformID 2.
        /// </summary>
        private DataTable GetNotVipRetailOrder(DataTable dtRetailOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    var tmp_RetailOrderID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    Kingshop.Tool.Tool.CreateClusteredIndex(db, conn, sbSql, tmp_RetailOrderID, "RetailOrderID");
                    Kingshop.Tool.Tool.CreateIndex(db, conn, sbSql, tmp_RetailOrderID, "ReceiverMobile");

                    // The first statement copies the members whose MobileTel equals any batch
                    // mobile into a temp table. SELECT INTO returns no result set, so Tables[0]
                    // below is the result of the second SELECT.
                    var tmp_CustomerVip = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.VIP");
                    sbSql.AppendLine("    , A.MobileTel");
                    sbSql.AppendLine(" INTO [" + tmp_CustomerVip + "]");
                    sbSql.AppendLine(" FROM CustomerVIP A WITH(NOLOCK)");
                    sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] B WITH(NOLOCK) ON B.ReceiverMobile = A.MobileTel");
                    sbSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tmp_RetailOrderID + "] CA WHERE CA.RetailOrderID = B.RetailOrderID)");

                    // ReceiverMobileStringIndex is returned as a constant '' column so the result
                    // has the column that GenerateVipInfo reads. For PlatformID 2, the name and
                    // address come from the batch's Original columns instead of the order row.
                    sbSql.AppendLine("SELECT DISTINCT B.ReceiverMobile, CASE WHEN A.PlatformID=2 THEN B.ReceiverNameOriginal ELSE A.ReceiverName END ReceiverName, A.KSCustomer_ID,A.BuyerNo,CASE WHEN A.PlatformID=2 THEN B.ReceiverAddressOriginal ELSE A.ReceiverAddress END ReceiverAddress,KC.Customer_ID,'' ReceiverMobileStringIndex");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] B ON A.RetailOrderID =B.RetailOrderID");
                    sbSql.AppendLine(" INNER JOIN KS2_Customer KC ON A.KSCustomer_ID =KC.KSCustomer_ID");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [" + tmp_CustomerVip + "] CA WHERE B.ReceiverMobile = CA.MobileTel OR B.ReceiverMobile = CA.VIP)");
                    // The > '' test drops NULL and empty mobiles. RTRIM(ISNULL(A.VIP, '')) = ''
                    // keeps only orders with no VIP and counts blank-only values as none.
                    sbSql.AppendLine(" AND B.ReceiverMobile > ''");
                    sbSql.AppendLine(" AND RTRIM(ISNULL(A.VIP, '')) = ''");
                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GetNotVipRetailOrder(DataTable dtRetailOrderID)", ex, sbSql.ToString());
                throw;
            }
        }

   

        /// <summary>
        /// Uses the same two-step pattern as GetNotVipRetailOrder but keys on the encrypted index:
        /// members are matched where MobileTelPDDIndex equals the batch's
        /// ReceiverMobileStringIndex. Orders are returned with RetailOrderID and the order's own
        /// mobile, index, name and address. It does not require the order's VIP to be blank, and
        /// the input needs RetailOrderID and ReceiverMobileStringIndex.
        /// </summary>
        private DataTable GetNotVipRetailOrderPDD(DataTable dtRetailOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    var tmp_RetailOrderID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    Kingshop.Tool.Tool.CreateClusteredIndex(db, conn, sbSql, tmp_RetailOrderID, "RetailOrderID");

                    var tmp_CustomerVip = DatabaseService.NewTempTableName();
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.VIP");
                    sbSql.AppendLine("    , A.MobileTel");
                    sbSql.AppendLine("    , A.MobileTelPDDIndex");
                    sbSql.AppendLine(" INTO [" + tmp_CustomerVip + "]");
                    sbSql.AppendLine(" FROM CustomerVIP A WITH(NOLOCK)");
                    sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] B WITH(NOLOCK) ON B.ReceiverMobileStringIndex = A.MobileTelPDDIndex");
                    sbSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tmp_RetailOrderID + "] CA WHERE CA.RetailOrderID = B.RetailOrderID)");

                    sbSql.AppendLine("SELECT DISTINCT A.RetailOrderID,A.ReceiverMobile,A.ReceiverMobileStringIndex,A.ReceiverName, A.KSCustomer_ID,A.BuyerNo,A.ReceiverAddress,KC.Customer_ID");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] B ON A.RetailOrderID =B.RetailOrderID");
                    sbSql.AppendLine(" INNER JOIN KS2_Customer KC ON A.KSCustomer_ID =KC.KSCustomer_ID");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [" + tmp_CustomerVip + "] CA WHERE B.ReceiverMobileStringIndex = CA.MobileTelPDDIndex)");
                    sbSql.AppendLine(" AND B.ReceiverMobileStringIndex > ''");
                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.GetNotVipRetailOrder(DataTable dtRetailOrderID)", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sets KS2_RetailOrder.VIP for orders in the batch that have none. Platforms registered in
        /// UpdateRetailOrderVipDic get their own handler, which receives the raw DataTable.
        /// Otherwise orders are matched by wid for platform 18, then by plain mobile unless
        /// KS2_NotAutoMatchVip is set, then by a platform-specific index column. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        private void UpdateRetailOrderVip(DataTable dtRetailOrderID, string ksCustomer_ID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    DataTable dt_Customer = GetCustomerInfo(ksCustomer_ID, null, db, null, conn);
                    int platformID = 0;
                    if (dt_Customer != null && dt_Customer.Rows.Count > 0)
                    {
                        platformID = ConvertService.ConvertToInt(dt_Customer.Rows[0]["PlatformID"]);
                    }
                    if (UpdateRetailOrderVipDic.ContainsKey(platformID))
                    {
                        UpdateRetailOrderVipDic[platformID](db, conn, dtRetailOrderID, ksCustomer_ID, platformID, sbSql);
                        return;
                    }

                    var tmp_RetailOrderID = db.DataTableToSqlTmpTable(conn, dtRetailOrderID);
                    Kingshop.Tool.Tool.CreateClusteredIndex(db, conn, sbSql, tmp_RetailOrderID, "RetailOrderID");
                    Kingshop.Tool.Tool.CreateIndex(db, conn, sbSql, tmp_RetailOrderID, "ReceiverMobile");
                    // The batch must carry RetailOrderID, ReceiverMobile and
                    // ReceiverMobileStringIndex, because an index is built on each of them.
                    Kingshop.Tool.Tool.CreateIndex(db, conn, sbSql, tmp_RetailOrderID, "ReceiverMobileStringIndex");

                    if (platformID == 18)
                    {
                        sbSql.Length = 0;
                        sbSql.AppendLine("UPDATE A");
                        // CHARINDEX(status, '正常') is 1 when the status is '正常' (a blank status is
                        // counted as '正常') and 0 for other statuses, so the DESC order prefers
                        // such a member. For example, between a blank-status member and a member
                        // with another status sharing a wid, the blank one wins.
                        sbSql.AppendLine(" SET A.VIP = (SELECT TOP 1 CA.VIP FROM CustomerVIP CA WHERE A.wid = CA.wid ORDER BY CHARINDEX((CASE WHEN ISNULL(CA.Status, '') = '' THEN '正常' ELSE CA.Status END), '正常') DESC)");
                        sbSql.AppendLine(" FROM KS2_RetailOrder A");
                        sbSql.AppendLine(" INNER JOIN CustomerVIP B ON A.wid = B.wid");
                        sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] TA ON TA.RetailOrderID = A.RetailOrderID");
                        sbSql.AppendLine(" WHERE 1=1");
                        sbSql.AppendLine(" AND RTRIM(ISNULL(A.VIP, '')) = '' ");
                        sbSql.AppendLine(" AND ISNULL(A.PlatformID, 0) = 18");

                        using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = conn;
                            db.ExecuteNonQuery(cmd);
                        }
                    }

                    // When this option is true, only the wid step above runs, and both the
                    // plain-mobile and the per-platform index matching are skipped.
                    if (ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoMatchVip")))
                    {
                        return;
                    }

                    sbSql.Length = 0;
                    sbSql.AppendLine("UPDATE A");
                    sbSql.AppendLine(" SET A.VIP = (SELECT TOP 1 Cp.VIP FROM CustomerVip Cp WHERE C.ReceiverMobile = Cp.MobileTel ");
                    sbSql.AppendLine(" order by charindex((CASE WHEN ISNULL(CP.Status,'')='' then '正常' else CP.Status END),'正常') DESC )");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A");
                    sbSql.AppendLine(" INNER JOIN [" + tmp_RetailOrderID + "] C ON C.RetailOrderID = A.RetailOrderID");
                    // The join to CustomerVip B limits the update to orders that have at least one
                    // member on that mobile, so the subquery never sets VIP to NULL; the subquery
                    // itself picks which member is used.
                    sbSql.AppendLine(" INNER JOIN CustomerVip B ON C.ReceiverMobile = B.MobileTel");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND RTRIM(ISNULL(A.VIP, '')) = ''");
                    sbSql.AppendLine(" AND C.ReceiverMobile > ''");
                    // Orders whose PlatformID is in this list are not matched by plain mobile. A
                    // NULL PlatformID counts as 0 and is matched.
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>29");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>35");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>1");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>36");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>20");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>39");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>42");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>23");
                    sbSql.AppendLine(" AND ISNULL(A.PlatformID,0)<>30");

                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.ExecuteNonQuery(cmd);
                    }

                    // The per-platform step passes the temp table name and the CustomerVIP index
                    // column to compare. Platform 44 uses a separate BusiManID routine, and any
                    // other platform stops after the mobile matching.
                    switch (platformID)
                    {
                        case 29:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelPDDIndex");
                            break;
                        case (int)PlatformItem.唯品会:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelVIPIndex");
                            break;
                        case (int)PlatformItem.淘宝:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelTBIndex");
                            break;
                        case (int)PlatformItem.贤多:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelXDIndex");
                            break;
                        case (int)PlatformItem.有赞:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelYZIndex");
                            break;
                        case (int)PlatformItem.小店:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelKSIndex");
                            break;
                        case (int)PlatformItem.腾讯云商城:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelYunMallIndex");
                            break;
                        case (int)PlatformItem.小红书:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelXhsIndex");
                            break;
                        case 44://西域
                            UpdateRetailOrderVipBusiManID(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql);
                            break;
                        case 30:
                            UpdateRetailOrderVip(db, conn, tmp_RetailOrderID, ksCustomer_ID, platformID, sbSql, "MobileTelAkcIndex");
                            break;
                        default:

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.UpdateRetailOrderVip(DataTable dtRetailOrderID)", ex, sbSql.ToString());
            }
        }

        /// <summary>
        /// 自动合并
        /// </summary>
        /// <param name="ksCustomer_ID">店铺号</param>
        /// <param name="IsOnlyExchangeOrder">是否只处理换货单</param>
        public void AutoMergeRetailOrders(string ksCustomer_ID, bool IsOnlyExchangeOrder = false)
        {
            // An empty store ID or a disabled option ends the call silently. Exceptions are logged
            // and not rethrown.
            if (string.IsNullOrEmpty(ksCustomer_ID))
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                if (IsOnlyExchangeOrder)
                {
                    if (!_dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.AutoMerge_AcceptReturn))
                    {
                        return;
                    }
                }
                else
                {
                    if (!_dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.IsNeedMerge))
                    {
                        return;
                    }
                }

                DataSet ds_Data = GetMergeValidData(ksCustomer_ID, IsOnlyExchangeOrder);
                // Merging needs both a Buyer table and a KS2_RetailOrder table with rows; a
                // missing table or an empty one ends the call.
                if (ds_Data.Tables["Buyer"] == null || ds_Data.Tables["Buyer"].Rows.Count == 0 || ds_Data.Tables["KS2_RetailOrder"] == null || ds_Data.Tables["KS2_RetailOrder"].Rows.Count == 0)
                {
                    return;
                }

                // Every buyer and every order in the fetched set is marked Selected, so MergeNew
                // receives all of them as selected.
                foreach (DataRow dr_Buyer in ds_Data.Tables["Buyer"].Rows)
                {
                    dr_Buyer["Selected"] = true;
                }
                foreach (DataRow dr_Orders in ds_Data.Tables["KS2_RetailOrder"].Rows)
                {
                    dr_Orders["Selected"] = true;
                }
                // The gift flag is passed as true only when IsGiftGoods exists in both
                // KS2_RetailOrderGoods and KS2_RetailOrderGoodsTemp.
                bool containsIsGiftGoodsColumn = Kingshop.Tool.Tool.ExistColumn("KS2_RetailOrderGoods", "IsGiftGoods") &&
                        Kingshop.Tool.Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "IsGiftGoods");
                    string mergeNewResult = MergeNew(ds_Data, "ToolSystem",containsIsGiftGoodsColumn);
                    if (!string.IsNullOrWhiteSpace(mergeNewResult))
                    {
                        // MergeNew returns a comma-separated list. Empty entries are dropped, and
                        // CheckMergeData runs only when at least one entry remains; for example,
                        // "A,,B" gives A and B.
                        List<string> merResult = mergeNewResult.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (merResult.Count > 0)
                        {
                            CheckMergeData(merResult);
                        }
                    }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(AutoMergeRetailOrders)", ex, sb.ToString());
            }
        }

        /// <summary>
        /// Builds the parameter set that Merge_GetReceiverData reads, with one row per setting
        /// holding ID, Data and CompareType. The four By* flags, OrderType and IsDeleteMerge are
        /// all set to "1" with CompareType "1", and the store ID row uses CompareType "0". The
        /// caller expects the returned set to contain Buyer and KS2_RetailOrder tables.
        /// </summary>
        private DataSet GetMergeValidData(string ksCustomer_ID, bool IsOnlyExchangeOrder = false) {
            DataTable dt_Param = new DataTable();
            dt_Param.Columns.Add("ID", Type.GetType("System.String"));
            dt_Param.Columns.Add("Data", Type.GetType("System.String"));
            dt_Param.Columns.Add("CompareType", typeof(System.String));
            dt_Param.Rows.Add(new object[] { "ByBuyerNo", "1", "1" });
            dt_Param.Rows.Add(new object[] { "ByReceiverName", "1", "1" });
            dt_Param.Rows.Add(new object[] { "ByReceiverMobile", "1", "1" });
            dt_Param.Rows.Add(new object[] { "ByReceiverAddress", "1", "1" });
            dt_Param.Rows.Add(new object[] { "KSCustomer_ID", ksCustomer_ID, "0" });
            dt_Param.Rows.Add(new object[] { "OrderType", "1", "1" });
            dt_Param.Rows.Add(new object[] { "IsDeleteMerge", "1", "1" });

            DataSet ds_Param = new DataSet();
            ds_Param.Tables.Add(dt_Param);

            DataSet ds_Data = Merge_GetReceiverData(ds_Param, IsOnlyExchangeOrder);
            return ds_Data;
        }

    }
    #endregion

    
}
