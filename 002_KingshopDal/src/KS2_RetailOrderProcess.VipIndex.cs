/*
 * Fills per-platform mobile-number index columns on CustomerVIP rows that have a mobile number but
 * no index yet for the shop's platform. CreateVipIndex checks an option and a re-entry flag, opens
 * one connection, reads the shop row and picks a branch by its PlatformID. Three branches run
 * inline and six hand off to static helpers that receive the same StringBuilder, database object
 * and open connection. The inline branches and the helpers in this file share one pattern: count
 * pending rows, page through them ordered by UpdateTimeStamp, let a platform controller fill
 * ReceiverMobileStringIndex on the page, load the page into a temp table, and update CustomerVIP
 * by joining on VIP. Any exception from any branch ends in one catch that logs the SQL last
 * written to the shared StringBuilder.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;

using Kingshop.Dal;
using Kingshop.Entity;

using DatabaseExtend;
using System.Data.Common;

using CommonExtend;
using Kingshop.Tool;
using Kingshop.Safe.Controller;

using Newtonsoft.Json;

namespace Kingshop.Dal
{
    /// <summary>
    /// 订单处理
    /// </summary>
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 生成VIP订单索引
        /// </summary>
        /// <param name="dtRetailOrderID">ksOrders</param>
        /// <param name="ksCustomer_ID">ksCustomer_ID</param>
        private void CreateVipIndex(DataTable dtRetailOrderID, string ksCustomer_ID)
        {
            // A true value for the KS2_NotAutoMatchVip option turns the whole job off. This return
            // and the next one happen before the try, so the re-entry flag is neither checked nor
            // changed.
            if (ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("KS2_NotAutoMatchVip")))
            {
                return;
            }
            // Without a customer id there is no shop row to read. The helpers below also pass this
            // id on to some platform controllers.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                return;
            }

            // While the flag is set, a second call returns at once without touching the database.
            // The flag is only raised inside the try below, so the finally always lowers it again.
            if (vipStatus)
                return;

            // One builder is reused for every statement, including those built inside the helpers.
            // The catch logs its contents, so on failure the log holds the last SQL text built
            // before the error.
            StringBuilder sb = new StringBuilder();
            var db = DatabaseService.NewDatabase();
            // Each statement below assigns a new command to this variable inside its own using
            // block. The command is disposed as soon as that statement has run.
            DbCommand dbComm = null;

            try
            {
                // The flag is raised inside the try so that the finally clears it on every exit.
                // That includes the early returns inside the branches and any exception.
                vipStatus = true;
                // All counts, page reads, temp tables, updates and drops run on this one open
                // connection. The using closes the connection on any return.
                using (var conn = db.CreateConnection())
                {
                    conn.Open();
                    DataTable dtCustomer = null;
                    DataTable dtVIP = null;

                    // The shop row supplies PlatformID for the branch choice. It also gives
                    // SessionKey to the Pinduoduo, Weimeng and Taobao branches, and
                    // SessionKeyOverdue to the Taobao branch.
                    dtCustomer = GetCustomerInfo(ksCustomer_ID, sb, db, dbComm, conn);
                    // An unknown customer ends the job quietly. The finally still clears the flag.
                    if (dtCustomer == null || dtCustomer.Rows.Count <= 0)
                        return;

                    // The platform number is compared with several PlatformType values. Only
                    // branches whose value matches run, and a value matching none of them does
                    // nothing.
                    int PlatformID = ConvertService.ConvertToInt(dtCustomer.Rows[0]["PlatformID"]);

                    #region 拼多多
                    // Pinduoduo fills MobileTelPDDIndex and encrypts with the shop's SessionKey.
                    if (PlatformID == (int)PlatformType.PinDuoDuo)
                    {
                        // This counts pending rows across the whole CustomerVIP table; the query
                        // has no customer filter. The count is taken once, and the loop bound
                        // below uses that fixed number.
                        int NullReceiverMobileCount = 0;
                        sb.Clear();
                        sb.AppendLine(" SELECT COUNT(1)");
                        sb.AppendLine(" FROM  CustomerVIP A");
                        sb.AppendLine(" WHERE 1=1");
                        // ISNULL(...,'')='' treats NULL and empty alike, so either counts as
                        // missing. The test on the next line, MobileTel<>'', drops both empty and
                        // NULL numbers, because a comparison with NULL is not true.
                        sb.AppendLine(" AND ISNULL(A.MobileTelPDDIndex,'')=''");
                        sb.AppendLine(" AND A.MobileTel<>''");
                        using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbComm.Connection = conn;
                            NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
                        }
                        // No pending rows means nothing to encrypt. The method returns, and the
                        // finally clears the flag.
                        if (NullReceiverMobileCount <= 0)
                            return;

                        // Each page reads at most 50000 rows into memory and into one temp table.
                        int pageSize = 50000;
                        int forCount = 0;
                        int skipCount = 0;
                        // The loop runs count / pageSize + 1 times, using integer division. For
                        // example, 120000 pending rows gives 120000 / 50000 = 2, so three pages
                        // run. Updated rows leave the filtered set, so each page starts after the
                        // rows that earlier pages could not index. An exact multiple such as
                        // 100000 still runs a third page, and that page can come back empty.
                        while (forCount <= NullReceiverMobileCount / pageSize)
                        {
                            sb.Clear();
                            sb.AppendLine(" WITH VVIP AS");
                            sb.AppendLine(" (");
                            // Rows are numbered in UpdateTimeStamp order so that pages follow a
                            // stable sequence. VIP and MobileTel are renamed to RetailOrderID and
                            // ReceiverMobile, and the join and clustered index below use the
                            // RetailOrderID name.
                            sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                            sb.AppendLine("      FROM CustomerVIP A ");
                            sb.AppendLine("      WHERE 1=1");
                            sb.AppendLine("      AND ISNULL(A.MobileTelPDDIndex,'')=''");
                            sb.AppendLine("      AND A.MobileTel<>''");
                            sb.AppendLine(" )");
                            sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                            sb.AppendLine(" FROM VVIP A ");
                            sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                            sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                // The bounds are exclusive below and inclusive above: ROWNUM >
                                // PageBegin AND ROWNUM <= PageEnd. PageBegin is the number of rows
                                // that earlier pages left without an index.
                                db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                                // With skipCount 10 and pageSize 50000, this page covers row
                                // numbers 11 through 50010 of the rows that are still pending.
                                db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                                // Only the first result table is used, because the statement
                                // returns one result set.
                                dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                            }
                            // An empty page ends the whole method, not just the loop. This can
                            // happen on the last pass after earlier pages have cleared the set.
                            if (dtVIP == null || dtVIP.Rows.Count <= 0)
                            {
                                return;
                            }
                            // The session key is read again on every page. If it is blank, the
                            // method stops before any encryption; pages already written stay
                            // written.
                            string pdd_SessionKey = ConvertService.ConvertToString(dtCustomer.Rows[0]["SessionKey"]);
                            if (string.IsNullOrWhiteSpace(pdd_SessionKey))
                            {
                                return;
                            }
                            // The controller works on the page in place. The UPDATE below reads a
                            // ReceiverMobileStringIndex column from the temp table built from this
                            // table, so that column must exist after this call.
                            PDDSafeController.EncryptReceiverInfo(pdd_SessionKey, dtVIP);
                            // The returned name is later placed in square brackets in the join. It
                            // is also passed to DropTable at the end of the page.
                            string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                            // A clustered index on RetailOrderID serves the join key A.VIP =
                            // B.RetailOrderID in the update below.
                            Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                            sb.Clear();
                            sb.AppendLine(" UPDATE A");
                            sb.AppendLine(" SET A.MobileTelPDDIndex=B.ReceiverMobileStringIndex");
                            sb.AppendLine(" FROM CustomerVIP A");
                            sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                            sb.AppendLine(" WHERE 1=1");
                            // Rows whose computed index is blank are left unchanged. They stay in
                            // the pending set, and the skipCount step below counts them.
                            sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                // ExecuteNonQuery returns the number of rows changed. If 50000
                                // rows were read and 49990 updated, skipCount grows by 10, so the
                                // next page begins after those 10 rows that still have no index.
                                skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                            }

                            // The page table is released and its temp table dropped before the
                            // next pass creates a new one. If an exception is thrown earlier in
                            // the page, these two steps are skipped.
                            dtVIP.Dispose();
                            Tool.DropTable(db, conn, tempTable);
                            // Only this counter ends the loop when pages keep returning rows. It
                            // counts passes, not rows.
                            forCount++;
                        }
                    }
                    #endregion 拼多多

                    #region 微盟微商城
                    // The Weimeng branch repeats the Pinduoduo steps. It works on
                    // MobileTelVIPIndex and uses VIPMarketPlaceSafeController with the shop
                    // SessionKey.
                    if (PlatformID == (int)PlatformType.VIPMarketplace)
                    {
                        int NullReceiverMobileCount = 0;
                        sb.Clear();
                        sb.AppendLine(" SELECT COUNT(1)");
                        sb.AppendLine(" FROM  CustomerVIP A");
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND ISNULL(A.MobileTelVIPIndex,'')=''");
                        sb.AppendLine(" AND A.MobileTel<>''");
                        using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbComm.Connection = conn;
                            NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
                        }
                        if (NullReceiverMobileCount <= 0)
                            return;

                        int pageSize = 50000;
                        int forCount = 0;
                        int skipCount = 0;
                        // This uses the same bound rule as the Pinduoduo loop: the count taken
                        // once, divided by 50000, plus one pass.
                        while (forCount <= NullReceiverMobileCount / pageSize)
                        {
                            sb.Clear();
                            sb.AppendLine(" WITH VVIP AS");
                            sb.AppendLine(" (");
                            sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                            sb.AppendLine("      FROM CustomerVIP A ");
                            sb.AppendLine("      WHERE 1=1");
                            sb.AppendLine("      AND ISNULL(A.MobileTelVIPIndex,'')=''");
                            sb.AppendLine("      AND A.MobileTel<>''");
                            sb.AppendLine(" )");
                            sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                            sb.AppendLine(" FROM VVIP A ");
                            sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                            sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                                db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                                dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                            }
                            if (dtVIP == null || dtVIP.Rows.Count <= 0)
                            {
                                return;
                            }
                            // A blank key stops the method before this page is encrypted or
                            // updated.
                            string sessionKey = ConvertService.ConvertToString(dtCustomer.Rows[0]["SessionKey"]);
                            if (string.IsNullOrWhiteSpace(sessionKey))
                            {
                                return;
                            }
                            // The controller must add ReceiverMobileStringIndex to the page,
                            // because the UPDATE below reads it through the temp table.
                            VIPMarketPlaceSafeController.EncryptReceiverInfo(sessionKey, dtVIP);
                            string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                            Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                            sb.Clear();
                            sb.AppendLine(" UPDATE A");
                            sb.AppendLine(" SET A.MobileTelVIPIndex=B.ReceiverMobileStringIndex");
                            sb.AppendLine(" FROM CustomerVIP A");
                            sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                            sb.AppendLine(" WHERE 1=1");
                            sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                // Rows read minus rows updated is the number this page left
                                // without an index. It moves the next page's lower bound forward
                                // by that amount.
                                skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                            }

                            dtVIP.Dispose();
                            Tool.DropTable(db, conn, tempTable);
                            forCount++;
                        }
                    }
                    #endregion 微盟微商城

                    #region 淘宝
                    // The Taobao branch follows the same paging but checks the session key's
                    // expiry on every page before encrypting.
                    if (PlatformID == (int)PlatformType.TaoBao)
                    {
                        int NullReceiverMobileCount = 0;
                        sb.Clear();
                        sb.AppendLine(" SELECT COUNT(1)");
                        sb.AppendLine(" FROM  CustomerVIP A");
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine(" AND ISNULL(A.MobileTelTBIndex,'')=''");
                        sb.AppendLine(" AND A.MobileTel<>''");
                        using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbComm.Connection = conn;
                            NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
                        }
                        if (NullReceiverMobileCount <= 0)
                            return;

                        int pageSize = 50000;
                        int forCount = 0;
                        int skipCount = 0;
                        while (forCount <= NullReceiverMobileCount / pageSize)
                        {
                            sb.Clear();
                            sb.AppendLine(" WITH VVIP AS");
                            sb.AppendLine(" (");
                            sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                            sb.AppendLine("      FROM CustomerVIP A ");
                            sb.AppendLine("      WHERE 1=1");
                            sb.AppendLine("      AND ISNULL(A.MobileTelTBIndex,'')=''");
                            sb.AppendLine("      AND A.MobileTel<>''");
                            sb.AppendLine(" )");
                            sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                            sb.AppendLine(" FROM VVIP A ");
                            sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                            sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                                db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                                dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                            }
                            if (dtVIP == null || dtVIP.Rows.Count <= 0)
                            {
                                return;
                            }
                            string sessionKey = ConvertService.ConvertToString(dtCustomer.Rows[0]["SessionKey"]);
                            if (string.IsNullOrWhiteSpace(sessionKey))
                            {
                                return;
                            }
                            // ConvertToDateTime returns a nullable value. The next line treats
                            // null, MinValue and MaxValue all as an unusable expiry.
                            DateTime? SessionKeyOverdue = ConvertService.ConvertToDateTime(dtCustomer.Rows[0]["SessionKeyOverdue"]);
                            // The check stops when the key expires within five minutes or has
                            // already expired. For example, with an expiry of 10:03 and a current
                            // time of 10:00, 10:03 minus 5 minutes is 9:58, which is not later
                            // than now, so the branch logs and returns.
                            if ((SessionKeyOverdue == null || SessionKeyOverdue == DateTime.MinValue || SessionKeyOverdue == DateTime.MaxValue || SessionKeyOverdue.Value.AddMinutes(-5) <= DateTime.Now))
                            {
                                //日志
                                Log.SaveLog("KS2_RetailOrderProcess.GetNotVipRetailOrder(DataTable dtRetailOrderID)", ksCustomer_ID+"TaoBaoSessionKey已过期，请重新授权");
                                // Pages written before the key lapsed keep their index. The rest
                                // stay pending for a later call.
                                return;
                            }
                            // The controller fills ReceiverMobileStringIndex on the page using the
                            // Taobao session key.
                            TaoBaoSafeController.EncryptReceiverInfo(sessionKey, dtVIP);
                            string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                            Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                            sb.Clear();
                            sb.AppendLine(" UPDATE A");
                            sb.AppendLine(" SET A.MobileTelTBIndex=B.ReceiverMobileStringIndex");
                            sb.AppendLine(" FROM CustomerVIP A");
                            sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                            sb.AppendLine(" WHERE 1=1");
                            sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                            {
                                dbComm.Connection = conn;
                                // The same unfinished-row arithmetic as the other branches sets
                                // the next page's starting row number.
                                skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                            }

                            dtVIP.Dispose();
                            Tool.DropTable(db, conn, tempTable);
                            forCount++;
                        }
                    }
                    #endregion 淘宝

                    #region 抖店
                    // Douyin shop work is delegated to a helper. The helper receives the shared
                    // builder, database object and open connection, so its SQL text is what the
                    // catch logs if it fails.
                    if (PlatformID == (int)PlatformType.DouDian)
                    {
                        UpdateVipEncryptStringIndexByDouDian(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 抖店

                    #region 有赞零售
                    // The Youzan helper fills MobileTelYZIndex through the same connection.
                    if (PlatformID == (int)PlatformType.YouZanRetail)
                    {
                        UpdateVipEncryptStringIndexByYouZan(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 有赞零售

                    #region 快手
                    // The Kuaishou helper fills MobileTelKSIndex through the same connection.
                    if (PlatformID == (int)PlatformType.KuaiShou)
                    {
                        UpdateVipEncryptStringIndexByKuaiShou(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 快手

                    #region 云集微店
                    // The Yunji helper fills MobileTelYunMallIndex through the same connection.
                    if (PlatformID == (int)PlatformType.YunMall)
                    {
                        UpdateVipEncryptStringIndexByYunMall(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 云集微店

                    #region 小红书
                    // The Xiaohongshu helper fills MobileTelXhsIndex. It can throw when no shop
                    // API row exists, and that exception lands in the catch below.
                    if (PlatformID == (int)PlatformType.XiaoHongShu)
                    {
                        UpdateVipEncryptStringIndexByXiaoHongShu(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 小红书

                    #region 爱库存
                    // The AiKuCun branch follows the same hand-off: shared builder, database
                    // object, connection and customer id.
                    if (PlatformID == (int)PlatformType.AiKuCun)
                    {
                        UpdateVipEncryptStringIndexByAiKuCun(sb, db, dbComm, conn, ksCustomer_ID);
                    }
                    #endregion 爱库存
                }
            }
            catch (Exception ex)
            {
                // The exception is logged together with the builder's last SQL text and is not
                // rethrown. A caller cannot tell from this method whether indexing finished.
                Log.SaveLog("KS2_RetailOrderProcess.GetNotVipRetailOrder(DataTable dtRetailOrderID)", ex, sb.ToString());
            }
            finally
            {
                // Lowering the flag here lets the next call run, whether this one finished,
                // returned early or failed.
                vipStatus = false;
            }
        }

        #region 抖店的VIP订单EncryptStringIndex更新
        /// <summary>
        /// 抖店的VIP订单EncryptStringIndex更新
        /// </summary>
        private static void UpdateVipEncryptStringIndexByDouDian(StringBuilder sb, Database db, DbCommand dbComm, DbConnection conn, string ksCustomer_ID)
        {
            // This helper runs the shared count-and-page loop on MobileTelXDIndex. The index comes
            // from XiaoDianSafeController, given the customer id rather than a session key, and no
            // key check is made.
            int NullReceiverMobileCount = 0;
            // The builder belongs to the caller, so its previous contents are cleared before each
            // statement.
            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.MobileTelXDIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            // The dbComm parameter is only a local slot here. Each using assigns and disposes its
            // own command.
            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
            {
                dbComm.Connection = conn;
                NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
            }
            if (NullReceiverMobileCount <= 0)
                return;

            int pageSize = 50000;
            int forCount = 0;
            int skipCount = 0;
            // The bound is fixed by the single count above. For example, 30000 pending rows gives
            // 30000 / 50000 = 0, so exactly one pass runs.
            while (forCount <= NullReceiverMobileCount / pageSize)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelXDIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                // The page table is local to each pass and is disposed at the end of that pass.
                DataTable dtVIP = null;
                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                    db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                    dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                }
                // An empty page returns from the helper. The caller then leaves its branch and
                // closes the connection.
                if (dtVIP == null || dtVIP.Rows.Count <= 0)
                {
                    return;
                }
                // The index is computed in place on the page from the customer id. The UPDATE
                // below reads ReceiverMobileStringIndex through the temp table.
                XiaoDianSafeController.CalculateStringIndex(ksCustomer_ID, dtVIP);
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelXDIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    // Rows read minus rows updated moves PageBegin forward past the rows that are
                    // still without an index.
                    skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                }

                dtVIP.Dispose();
                Tool.DropTable(db, conn, tempTable);
                forCount++;
            }
        }
        #endregion 抖店的VIP订单EncryptStringIndex更新

        #region 有赞的VIP订单EncryptStringIndex更新
        /// <summary>
        /// 有赞的VIP订单EncryptStringIndex更新
        /// </summary>
        private static void UpdateVipEncryptStringIndexByYouZan(StringBuilder sb, Database db, DbCommand dbComm, DbConnection conn, string ksCustomer_ID)
        {
            // The Youzan version of the loop works on MobileTelYZIndex and takes its index from
            // YouZanSafeController with the customer id.
            int NullReceiverMobileCount = 0;
            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.MobileTelYZIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
            {
                dbComm.Connection = conn;
                NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
            }
            if (NullReceiverMobileCount <= 0)
                return;

            int pageSize = 50000;
            int forCount = 0;
            int skipCount = 0;
            // The number of passes is fixed up front as count / 50000 + 1, using integer division.
            while (forCount <= NullReceiverMobileCount / pageSize)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelYZIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                DataTable dtVIP = null;
                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                    db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                    dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                }
                if (dtVIP == null || dtVIP.Rows.Count <= 0)
                {
                    return;
                }
                // Rows whose computed index stays blank are skipped by the update's filter and
                // remain pending.
                YouZanSafeController.CalculateStringIndex(ksCustomer_ID, dtVIP);
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelYZIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    // The skip arithmetic matches the other loops: only rows left blank push the
                    // next page's start forward.
                    skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                }

                dtVIP.Dispose();
                Tool.DropTable(db, conn, tempTable);
                forCount++;
            }
        }
        #endregion 有赞的VIP订单EncryptStringIndex更新

        #region 快手的VIP订单EncryptStringIndex更新
        /// <summary>
        /// 快手的VIP订单EncryptStringIndex更新
        /// </summary>
        private static void UpdateVipEncryptStringIndexByKuaiShou(StringBuilder sb, Database db, DbCommand dbComm, DbConnection conn, string ksCustomer_ID)
        {
            // The Kuaishou version works on MobileTelKSIndex and takes its index from
            // KuaiShouSafeController with the customer id.
            int NullReceiverMobileCount = 0;
            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.MobileTelKSIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
            {
                dbComm.Connection = conn;
                NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
            }
            if (NullReceiverMobileCount <= 0)
                return;

            int pageSize = 50000;
            int forCount = 0;
            int skipCount = 0;
            while (forCount <= NullReceiverMobileCount / pageSize)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelKSIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                DataTable dtVIP = null;
                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                    db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                    dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                }
                if (dtVIP == null || dtVIP.Rows.Count <= 0)
                {
                    return;
                }
                // The controller must leave ReceiverMobileStringIndex on the page for the join
                // update below.
                KuaiShouSafeController.CalculateStringIndex(ksCustomer_ID, dtVIP);
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelKSIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    // For example, 20000 rows read and 20000 updated leaves skipCount unchanged,
                    // so the next page starts again at row number 1 of what remains.
                    skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                }

                dtVIP.Dispose();
                Tool.DropTable(db, conn, tempTable);
                forCount++;
            }
        }
        #endregion 快手的VIP订单EncryptStringIndex更新

        #region 云集微店的VIP订单EncryptStringIndex更新
        /// <summary>
        /// 云集微店的VIP订单EncryptStringIndex更新
        /// </summary>
        private static void UpdateVipEncryptStringIndexByYunMall(StringBuilder sb, Database db, DbCommand dbComm, DbConnection conn, string ksCustomer_ID)
        {
            // The Yunji version works on MobileTelYunMallIndex. It calls
            // YunMallSafeController.EncryptReceiverInfo with the customer id where other helpers
            // call CalculateStringIndex.
            int NullReceiverMobileCount = 0;
            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.MobileTelYunMallIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
            {
                dbComm.Connection = conn;
                NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
            }
            if (NullReceiverMobileCount <= 0)
                return;

            int pageSize = 50000;
            int forCount = 0;
            int skipCount = 0;
            while (forCount <= NullReceiverMobileCount / pageSize)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelYunMallIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                DataTable dtVIP = null;
                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                    db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                    dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                }
                if (dtVIP == null || dtVIP.Rows.Count <= 0)
                {
                    return;
                }
                // The update below copies only non-blank ReceiverMobileStringIndex values produced
                // on the page by this call.
                YunMallSafeController.EncryptReceiverInfo(ksCustomer_ID, dtVIP);
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelYunMallIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    // Unfinished rows on this page raise skipCount by the gap between rows read
                    // and rows changed.
                    skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                }

                dtVIP.Dispose();
                Tool.DropTable(db, conn, tempTable);
                forCount++;
            }
        }
        #endregion 云集微店的VIP订单EncryptStringIndex更新

        #region 小红书的VIP订单EncryptStringIndex更新
        /// <summary>
        /// 小红书的VIP订单EncryptStringIndex更新
        /// </summary>
        private static void UpdateVipEncryptStringIndexByXiaoHongShu(StringBuilder sb, Database db, DbCommand dbComm, DbConnection conn, string ksCustomer_ID)
        {
            // The Xiaohongshu version works on MobileTelXhsIndex. It builds a credential object
            // from the shop's API row on every page before computing indexes.
            int NullReceiverMobileCount = 0;
            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM  CustomerVIP A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.MobileTelXhsIndex,'')=''");
            sb.AppendLine(" AND A.MobileTel<>''");
            using (dbComm = db.GetSqlStringCommand(sb.ToString()))
            {
                dbComm.Connection = conn;
                NullReceiverMobileCount = ConvertService.ConvertToInt(dbComm.ExecuteScalar());
            }
            if (NullReceiverMobileCount <= 0)
                return;

            int pageSize = 50000;
            int forCount = 0;
            int skipCount = 0;
            while (forCount <= NullReceiverMobileCount / pageSize)
            {
                sb.Clear();
                sb.AppendLine(" WITH VVIP AS");
                sb.AppendLine(" (");
                sb.AppendLine("      SELECT ROW_NUMBER() OVER(ORDER BY A.UpdateTimeStamp ASC) ROWNUM,A.VIP RetailOrderID,A.MobileTel ReceiverMobile");
                sb.AppendLine("      FROM CustomerVIP A ");
                sb.AppendLine("      WHERE 1=1");
                sb.AppendLine("      AND ISNULL(A.MobileTelXhsIndex,'')=''");
                sb.AppendLine("      AND A.MobileTel<>''");
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT A.RetailOrderID,A.ReceiverMobile");
                sb.AppendLine(" FROM VVIP A ");
                sb.AppendLine(" WHERE A.ROWNUM>@PageBegin");
                sb.AppendLine(" AND A.ROWNUM<=@PageEnd");
                DataTable dtVIP = null;
                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    db.AddInParameter(dbComm, "PageBegin", DbType.Int32, skipCount);
                    db.AddInParameter(dbComm, "PageEnd", DbType.Int32, skipCount + pageSize);
                    dtVIP = db.ExecuteDataSet(dbComm).Tables[0];
                }
                if (dtVIP == null || dtVIP.Rows.Count <= 0)
                {
                    return;
                }
                // The API row is looked up again on every pass rather than once before the loop.
                DataRow drTargetShopInfo = new KS2_Customer().GetApiInfo(ksCustomer_ID);
                if (drTargetShopInfo == null)
                {
                    // This exception is not caught here. It reaches CreateVipIndex's catch, which
                    // logs it with the page query last built in the builder.
                    throw new Exception("没有找到对应的店铺信息!");
                }
                string TargetShopAppKey = drTargetShopInfo["AppKey"].ToString();
                string TargetShopAppSecret = drTargetShopInfo["AppSecret"].ToString();
                string TargetShopSessionKey = drTargetShopInfo["SessionKey"].ToString();

                // The braces that follow form a plain block of assignments, not an object
                // initializer. PlatformID is fixed to XiaoHongShu for the controller.
                KSCustomerEx ksCustomer_Ex = new KSCustomerEx();
                {
                    ksCustomer_Ex.PlatformID = (int)PlatformType.XiaoHongShu;
                    ksCustomer_Ex.AppKey = TargetShopAppKey;
                    ksCustomer_Ex.AppSecret = TargetShopAppSecret;
                    ksCustomer_Ex.SessionKey = TargetShopSessionKey;
                }
                // The controller takes the whole credential object rather than a bare key. It must
                // fill ReceiverMobileStringIndex on the page for the update below.
                XiaoHongShuSafeController.CalculateStringIndex(ksCustomer_Ex, dtVIP);
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVIP);
                Tool.CreateClusteredIndex(db, conn, sb, tempTable, "RetailOrderID");

                sb.Clear();
                sb.AppendLine(" UPDATE A");
                sb.AppendLine(" SET A.MobileTelXhsIndex=B.ReceiverMobileStringIndex");
                sb.AppendLine(" FROM CustomerVIP A");
                sb.AppendLine(" INNER JOIN [" + tempTable + "] B ON A.VIP=B.RetailOrderID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND ISNULL(B.ReceiverMobileStringIndex,'')<>''");

                using (dbComm = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbComm.Connection = conn;
                    // The unfinished-row count from this page moves the next page's lower bound
                    // forward.
                    skipCount += dtVIP.Rows.Count - dbComm.ExecuteNonQuery();
                }

                dtVIP.Dispose();
                Tool.DropTable(db, conn, tempTable);
                // The pass counter ends the loop once it exceeds count / 50000, even if pending
                // rows remain.
                forCount++;
            }
        }
        #endregion 小红书的VIP订单EncryptStringIndex更新
    }
}
