/*
 * Stores downloaded online exchange (after-sale) records in KS2_OnlineExchange and drives the
 * retail-side work that follows from them. SaveOnlineExchange stages the incoming rows in a temp
 * table, upserts them and links each dispute to its old retail order, then commits. It then
 * revokes conflicting return applications outside any transaction and, in a second transaction,
 * creates replacement retail orders (through a plugin if one is found), with return notices and
 * exchange records, and syncs status, lock and logistics data. SaveOnlineResendInfo follows a
 * similar path for resend records and reuses CreateRetailOrderByTempData. The helpers share the
 * caller's connection, transaction and one StringBuilder, which each step overwrites and which is
 * logged on failure; temp table names carry data from step to step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Reflection;
using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;
using Kingshop.Dal.Interface;
using Kingshop.Tool;
using Kingshop.Safe.Controller;

namespace Kingshop.Dal
{
    public class KS2_OnlineExchange
    {
        /// <summary>
        /// Per-shop option reader, used here for the store-warehouse options and the batch-price
        /// option.
        /// </summary>
        private readonly KS2_Options _dalKS2_Options = new KS2_Options();
        /// <summary>
        /// Shared retail-order processing layer; it supplies size-layout conversion, return
        /// application and customer renotice creation, balance posting and remark logging to
        /// ReturnRetailOrder.
        /// </summary>
        private readonly KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
        /// <summary>
        /// Used only to look up store information when a replacement return is routed to a store's
        /// warehouse.
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// 查询空的换货单
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlineExchangeEmpty()
        {
            // Returns an empty table with the column set that SaveOnlineExchange reads back from
            // its staged temp table, so callers can fill rows with the right names and types.
            // RetailOrderID and OldRetailOrderID are not in the list; the save path fills them
            // later on the persistent table.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // 1. SQL: 获取换货单
                    sb.Length = 0;
                    sb.AppendLine("SELECT DisputeID, BizOrderID, [Status], SellerLogisticNo, SellerLogisticName, SellerNick, [Address]");
                    sb.AppendLine(", AlipayNo, Title, [Description], Reason, RefundPhase, RefundVersion, BoughtSku, Num, Price, ExchangeSku, BuyerLogisticNo");
                    sb.AppendLine(", BuyerLogisticName, BuyerNick, BuyerPhone, BuyerName, BuyerAddress, OperationContraint, AdvanceStatus, CsStatus");
                    sb.AppendLine(", GoodStatus, TimeOut, Created, Modified, KSCustomer_ID, BoughtBarcode, ExchangeBarcode, OAID, RefundID, StoreID");
                    sb.AppendLine(", SkuPropertiesName, BuyerOpenId, NewExchangeRepair");
                    sb.AppendLine("FROM KS2_OnlineExchange WITH(NOLOCK)");
                    // 1 = 2 is never true, so the query returns zero rows but the full schema.
                    sb.AppendLine("WHERE 1 = 2");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // ExecuteDataSet returns one table for the single SELECT; table 0 is the
                        // schema-only result.
                        DataSet ds = db.ExecuteDataSet(cmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the SQL built so far, then rethrows so the caller still sees the failure.
                Log.SaveLog("KS2_OnlineExchange(GetOnlineExchangeEmpty)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存 实体
        /// </summary>
        /// <param name="dtOnlineExchange"></param>
        public void SaveOnlineExchange(DataTable dtOnlineExchange)
        {
            // Runs in two transactions on one connection. The first covers the price fill, the
            // upsert and the old-order links. The revoke step runs between them with no
            // transaction. The second covers order creation and the order and goods updates. A
            // failure after the first commit leaves the upserted rows and links in place.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd;
            DbTransaction trans;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // 0、先合并成一张临时表
                    string tempTableNew = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineExchange);
                    // Later statements join the staged rows to KS2_OnlineExchange and to each
                    // other by DisputeID, so the clustered index is built on that column before
                    // any of them run.
                    Tool.CreateClusteredIndex(db, conn, sb, tempTableNew, "DisputeID");

                    // The temp table and its index are created before this point, so they are
                    // outside the first transaction.
                    trans = conn.BeginTransaction();

                    #region 处理套餐的情况
                    // 更新线上售后单的实际成交总金额
                    sb.Length = 0;
                    // Fills a blank Price on staged rows from the deal prices of the matching
                    // retail goods lines. The first branch covers package items whose old order is
                    // neither split nor merged: it sums DiscountPrice per BizOrderID and
                    // DisputeID, so a package sold as goods lines at 30 and 20 under the same
                    // EOrderGoodsID gives Price 50. The second branch covers everything else and
                    // takes each matching line's DiscountPrice.
                    sb.AppendLine(" WITH TEMP ");
                    sb.AppendLine(" AS( ");
                    sb.AppendLine("     SELECT A.BizOrderID, SUM(B.DiscountPrice) AS TotalPrice ");
                    sb.AppendLine("     FROM [" + tempTableNew + "] A ");
                    sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods B ON A.BizOrderID = B.EOrderGoodsID ");
                    sb.AppendLine("    INNER JOIN KS2_RetailOrder KR ON B.RetailOrderID = KR.RetailOrderID");
                    // ISNULL(..., '') = '' treats both NULL and the empty string as a missing
                    // price; rows that already carry a price are left alone.
                    sb.AppendLine("     WHERE ISNULL(A.Price, '') = '' ");
                    sb.AppendLine("    AND ISNULL(KR.IsSplit,0) = 0");
                    sb.AppendLine("    AND ISNULL(KR.IsMerge,0) = 0");
                    // A staged row counts as a package when a '套餐' (package) relation exists for
                    // the same shop with SkuOuterID equal to its ExchangeBarcode. Either
                    // WebBarcodeNum must equal ExchangeSku, or ExchangeSku must be empty and the
                    // relation's web goods name must equal Title. The NOT EXISTS branch below uses
                    // the same test inverted, so each staged row falls in exactly one branch.
                    sb.AppendLine("    AND EXISTS(SELECT 1 FROM KS2_OnlineGoodsRelate CA WHERE CA.RelateType='套餐' AND CA.KSCustomer_ID=A.KSCustomer_ID AND CA.SkuOuterID=A.ExchangeBarcode AND (CA.WebBarcodeNum=A.ExchangeSku OR (ISNULL(A.ExchangeSku,'') = '' AND CA.WebGoods_Name = A.Title)))");
                    sb.AppendLine("     GROUP BY A.BizOrderID,A.DisputeID ");
                    sb.AppendLine(" UNION ALL");
                    sb.AppendLine(" SELECT A.BizOrderID,B.DiscountPrice");
                    sb.AppendLine(" FROM " + tempTableNew + " A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.BizOrderID=B.EOrderGoodsID");
                    sb.AppendLine(" WHERE ISNULL(A.Price,'')='' ");
                    sb.AppendLine("    AND NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsRelate CA WHERE CA.RelateType='套餐' AND CA.KSCustomer_ID=A.KSCustomer_ID AND CA.SkuOuterID=A.ExchangeBarcode AND (CA.WebBarcodeNum=A.ExchangeSku OR (ISNULL(A.ExchangeSku,'') = '' AND CA.WebGoods_Name = A.Title)))");
                    sb.AppendLine(" ) ");
                    // Only rows still blank are written, so a price that came with the download is
                    // never replaced.
                    sb.AppendLine(" UPDATE A SET A.Price = B.TotalPrice ");
                    sb.AppendLine(" FROM [" + tempTableNew + "] A ");
                    sb.AppendLine(" INNER JOIN TEMP B ON A.BizOrderID = B.BizOrderID ");
                    sb.AppendLine(" WHERE ISNULL(A.Price, '') = '' ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    // 1、批量更新 已经存在的数据
                    sb.Length = 0;
                    // Refreshes stored rows that match by DisputeID. BizOrderID, SellerNick,
                    // BoughtSku, Num, Price, BuyerNick, Created, KSCustomer_ID, BuyerOpenId,
                    // RetailOrderID and OldRetailOrderID are not in the SET list, so a price
                    // filled above only reaches rows that are inserted below.
                    sb.AppendLine("UPDATE [KS2_OnlineExchange] SET [Status] = B.[Status]");
                    sb.AppendLine("      ,[SellerLogisticNo] = B.SellerLogisticNo");
                    sb.AppendLine("      ,[SellerLogisticName] = B.SellerLogisticName");
                    sb.AppendLine("      ,[Address] = B.Address");
                    sb.AppendLine("      ,[AlipayNo] = B.AlipayNo");
                    sb.AppendLine("      ,[Description] = B.[Description]");
                    sb.AppendLine("      ,[Reason] = B.Reason");
                    sb.AppendLine("      ,[RefundPhase] = B.RefundPhase");
                    sb.AppendLine("      ,[RefundVersion] = B.RefundVersion");
                    sb.AppendLine("      ,[ExchangeSku] = B.ExchangeSku");
                    sb.AppendLine("      ,[BuyerLogisticNo] = B.BuyerLogisticNo");
                    sb.AppendLine("      ,[BuyerLogisticName] = B.BuyerLogisticName");
                    sb.AppendLine("      ,[BuyerPhone] = B.BuyerPhone");
                    sb.AppendLine("      ,[BuyerName] = B.BuyerName");
                    sb.AppendLine("      ,[BuyerAddress] = B.BuyerAddress");
                    sb.AppendLine("      ,[OperationContraint] = B.OperationContraint");
                    sb.AppendLine("      ,[AdvanceStatus] = B.AdvanceStatus");
                    sb.AppendLine("      ,[CsStatus] = B.CsStatus");
                    sb.AppendLine("      ,[GoodStatus] = B.GoodStatus");
                    sb.AppendLine("      ,[TimeOut] = B.TimeOut");
                    sb.AppendLine("      ,[Modified] = B.Modified");
                    // ISNULL keeps the stored barcodes when the download carries NULL, so a later
                    // download without barcodes does not clear them.
                    sb.AppendLine("      ,[BoughtBarcode] = ISNULL(B.BoughtBarcode,A.BoughtBarcode)");
                    sb.AppendLine("      ,[ExchangeBarcode] = ISNULL(B.ExchangeBarcode,A.ExchangeBarcode)");
                    sb.AppendLine("      ,[OAID] = B.OAID");
                    sb.AppendLine("      ,[RefundID] = B.RefundID");
                    sb.AppendLine("      ,[StoreID] = B.StoreID");
                    sb.AppendLine("      ,[Title] = B.Title");
                    sb.AppendLine("      ,[SkuPropertiesName] = B.SkuPropertiesName");
                    // A NULL flag is stored as 0, the same default the INSERT below applies.
                    sb.AppendLine("      ,[NewExchangeRepair] = ISNULL(B.NewExchangeRepair,0)");
                    sb.AppendLine(" FROM [KS2_OnlineExchange] A");
                    sb.AppendLine(" INNER JOIN [" + tempTableNew + "] B ON A.DisputeID = B.DisputeID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    // 2、批量写入
                    sb.Length = 0;
                    // Runs after the UPDATE and inserts only DisputeIDs not yet stored, so each
                    // staged dispute is either updated or inserted, never both.
                    sb.AppendLine("INSERT INTO KS2_OnlineExchange(DisputeID, BizOrderID, Status, SellerLogisticNo, SellerLogisticName, SellerNick, Address");
                    sb.AppendLine("     , AlipayNo, Title, Description, Reason, RefundPhase, RefundVersion, BoughtSku, Num, Price, ExchangeSku, BuyerLogisticNo");
                    sb.AppendLine("     , BuyerLogisticName, BuyerNick, BuyerPhone, BuyerName, BuyerAddress, OperationContraint, AdvanceStatus, CsStatus");
                    sb.AppendLine("     , GoodStatus, TimeOut, Created, Modified,KSCustomer_ID, BoughtBarcode, ExchangeBarcode, OAID, RefundID, StoreID");
                    sb.AppendLine("     , SkuPropertiesName, NewExchangeRepair,BuyerOpenId");
                    sb.AppendLine("     )");
                    sb.AppendLine("SELECT DisputeID, BizOrderID, Status, SellerLogisticNo, SellerLogisticName, SellerNick, Address");
                    sb.AppendLine("     , AlipayNo, Title, Description, Reason, RefundPhase, RefundVersion, BoughtSku, Num, Price, ExchangeSku, BuyerLogisticNo");
                    sb.AppendLine("     , BuyerLogisticName, BuyerNick, BuyerPhone, BuyerName, BuyerAddress, OperationContraint, AdvanceStatus, CsStatus");
                    sb.AppendLine("     , GoodStatus, TimeOut, Created, Modified,KSCustomer_ID, BoughtBarcode, ExchangeBarcode, OAID, RefundID, StoreID");
                    sb.AppendLine("     , SkuPropertiesName, ISNULL(NewExchangeRepair,0),BuyerOpenId");
                    sb.AppendLine("  FROM [" + tempTableNew + "]");
                    sb.AppendLine("     WHERE NOT EXISTS (SELECT 1 FROM [KS2_OnlineExchange] CA");
                    sb.AppendLine("              WHERE CA.DisputeID = [" + tempTableNew + "].DisputeID)");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    // 增加旧单号的关联
                    int tbNoExistsCount = 0;
                    // SELECT INTO creates this table holding the staged DisputeIDs whose stored
                    // row has neither a RetailOrderID nor an OldRetailOrderID, i.e. disputes not
                    // yet tied to any retail order. ExecuteNonQuery returns the number of rows
                    // copied.
                    string tbNoExists = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.DisputeID");
                    sb.AppendLine(" INTO [" + tbNoExists + "]");
                    sb.AppendLine("  FROM [" + tempTableNew + "] A");
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM KS2_OnlineExchange CA WHERE CA.DisputeID = A.DisputeID AND ISNULL(CA.RetailOrderID,'') ='' AND ISNULL(CA.OldRetailOrderID,'') ='')");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        tbNoExistsCount = cmd.ExecuteNonQuery();
                    }
                    // 如果有不存在的时候再处理一遍
                    FillOldRetailOrderID(db, conn, trans, tbNoExists);
                    // Committing here makes the upserted rows and their OldRetailOrderID visible
                    // to RevokeRenoticeApply, which reads KS2_OnlineExchange on the same
                    // connection without a transaction.
                    trans.Commit();

                    // May delete disputes from the staged table when a conflicting return
                    // application cannot be revoked. Those disputes then drop out of order
                    // creation and the updates below, so this call must come before them.
                    RevokeRenoticeApply(db, conn, sb, tempTableNew);

                    // The second transaction covers everything that creates or changes retail
                    // orders.
                    trans = conn.BeginTransaction();


                    // Plugins are looked up in the Enhancement folder under the application base
                    // directory.
                    PluginManager.PluginManager pluginManager = new PluginManager.PluginManager();
                    pluginManager.PluginPath = AppDomain.CurrentDomain.BaseDirectory + "\\Enhancement";
                    // The lookup key is the interface name. When a plugin implements it, the
                    // plugin replaces CreateNewRetailOrder entirely and gets the same connection,
                    // transaction and staged table.
                    IOnlineExchangeCreateNewRetailOrder instOnlineExchange = (IOnlineExchangeCreateNewRetailOrder)pluginManager.GetPluginFunction(typeof(IOnlineExchangeCreateNewRetailOrder).Name);
                    if (instOnlineExchange != null)
                    {
                        instOnlineExchange.CreateNewRetailOrder(db, conn, trans, tempTableNew);
                    }
                    else
                    {
                        // Receives the whole staged table, not the tbNoExists subset.
                        // CreateNewRetailOrder filters out disputes that already have a
                        // RetailOrderID itself.
                        CreateNewRetailOrder(db, conn, trans, tempTableNew);
                    }

                    // Runs after order creation so that newly created replacement orders, whose
                    // EOrderID is the DisputeID, get their status, lock and OAID in the same pass.
                    UpdateRetailOrder(db, conn, trans, tempTableNew);
                    UpdateRetailOrderGoods(db, conn, trans, tempTableNew);
                  
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                // The tag names this method; the helpers below reuse the same tag in their own
                // handlers.
                Log.SaveLog("KS2_OnlineExchange(SaveOnlineExchange)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 回填旧零售单号，当旧零售订单未生成时
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="tbNoExists"></param>
        /// <returns></returns>
        private bool FillOldRetailOrderID(Database db, DbConnection conn, DbTransaction trans, string tbNoExists)
        {
            // Two passes fill OldRetailOrderID for the disputes listed in tbNoExists. The first
            // links through the goods line whose EOrderGoodsID equals the dispute's BizOrderID.
            // The second links through another exchange on the same BizOrderID that already
            // produced a retail order. The second UPDATE applies to every matched dispute with no
            // emptiness test of its own, so where both passes match, the value from the second
            // pass is the one kept.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("UPDATE KS2_OnlineExchange SET OldRetailOrderID = B.RetailOrderID");
                sb.AppendLine("FROM KS2_OnlineExchange A");
                sb.AppendLine("INNER JOIN (");
                // MAX picks one retail order when several unsplit, unmerged orders contain the
                // goods line, so each dispute gets exactly one value.
                sb.AppendLine("\t\t\tSELECT A.DisputeID,MAX(B.RetailOrderID) RetailOrderID");
                sb.AppendLine("\t\t\tFROM [" + tbNoExists + "] A");
                sb.AppendLine("         INNER JOIN KS2_OnlineExchange D ON A.DisputeID = D.DisputeID");
                sb.AppendLine("\t\t\tINNER JOIN KS2_RetailOrderGoods C ON D.BizOrderID = C.EOrderGoodsID ");
                sb.AppendLine("\t\t\tINNER JOIN KS2_RetailOrder B ON C.RetailOrderID = B.RetailOrderID ");
                // Split or merged orders are skipped, so a dispute whose only match is a split or
                // merged order keeps an empty OldRetailOrderID after this pass.
                sb.AppendLine("         WHERE ISNULL(B.IsSplit,0) = 0 AND ISNULL(B.IsMerge,0) = 0");
                sb.AppendLine("\t\t\tGROUP BY A.DisputeID");
                sb.AppendLine("\t\t\t) B ON A.DisputeID = B.DisputeID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // 再次更新之前是空的旧零售单号
                sb.Length = 0;
                // Example: disputes D1 and D2 share BizOrderID X, D1 already created retail order
                // R2, and the first pass set D2 to old order R1. If R2 passes the filters below,
                // D2's OldRetailOrderID becomes R2.
                sb.AppendLine("UPDATE KS2_OnlineExchange SET OldRetailOrderID = B.RetailOrderID");
                sb.AppendLine("FROM KS2_OnlineExchange A");
                sb.AppendLine("INNER JOIN (");
                sb.AppendLine("\t\t\tSELECT A.DisputeID,MAX(B.RetailOrderID) RetailOrderID");
                sb.AppendLine("\t\t\tFROM [" + tbNoExists + "] A");
                sb.AppendLine("         INNER JOIN KS2_OnlineExchange D ON A.DisputeID = D.DisputeID");
                // Joins to sibling exchange rows on the same BizOrderID, excluding the dispute
                // itself, and uses their RetailOrderID.
                sb.AppendLine("\t\t\tINNER JOIN KS2_OnlineExchange C ON D.BizOrderID = C.BizOrderID AND C.DisputeID <> D.DisputeID");
                sb.AppendLine("\t\t\tINNER JOIN KS2_RetailOrder B ON C.RetailOrderID = B.RetailOrderID ");
                sb.AppendLine("         WHERE ISNULL(B.IsSplit,0) = 0 AND ISNULL(B.IsMerge,0) = 0");
                // Orders with OrderStatusID 9 or OperatorStatusID 6 are excluded, as are empty
                // order IDs.
                sb.AppendLine("             AND B.OrderStatusID <> 9 AND B.OperatorStatusID <> 6 AND ISNULL(B.RetailOrderID,'') <> ''");
                // Siblings in status '换货关闭' (exchange closed) are not used as a source.
                sb.AppendLine("             AND C.[Status] <> '换货关闭' ");
                sb.AppendLine("\t\t\tGROUP BY A.DisputeID");
                sb.AppendLine("\t\t\t) B ON A.DisputeID = B.DisputeID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineExchange(SaveOnlineExchange)", ex, sb.ToString());
                throw ex;
            }
            // Always returns true; failures surface as exceptions.
            return true;
        }

        /// <summary>
        /// Acts on retail orders whose EOrderID equals a staged DisputeID, i.e. orders created from
        /// these exchanges, either in this run or earlier. It writes a lock remark first and then
        /// updates status and lock. The order matters: the remark query requires IsLock = 0, which
        /// the UPDATE would change, so a remark is written only in the run that first locks the
        /// order.
        /// </summary>
        private bool UpdateRetailOrder(Database db, DbConnection conn, DbTransaction trans, string tbOnlineExchange)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Clear();
                // LogType 1 marks these entries; the remark text embeds the unknown exchange
                // status.
                sb.AppendLine(" INSERT KS2_RetailOrderRemarkLog(AutoID,RetailOrderID, Remark,Operator,ModifyTime,LogType)");
                sb.AppendLine("SELECT NEWID(),A.RetailOrderID,'未知换货状态['+B.Status+'],零售订单锁单','ToolSystem',GETDATE(),1");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine("INNER JOIN KS2_OnlineExchange B ON A.EOrderID = B.DisputeID");
                sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tbOnlineExchange + "] CA WHERE CA.DisputeID = B.DisputeID)");
                // A status is "unknown" when KS2_ExchangeOrderStatusAdd has no row for the order's
                // platform and that status value.
                sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_ExchangeOrderStatusAdd CA WHERE A.[PlatformID]=CA.[PlatformID] AND B.Status=CA.[MappingID])");
                // Only orders whose OperatorStatusID is in this set are logged, the same set the
                // UPDATE below uses for locking.
                sb.AppendLine(" AND A.OperatorStatusID IN (0,1,2,3,4,9)");
                sb.AppendLine(" AND ISNULL(A.IsLock,0)=0");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // OrderStatusID changes only when a mapping row exists and its IsModifyOrderStatus
                // is 1; IsLock becomes 1 only when no mapping exists and OperatorStatusID is in
                // the set. Example: an unmapped status on an order with OperatorStatusID 2 gives
                // IsLock 1; a mapped status with StatusID 5 and IsModifyOrderStatus 1 gives
                // OrderStatusID 5.
                sb.AppendLine("UPDATE KS2_RetailOrder SET OrderStatusID = CASE WHEN ESA.[StatusID] IS NOT NULL AND ESA.[IsModifyOrderStatus]=1 THEN  ESA.[StatusID] ELSE A.OrderStatusID END");
                sb.AppendLine(", IsLock=CASE WHEN ESA.[StatusID] IS NULL AND A.OperatorStatusID IN (0,1,2,3,4,9) THEN 1 ELSE A.IsLock END");
                // OAID is copied for every matched order, whatever the mapping.
                sb.AppendLine("     , OAID = B.OAID");
                sb.AppendLine("FROM KS2_RetailOrder A");
                sb.AppendLine("INNER JOIN KS2_OnlineExchange B ON A.EOrderID = B.DisputeID");
                sb.AppendLine("LEFT JOIN KS2_ExchangeOrderStatusAdd ESA ON A.[PlatformID]=ESA.[PlatformID] AND B.Status=ESA.[MappingID]");
                sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tbOnlineExchange + "] CA WHERE CA.DisputeID = B.DisputeID)");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineExchange(SaveOnlineExchange)", ex, sb.ToString());
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Pushes the buyer's return logistics from each staged exchange to the retail goods lines
        /// it refers to, and from there to any return notices and return applications linked to
        /// those lines.
        /// </summary>
        private bool UpdateRetailOrderGoods(Database db, DbConnection conn, DbTransaction trans, string tbOnlineExchange)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // Matches goods lines by EOrderGoodsID = BizOrderID, so this touches the old
                // order's line, not the replacement order's. Values are copied as they are,
                // including NULL.
                sb.AppendLine("UPDATE KS2_RetailOrderGoods SET ReturnExpressNo = B.BuyerLogisticNo");
                sb.AppendLine("                              , ReturnLogisticsName = B.BuyerLogisticName");
                sb.AppendLine("FROM KS2_RetailOrderGoods A");
                sb.AppendLine("INNER JOIN KS2_OnlineExchange B ON A.EOrderGoodsID = B.BizOrderID");
                sb.AppendLine("WHERE EXISTS (SELECT 1 FROM [" + tbOnlineExchange + "] CA WHERE CA.DisputeID = B.DisputeID)");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                #region 增加打通线启换货回寄信息到补货单
                // Collects the return notices reached through return application goods (KSAutoID =
                // goods line AutoID), one row per linked line.
                string tbTempRenotice = DatabaseService.NewTempTableName();//暂存补货单的临时表
                sb.Length = 0;
                sb.AppendLine("SELECT RA.RenoticeID,A.BuyerLogisticName AS CompanyName,A.BuyerLogisticNo AS ExpressNo");
                sb.AppendLine("INTO [" + tbTempRenotice + "]");
                sb.AppendLine("FROM KS2_OnlineExchange A");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods KRG ON KRG.EOrderGoodsID=A.BizOrderID");
                sb.AppendLine("INNER JOIN KS2_RenoticeApplyGoods RAG ON RAG.KSAutoID=KRG.AutoID");
                sb.AppendLine("INNER JOIN KS2_RenoticeApply RA ON RA.RenoticeApplyID=RAG.RenoticeApplyID");
                sb.AppendLine("INNER JOIN [" + tbOnlineExchange + "] TA ON A.DisputeID = TA.DisputeID");
                // Exchanges with neither a logistics number nor a company name are skipped, so no
                // empty suffix is appended to a remark.
                sb.AppendLine("WHERE (ISNULL(A.BuyerLogisticNo,'') <> '' OR ISNULL(A.BuyerLogisticName,'') <> '')");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                // The two statements below join this table by RenoticeID.
                Tool.CreateIndex(db, conn, trans, sb, tbTempRenotice, "RenoticeID");

                //更新补货单快递信息
                sb.Length = 0;
                // Appends "，company，number" to the notice remark and sets Manual_ID to the express
                // number. MAX collapses several linked lines into one value per notice.
                sb.AppendLine("UPDATE Renotice SET Remark =CAST(A.Remark AS VARCHAR(MAX)) + '，' + B.CompanyName + '，' + B.ExpressNo");
                sb.AppendLine(",Manual_ID=B.ExpressNo");
                sb.AppendLine("FROM Renotice A");
                sb.AppendLine("INNER JOIN (SELECT RenoticeID,MAX(CompanyName) CompanyName,MAX(ExpressNo) ExpressNo FROM [" + tbTempRenotice + "] GROUP BY RenoticeID) B ON A.RenoticeID = B.RenoticeID");
                // The NOT LIKE guard stops a repeat run from appending the same suffix again.
                // Example: remark "abc" with company "C" and number "N" becomes "abc，C，N"; on the
                // next run the LIKE '%，C，N' test matches and the row is skipped.
                sb.AppendLine("WHERE A.Remark NOT LIKE '%，' + B.CompanyName + '，' + B.ExpressNo");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                //更新补货申请单
                sb.Length = 0;
                // Only applications with an empty ReturnExpressNo are filled, so a number already
                // entered is kept.
                sb.AppendLine("UPDATE KS2_RenoticeApply SET ReturnExpressNo=B.ExpressNo");
                sb.AppendLine("FROM KS2_RenoticeApply A");
                sb.AppendLine("INNER JOIN [" + tbTempRenotice + "] B ON A.RenoticeID = B.RenoticeID");
                // Several temp rows per notice can match one application; any of their numbers may
                // be written.
                sb.AppendLine("WHERE ISNULL(A.ReturnExpressNo,'') = ''");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineExchange(SaveOnlineExchange)", ex, sb.ToString());
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// The parameter receives the whole staged table from SaveOnlineExchange. Disputes are
        /// filtered below by status mapping, barcode and RetailOrderID. The method builds one temp
        /// row per qualifying exchange, turns those rows into retail orders, writes the new IDs
        /// back, and then creates a return per old order and return-logistics group.
        /// </summary>
        private bool CreateNewRetailOrder(Database db, DbConnection conn, DbTransaction trans, string tbNoExists)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                #region 临时表中存储需要创建的零售单

                // One row per exchange line; rows sharing an ID later share one retail order.
                string tbRetailOrder = DatabaseService.NewTempTableName();

                sb.Length = 0;
                // DENSE_RANK gives a zero-based sequence per dispute key, used below as the offset
                // for the new bill number. For platform 23, a DisputeID containing '_' is cut at
                // the first '_', so "A_1" and "A_2" both rank on "A", share an ID and end up on
                // the same retail order.
                sb.AppendLine("SELECT DISTINCT DENSE_RANK() OVER (ORDER BY CASE WHEN C.PlatformID IN ( 23 ) THEN CASE WHEN CHARINDEX('_', A.DisputeID) > 0 THEN SUBSTRING(A.DisputeID, 1, CHARINDEX('_', A.DisputeID) - 1) ELSE A.DisputeID END ELSE A.DisputeID END ASC ) - 1 AS ID");
                sb.AppendLine(", GETDATE() AS [RetailOrderDate],C.[PlatformID],A.DisputeID AS EOrderID,3 AS [OrderStatusID]");
                sb.AppendLine(",A.[KSCustomer_ID],A.BuyerNick AS [BuyerNo],0 PaymentAmoun,2 AS [PaymentTypeID],A.AlipayNo,C.LogisticsID, GETDATE() AS [PayTime]");
                // f_splitstring splits on '^^^' and id picks the position. Address parts are
                // positions 1 to 7, name parts 1 to 3 and phone parts 1 to 3, the same order
                // UpdateExchangeReceiverInfoByOriginalOrder uses when it composes these fields.
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 1) AS ReceiverState");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 2) AS ReceiverCity");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 3) AS ReceiverDistrict");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 4) AS ReceiverStreet");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 5) AS ReceiverAddress");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 6) AS ReceiverAddressEncrypt");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 7) AS ReceiverAddressStringIndex");
                // Missing positions give NULL for that column, since the subquery returns no row.
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 1) AS ReceiverName");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 2) AS ReceiverNameEncrypt");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 3) AS ReceiverNameStringIndex");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 1) AS ReceiverMobile");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 2) AS ReceiverMobileEncrypt");
                sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 3) AS ReceiverMobileStringIndex");
                // Fixed values for new orders: status 3, order type 1, operator status 0, unlocked
                // and not merged. Zip, note and invoice types are constants.
                sb.AppendLine(",'000000' AS [ReceiverZip],1 AS [NoteTypeID],0 AS [InvoiceTypeID]");
                sb.AppendLine(",GETDATE() [Modi_Date],'SYSTEM' as [Operator],1 AS [OrderType],0 as [OperatorStatusID]");
                sb.AppendLine(",'' AS PrintOperator,0 AS IsMerge,0 AS IsAutoPosted,0 AS IsLock,C.[Warehouse_No]");
                // CHAR(15) reserves a blank order ID column that CreateRetailOrderByTempData
                // fills.
                sb.AppendLine(",A.OldRetailOrderID, CAST('' AS CHAR(15)) AS RetailOrderID,A.BizOrderID");
                sb.AppendLine(",'原线上订单号：' + A.AlipayNo AS OperatorRemark,0 PostFee,A.Reason,A.BoughtBarcode");
                sb.AppendLine(",A.ExchangeBarcode AS BarCode,A.Num AS Quantity,A.Title AS WebGoodsName,A.ExchangeSku AS WebBarcodeNum,A.Price,A.BuyerLogisticNo,A.BuyerLogisticName,C.ReturnWarehouse,C.Customer_ID");
                // TOP 1 1 gives 1 when the shop option is set to TRUE or 1 and NULL otherwise; the
                // order insert reads it through ISNULL(..., 0).
                sb.AppendLine(" ,(SELECT TOP 1 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_TmallExchangeCanDirectDelivery' AND (CA.[Data]='TRUE' OR CA.[Data]='1')) isTmallExchangeCanDirectDelivery");
                sb.AppendLine(" , C.EExpressType, A.OAID ");
                sb.AppendLine(" ,(SELECT TOP 1 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_NoPuReceiptAutoLockExchange' AND (CA.[Data]='TRUE' OR CA.[Data]='1')) isNoPuReceiptAutoLockExchange");
                // Old online order number: the old order's OldEOrderID if set, otherwise a value
                // derived from its RetailOrderID when its EOrderID is empty, otherwise its
                // EOrderID. With no old order (the LEFT JOIN finds nothing) the derivation runs on
                // NULL.
                sb.AppendLine(" ,CASE WHEN ISNULL(D.OldEOrderID,'')<>'' THEN D.OldEOrderID WHEN ISNULL(D.EOrderID,'') = '' THEN dbo.GetEOrderIDByRetailOrderID(D.RetailOrderID) ELSE D.EOrderID END OldEOrderID");
                sb.AppendLine(",A.BuyerOpenId, A.RefundID, A.StoreID");
                sb.AppendLine(" , B.SkuPropertiesName");
                sb.AppendLine(" , D.FenXiaoMan, D.SecondFenXiaoMan");
                sb.AppendLine(" INTO [" + tbRetailOrder + "]");
                sb.AppendLine(" FROM KS2_OnlineExchange A ");
                sb.AppendLine("INNER JOIN [" + tbNoExists + "] B ON A.DisputeID = B.DisputeID");
                sb.AppendLine("INNER JOIN [KS2_Customer] C ON A.KSCustomer_ID = C.KSCustomer_ID");
                sb.AppendLine("LEFT JOIN [KS2_RetailOrder] D ON A.OldRetailOrderID = D.RetailOrderID");
                // The INNER JOIN keeps only disputes whose platform/status pair has a mapping row,
                // and IsCreate = 1 below narrows them to statuses that create orders.
                sb.AppendLine("INNER JOIN KS2_ExchangeOrderStatusAdd ESA ON C.PlatformID=ESA.PlatformID AND A.Status=ESA.MappingID");
                sb.AppendLine("WHERE 1 = 1");
                sb.AppendLine("AND ESA.[IsCreate]=1");
                // A status marked IsWaitCreate creates an order only when the shop has the
                // wait-for-buyer-return option set to 1 or TRUE.
                sb.AppendLine("AND (ISNULL(ESA.[IsWaitCreate],0)=0");
                sb.AppendLine("\t OR (EXISTS(SELECT 1 FROM KS2_Options CA");
                sb.AppendLine("\t\t\t\t\t\t\t  WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                sb.AppendLine("\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_WaitBuyerReturnCanExchange'");
                sb.AppendLine("\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE')");
                sb.AppendLine("\t\t\t\t)");
                sb.AppendLine("\t\t  )");
                sb.AppendLine("\t\t)");
                // An empty exchange barcode gives nothing to ship, and a filled RetailOrderID
                // means an order was already created, so both are skipped.
                sb.AppendLine("AND ISNULL(A.ExchangeBarcode,'') <> ''");
                sb.AppendLine("AND ISNULL(A.RetailOrderID,'') = ''");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // 创建索引加速后面的查询
                Tool.CreateIndex(db, conn, trans, sb, tbRetailOrder, "EOrderID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailOrder, "OldRetailOrderID");
                Tool.CreateIndex(db, conn, trans, sb, tbRetailOrder, "BizOrderID");
                #endregion

                #region 生成零售订单
                // Fills RetailOrderID in the temp table and inserts the order headers and goods
                // lines.
                CreateRetailOrderByTempData(db, conn, trans, sb, tbRetailOrder);

                #endregion

                #region 记录零售单备注日志
                sb.Length = 0;
                sb.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog]([AutoID],[RetailOrderID],[Remark],[Operator],[ModifyTime])");
                // One remark per temp row, so an order built from several exchange lines gets one
                // remark per line.
                sb.AppendLine("SELECT NEWID(),[RetailOrderID],'由线上订单'+ A.AlipayNo +'换货自动产生','SYSTEM',GetDate()");
                sb.AppendLine("FROM [" + tbRetailOrder + "] A");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 回写零售单号
                sb.Length = 0;
                // Links each exchange to its new order by DisputeID.
                sb.AppendLine("UPDATE KS2_OnlineExchange SET RetailOrderID = B.RetailOrderID");
                sb.AppendLine(" FROM KS2_OnlineExchange A");
                sb.AppendLine("INNER JOIN [" + tbRetailOrder + "] B ON B.EOrderID = A.DisputeID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // For platform 23 disputes containing '_', exchange rows are also linked through
                // RefundID matching a new order's EOrderID.
                sb.AppendLine("UPDATE KS2_OnlineExchange SET RetailOrderID = B.RetailOrderID");
                sb.AppendLine(" FROM KS2_OnlineExchange A");
                sb.AppendLine("INNER JOIN [" + tbRetailOrder + "] B ON B.EOrderID = A.RefundID");
                sb.AppendLine("INNER JOIN [KS2_Customer] C ON A.KSCustomer_ID = C.KSCustomer_ID");
                sb.AppendLine("WHERE C.PlatformID IN ( 23 )");
                sb.AppendLine("      AND CHARINDEX('_', A.DisputeID) > 0");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 换货自动生成退货单
                sb.Length = 0;
                //返回零售订单新增退货明细
                sb.AppendLine("SELECT DISTINCT A.OldRetailOrderID RetailOrderID,A.ReturnWarehouse,A.KSCustomer_ID,A.Customer_ID,LTRIM(A.BuyerLogisticNo) BuyerLogisticNo,LTRIM(A.BuyerLogisticName) BuyerLogisticName");
                sb.AppendLine(" FROM [" + tbRetailOrder + "] A");
                sb.AppendLine(" WHERE 1=1");
                DataTable dt = null;
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    // Passing the transaction is needed because the query reads temp data written
                    // inside it.
                    dt = db.ExecuteDataSet(cmd, trans).Tables[0];
                }
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        //未设置店铺的“退货仓库”时提示：请先设置店铺的收退货缺省仓库
                        string returnWarehouse = ConvertService.ConvertToString(dr["ReturnWarehouse"]);
                        // A shop without a return warehouse stops the whole run: the message is
                        // logged and thrown, so the second transaction is never committed.
                        if (string.IsNullOrWhiteSpace(returnWarehouse))
                        {
                            Log.SaveLog("下载换货单自动生成退货", string.Format("请先设置店铺【{0}】的缺省收退货仓库。", dr["KSCustomer_ID"]).ToString());
                            throw new Exception(string.Format("请先设置店铺【{0}】的缺省收退货仓库。", dr["KSCustomer_ID"]).ToString());
                        }

                        // Customer_ID comes from the shop row and is passed on as the receiving
                        // customer for the default return.
                        string KSCustomer_ID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);
                        string customer_ID = ConvertService.ConvertToString(dr["Customer_ID"]);

                        string tempTable = DatabaseService.NewTempTableName();

                        string tempRenoticeApply = DatabaseService.NewTempTableName();
                        string retailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                        string BuyerLogisticNo = ConvertService.ConvertToString(dr["BuyerLogisticNo"]);
                        string BuyerLogisticName = ConvertService.ConvertToString(dr["BuyerLogisticName"]);

                        // 原零售单还可退货的商品
                        DataSet sourceData = Return_GetReturnData(db, conn, trans, sb, retailOrderID, false);

                        #region 收集‘退货商品Table’
                        DataTable dtGoodsNoInfo = null;

                        // The remaining returnable quantity per goods line of the old order is
                        // loaded above into sourceData table 0. This query fetches the exchange
                        // lines of this batch, joined to the old order's goods line by BizOrderID.
                        sb.Length = 0;
                        // NEWRetailOrderID is the replacement order created above; NewBarCode is
                        // the exchange barcode.
                        sb.AppendLine("SELECT A.OldRetailOrderID RetailOrderID,A.RetailOrderID NEWRetailOrderID,A.BizOrderID,A.Quantity,A.BuyerLogisticNo,A.BuyerLogisticName");
                        sb.AppendLine(",A.ReceiverName,A.ReceiverState,A.ReceiverCity,A.ReceiverDistrict,A.ReceiverAddress,A.ReceiverMobile");
                        sb.AppendLine(",b.[AutoID],B.Goods_No,B.ColorID,B.Long,B.Size,B.BarCode,B.DiscountPrice,A.BarCode AS NewBarCode,A.Price,A.Reason,A.BoughtBarcode");
                        sb.AppendLine(", A.PlatformID, A.[StoreID]");
                        sb.AppendLine(" FROM [" + tbRetailOrder + "] A");
                        sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.OldRetailOrderID=B.RetailOrderID AND A.BizOrderID=B.EOrderGoodsID");
                        sb.AppendLine(" WHERE 1=1");
                        sb.AppendLine("   AND A.OldRetailOrderID=@RetailOrderID");
                        sb.AppendLine("   AND LTRIM(ISNULL(A.BuyerLogisticNo,''))=@BuyerLogisticNo");
                        sb.AppendLine("   AND LTRIM(ISNULL(A.BuyerLogisticName,''))=@BuyerLogisticName");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            // Parameters carry the batch key so only lines with the same old order
                            // and the same trimmed logistics number and company come back.
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                            //退货快递必须一致，可针对一个零售单包含了多次退货的情况
                            db.AddInParameter(cmd, "BuyerLogisticNo", DbType.AnsiString, BuyerLogisticNo);
                            db.AddInParameter(cmd, "BuyerLogisticName", DbType.AnsiString, BuyerLogisticName);
                            dtGoodsNoInfo = db.ExecuteDataSet(cmd, trans).Tables[0];
                        }
                        #endregion 

                        #region 创建退货单
                        // Empty tables with fixed schemas, filled row by row below and passed on
                        // to BuildRenotice.
                        DataTable returnDataTable = GetReturnTemp();
                        DataTable exchangeOrdeDataTable = GetExchangeOrderTemp();

                        // No matching lines leaves both tables empty; BuildRenotice then does
                        // nothing for this batch.
                        if (dtGoodsNoInfo != null && dtGoodsNoInfo.Rows.Count > 0)
                        {
                            foreach (DataRow drGoodsNoInfo in dtGoodsNoInfo.Rows)
                            {
                                // Finds the returnable row for this goods line by AutoID, with
                                // trailing spaces removed first. No row means nothing is
                                // returnable and the line is skipped.
                                DataRow[] rs = sourceData.Tables[0].Select(string.Format("EOrderGoodsID = '{0}'", ConvertService.ConvertToString(drGoodsNoInfo["AutoID"]).TrimEnd()));

                                //订单已有退货
                                if (rs.Length == 0) continue;

                                //换货的本次数量
                                int quantity = ConvertService.ConvertToInt(drGoodsNoInfo["Quantity"]);

                                // Keeps the full requested quantity for ChangeQty, because
                                // quantity is reused as a difference below.
                                var quantityAll = quantity;

                                //原商品的可退数量
                                int oldQuantity = ConvertService.ConvertToInt(rs[0]["Quantity"]);

                                //实际退货数量
                                int applyQuantity = quantityAll;

                                // A positive difference means more was asked for than can be
                                // returned, so the return is capped at the returnable amount.
                                // Example: requested 3 and returnable 2 give a difference of 1 and
                                // a return of 2; requested 1 and returnable 2 give a return of 1.
                                quantity = quantity - oldQuantity;
                                if (quantity > 0)
                                {
                                    // Caps at the returnable amount; a returnable amount of 0
                                    // gives 0 here, and the line is skipped below.
                                    applyQuantity = oldQuantity;
                                }
                                // Nothing to return: no return row and no exchange row are added
                                // for this line.
                                if (applyQuantity <= 0) continue;
                                // Lowers the remaining returnable amount in memory, so a second
                                // exchange line on the same goods line in this batch cannot return
                                // the same units again.
                                rs[0]["Quantity"] = oldQuantity - applyQuantity;

                                // One return row per exchange line; RefundId stays empty and
                                // isExchange is 1.
                                DataRow newRow = returnDataTable.NewRow();
                                newRow["RefundId"] = "";                        //退货申请ID
                                newRow["RetailOrderID"] = retailOrderID;        //订单ID
                                newRow["ExpressNo"] = ConvertService.ConvertToString(drGoodsNoInfo["BuyerLogisticNo"]);
                                newRow["CompanyName"] = ConvertService.ConvertToString(drGoodsNoInfo["BuyerLogisticName"]);
                                newRow["EOrderGoodsID"] = ConvertService.ConvertToString(drGoodsNoInfo["AutoID"]); //零售订单商品AutoID
                                newRow["Goods_No"] = ConvertService.ConvertToString(drGoodsNoInfo["Goods_No"]);
                                newRow["ColorID"] = ConvertService.ConvertToString(drGoodsNoInfo["ColorID"]);
                                newRow["Long"] = ConvertService.ConvertToString(drGoodsNoInfo["Long"]);
                                newRow["Size"] = ConvertService.ConvertToString(drGoodsNoInfo["Size"]);
                                newRow["Quantity"] = applyQuantity;
                                newRow["Explain"] = ConvertService.ConvertToString(drGoodsNoInfo["Reason"]);
                                // isExchange = 1 is checked again when BuildRenotice writes plain
                                // return records with no exchange detail.
                                newRow["isExchange"] = 1;
                                newRow["IsReturnInvoice"] = 0;
                                newRow["BarCode"] = ConvertService.ConvertToString(drGoodsNoInfo["Barcode"]);
                                newRow["DiscountPrice"] = ConvertService.ConvertToDecimal(drGoodsNoInfo["DiscountPrice"]);
                                returnDataTable.Rows.Add(newRow);

                                #region 写入换货零售表 [KS2_RetailExchange]
                                // The exchange record pairs the old order's line with the
                                // replacement order and its new barcode.
                                DataRow rowExchange = exchangeOrdeDataTable.NewRow();

                                rowExchange["RetailOrderID"] = retailOrderID;
                                rowExchange["NewRetailOrderID"] = ConvertService.ConvertToString(drGoodsNoInfo["NEWRetailOrderID"]);
                                rowExchange["BarCode"] = ConvertService.ConvertToString(drGoodsNoInfo["Barcode"]);
                                // ReturnQty is the capped return while ChangeQty is the full
                                // requested count. With 3 requested and 2 returnable, 2 are
                                // returned and 3 are sent.
                                rowExchange["ReturnQty"] = applyQuantity;
                                rowExchange["NewBarCode"] = ConvertService.ConvertToString(drGoodsNoInfo["NewBarCode"]);
                                rowExchange["ChangeQty"] = quantityAll;
                                // Both prices come from the exchange's Price; Discount is fixed at
                                // 1 and PostFee at 0.
                                rowExchange["UnitPrice"] = ConvertService.ConvertToDecimal(drGoodsNoInfo["Price"]);
                                rowExchange["DiscountPrice"] = ConvertService.ConvertToDecimal(drGoodsNoInfo["Price"]);
                                rowExchange["Discount"] = 1;
                                rowExchange["PostFee"] = 0;
                                // LogisticsID holds the buyer's logistics company name.
                                rowExchange["LogisticsID"] = ConvertService.ConvertToString(drGoodsNoInfo["BuyerLogisticName"]);
                                rowExchange["ReceiverName"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverName"]);
                                rowExchange["ReceiverState"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverState"]);
                                rowExchange["ReceiverCity"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverCity"]);
                                rowExchange["ReceiverDistrict"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverDistrict"]);
                                rowExchange["ReceiverAddress"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverAddress"]);
                                rowExchange["ReceiverMobile"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverMobile"]);
                                rowExchange["ReceiverPhone"] = ConvertService.ConvertToString(drGoodsNoInfo["ReceiverMobile"]);
                                rowExchange["EOrderGoodsID"] = ConvertService.ConvertToString(drGoodsNoInfo["AutoID"]);//零售订单商品AutoID
                                rowExchange["Remark"] = "[下载换货单自动生成]";

                                exchangeOrdeDataTable.Rows.Add(rowExchange);
                                #endregion
                            }
                        }
                        #endregion

                        // These names are what ReturnRetailOrder looks the tables up by once
                        // BuildRenotice puts them in a DataSet.
                        exchangeOrdeDataTable.TableName = "KS2_RetailExchange";
                        returnDataTable.TableName = "RetailOrderData";

                        #region 查看如果零售订单是天猫同仓库，并且全是同一天猫分销商，获取其分销仓库生成退货单
                        // Platform 18 batches with at least one return row may be routed to a
                        // store's warehouse. dtGoodsNoInfo has rows whenever returnDataTable does,
                        // so row 0 exists.
                        if (returnDataTable != null && returnDataTable.Rows.Count > 0 && ConvertService.ConvertToInt(dtGoodsNoInfo.Rows[0]["PlatformID"]) == 18)
                        {
                            // Store routing is considered only when this option reads false.
                            bool WeiMengMultStoreAutoReturnWare = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData(KSCustomer_ID, "KS2_WeiMengMultStoreAutoReturnWare"));

                            // Any branch below that does not reach the store build falls through
                            // to the shop's default return warehouse.
                            if (!WeiMengMultStoreAutoReturnWare)
                            {
                                //先检查是否配置了门店
                                var rowWithReturnStore = dtGoodsNoInfo.AsEnumerable().Where(x => !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(x["StoreID"]))).FirstOrDefault();
                                if(rowWithReturnStore != null)
                                {
                                    string storeid = ConvertService.ConvertToString(rowWithReturnStore["StoreID"]);
                                    // The store is used only when the head-store option reads true
                                    // and store information is found.
                                    bool isHeadStore = ConvertService.ConvertToBool(_dalKS2_Options.GetOptions(KSCustomer_ID, EOptionsKey.KS2_WeiMengKeepWareCanUseHeadStore));
                                    if(isHeadStore)
                                    {
                                        DataTable dtStore = this._dalKS2_OnlineRefund.GetStoreInfo(KSCustomer_ID, storeid);
                                        if(dtStore != null && dtStore.Rows.Count > 0)
                                        {
                                            // A head store uses the default route; only other
                                            // stores with a StockID are redirected.
                                            if (!ConvertService.ConvertToBool(dtStore.Rows[0]["IsHeadStore"]))
                                            {
                                                //不是总店，使用门店的分销仓
                                                string stockId = ConvertService.ConvertToString(dtStore.Rows[0]["StockID"]);
                                                int stockType = ConvertService.ConvertToInt(dtStore.Rows[0]["Type"]); //1:自营仓库, 2:分销商,3:第三方仓库
                                                if(!string.IsNullOrWhiteSpace(stockId))
                                                {
                                                    // Passes an empty warehouse and the store's StockID
                                                    // as the customer, so ReturnRetailOrder takes its
                                                    // branch without a warehouse and creates a return
                                                    // application and customer renotice instead of a
                                                    // return notice. continue skips the default build.
                                                    this.BuildRenotice(db, conn, trans, sb, returnDataTable, exchangeOrdeDataTable, string.Empty, stockId);
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                        #endregion

                        // Default route: the shop's return warehouse and customer, which lets
                        // ReturnRetailOrder create a posted return notice.
                        BuildRenotice(db, conn, trans, sb, returnDataTable, exchangeOrdeDataTable,returnWarehouse,customer_ID);
                    }
                }
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                // Nothing is rolled back here; the exception reaches SaveOnlineExchange, which
                // never commits the second transaction.
                Log.SaveLog("KS2_OnlineExchange(CreateNewRetailOrder)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 生成零售单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sb"></param>
        /// <param name="tbRetailOrder"></param>
        private static void CreateRetailOrderByTempData(Database db, DbConnection conn, DbTransaction trans, System.Text.StringBuilder sb, string tbRetailOrder)
        {
            // Takes a base bill number from pn_GetMaxBillIdByCustomerID with prefix 'O' and length
            // 11, then sets each temp row's RetailOrderID from that base and the row's ID. Rows
            // with the same ID get the same order number.
            sb.Length = 0;
            sb.AppendLine("declare @maxBillId varchar(20)");
            sb.AppendLine("exec pn_GetMaxBillIdByCustomerID @preFix='O',@tableName='KS2_RetailOrder',@fieldName='RetailOrderID'");
            sb.AppendLine("                                  ,@Customer_ID='', @maxBillId=@maxBillId OUTPUT,@BillIDLen='11'");
            sb.AppendLine("UPDATE A");
            // The dense zero-based ID from the caller is the offset, so consecutive IDs give
            // distinct numbers after the base.
            sb.AppendLine(" SET A.RetailOrderID = dbo.KS2_Get_MaxBillID('O', @maxBillId, A.ID)");
            sb.AppendLine(" FROM [" + tbRetailOrder + "] AS A");
            sb.AppendLine(" WHERE 1 = 1");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            #region 创建零售单商品
            // 创建零售明细临时表
            string tbGoods = DatabaseService.NewTempTableName();

            #region 生成零售单商品信息到临时表
            sb.Length = 0;
            // One goods row per temp row, with TotalFee = Price × Quantity and Discount 1.
            sb.AppendLine("SELECT NEWID() AS AutoID,A.[RetailOrderID],A.[BarCode],B.[Goods_No],B.[ColorID],B.[Long],B.[Size],A.[Quantity]");
            sb.AppendLine("     ,A.[WebGoodsName],A.[WebBarcodeNum],A.[Price] AS UnitPrice,A.[Price] AS DiscountPrice,1 AS Discount,A.[Price] * A.Quantity AS TotalFee");
            sb.AppendLine("     ,A.KSCustomer_ID,null AS GoodsType ");
            sb.AppendLine("     , A.SkuPropertiesName ");
            sb.AppendLine("into " + tbGoods);
            sb.AppendLine(" FROM [" + tbRetailOrder + "] A");
            // Barcodes of goods marked ShutOut, or barcodes unknown to BarCode, leave Goods_No
            // NULL. The package step below works only on rows with NULL Goods_No.
            sb.AppendLine("LEFT JOIN (SELECT CA.* FROM BarCode CA INNER JOIN Goods CB ON CA.Goods_No = CB.Goods_No AND ISNULL(CB.ShutOut,0) = 0) B ON A.BarCode = B.BarCode");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            // 套餐商品拆分成明细
            sb.Length = 0;
            // Expands each package row into one row per package member. It uses the same relation
            // test as the price fill in SaveOnlineExchange, with the member's Amount as Price and
            // the member's quantity as PackageQuantity.
            sb.AppendLine("SELECT NEWID() AS AutoID,A.[RetailOrderID],E.Barcode,E.[Goods_No],E.[ColorID],E.[Long],E.[Size],A.[Quantity]");
            sb.AppendLine("     , A.[WebGoodsName],A.UnitPrice,A.DiscountPrice,A.Discount,A.TotalFee");
            sb.AppendLine("     , A.KSCustomer_ID,D.Amount AS Price,C.SkuOuterID,D.Quantity PackageQuantity,1 as GoodsType");
            sb.AppendLine("     , A.SkuPropertiesName ");
            sb.AppendLine(" FROM " + tbGoods + " A");
            sb.AppendLine("INNER JOIN KS2_OnlineGoodsRelate C ON C.RelateType='套餐' AND C.KSCustomer_ID=A.KSCustomer_ID AND C.SkuOuterID=A.BarCode AND (C.WebBarcodeNum=A.WebBarcodeNum OR (ISNULL(A.WebBarcodeNum,'') = '' AND C.WebGoods_Name = A.WebGoodsName))");
            sb.AppendLine("INNER JOIN KS2_Suite B ON C.Barcode = B.SuiteID");
            sb.AppendLine("INNER JOIN KS2_SuiteGoods D ON D.SuiteID =B.SuiteID");
            sb.AppendLine("INNER JOIN BarCode E ON  D.Barcode=E.Barcode");
            // Only rows without goods attributes can be packages, so barcodes that resolve
            // directly are never expanded.
            sb.AppendLine("WHERE A.Goods_No IS NULL");
            System.Data.DataTable dtSuite = null;
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;

                dtSuite = db.ExecuteDataSet(cmd, trans).Tables[0];
            }
            #endregion
            if (dtSuite != null && dtSuite.Rows.Count > 0)
            {
                #region 套餐
                // Groups member rows by order and package, so each package on each order is
                // apportioned on its own.
                var groups = dtSuite.AsEnumerable().GroupBy(s => new { RetailOrderID = s["RetailOrderID"]?.ToString(), SkuOuterID = s["SkuOuterID"]?.ToString() }).ToList();

                int groupNum = groups.Count();
                for (int i = 0; i < groupNum; i++)
                {
                    // Every member row carries the package row's own TotalFee and UnitPrice, so
                    // after the loop these hold the package totals that the last member is
                    // corrected against.
                    decimal sumTotalFee = 0, sumUnitPrice = 0;
                    foreach (var row in groups[i])
                    {
                        sumTotalFee = CommonExtend.ConvertService.ConvertToDecimal(row["TotalFee"]);
                        sumUnitPrice = CommonExtend.ConvertService.ConvertToDecimal(row["UnitPrice"]);
                        decimal price = ConvertService.ConvertToDecimal(row["Price"]);
                        int PackageQuantity = ConvertService.ConvertToInt(row["PackageQuantity"]);
                        // A zero member quantity is treated as 1 so the unit price division below
                        // never divides by zero.
                        if (PackageQuantity == 0)
                            PackageQuantity = 1;
                        // Each member's share is its Amount divided by the package unit price,
                        // rounded to two places; a zero package price gives share 1.
                        decimal discount = sumUnitPrice == decimal.Zero ? decimal.One : Math.Round(price / sumUnitPrice, 2);

                        // Member unit price is its Amount spread over its quantity in the package.
                        row["UnitPrice"] = Math.Round(price / PackageQuantity, 2);
                        // Example: a package priced 100 with TotalFee 200 (quantity 2) and members
                        // of Amount 60 (quantity 1) and 40 (quantity 2) gives shares 0.6 and 0.4.
                        // The first member gets DiscountPrice 60, TotalFee 120 and quantity 2; the
                        // second gets unit price 20, DiscountPrice 40, TotalFee 80 and quantity 4.
                        if (discount != decimal.Zero)
                        {
                            row["DiscountPrice"] = sumUnitPrice * discount;
                            row["Discount"] = discount;
                            row["TotalFee"] = sumTotalFee * discount;
                        }
                        else
                        {
                            // When the share rounds to 0, the member takes the full package price
                            // with Discount 1, and TotalFee keeps the package total.
                            row["DiscountPrice"] = sumUnitPrice;
                            row["Discount"] = decimal.One;
                        }
                        //根据套餐数量乘以数量确定实际生成的订单数量
                        row["Quantity"] = ConvertService.ConvertToInt( row["Quantity"]) * PackageQuantity;
                    }
                    //当套餐不止一个商品时，尾差计入最后一个商品
                    if (groups[i].Count() > 0)
                    {
                        // The last member absorbs the rounding remainder. Example: three members
                        // of 33.33 in a package of 100 with TotalFee 200 get share 0.33 each,
                        // TotalFee 66 each and DiscountPrice 33 each.
                        var last = groups[i].Last();
                        // Continuing: 200 − 198 = 2 is added, so the last TotalFee becomes 68.
                        last["TotalFee"] = ConvertService.ConvertToDecimal(last["TotalFee"]) + (sumTotalFee - groups[i].Sum(s => ConvertService.ConvertToDecimal(s["TotalFee"])));
                        last["DiscountPrice"] = ConvertService.ConvertToDecimal(last["DiscountPrice"]) + (sumUnitPrice - groups[i].Sum(s => ConvertService.ConvertToDecimal(s["DiscountPrice"])));
                    }
                }

                sb.Length = 0;
                // Removes the package rows that were expanded, using the same joins as the
                // expansion query, so exactly those package rows are replaced by their members.
                sb.AppendLine("DELETE A");
                sb.AppendLine(" FROM " + tbGoods + " A");
                sb.AppendLine("INNER JOIN KS2_OnlineGoodsRelate C ON C.RelateType='套餐' AND C.KSCustomer_ID=A.KSCustomer_ID AND C.SkuOuterID=A.BarCode AND (C.WebBarcodeNum=A.WebBarcodeNum OR (ISNULL(A.WebBarcodeNum,'') = '' AND C.WebGoods_Name = A.WebGoodsName))");
                sb.AppendLine("INNER JOIN KS2_Suite B ON C.Barcode = B.SuiteID");
                sb.AppendLine("INNER JOIN KS2_SuiteGoods D ON D.SuiteID =B.SuiteID");
                sb.AppendLine("INNER JOIN BarCode E ON  D.Barcode=E.Barcode");
                sb.AppendLine("WHERE A.Goods_No IS NULL");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                }

                #endregion
                #region 写回套餐明细
                // Writes the adjusted member rows from memory to a new temp table.
                string tempSuite = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtSuite);
                sb.Length = 0;
                // Price, SkuOuterID and PackageQuantity are left behind; they were only needed for
                // apportioning.
                sb.AppendLine("INSERT " + tbGoods + "(");
                sb.AppendLine("     AutoID,RetailOrderID,BarCode,Goods_No,ColorID,Long,Size,Quantity");
                sb.AppendLine("     , WebGoodsName, UnitPrice,DiscountPrice,Discount, TotalFee,GoodsType,KSCustomer_ID");
                sb.AppendLine("     , SkuPropertiesName");
                sb.AppendLine(" ) ");
                sb.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.BarCode,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity");
                sb.AppendLine("     , A.WebGoodsName, A.UnitPrice,A.DiscountPrice,A.Discount,A.TotalFee,A.GoodsType,A.KSCustomer_ID");
                sb.AppendLine("     , SkuPropertiesName");
                sb.AppendLine("FROM " + tempSuite + " A");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();

                }
                #endregion
            }

            sb.Length = 0;
            // Fills attributes for remaining rows by barcode alone, without the ShutOut filter, so
            // rows for shut-out goods that were not packages still get attributes.
            sb.AppendLine("UPDATE A SET A.[Goods_No] = B.[Goods_No], A.[ColorID] = B.[ColorID], A.[Long] = B.[Long], A.[Size] = B.[Size]");
            sb.AppendLine("FROM " + tbGoods + " A");
            sb.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.Barcode");
            sb.AppendLine("WHERE A.Goods_No IS NULL");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            #endregion

            #region 生成零售单数据
            // 生成零售单数据

            sb.Length = 0;
            // The temp table can hold several rows per order, one per exchange line, so rn = 1
            // keeps one header row per RetailOrderID. The partition is ordered by the same key, so
            // no other column decides which row is kept.
            sb.AppendLine(" WITH CTE AS (");
            sb.AppendLine("     SELECT *, ROW_NUMBER() OVER (PARTITION BY RetailOrderID ORDER BY RetailOrderID) AS rn");
            sb.AppendLine("     FROM [" + tbRetailOrder + "]");
            sb.AppendLine(" )");
            
            sb.AppendLine(" INSERT INTO [KS2_RetailOrder] ([RetailOrderID],[OldRetailOrderID],[RetailOrderDate],[PlatformID],[EOrderID],[OrderStatusID],[KSCustomer_ID],[BuyerNo]");
            sb.AppendLine(",[PaymentTypeID],[LogisticsID],[PayTime],[ReceiverName],[ReceiverState]");
            sb.AppendLine(",[ReceiverCity],[ReceiverDistrict],[ReceiverAddress],[ReceiverZip],[ReceiverMobile],[NoteTypeID],[InvoiceTypeID],[Modi_Date],[Operator]");
            sb.AppendLine(",[OperatorStatusID],[PrintOperator],[IsMerge],[IsAutoPosted],[IsLock],[Warehouse_No],[OrderType],[OperatorRemark] ");
            sb.AppendLine(",[PostFee],[ExchangeStatus],[EExpressType]");
            sb.AppendLine(",[ReceiverAddressEncrypt],[ReceiverAddressStringIndex],[ReceiverNameEncrypt],[ReceiverNameStringIndex],[ReceiverMobileEncrypt],[ReceiverMobileStringIndex], [OAID]");
            sb.AppendLine(" ,[OldEOrderID],[BuyerOpenId], [OnlineArea_ID], [FenXiaoMan], [SecondFenXiaoMan]");
            sb.AppendLine(")");
            sb.AppendLine(" SELECT [RetailOrderID],[OldRetailOrderID],[RetailOrderDate],[PlatformID],[EOrderID],[OrderStatusID],[KSCustomer_ID],[BuyerNo]");
            sb.AppendLine(",[PaymentTypeID],[LogisticsID],[PayTime],[ReceiverName],[ReceiverState]");
            sb.AppendLine(",[ReceiverCity],[ReceiverDistrict],[ReceiverAddress],[ReceiverZip],[ReceiverMobile],[NoteTypeID],[InvoiceTypeID],[Modi_Date],[Operator]");
            // IsLock is 1 only when the auto-lock flag is 1. OperatorRemark is blanked when the
            // shop option ks2_ExchangeGoodsNotWriteRemark reads 1.
            sb.AppendLine(",[OperatorStatusID],[PrintOperator],[IsMerge],[IsAutoPosted],CASE WHEN ISNULL(isNoPuReceiptAutoLockExchange,0)=1 THEN 1 ELSE 0 END,[Warehouse_No],[OrderType],CASE WHEN (select ISNULL(data,0) from KS2_Options where [key]='ks2_ExchangeGoodsNotWriteRemark' and KSCustomer_ID=A.KSCustomer_ID) =1 THEN '' ELSE [OperatorRemark] END AS OperatorRemark");
            // ExchangeStatus is 0 when the direct-delivery flag is 1 and 1 otherwise.
            sb.AppendLine(",[PostFee],CASE WHEN ISNULL(isTmallExchangeCanDirectDelivery,0)=1 THEN 0 ELSE 1 END,[EExpressType] ");
            sb.AppendLine(",[ReceiverAddressEncrypt],[ReceiverAddressStringIndex],[ReceiverNameEncrypt],[ReceiverNameStringIndex],[ReceiverMobileEncrypt],[ReceiverMobileStringIndex], [OAID]");
            // StoreID is stored in OnlineArea_ID.
            sb.AppendLine(" ,[OldEOrderID],[BuyerOpenId], [StoreID], [FenXiaoMan], [SecondFenXiaoMan]");
            sb.AppendLine(" FROM CTE A");
            sb.AppendLine(" WHERE A.rn = 1");
            #endregion

            #region 生成零售单商品数据从临时表
            // The goods insert goes into the same batch, so headers and lines are written by one
            // command.
            sb.AppendLine(" ");
            sb.AppendLine("INSERT INTO [KS2_RetailOrderGoods] ([AutoID],[RetailOrderID],[BarCode],[Goods_No],[ColorID],[Long],[Size],[Quantity]");
            sb.AppendLine("     , [WebGoodsName],[UnitPrice],[DiscountPrice],[Discount],[TotalFee],[GoodsType] ");
            sb.AppendLine("     , SkuPropertiesName");
            sb.AppendLine("     ) ");
            sb.AppendLine("SELECT A.AutoID,A.[RetailOrderID],A.[BarCode],A.[Goods_No],A.[ColorID],A.[Long],A.[Size],A.[Quantity]");
            sb.AppendLine("     , A.WebGoodsName, A.UnitPrice,A.DiscountPrice,A.Discount,A.TotalFee,A.GoodsType");
            sb.AppendLine("     , SkuPropertiesName");
            sb.AppendLine(" FROM [" + tbGoods + "] A");
            // Both inserts run in one call on the caller's transaction.
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();            
            }
            #endregion
        }

        /// <summary>
        /// 根据退货明细和换货明细生成退货单
        /// </summary>
        private void BuildRenotice(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataTable dtReturn, DataTable dtExchange, string strReturnWarehouse, string strCustomer_ID)
        {
            // Single-row return info: logistics start blank, postage 0, and the bearer is '卖家承担'
            // (seller pays).
            DataTable dtReturnInfo = new DataTable("ReturnInfo");
            dtReturnInfo.Columns.Add("ReturnLogisticsName");
            dtReturnInfo.Columns.Add("ReturnExpressNo");
            dtReturnInfo.Columns.Add("ReturnPostFee");
            dtReturnInfo.Columns.Add("PostFeeBears");
            DataRow drReturnInfo = dtReturnInfo.NewRow();
            drReturnInfo["ReturnLogisticsName"] = "";
            drReturnInfo["ReturnExpressNo"] = "";
            drReturnInfo["ReturnPostFee"] = 0;
            // ReturnRetailOrder reads the logistics name, number, postage and bearer from this one
            // row.
            drReturnInfo["PostFeeBears"] = "卖家承担";
            dtReturnInfo.Rows.Add(drReturnInfo);

            // Key/value rows that ReturnRetailOrder reads by ID, matching case-insensitively.
            DataTable dtReturnCompany = new DataTable("ReturnCompany");
            dtReturnCompany.Columns.Add("ID");
            dtReturnCompany.Columns.Add("Data");
            DataRow drCompany = dtReturnCompany.NewRow();
            drCompany["ID"] = "WAREHOUSE_NO";
            drCompany["Data"] = strReturnWarehouse;
            dtReturnCompany.Rows.Add(drCompany);
            drCompany = dtReturnCompany.NewRow();
            drCompany["ID"] = "CUSTOMER_ID";
            drCompany["Data"] = strCustomer_ID;
            dtReturnCompany.Rows.Add(drCompany);

            // An empty return table produces no return at all and no plugin call.
            if (dtReturn.Rows.Count > 0)
            {
                // Logistics come from the first return row; rows in one batch share them, because
                // the batch key includes the logistics number and company.
                drReturnInfo["ReturnLogisticsName"] = dtReturn.Rows[0]["CompanyName"];
                drReturnInfo["ReturnExpressNo"] = dtReturn.Rows[0]["ExpressNo"];

                // Copies are added because a DataTable can belong to only one DataSet at a time.
                DataSet dsRenotice = new DataSet();
                dsRenotice.Tables.Add(dtReturn.Copy());
                dsRenotice.Tables.Add(dtReturnInfo.Copy());
                dsRenotice.Tables.Add(dtReturnCompany.Copy());
                dsRenotice.Tables.Add(dtExchange.Copy());
                dsRenotice.Tables[0].TableName = "RetailOrderData";

                // Returns the return notice ID, or an empty string when no warehouse was given and
                // only an application and customer renotice were created.
                string renoticeID = ReturnRetailOrder(db, conn, trans, sb, dsRenotice, "ToolSYSTEM");

                object pluginInstance = null;
                MethodInfo pluginMethod = null;
                // The optional BuildRenoticeAfter hook runs inside the same transaction with the
                // old order ID and the notice ID.
                if (BusinessCommon.CreatePluginInstance("KingshopService.Plugin.Dal.RefundOrder,KingshopService.Plugin.Dal", "BuildRenoticeAfter", ref pluginInstance, ref pluginMethod))
                {
                    pluginMethod.Invoke(pluginInstance, new object[] { ConvertService.ConvertToString(dtReturn.Rows[0]["RetailOrderID"]), renoticeID });
                }
            }
        }

        /// <summary>
        /// 获取零售单可退货的商品
        /// </summary>
        public DataSet Return_GetReturnData(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string orderID, bool isEOrderID)
        {
            // Computes the quantity still returnable per goods line of one retail order by netting
            // the order's goods against notices, applications and customer renotices. Result table
            // 0 carries the returnable Quantity keyed by EOrderGoodsID; tables 1 to 3 are goods
            // logistics plus empty exchange and diff schemas.
            string sizeList = Tool.GetListSizeString(0, "C.", true, true);
            string tbRenotice = DatabaseService.NewTempTableName();
            StringBuilder sbWhere = new StringBuilder();
            // The filter selects by online order number through KS2_RetailOrder or directly by
            // RetailOrderID. The same text is appended to several statements, all aliased A, and
            // @OrderID is added to each command.
            if (isEOrderID)
            {
                sbWhere.Length = 0;
                sbWhere.AppendLine("    WHERE EXISTS (");
                sbWhere.AppendLine("                  SELECT 1");
                sbWhere.AppendLine("                  FROM KS2_RetailOrder");
                sbWhere.AppendLine("                  WHERE RetailOrderID = A.RetailOrderID");
                sbWhere.AppendLine("                      AND EOrderID = @OrderID");
                sbWhere.AppendLine("                )");
            }
            else
            {
                sbWhere.AppendLine("    WHERE A.RetailOrderID = @OrderID");
            }

            // 已生成的退货单明细
            sb.Length = 0;
            // Existing return notice details for the order, one row per goods, colour and length,
            // with size columns.
            sb.AppendLine("SELECT A.RenoticeID,A.RetailOrderID,B.Goods_No, C.ColorID, C.Long, " + sizeList);
            sb.AppendLine(" INTO [" + tbRenotice + "]");
            sb.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
            sb.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID \n" + sbWhere.ToString());
            sb.AppendLine(" GROUP BY  A.RenoticeID,A.RetailOrderID,B.Goods_No,C.ColorID,C.Long");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "OrderID", DbType.AnsiString, orderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            // Returns a new temp table with one row per size, carrying Size and Quantity as the
            // next query reads them.
            string tbRenoticeRow = Tool.ConvertSizeRowToCol(db, conn, trans, tbRenotice);

            // 已退货数量
            string tbReturned = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT A.RetailOrderID,A.Goods_No,A.ColorID, A.Long,A.[Size]");
            // Prefers the quantity recorded in KS2_ReturnRenotice for the matching barcode and
            // keeps its EOrderGoodsID; otherwise the notice quantity is used and the goods line is
            // left NULL.
            sb.AppendLine(",ISNULL(CASE WHEN KR.EOrderGoodsID IS NULL THEN A.Quantity ELSE KR.Quantity END,0) AS Quantity,KR.EOrderGoodsID AS EOrderGoodsID");
            sb.AppendLine("INTO [" + tbReturned + "]");
            sb.AppendLine("FROM [" + tbRenoticeRow + "] A ");
            sb.AppendLine("LEFT JOIN BarCode BC ON A.Goods_No=BC.Goods_No AND A.ColorID=BC.ColorID AND A.Long=BC.Long AND A.[Size]=BC.[Size]");
            // Links appear in KS2_ReturnRenotice when ReturnRetailOrder creates a notice.
            sb.AppendLine("LEFT JOIN KS2_ReturnRenotice KR ON A.RenoticeID=KR.RenoticeID AND KR.BarCode=BC.BarCode");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            // 零售单商品
            string tbOrderGoods = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // TOP 0 with SELECT INTO creates an empty table with the source's column types, filled
            // below.
            sb.AppendLine("SELECT TOP 0 RetailOrderID,A.AutoID AS EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
            sb.AppendLine("INTO [" + tbOrderGoods + "]");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            sb.Length = 0;
            // When sorting records exist for the order, only goods lines present in
            // KS2_SortingTemp count as returnable; otherwise every line of the order counts.
            sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_SortingTemp A  " + sbWhere.ToString() + ")");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     INSERT INTO [" + tbOrderGoods + "] (RetailOrderID, EOrderGoodsID, Goods_No, ColorID, Long, Size, Quantity)");
            sb.AppendLine("     SELECT RetailOrderID,A.AutoID AS EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
            sb.AppendLine("     FROM KS2_RetailOrderGoods A \n" + sbWhere.ToString());
            sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_SortingTemp T WHERE T.KBAutoID = A.AutoID)");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     INSERT INTO [" + tbOrderGoods + "] (RetailOrderID, EOrderGoodsID, Goods_No, ColorID, Long, Size, Quantity)");
            sb.AppendLine("     SELECT RetailOrderID,A.AutoID AS EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
            sb.AppendLine("     FROM KS2_RetailOrderGoods A \n" + sbWhere.ToString());
            sb.AppendLine("END");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "OrderID", DbType.AnsiString, orderID);
                cmd.ExecuteNonQuery();
            }

            sb.Clear();
            // Attributes returned rows that have no goods line to a line of the same SKU, so they
            // net against that line below.
            sb.AppendLine("UPDATE [" + tbReturned + "] SET EOrderGoodsID=B.EOrderGoodsID");
            sb.AppendLine("FROM [" + tbReturned + "] A");
            sb.AppendLine("INNER JOIN [" + tbOrderGoods + "] B ON A.RetailOrderID=B.RetailOrderID AND A.Goods_No=B.Goods_No");
            sb.AppendLine("AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
            sb.AppendLine("WHERE A.EOrderGoodsID IS NULL");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "OrderID", DbType.AnsiString, orderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            sb.Length = 0;
            // Sums signed quantities per goods line: ordered counts plus, returned counts minus,
            // applications with status 2 that have a notice count plus, and customer renotices and
            // open applications count minus. Example: 3 ordered, 1 returned through a notice and 1
            // in an open application leave 1.
            sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected, A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, B.Goods_Name, A.ColorID, C.Color, A.Long, A.Size, SUM(A.Quantity) AS Quantity");
            sb.AppendLine("       , CAST(0 AS BIT) AS isExchange,CONVERT(varchar(200),'') Explain,CAST(0 AS BIT) AS IsReturnInvoice");
            sb.AppendLine("       ,Isnull((SELECT MAX(BarCode) FROM KS2_RetailOrderGoods K WHERE K.AutoID = A.EOrderGoodsID), '') AS BarCode ");
            sb.AppendLine("       ,Isnull((SELECT MAX(DiscountPrice) FROM KS2_RetailOrderGoods K WHERE K.AutoID = A.EOrderGoodsID), 0) AS DiscountPrice ");
            sb.AppendLine("       ,MAX(B.HelpRemember) HelpRemember");
            sb.AppendLine(" FROM (");
            sb.AppendLine("       SELECT RetailOrderID,EOrderGoodsID,Goods_No, ColorID, Long, Size, Quantity ");
            sb.AppendLine("      FROM [" + tbOrderGoods + "]");
            sb.AppendLine("       UNION ALL");
            sb.AppendLine("       SELECT RetailOrderID,EOrderGoodsID,Goods_No, ColorID, Long, Size, - Quantity");
            sb.AppendLine("       FROM [" + tbReturned + "]");
            sb.AppendLine("       UNION ALL");
            // Rows of applications with status 2 that carry a notice are added with a positive
            // sign. This branch filters on ra.RetailOrderID = @OrderID directly.
            sb.AppendLine("       select ra.RetailOrderID,rag.KSAutoID,rag.Goods_No,rag.ColorID,rag.Long,rag.Size,rag.Quantity");
            sb.AppendLine("       from KS2_RenoticeApply ra");
            sb.AppendLine("       INNER JOIN Renotice ROT ON ra.RenoticeID = ROT.RenoticeID  ");
            sb.AppendLine("       left join KS2_RenoticeApplyGoods rag on ra.RenoticeApplyID = rag.RenoticeApplyID  ");
            sb.AppendLine("       where ra.RetailOrderID = @OrderID and ra.[Status]= 2 and isnull(ra.RenoticeID,'')<>''");
            sb.AppendLine("       UNION ALL");
            // Customer renotices are subtracted.
            sb.AppendLine("       SELECT A.RetailOrderID,B.EOrderGoodsID,B.Goods_No, B.ColorID, B.Long, B.Size, - Quantity");
            sb.AppendLine("       FROM KS2_CustomerReNotice A ");
            sb.AppendLine("       INNER JOIN KS2_CustomerReNoticeGoods B ON A.CustomerReNoticeID=B.CustomerReNoticeID");
            sb.AppendLine("       " + sbWhere.ToString());
            sb.AppendLine("       UNION ALL");
            // Applications without a notice and with a status other than 2 are subtracted.
            sb.AppendLine("       SELECT A.RetailOrderID,B.KSAutoID,B.Goods_No, B.ColorID, B.Long, B.Size, - Quantity");
            sb.AppendLine("       FROM KS2_RenoticeApply A  ");
            sb.AppendLine("       INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID=B.RenoticeApplyID");
            sb.AppendLine("       " + sbWhere.ToString() + "and isnull(A.RenoticeID,'')='' and A.[Status] <> 2 ");
            sb.AppendLine("      ) A INNER JOIN Goods B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("          INNER JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
            sb.AppendLine(" GROUP BY A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, B.Goods_Name, A.ColorID, C.Color, A.Long, A.Size");
            sb.AppendLine(" ORDER BY A.RetailOrderID,A.EOrderGoodsID,A.Goods_No, A.ColorID, A.Long, A.Size");
            sb.AppendLine("");
            // Result table 1: return logistics already stored on each goods line.
            sb.AppendLine("SELECT A.AutoID, ISNULL(A.ReturnExpressNo,'') ReturnExpressNo,ISNULL(A.ReturnLogisticsName,'') ReturnLogisticsName");
            sb.AppendLine("FROM KS2_RetailOrderGoods A");
            sb.AppendLine(sbWhere.ToString());
            sb.AppendLine("");
            // Tables 2 and 3 return only the exchange and exchange-diff schemas (1 = 2 is never
            // true).
            sb.AppendLine("SELECT RetailOrderID,CONVERT(VARCHAR(50),'') AS EOrderGoodsID,BarCode,ReturnQty,NewBarCode,ChangeQty,UnitPrice,DiscountPrice,Discount,PostFee,LogisticsID,");
            sb.AppendLine("ReceiverName,ReceiverState,ReceiverCity,ReceiverDistrict,ReceiverAddress,ReceiverMobile,ReceiverPhone,Remark ");
            sb.AppendLine(" FROM KS2_RetailExchange WHERE 1=2");
            sb.AppendLine("");
            sb.AppendLine("SELECT RetailOrderID,DiffRetailOrderID FROM KS2_RetailExchangeDiff WHERE 1=2 ");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "OrderID", DbType.AnsiString, orderID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                // Returns four tables in batch order.
                return db.ExecuteDataSet(cmd);
            }
        }

        /// <summary>
        /// 零售单退货：生成退货单、退货申请并记录换货信息
        /// </summary>
        public string ReturnRetailOrder(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, DataSet renoticeData, string userNo)
        {
            try
            {
                // Both values stay empty when ReturnCompany is missing, which sends every split to
                // the branch without a warehouse below.
                string warehouse_No = "";
                string customer_ID = "";
                if (renoticeData.Tables["ReturnCompany"] != null && renoticeData.Tables["ReturnCompany"].Rows.Count > 0)
                {
                    foreach (DataRow drCompany in renoticeData.Tables["ReturnCompany"].Rows)
                    {
                        // IDs are matched after ToUpper, so "warehouse_no" also works.
                        switch (drCompany["ID"].ToString().ToUpper())
                        {
                            case "WAREHOUSE_NO":
                                warehouse_No = drCompany["Data"].ToString();
                                break;
                            case "CUSTOMER_ID":
                                customer_ID = drCompany["Data"].ToString();
                                break;
                        }
                    }
                }

                // RetailOrderData must have at least one row; the first row's order ID applies to
                // every split.
                string retailOrderID = renoticeData.Tables["RetailOrderData"].Rows[0]["RetailOrderID"].ToString();
                string tbExchange = "";
                string tbExchangeDiff = "";
                // Only non-empty exchange data is written to a temp table; otherwise tbExchange
                // stays empty and BuildRenotice writes plain return records.
                if (renoticeData.Tables["KS2_RetailExchange"] != null && renoticeData.Tables["KS2_RetailExchange"].Rows.Count > 0)
                {
                    tbExchange = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, renoticeData.Tables["KS2_RetailExchange"]);
                    // If the helper has renamed the in-memory table to the temp table name, the
                    // original name is restored so later lookups by "KS2_RetailExchange" still
                    // find it.
                    if (renoticeData.Tables.Contains(tbExchange))
                    {
                        renoticeData.Tables[tbExchange].TableName = "KS2_RetailExchange";
                    }
                }
                if (renoticeData.Tables["KS2_RetailExchangeDiff"] != null && renoticeData.Tables["KS2_RetailExchangeDiff"].Rows.Count > 0)
                {
                    tbExchangeDiff = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, renoticeData.Tables["KS2_RetailExchangeDiff"]);
                    if (renoticeData.Tables.Contains(tbExchangeDiff))
                    {
                        renoticeData.Tables[tbExchangeDiff].TableName = "KS2_RetailExchangeDiff";
                    }
                }

                // 同一款商品有不同价格时，按价格拆分成多张退货单
                DataTable dtRetailOrderData = renoticeData.Tables["RetailOrderData"];
                // Distinct (Goods_No, DiscountPrice) pairs against distinct Goods_No: equal counts
                // mean every goods has a single price and one notice suffices.
                DataTable dtGoodsPrice = dtRetailOrderData.DefaultView.ToTable(true, new string[] { "Goods_No", "DiscountPrice" });
                DataTable dtGoods = dtRetailOrderData.DefaultView.ToTable(true, new string[] { "Goods_No" });
                DataSet dsSplit = new DataSet();
                // Otherwise the n-th price of each goods goes to table n. Example: G1 at 10 and 12
                // and G2 at 8 give table 0 with G1@10 and G2@8 and table 1 with G1@12, so each
                // notice holds one price per goods.
                if (dtGoodsPrice.Rows.Count == dtGoods.Rows.Count)
                {
                    dsSplit.Tables.Add(dtRetailOrderData.Copy());
                }
                else
                {
                    foreach (DataRow drGoods in dtGoods.Rows)
                    {
                        // Prices come in the order they appear in the distinct table for that
                        // goods.
                        DataRow[] priceRows = dtGoodsPrice.Select("Goods_No='" + drGoods["Goods_No"].ToString() + "'");
                        for (int index = 0; index < priceRows.Length; index++)
                        {
                            DataRow[] goodsRows = dtRetailOrderData.Select(string.Format("Goods_No='{0}' AND DiscountPrice='{1}'", priceRows[index]["Goods_No"].ToString(), priceRows[index]["DiscountPrice"]));
                            // A new empty table with the same schema is added the first time any
                            // goods needs index n.
                            if (dsSplit.Tables.Count < index + 1)
                            {
                                DataTable dtNew = dtRetailOrderData.Copy();
                                dtNew.Rows.Clear();
                                dtNew.TableName += index.ToString();
                                dsSplit.Tables.Add(dtNew);
                            }
                            foreach (DataRow goodsRow in goodsRows)
                            {
                                dsSplit.Tables[index].Rows.Add(goodsRow.ItemArray);
                            }
                        }
                    }
                }

                // The order header supplies the receiver details for the notice remark.
                DataSet dsOrder = SelectSingleOrderTableByID(db, conn, trans, sb, retailOrderID);
                // Each helper processes the receiver fields in the same table in place, so the
                // remark below is built from the values they leave.
                SafeController.DecryptDataTableReceiverInfo(dsOrder.Tables[0], false, db, conn, trans);
                TaoBaoSafeController.DecryptDataTableReceiverInfo(dsOrder.Tables[0], false, db, conn, trans);
                XiaoDianSafeController.DecryptDataTableReceiverInfo(dsOrder.Tables[0], false, true, db, conn, trans);
                YouZanSafeController.DecryptDataTableReceiverInfo(dsOrder.Tables[0], false, db, conn, trans);
                YunMallSafeController.DecryptDataTableReceiverInfo(dsOrder.Tables[0], false, true, (Dictionary<string, object>)null, db, conn, trans);

                // After the loop, renoticeID holds the last split's notice ID and tbGoods the last
                // split's temp table, which the group-goods query below reads.
                string tbGoods = "";
                string renoticeID = "";
                foreach (DataTable dtSplit in dsSplit.Tables)
                {
                    // Each split is written to its own temp table.
                    tbGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtSplit);
                    string stockType = dsOrder.Tables[0].Rows[0]["StockType"].ToString();
                    // Converts the split to the size-column layout that BuildRenotice sums with
                    // S1..Sn.
                    string tbSize = _dalKS2_RetailOrderProcess.SizeColToRowByRenotice(db, conn, trans, tbGoods);
                    DataRow drOrder = dsOrder.Tables[0].Rows[0];
                    string renoticeApplyID = "";
                    // With both warehouse and customer a posted return notice and an application
                    // are created; otherwise an application without a warehouse and a customer
                    // renotice are created and no notice ID is set.
                    if (!string.IsNullOrEmpty(customer_ID) && !string.IsNullOrEmpty(warehouse_No))
                    {
                        // The remark joins receiver name, mobile, full address, buyer and return
                        // express number, separated by "， ".
                        string remark = "零售订单退货自动生成，送货信息：" + drOrder["ReceiverName"].ToString().Trim() + "， " + drOrder["ReceiverMobile"].ToString().Trim() + "， " + drOrder["ReceiverState"].ToString().Trim() + drOrder["ReceiverCity"].ToString().Trim() + drOrder["ReceiverDistrict"].ToString().Trim() + drOrder["ReceiverAddress"].ToString().Trim() + "， " + drOrder["BuyerNo"].ToString().Trim() + "， " + renoticeData.Tables["ReturnInfo"].Rows[0]["ReturnExpressNo"].ToString();
                        renoticeID = BuildRenotice(db, conn, trans, sb, tbSize, tbExchange, retailOrderID, warehouse_No, customer_ID, userNo, remark);
                        renoticeApplyID = _dalKS2_RetailOrderProcess.BuildRenoticeApply(db, conn, trans, tbGoods, retailOrderID, customer_ID, warehouse_No, userNo);
                    }
                    else
                    {
                        renoticeApplyID = _dalKS2_RetailOrderProcess.BuildRenoticeApply(db, conn, trans, tbGoods, retailOrderID, customer_ID, "", userNo);
                        _dalKS2_RetailOrderProcess.BuildCustomerReNotice(db, conn, trans, tbGoods, tbExchange, retailOrderID, customer_ID, userNo, renoticeApplyID);
                    }

                    // Always updates the return logistics on the split's goods lines. When a
                    // notice was created the batch also links lines to it in KS2_ReturnRenotice
                    // (which Return_GetReturnData reads), attaches the application and sets the
                    // notice's Manual_ID.
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_RetailOrderGoods SET ReturnExpressNo=@ReturnExpressNo,ReturnLogisticsName=@ReturnLogisticsName");
                    sb.AppendLine(",ReturnPostFee=@ReturnPostFee,PostFeeBears=@PostFeeBears");
                    sb.AppendLine("FROM " + tbGoods + " A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderId=B.RetailOrderId AND B.AutoID = A.EOrderGoodsID");
                    sb.AppendLine("WHERE A.RetailOrderID=@RetailOrderID");
                    // renoticeID is empty in the branch without a warehouse, so the link
                    // statements are skipped there.
                    if (renoticeID != "")
                    {
                        sb.AppendLine("INSERT INTO KS2_ReturnRenotice(RenoticeID,EOrderGoodsID,BarCode,Quantity)");
                        sb.AppendLine("SELECT @RenoticeID,A.EOrderGoodsID,B.BarCode,A.Quantity");
                        sb.AppendLine("FROM " + tbGoods + " A");
                        sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderId=B.RetailOrderId AND B.AutoID = A.EOrderGoodsID");
                        sb.AppendLine("WHERE A.RetailOrderID=@RetailOrderID");
                        sb.AppendLine("");
                        sb.AppendLine("UPDATE KS2_RenoticeApply SET RenoticeID = @RenoticeID");
                        sb.AppendLine(" ,ReturnExpressNo=@ReturnExpressNo");
                        sb.AppendLine("WHERE RetailOrderID=@RetailOrderID and RenoticeApplyID  = @RenoticeApplyID");
                        sb.AppendLine("");
                        sb.AppendLine("Update Renotice set Manual_ID = @Manual_ID  where RenoticeID = @RenoticeID ");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "ReturnExpressNo", DbType.AnsiString, renoticeData.Tables["ReturnInfo"].Rows[0]["ReturnExpressNo"].ToString());
                        db.AddInParameter(cmd, "ReturnLogisticsName", DbType.AnsiString, renoticeData.Tables["ReturnInfo"].Rows[0]["ReturnLogisticsName"].ToString());
                        db.AddInParameter(cmd, "ReturnPostFee", DbType.Decimal, renoticeData.Tables["ReturnInfo"].Rows[0]["ReturnPostFee"].ToString());
                        db.AddInParameter(cmd, "PostFeeBears", DbType.AnsiString, renoticeData.Tables["ReturnInfo"].Rows[0]["PostFeeBears"].ToString());
                        // Manual_ID takes the return express number, replacing the empty value the
                        // notice was created with.
                        db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, renoticeData.Tables["ReturnInfo"].Rows[0]["ReturnExpressNo"].ToString());
                        db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID ?? string.Empty);
                        db.AddInParameter(cmd, "RenoticeApplyID", DbType.AnsiString, renoticeApplyID ?? string.Empty);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                }

                // Diff rows are inserted once for the whole call, not per split.
                if (!string.IsNullOrEmpty(tbExchangeDiff))
                {
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO KS2_RetailExchangeDiff (RetailOrderID,DiffRetailOrderID) ");
                    sb.AppendLine(" SELECT RetailOrderID,DiffRetailOrderID FROM [" + tbExchangeDiff + "] A ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                }

                // 组合商品的子件与主件结存
                DataTable dtGoodsGroup = new DataTable();
                string tbGoodsGroup = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // For goods lines of the order that are main items of a goods group, the first
                // branch gives child rows with −ChildQuantity × quantity. The balance post below
                // uses them. All goods lines of the order are included, not only the returned
                // ones.
                sb.AppendLine(" select B.RetailOrderID,kg.ChildGoodsNo as Goods_No,kg.ChildColorID as ColorID,kg.ChildLong as Long,kg.ChildSize as Size,-kg.ChildQuantity * B.Quantity Quantity ");
                sb.AppendLine(" ,CONVERT(decimal(18, 2),0) DiscountPrice,CONVERT(VARCHAR(50),0) EOrderGoodsID ,CONVERT(varchar(200),'') Explain,convert(bit,0) isExchange,CAST(0 AS BIT) AS IsReturnInvoice");
                sb.AppendLine(" into [" + tbGoodsGroup + "]");
                sb.AppendLine(" from KS2_RetailOrderGoods B");
                sb.AppendLine(" left join KS2_GoodsGroup kg on B.Goods_No = kg.MainGoodsNo and B.ColorID = kg.MainColorID");
                sb.AppendLine("                             and B.Long = kg.MainLong and B.Size = kg.MainSize");
                sb.AppendLine(" where ISNULL(kg.ChildGoodsNo,'') <>'' and ISNULL(kg.ChildColorID,'') <>'' and ISNULL(kg.ChildLong,'') <> '' and ISNULL(kg.ChildSize,'')<>''");
                sb.AppendLine(" and exists (Select 1 from [" + tbGoods + "] where RetailOrderID = B.RetailOrderID)");
                sb.AppendLine(" union all");
                // The second branch adds the main item rows with the line quantity; DISTINCT
                // collapses duplicates produced by several child rows of one main item.
                sb.AppendLine(" select distinct B.RetailOrderID,kg.MainGoodsNo Goods_No ,kg.MainColorID ColorID ,kg.MainLong Long,kg.MainSize Size,B.Quantity");
                sb.AppendLine(" ,CONVERT(decimal(18, 2),0) DiscountPrice,CONVERT(VARCHAR(50),0) EOrderGoodsID ,CONVERT(varchar(200),'') Explain,convert(bit,0) isExchange,CAST(0 AS BIT) AS IsReturnInvoice");
                sb.AppendLine(" from KS2_RetailOrderGoods B");
                sb.AppendLine(" left join KS2_GoodsGroup kg on B.Goods_No = kg.MainGoodsNo and B.ColorID = kg.MainColorID");
                sb.AppendLine("                             and B.Long = kg.MainLong and B.Size = kg.MainSize");
                sb.AppendLine(" where 1=1 and ISNULL(kg.MainGoodsNo,'') <>'' and ISNULL(kg.MainColorID,'') <>'' and ISNULL(kg.MainLong,'') <> '' and ISNULL(kg.MainSize,'')<>''");
                sb.AppendLine(" and exists (Select 1 from [" + tbGoods + "] where RetailOrderID = B.RetailOrderID)");
                sb.AppendLine(" ");
                sb.AppendLine(" select * from [" + tbGoodsGroup + "]");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    dtGoodsGroup = db.ExecuteDataSet(cmd, trans).Tables[0];
                }
                // Balances are posted only when group goods exist.
                if (dtGoodsGroup != null && dtGoodsGroup.Rows.Count > 0)
                {
                    string tbGoodsGroupSize = _dalKS2_RetailOrderProcess.SizeColToRowByRenotice(db, conn, trans, tbGoodsGroup);
                    _dalKS2_RetailOrderProcess.BuildBalance(db, conn, trans, tbGoodsGroupSize, retailOrderID, warehouse_No, customer_ID, userNo);
                }

                // Each line's Explain is saved as a known return reason. The cast throws if
                // Explain is DBNull; the rows built in this file always set it through
                // ConvertToString.
                foreach (DataRow drReason in renoticeData.Tables["RetailOrderData"].Rows)
                {
                    SaveReturnReason(db, conn, trans, sb, (string)drReason["Explain"]);
                }
                // One '退货' (return) remark per call.
                _dalKS2_RetailOrderProcess.RetailOrderRemarkLog(conn, trans, retailOrderID, "退货", userNo, 1);
                // When several splits were created only the last notice ID is returned.
                return renoticeID;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(Return)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 生成退货单
        /// </summary>
        private string BuildRenotice(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tempTable, string exchangeTable, string retailOrderID, string warehouse_No, string customer_ID, string userNo, string remark)
        {
            DbCommand cmd = null;
            try
            {
                // The size count drives the size column lists and the SUM columns built below.
                int sizeCount = Tool.GetSizeCount();
                string sizeFields = Tool.GetListSizeString(sizeCount, "", false);
                string sizeFieldsWithAlias = Tool.GetListSizeString(sizeCount, "A.", false);
                string sumSizeString = Tool.GetSumSizeString("A.");
                // The notice ID comes from a bill number with prefix T on Renotice.RenoticeID.
                string renoticeID = Tool.GetBillNo("T", "Renotice", "RenoticeID");

                sb.Length = 0;
                // Style 23 stores dates as yyyy-mm-dd text. The notice is inserted already posted
                // by the operator, with Manual_ID blank until ReturnRetailOrder fills it.
                sb.AppendLine("INSERT INTO Renotice (RenoticeID, Esti_Date, Manual_ID, ReturnType, PriceType, RetailOrderID");
                sb.AppendLine("                   , Warehouse_No, Customer_ID, Input_Date,Input_Time, Operator, Posted, PostUser, PostedDate, Remark)");
                sb.AppendLine(" VALUES (@RenoticeID, Convert(VARCHAR(10),GETDATE(),23), @Manual_ID, @ReturnType, @PriceType, @RetailOrderID");
                sb.AppendLine("       , @Warehouse_No, @Customer_ID, Convert(VARCHAR(10),GETDATE(),23),GETDATE(), @Operator, @Posted, @PostUser, Convert(VARCHAR(10),GETDATE(),23), @Remark)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, "");
                    // ReturnType '批发' and PriceType '补货' are written as fixed values.
                    db.AddInParameter(cmd, "ReturnType", DbType.AnsiString, "批发");
                    db.AddInParameter(cmd, "PriceType", DbType.AnsiString, "补货");
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "Posted", DbType.Boolean, true);
                    db.AddInParameter(cmd, "PostUser", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                string tbColData = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // p_GetColDataFromSize reads the size-column table and writes tbColData, which has
                // the per-line rows (RetailOrderID, EOrderGoodsID, Goods_No, Explain and the rest)
                // used below.
                sb.AppendLine("exec p_GetColDataFromSize '" + tempTable + "','" + tbColData + "'");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // 原配货单价格
                string tbSortingPrice = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Numbers sorting lines per goods by SortingGoodsID, so RowNum 1 is the earliest
                // sorting price for that goods on this order.
                sb.AppendLine("SELECT ROW_NUMBER() OVER(PARTITION BY B.Goods_No ORDER BY B.SortingGoodsID ASC) RowNum");
                sb.AppendLine("     , B.Goods_No");
                sb.AppendLine("     , B.UnitPrice");
                sb.AppendLine("     , B.Discount");
                sb.AppendLine("  INTO [" + tbSortingPrice + "]");
                sb.AppendLine("  FROM Sorting A");
                sb.AppendLine(" INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // One notice goods row per goods and price pair. The unit price and discount come
                // from the earliest sorting line if one exists and otherwise from the retail line.
                sb.AppendLine("INSERT INTO RenoticeGoods (RenoticeID, RenoticeGoodsID, Goods_No, UnitPrice, BalancePrice, Discount,Explain)");
                sb.AppendLine(" SELECT @RenoticeID");
                // The goods ID is the notice ID plus a five-digit row number: STR(3, 5) is "
                // 3", and replacing the spaces gives "00003".
                sb.AppendLine("     , @RenoticeID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0')");
                sb.AppendLine("     , A.Goods_No");
                sb.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END UnitPrice");
                // BalancePrice is the average DiscountPrice over the goods' rows in tbColData.
                sb.AppendLine("     , sum(A.DiscountPrice)/COUNT(A.Goods_No) DiscountPrice");
                sb.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END Discount");
                // Joins every Explain for the goods with commas; STUFF removes the leading comma.
                sb.AppendLine("     ,stuff((select ','+Explain from " + tbColData + " where Goods_No=A.Goods_No for xml path('')),1,1,'')  ");
                sb.AppendLine("FROM [" + tbColData + "] A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID=B.AutoID");
                sb.AppendLine("LEFT JOIN [" + tbSortingPrice + "] C ON C.Goods_No = A.Goods_No AND C.RowNum = 1");
                sb.AppendLine("WHERE B.RetailOrderID = @RetailOrderID");
                sb.AppendLine("GROUP BY A.Goods_No");
                sb.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END");
                sb.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // Detail rows sum each size column per notice goods, colour and length.
                sb.AppendLine("INSERT INTO RenoticeDetail (RenoticeGoodsID, ColorID, Long, " + sizeFields + ")");
                sb.AppendLine(" SELECT B.RenoticeGoodsID, A.ColorID, A.Long ");
                for (int sizeIndex = 1; sizeIndex <= sizeCount; sizeIndex++)
                {
                    sb.AppendFormat(",SUM(A.S{0}) ", sizeIndex);
                }
                sb.AppendLine(" FROM [" + tempTable + "] A INNER JOIN RenoticeGoods B ON A.Goods_No = B.Goods_No");
                sb.AppendLine(" WHERE B.RenoticeID = @RenoticeID");
                sb.AppendLine(" GROUP BY  B.RenoticeGoodsID, A.ColorID, A.Long ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // Queues a "channelRenotice" add task for the new notice in the same transaction.
                Kingshop.Tool.Task.AddTask(db, conn, trans, "channelRenotice", renoticeID, Kingshop.Tool.Task.TaskType.Add);

                sb.Length = 0;
                // Goods quantity is the sum of all size columns from the details just written.
                sb.AppendLine("UPDATE RenoticeGoods SET Quantity = B.Quantity");
                sb.AppendLine(" FROM RenoticeGoods A INNER JOIN (");
                sb.AppendLine("                                 SELECT RenoticeGoodsID, " + sumSizeString + " AS Quantity");
                sb.AppendLine("                                 FROM RenoticeDetail A");
                sb.AppendLine("                                 GROUP BY RenoticeGoodsID");
                sb.AppendLine("                                 ) B ON A.RenoticeGoodsID = B.RenoticeGoodsID");
                sb.AppendLine(" WHERE A.RenoticeID = @RenoticeID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // 是否有换货明细
                bool hasExchange = false;
                // An exchange is present only when an exchange row shares an EOrderGoodsID with
                // this split; without an exchange table the check is skipped.
                if (!string.IsNullOrEmpty(exchangeTable))
                {
                    sb.Length = 0;
                    sb.AppendLine(" SELECT COUNT(1)");
                    sb.AppendLine(" FROM [" + exchangeTable + "] A ");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tempTable + "] WHERE EOrderGoodsID = A.EOrderGoodsID)");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        object count = cmd.ExecuteScalar();
                        hasExchange = ConvertService.ConvertToInt(count) > 0;
                    }
                }

                sb.Length = 0;
                // Without exchange rows, plain return records are written only for lines flagged
                // isExchange = 1, with a blank new barcode and zero change quantity and price.
                if (!hasExchange)
                {
                    sb.AppendLine("INSERT INTO KS2_RetailExchange (AutoID,RetailOrderID,NewRetailOrderID,RenoticeID,BarCode,ReturnQty, ");
                    sb.AppendLine("      NewBarCode,ChangeQty,UnitPrice,DiscountPrice,Discount,PostFee,LogisticsID,Remark,Operator) ");
                    // DISTINCT collapses identical rows from several tbColData lines of the same
                    // goods line.
                    sb.AppendLine("SELECT distinct NewID(),B.RetailOrderID,'',@RenoticeID, B.BarCode,A.Quantity,'',0");
                    sb.AppendLine("     ,0,0,1,0,'',A.Explain,@Operator");
                    sb.AppendLine(" FROM [" + tbColData + "] A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID = B.AutoID");
                    sb.AppendLine(" WHERE B.RetailOrderID = @RetailOrderID");
                    sb.AppendLine("       AND isExchange=1 ");
                }
                else
                {
                    sb.AppendLine("INSERT INTO KS2_RetailExchange (AutoID,RetailOrderID,NewRetailOrderID,RenoticeID,BarCode,ReturnQty,NewBarCode,ChangeQty,");
                    sb.AppendLine("    UnitPrice,DiscountPrice,Discount,PostFee,LogisticsID,ReceiverName,ReceiverState,ReceiverCity,ReceiverDistrict,");
                    sb.AppendLine("    ReceiverAddress,ReceiverMobile,ReceiverPhone,InputTime,Remark,Operator,OriginalEOrderID) ");
                    sb.AppendLine("SELECT NewID(),RetailOrderID,NewRetailOrderID,@RenoticeID,BarCode,ReturnQty,NewBarCode,ChangeQty,");
                    sb.AppendLine("    UnitPrice,DiscountPrice,isNull(Discount,0) AS Discount,PostFee,LogisticsID,ReceiverName,ReceiverState,ReceiverCity,ReceiverDistrict,");
                    sb.AppendLine("    ReceiverAddress,ReceiverMobile,ReceiverPhone,getdate(),Remark,@Operator ");
                    // OriginalEOrderID is the comma list of online order numbers of the orders
                    // merged into this one, or the order's own EOrderID when none were merged.
                    sb.AppendLine("    ,CASE WHEN ( SELECT COUNT(1) FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID ) > 0 THEN ");
                    sb.AppendLine("    stuff((select ','+ EOrderID from KS2_RetailOrder where MergeRetailOrderID  = A.RetailOrderID for xml path('')),1,1,'') ");
                    sb.AppendLine("    ELSE ( SELECT EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = A.RetailOrderID) END ");
                    sb.AppendLine(" FROM [" + exchangeTable + "] A");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tempTable + "] WHERE EOrderGoodsID = A.EOrderGoodsID)");
                }
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // Copies the invoice return flag from the return lines to the goods lines.
                sb.AppendLine(" UPDATE KS2_RetailOrderGoods SET IsReturnInvoice=A.IsReturnInvoice ");
                sb.AppendLine(" FROM [" + tbColData + "] A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID = B.AutoID");
                sb.AppendLine(" WHERE B.RetailOrderID = @RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                return renoticeID;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(BuildRenotice)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存退货原因
        /// </summary>
        public void SaveReturnReason(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string Reason)
        {
            // Inserts the reason only if the same text is not already stored, so repeated reasons
            // add no rows.
            sb.Length = 0;
            sb.AppendLine("IF not exists (select 1 from KS2_ReturnReason where Reason=@Reason)");
            sb.AppendLine(" Begin");
            sb.AppendLine("   INSERT KS2_ReturnReason values (@Reason)");
            sb.AppendLine(" END");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "Reason", DbType.AnsiString, Reason);
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// 查询单个零售单主表
        /// </summary>
        public DataSet SelectSingleOrderTableByID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID)
        {
            // StockId, StockName and StockType come from the order's customer when it has one
            // (type 2) and from its warehouse otherwise (type 1). ReturnRetailOrder reads
            // StockType and the receiver fields from this single table.
            DataSet ds = new DataSet();
            sb.Length = 0;
            sb.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
            sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
            sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
            sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
            sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
            sb.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
            sb.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                // The table is copied so it can be added to a new DataSet.
                DataTable dtOrder = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtOrder.TableName = "KS2_RetailOrder";
                ds.Tables.Add(dtOrder);
            }
            return ds;
        }

        /// <summary>
        /// 查询零售单及相关数据
        /// </summary>
        public DataSet SelectByID(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string retailOrderID, bool fromOrderProcess)
        {
            // Builds the retail order view. When fromOrderProcess is false the DataSet starts with
            // seven tables: header, goods, customers, change log, quantity log, remark log and
            // promotions. The four that follow are added in every case: buyer history, related
            // bills, return notices and member info.
            DataSet ds = new DataSet();
            // Callers that pass true get only the last four tables.
            if (!fromOrderProcess)
            {
                // 零售单主表
                sb.Length = 0;
                sb.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                sb.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                sb.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                sb.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtOrder = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtOrder.TableName = "KS2_RetailOrder";
                    ds.Tables.Add(dtOrder);
                }

                // 零售单商品
                sb.Length = 0;
                sb.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.BarCode,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName");
                sb.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus");
                sb.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item");
                sb.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                sb.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtGoods = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtGoods.TableName = "KS2_RetailOrderGoods";
                    ds.Tables.Add(dtGoods);
                }

                // 零售单客户
                sb.Length = 0;
                sb.AppendLine("SELECT A.*, B.Abbrev");
                sb.AppendLine(" FROM KS2_RetailOrderCustomer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtCustomer = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtCustomer.TableName = "KS2_RetailOrderCustomer";
                    ds.Tables.Add(dtCustomer);
                }

                // 修改日志
                sb.Length = 0;
                sb.AppendLine("SELECT A.AutoID,A.ItemName,A.ModifyTime,A.NewValue,A.OldValue,A.Operator,B.UserName,A.RetailOrderID");
                sb.AppendLine(" FROM KS2_RetailOrderLog A");
                // The INNER JOIN on [Right] drops log entries whose operator has no user row.
                sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtLog = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtLog.TableName = "KS2_RetailOrderLog";
                    ds.Tables.Add(dtLog);
                }

                // 数量修改日志
                sb.Length = 0;
                sb.AppendLine("SELECT A.AutoID,A.Barcode,A.ColorID,A.Goods_No,A.Long,A.ModifyTime,A.Operator,B.UserName,A.Quantity,A.Remark,A.RetailOrderID,A.Size,A.WebGoodsName");
                sb.AppendLine(" FROM KS2_RetailOrderQuantityLog A");
                sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtQuantityLog = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtQuantityLog.TableName = "KS2_RetailOrderQuantityLog";
                    ds.Tables.Add(dtQuantityLog);
                }

                // 备注日志
                sb.Length = 0;
                sb.AppendLine("SELECT A.AutoID,A.ModifyTime,A.Operator,B.UserName,A.Remark,A.RetailOrderID ");
                sb.AppendLine(" FROM KS2_RetailOrderRemarkLog A");
                sb.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtRemarkLog = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtRemarkLog.TableName = "KS2_RetailOrderRemarkLog";
                    ds.Tables.Add(dtRemarkLog);
                }

                // 促销信息
                sb.Length = 0;
                sb.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.PromotionName,A.DiscountAmount,A.GiftItemName,A.GiftItemQuantity");
                sb.AppendLine("FROM KS2_RetailOrderPromotion A");
                sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataTable dtPromotion = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    dtPromotion.TableName = "KS2_RetailOrderPromotion";
                    ds.Tables.Add(dtPromotion);
                }
            }

            // 买家历史订单
            string buyerNoStringIndex = string.Empty;
            // Returns NULL when the order is not found, and the index then stays empty.
            string buyerNo = GetBuyerNoByRetailOrderID(db, conn, trans, retailOrderID, ref buyerNoStringIndex);
            sb.Length = 0;
            sb.AppendLine("SELECT ");
            // With no buyer key, TOP 0 keeps the history table's schema but returns no rows.
            if (string.IsNullOrWhiteSpace(buyerNo) && string.IsNullOrWhiteSpace(buyerNoStringIndex))
            {
                sb.AppendLine(" TOP 0 ");
            }
            sb.AppendLine(" A.RetailOrderDate, B.Goods_No, C.Goods_Name, B.Quantity, C.UnitPrice, B.Discount, B.DiscountPrice");
            sb.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
            sb.AppendLine("                       INNER JOIN Goods C ON B.Goods_No = C.Goods_no");
            // History matches orders with the same buyer number and buyer index and excludes the
            // current order.
            sb.AppendLine(" WHERE ISNULL(A.BuyerNo,'') = @BuyerNo AND ISNULL(A.BuyerNoStringIndex,'') = @BuyerNoStringIndex");
            sb.AppendLine("     AND A.RetailOrderID <> @RetailOrderID");
            sb.AppendLine(" ORDER BY A.RetailOrderDate DESC, B.Goods_No;");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, buyerNo);
                db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                DataTable dtHistory = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtHistory.TableName = "KS2_RetailOrderHistoryData";
                ds.Tables.Add(dtHistory);
            }

            // 关联单据
            sb.Length = 0;
            sb.AppendLine("SELECT DisplayIndex, BillTypeID, BillType, BillID, Manual_ID, BillDate");
            sb.AppendLine(" FROM vKS2_RetailOrderRelationBill");
            sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID  AND  ISNULL(RetailOrderID,'')<>'' ");
            sb.AppendLine(" ORDER BY DisplayIndex, BillDate;");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                DataTable dtRelationBill = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtRelationBill.TableName = "KS2_RetailOrderRelationBill";
                ds.Tables.Add(dtRelationBill);
            }

            // 退货单数据
            string tbRetailOrderID = DatabaseService.NewTempTableName();
            // A one-row ID table, because GetRenoticeTable takes a table of order IDs.
            string sqlRetailOrderID = "SELECT @RetailOrderID AS RetailOrderID INTO [" + tbRetailOrderID + "]";
            using (DbCommand cmd = db.GetSqlStringCommand(sqlRetailOrderID))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }
            // Returns a temp table of the order's notice details in the layout read below.
            string tbRenotice = GetRenoticeTable(db, conn, trans, tbRetailOrderID);
            sb.Length = 0;
            sb.AppendLine("SELECT RetailOrderID,RenoticeID, Esti_Date, Remark, Goods_No, Goods_Name, ColorID, Long, Size, Quantity");
            sb.AppendLine("     , UnitPrice, Discount, BalancePrice, Warehouse_No, Warehouse_Na, Receipt_Date, PuReceiptID");
            sb.AppendLine(" FROM [" + tbRenotice + "]");
            sb.AppendLine(" ORDER BY Esti_Date, RenoticeID, Goods_No, ColorID, Long, Size");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                DataTable dtRenotice = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtRenotice.TableName = "KS2_RetailOrderRenoticeData";
                ds.Tables.Add(dtRenotice);
            }

            // 会员信息
            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT B.RetailOrderID,A.VIP,A.Name,A.Sex,A.BirthDate,B.BuyerNo,B.ReceiverState,B.ReceiverCity,B.ReceiverDistrict");
            sb.AppendLine("\t,B.ReceiverZip,B.ReceiverAddress,A.Email,B.ReceiverPhone,B.ReceiverMobile,B.BuyerNo,A.QQ ");
            sb.AppendLine("FROM CustomerVIP A");
            // Members match by mobile number equal to the order's receiver mobile; an empty mobile
            // matches nothing.
            sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.MobileTel=B.ReceiverMobile and isNull(B.ReceiverMobile,'') <> ''");
            sb.AppendLine(" WHERE  RetailOrderID =  @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                DataTable dtVip = db.ExecuteDataSet(cmd).Tables[0].Copy();
                dtVip.TableName = "CustomerVip";
                ds.Tables.Add(dtVip);
            }
            return ds;
        }

        /// <summary>
        /// 获取零售单的退货单明细临时表
        /// </summary>
        public string GetRenoticeTable(Database db, DbConnection conn, DbTransaction trans, string TbretailOrderID)
        {
            // Collects notice details for every order ID in the given table, with goods name,
            // price, discount, balance price and any receipt warehouse and date.
            StringBuilder sb = new StringBuilder();
            try
            {
                string sizeList = Tool.GetListSizeString(0, "C.", false);
                string tbRenotice = DatabaseService.NewTempTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT A.RetailOrderID,A.RenoticeID, A.Esti_Date, A.Remark, B.Goods_No, E.Goods_Name, C.ColorID, C.Long, " + sizeList);
                sb.AppendLine("     , E.UnitPrice, B.Discount, B.BalancePrice");
                sb.AppendLine("     , D.Warehouse_No, F.Warehouse_Na, D.Receipt_Date, D.PuReceiptID");
                sb.AppendLine(" INTO [" + tbRenotice + "]");
                sb.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
                sb.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID");
                // LEFT JOIN keeps notices without receipts; a notice with several receipts repeats
                // its rows once per receipt.
                sb.AppendLine("                 LEFT JOIN PuReceipt D ON A.RenoticeID = D.RenoticeID");
                sb.AppendLine("                 INNER JOIN Goods E ON B.Goods_No = E.Goods_No");
                sb.AppendLine("                 LEFT JOIN Warehouse F ON D.Warehouse_No = F.Warehouse_No");
                sb.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + TbretailOrderID + "] WHERE A.RetailOrderID = RetailOrderID) ");
                sb.AppendLine(" ORDER BY A.Esti_Date DESC, A.RenoticeID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                // Returns the converted table's name, not the intermediate one.
                return Tool.ConvertSizeRowToCol(db, conn, trans, tbRenotice);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetRenoticeTable)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Convenience overload that discards the buyer index.
        /// </summary>
        public string GetBuyerNoByRetailOrderID(Database db, DbConnection conn, DbTransaction trans, string retailOrderID)
        {
            string buyerNoStringIndex = string.Empty;
            return GetBuyerNoByRetailOrderID(db, conn, trans, retailOrderID, ref buyerNoStringIndex);
        }

        /// <summary>
        /// 根据零售单号获取买家号
        /// </summary>
        public string GetBuyerNoByRetailOrderID(Database db, DbConnection conn, DbTransaction trans, string retailOrderID, ref string buyerNoStringIndex)
        {
            // Reads the buyer number and buyer index of one order; the index is returned through
            // the ref parameter.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT BuyerNo, BuyerNoStringIndex");
                sb.AppendLine(" FROM KS2_RetailOrder");
                sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    DataSet ds = db.ExecuteDataSet(cmd, trans);
                    // No matching order returns NULL and leaves buyerNoStringIndex unchanged.
                    if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    {
                        return null;
                    }
                    buyerNoStringIndex = ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNoStringIndex"]);
                    return ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNo"]);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(GetBuyerNoByRetailOrderID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 退货明细表结构
        /// </summary>
        private DataTable GetReturnTemp()
        {
            // Column layout of the return rows that ReturnRetailOrder splits by Goods_No and
            // DiscountPrice. CompanyName and ExpressNo are read by the BuildRenotice overload that
            // takes DataTables.
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID", typeof(string));
            dt.Columns.Add("EOrderGoodsID", typeof(string));
            dt.Columns.Add("Goods_No", typeof(string));
            dt.Columns.Add("ColorID", typeof(string));
            dt.Columns.Add("Long", typeof(string));
            dt.Columns.Add("Size", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            dt.Columns.Add("Explain", typeof(string));
            dt.Columns.Add("isExchange", typeof(bool));
            dt.Columns.Add("IsReturnInvoice", typeof(bool));
            dt.Columns.Add("BarCode", typeof(string));
            dt.Columns.Add("DiscountPrice", typeof(decimal));
            dt.Columns.Add("ExpressNo", typeof(string));
            dt.Columns.Add("CompanyName", typeof(string));
            dt.Columns.Add("RefundId", typeof(string));
            return dt;
        }

        /// <summary>
        /// 换货明细表结构
        /// </summary>
        private DataTable GetExchangeOrderTemp()
        {
            // Column layout of the exchange rows; it matches the KS2_RetailExchange insert in the
            // exchange branch of BuildRenotice, with EOrderGoodsID used to match rows to a split.
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID", typeof(string));
            dt.Columns.Add("NewRetailOrderID", typeof(string));
            dt.Columns.Add("BarCode", typeof(string));
            dt.Columns.Add("ReturnQty", typeof(int));
            dt.Columns.Add("NewBarCode", typeof(string));
            dt.Columns.Add("ChangeQty", typeof(int));
            dt.Columns.Add("UnitPrice", typeof(decimal));
            dt.Columns.Add("DiscountPrice", typeof(decimal));
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("PostFee", typeof(decimal));
            dt.Columns.Add("LogisticsID", typeof(string));
            dt.Columns.Add("ReceiverName", typeof(string));
            dt.Columns.Add("ReceiverState", typeof(string));
            dt.Columns.Add("ReceiverCity", typeof(string));
            dt.Columns.Add("ReceiverDistrict", typeof(string));
            dt.Columns.Add("ReceiverAddress", typeof(string));
            dt.Columns.Add("ReceiverMobile", typeof(string));
            dt.Columns.Add("ReceiverPhone", typeof(string));
            dt.Columns.Add("Remark", typeof(string));
            dt.Columns.Add("EOrderGoodsID", typeof(string));
            return dt;
        }

        /// <summary>
        /// 按批次价格获取商品调整后的价格
        /// </summary>
        private DataTable GetModifyPrice(Database db, DbConnection conn, DbTransaction trans, string ksCustomer_ID, string CustomerID, DataTable dtGoodsNoInfo)
        {
            // Returns NULL when the batch-price option is off; otherwise returns distinct goods
            // and batch prices for the goods in the given table.
            StringBuilder sb = new StringBuilder();
            DbCommand cmd = null;
            DataTable dtPrice = null;
            try
            {
                // The option is checked before any temp table is created, so nothing is written
                // when it is off.
                bool isModifyPrice = _dalKS2_Options.IsOptionsTrue(ksCustomer_ID, EOptionsKey.KS2_ReturnModifyPriceByBatch);
                if (!isModifyPrice) return null;
                string tbGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtGoodsNoInfo);
                // The stored procedure writes prices for those goods and that customer into a new
                // temp table.
                string tbPrice = GetPriceTableByBatch(db, conn, trans, CustomerID, tbGoods);
                sb.Length = 0;
                sb.AppendLine("SELECT DISTINCT A.Goods_No,B.BuPrice");
                sb.AppendLine("FROM [" + tbGoods + "] A");
                sb.AppendLine("INNER JOIN [" + tbPrice + "] B ON A.Goods_No=B.Goods_No");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    dtPrice = db.ExecuteDataSet(cmd, trans).Tables[0];
                }
                return dtPrice;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetModifyPriceTest)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 按批次获取商品价格表
        /// </summary>
        public static string GetPriceTableByBatch(Database db, DbConnection conn, DbTransaction trans, string customer_ID, string goodsTable)
        {
            // Runs p_GetPriceByBatch, which writes into the temp table name passed in, and returns
            // that name for the caller to join.
            string tbPrice = DatabaseService.NewTempTableName();
            DbCommand cmd = db.GetStoredProcCommand("p_GetPriceByBatch");
            cmd.Connection = conn;
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tbPrice);
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            return tbPrice;
        }

        public void SaveOnlineResendInfo(DataTable dtOnlineResendInfo)
        {
            // Handles resend records. They are not saved to KS2_OnlineExchange; each qualifying
            // record directly creates a retail order of type 7 for the bought barcode. All
            // preparation works on the staged temp table outside any transaction; only the order
            // creation and status steps run inside one.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd;
            DbTransaction trans;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The column is added when missing because the statements below update and
                    // select it.
                    if (!dtOnlineResendInfo.Columns.Contains("OldRetailOrderID"))
                    {
                        dtOnlineResendInfo.Columns.Add("OldRetailOrderID");
                    }

                    string tempTableNew = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineResendInfo);
                    Tool.CreateIndex(db, conn, sb, tempTableNew, "DisputeID");
                    Tool.CreateIndex(db, conn, sb, tempTableNew, "BizOrderID");

                    #region 处理套餐的情况
                    // 更新线上售后单的实际成交总金额
                    sb.Length = 0;
                    // Fills a blank Price with the sum of DiscountPrice over the matching goods
                    // lines of each BizOrderID.
                    sb.AppendLine(" WITH TEMP ");
                    sb.AppendLine(" AS( ");
                    sb.AppendLine("     SELECT A.BizOrderID, SUM(B.DiscountPrice) AS TotalPrice ");
                    sb.AppendLine("     FROM [" + tempTableNew + "] A ");
                    sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods B ON A.BizOrderID = B.EOrderGoodsID ");
                    sb.AppendLine("     WHERE ISNULL(A.Price, '') = '' ");
                    sb.AppendLine("     GROUP BY A.BizOrderID ");
                    sb.AppendLine(" ) ");
                    sb.AppendLine(" UPDATE A SET A.Price = B.TotalPrice ");
                    sb.AppendLine(" FROM [" + tempTableNew + "] A ");
                    sb.AppendLine(" INNER JOIN TEMP B ON A.BizOrderID = B.BizOrderID ");
                    sb.AppendLine(" WHERE ISNULL(A.Price, '') = '' ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    sb.Length = 0;
                    // Fills a blank SkuPropertiesName and Title from the goods line the record
                    // refers to.
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.[SkuPropertiesName] = CASE WHEN ISNULL(A.SkuPropertiesName,'')='' THEN B.SkuPropertiesName ELSE A.SkuPropertiesName END");
                    sb.AppendLine("     , A.[Title] = CASE WHEN ISNULL(A.Title,'')='' THEN B.WebGoodsName ELSE A.Title END");
                    sb.AppendLine(" FROM " + tempTableNew + " A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.BizOrderID=B.EOrderGoodsID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // Links each record to its old order through the goods line; MAX picks one
                    // when several unsplit, unmerged orders match.
                    sb.AppendLine("UPDATE A SET A.OldRetailOrderID = B.RetailOrderID");
                    sb.AppendLine("FROM [" + tempTableNew + "] A");
                    sb.AppendLine("INNER JOIN (");
                    sb.AppendLine("\t\t\tSELECT A.DisputeID,MAX(B.RetailOrderID) RetailOrderID");
                    sb.AppendLine("\t\t\tFROM [" + tempTableNew + "] A");
                    sb.AppendLine("\t\t\tINNER JOIN KS2_RetailOrderGoods C ON A.BizOrderID = C.EOrderGoodsID ");
                    sb.AppendLine("\t\t\tINNER JOIN KS2_RetailOrder B ON C.RetailOrderID = B.RetailOrderID ");
                    sb.AppendLine("         WHERE ISNULL(B.IsSplit,0) = 0 AND ISNULL(B.IsMerge,0) = 0");
                    sb.AppendLine("\t\t\tGROUP BY A.DisputeID");
                    sb.AppendLine("\t\t\t) B ON A.DisputeID = B.DisputeID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    var newTempTable= DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Same row shape as in CreateNewRetailOrder, with three differences: BarCode
                    // is the bought barcode, so the same item is sent again; Quantity and Price
                    // are cast to INT and DECIMAL(18,2); and both option flags are fixed.
                    sb.AppendLine("SELECT DISTINCT DENSE_RANK() OVER (ORDER BY CASE WHEN C.PlatformID IN ( 23 ) THEN CASE WHEN CHARINDEX('_', A.DisputeID) > 0 THEN SUBSTRING(A.DisputeID, 1, CHARINDEX('_', A.DisputeID) - 1) ELSE A.DisputeID END ELSE A.DisputeID END ASC ) - 1 AS ID");
                    sb.AppendLine(", GETDATE() AS [RetailOrderDate],C.[PlatformID],A.DisputeID AS EOrderID,3 AS [OrderStatusID]");
                    sb.AppendLine(",A.[KSCustomer_ID],A.BuyerNick AS [BuyerNo],0 PaymentAmoun,2 AS [PaymentTypeID],A.AlipayNo,C.LogisticsID, GETDATE() AS [PayTime]");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 1) AS ReceiverState");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 2) AS ReceiverCity");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 3) AS ReceiverDistrict");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 4) AS ReceiverStreet");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 5) AS ReceiverAddress");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 6) AS ReceiverAddressEncrypt");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerAddress,'^^^') CA WHERE CA.id = 7) AS ReceiverAddressStringIndex");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 1) AS ReceiverName");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 2) AS ReceiverNameEncrypt");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerName,'^^^') CA WHERE CA.id = 3) AS ReceiverNameStringIndex");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 1) AS ReceiverMobile");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 2) AS ReceiverMobileEncrypt");
                    sb.AppendLine(",(SELECT value FROM dbo.f_splitstring(A.BuyerPhone,'^^^') CA WHERE CA.id = 3) AS ReceiverMobileStringIndex");
                    sb.AppendLine(",'000000' AS [ReceiverZip],1 AS [NoteTypeID],0 AS [InvoiceTypeID]");
                    // OrderType is 7 here instead of 1.
                    sb.AppendLine(",GETDATE() [Modi_Date],'SYSTEM' as [Operator],7 AS [OrderType],0 as [OperatorStatusID]");
                    sb.AppendLine(",'' AS PrintOperator,0 AS IsMerge,0 AS IsAutoPosted,0 AS IsLock,C.[Warehouse_No]");
                    sb.AppendLine(",A.OldRetailOrderID, CAST('' AS CHAR(15)) AS RetailOrderID,A.BizOrderID");
                    // The ID ranking and the address, name and phone positions are the same as in
                    // CreateNewRetailOrder.
                    sb.AppendLine(",'原线上订单号：' + A.AlipayNo AS OperatorRemark,0 PostFee,A.Reason,A.BoughtBarcode AS BarCode");
                    sb.AppendLine(",A.ExchangeBarcode,CAST(A.Num AS INT) AS Quantity,A.Title AS WebGoodsName,A.ExchangeSku AS WebBarcodeNum,CAST(A.Price AS DECIMAL(18,2)) AS Price,A.BuyerLogisticNo,A.BuyerLogisticName,C.ReturnWarehouse,C.Customer_ID");
                    sb.AppendLine(" , C.EExpressType, A.OAID ");
                    sb.AppendLine(" ,CASE WHEN ISNULL(D.OldEOrderID,'')<>'' THEN D.OldEOrderID WHEN ISNULL(D.EOrderID,'') = '' THEN dbo.GetEOrderIDByRetailOrderID(D.RetailOrderID) ELSE D.EOrderID END OldEOrderID");
                    sb.AppendLine(",A.BuyerOpenId, A.RefundID, A.StoreID");
                    sb.AppendLine(" , A.SkuPropertiesName");
                    // Fixed flags: direct delivery 1 gives ExchangeStatus 0, and auto-lock 0 gives
                    // IsLock 0.
                    sb.AppendLine(" ,1 isTmallExchangeCanDirectDelivery");
                    sb.AppendLine(" ,0 isNoPuReceiptAutoLockExchange");
                    sb.AppendLine(" , D.FenXiaoMan, D.SecondFenXiaoMan");
                    sb.AppendLine(" INTO [" + newTempTable + "]");
                    sb.AppendLine(" FROM [" + tempTableNew + "] A ");
                    sb.AppendLine("INNER JOIN [KS2_Customer] C ON A.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine("LEFT JOIN [KS2_RetailOrder] D ON A.OldRetailOrderID = D.RetailOrderID");
                    // Statuses come from KS2_ResendOrderStatusAdd; only those with IsCreate = 1
                    // create orders.
                    sb.AppendLine("INNER JOIN KS2_ResendOrderStatusAdd ESA ON C.PlatformID=ESA.PlatformID AND A.Status=ESA.MappingID");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("AND ESA.[IsCreate]=1");
                    sb.AppendLine("AND ISNULL(A.BoughtBarcode,'') <> ''");
                    // Records that already have a retail order with EOrderID equal to the
                    // DisputeID are skipped.
                    sb.AppendLine("AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder CA WHERE CA.EOrderID = A.DisputeID)");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }


                    Tool.CreateIndex(db, conn, sb, newTempTable, "RetailOrderID");
                    Tool.CreateIndex(db, conn, sb, newTempTable, "EOrderID");
                    Tool.CreateIndex(db, conn, sb, newTempTable, "BarCode");
                    // The transaction starts only after staging and indexing.
                    trans = conn.BeginTransaction();

                    //删除已经生成的零售单记录情况
                    sb.Length = 0;
                    // Repeats the existence check inside the transaction and removes any record
                    // that already has a retail order by this point.
                    sb.AppendLine("DELETE A");
                    sb.AppendLine("FROM [" + newTempTable + "] A");
                    sb.AppendLine("INNER JOIN [KS2_RetailOrder] B ON A.EOrderID = B.EOrderID ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    // Numbers and inserts the new orders and their goods.
                    CreateRetailOrderByTempData(db, conn, trans, sb, newTempTable);

                    #region 记录零售单备注日志
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog]([AutoID],[RetailOrderID],[Remark],[Operator],[ModifyTime])");
                    sb.AppendLine("SELECT NEWID(),[RetailOrderID],'由线上订单'+ A.AlipayNo +'补寄自动产生','SYSTEM',GetDate()");
                    sb.AppendLine("FROM [" + newTempTable + "] A");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // The send deadline is set to 46 hours from now on the new orders.
                    sb.AppendLine("UPDATE A SET A.SendLimitDate = DATEADD(hour,46,GETDATE()) ");
                    sb.AppendLine("FROM [KS2_RetailOrder] A");
                    sb.AppendLine("INNER JOIN [" + newTempTable + "] B ON A.RetailOrderID = B.RetailOrderID ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 增加打通退换货未知状态锁单
                    sb.Length = 0;
                    // Applies to every retail order whose EOrderID equals a staged DisputeID,
                    // including orders from earlier runs, and logs unknown resend statuses before
                    // locking.
                    sb.AppendLine(" INSERT KS2_RetailOrderRemarkLog(AutoID,RetailOrderID, Remark,Operator,ModifyTime,LogType)");
                    sb.AppendLine("SELECT NEWID(),A.RetailOrderID,'未知售后补寄状态['+B.Status+'],零售订单锁单','ToolSystem',GETDATE(),1");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN [" + tempTableNew + "] B ON A.EOrderID = B.DisputeID");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_ResendOrderStatusAdd CA WHERE A.[PlatformID]=CA.[PlatformID] AND B.Status=CA.[MappingID])");
                    sb.AppendLine(" AND A.OperatorStatusID IN (0,1,2,3,4,9)");
                    sb.AppendLine(" AND ISNULL(A.IsLock,0)=0");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // Same rules as UpdateRetailOrder, using the resend mapping and without
                    // copying OAID.
                    sb.AppendLine("UPDATE KS2_RetailOrder SET OrderStatusID = CASE WHEN ESA.[StatusID] IS NOT NULL AND ESA.[IsModifyOrderStatus]=1 THEN  ESA.[StatusID] ELSE A.OrderStatusID END");
                    sb.AppendLine("    , IsLock=CASE WHEN ESA.[StatusID] IS NULL AND A.OperatorStatusID IN (0,1,2,3,4,9) THEN 1 ELSE A.IsLock END");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN [" + tempTableNew + "] B ON A.EOrderID = B.DisputeID");
                    sb.AppendLine("LEFT JOIN KS2_ResendOrderStatusAdd ESA ON A.[PlatformID]=ESA.[PlatformID] AND B.Status=ESA.[MappingID]");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    // A failure before this point leaves the staged data behind and no orders
                    // created.
                    trans.Commit();

                }
            }
            catch (Exception ex)
            {
                // The tag is the one used by SaveOnlineExchange.
                Log.SaveLog("KS2_OnlineExchange(SaveOnlineExchange)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// Runs on the connection with no transaction. It finds pending return applications on old
        /// orders that are about to receive a replacement order and revokes them. When a revoke
        /// fails, the affected disputes are removed from the staged table, so no replacement order
        /// is created for them in this run.
        /// </summary>
        private static void RevokeRenoticeApply(Database db, DbConnection conn, StringBuilder sb, string tbOnlineExchange)
        {
            //自动将退货申请的挡住下来避免换货与退货冲突
            string tbRenoticeApplyData = DatabaseService.NewTempTableName();//退货申请单临时表
            // Picks the disputes that will create orders, using the same status, option, barcode
            // and RetailOrderID filter as CreateNewRetailOrder, and keeps their old order and
            // bought barcode.
            sb.Length = 0;
            sb.AppendLine("SELECT A.OldRetailOrderID,A.BoughtBarcode,A.DisputeID");
            sb.AppendLine("INTO [" + tbRenoticeApplyData + "]");
            sb.AppendLine("FROM KS2_OnlineExchange A ");
            sb.AppendLine("INNER JOIN [" + tbOnlineExchange + "] B ON A.DisputeID = B.DisputeID");
            sb.AppendLine("INNER JOIN [KS2_Customer] C ON A.KSCustomer_ID = C.KSCustomer_ID");
            // OldRetailOrderID comes from the stored rows, which is why SaveOnlineExchange commits
            // its links before calling this.
            sb.AppendLine("INNER JOIN KS2_ExchangeOrderStatusAdd ESA ON C.PlatformID=ESA.PlatformID AND A.Status=ESA.MappingID");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine("AND ESA.[IsCreate]=1");
            sb.AppendLine("AND (ISNULL(ESA.[IsWaitCreate],0)=0");
            sb.AppendLine("\t OR (EXISTS(SELECT 1 FROM KS2_Options CA");
            sb.AppendLine("\t\t\t\t\t\t\t  WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("\t\t\t\t\t\t\t  AND CA.[Key] = 'KS2_WaitBuyerReturnCanExchange'");
            sb.AppendLine("\t\t\t\t\t\t\t  AND (CA.[Data] = '1' OR CA.[Data] = 'TRUE')");
            sb.AppendLine("\t\t\t\t)");
            sb.AppendLine("\t\t  )");
            sb.AppendLine("\t\t)");
            sb.AppendLine("AND ISNULL(A.ExchangeBarcode,'') <> ''");
            sb.AppendLine("AND ISNULL(A.RetailOrderID,'') = ''");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            //获取需要作废的退货申请
            DataTable dtRenoticeApply = null;
            sb.Clear();
            // Finds applications on the old order that contain the bought barcode.
            sb.AppendLine("SELECT DISTINCT r.OldRetailorderID, a.RenoticeApplyID, a.RenoticeID, a.Customer_ID");
            sb.AppendLine(" FROM KS2_RenoticeApply a ");
            sb.AppendLine("     INNER JOIN KS2_RenoticeApplyGoods b ON a.RenoticeApplyID = b.RenoticeApplyID");
            sb.AppendLine("    INNER JOIN [" + tbRenoticeApplyData + "] r ON r.oldRetailorderID = a.RetailOrderID AND r.BoughtBarcode = b.Barcode");
            sb.AppendLine(" WHERE 1 = 1 ");
            // Only pending applications, status 0 or NULL, are revoked.
            sb.AppendLine("     AND ISNULL(a.Status, 0) = 0 ");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                dtRenoticeApply = db.ExecuteDataSet(cmd).Tables[0];
            }

            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("Msg");
            // The loop runs only when at least one conflicting application exists.
            if (dtRenoticeApply != null && dtRenoticeApply.Rows.Count > 0)
            {
                // The revoke reason reads "new exchange order, void the original return".
                string codemsg = "有新换货单，作废原来的退货单";

                Microsoft.Practices.EnterpriseLibrary.Data.Database databaseNEW = DatabaseService.NewDatabase();

                foreach (DataRow dr in dtRenoticeApply.Rows)
                {
                    string OldRetailOrderID = ConvertService.ConvertToString(dr["oldRetailorderID"]).Trim();    //零售单号
                    string RenoticeApplyID = ConvertService.ConvertToString(dr["RenoticeApplyID"]).Trim();      //退货申请单号
                    string returnID = ConvertService.ConvertToString(dr["RenoticeID"]).Trim();      //退货单号
                    string returnMsg = string.Empty;
                    bool isExecSucceed = false;
                    // Revokes through the retail-order processing class with operator
                    // "ToolSystem"; the result text decides success.
                    string revokeResult = new Torvoza.Kingshop.NewDal.KS2_RetailOrderProcess().RevokeRenoticeApply(
                       OldRetailOrderID,    //零售订单号
                       RenoticeApplyID,     //退货申请单号
                       codemsg,             //作废原因
                       "ToolSystem", false, ref returnID, ref returnMsg, ref isExecSucceed);

                    // An empty result or "撤销成功" (revoked) counts as success; any other text is a
                    // failure.
                    if (!string.IsNullOrWhiteSpace(revokeResult) && !revokeResult.Equals("撤销成功",StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The failure reason goes to the file log.
                        Log.SaveLog("作废已经有新换货单的退货单失败", "零售订单【" + OldRetailOrderID + "】退货申请【" + RenoticeApplyID + "】作废已经有新换货单的退货单失败，原因：" + revokeResult);

                        sb.Clear();
                        // Removes from the staged table every dispute for this old order whose
                        // bought barcode is in the failed application, so order creation and the
                        // updates in SaveOnlineExchange skip them.
                        sb.AppendLine("DELETE A");
                        sb.AppendLine("FROM [" + tbOnlineExchange + "] A");
                        sb.AppendLine("INNER JOIN [" + tbRenoticeApplyData + "] B ON A.DisputeID=B.DisputeID");
                        sb.AppendLine("WHERE ");
                        sb.AppendLine("EXISTS(SELECT 1 FROM KS2_RenoticeApply CA");
                        sb.AppendLine("                INNER JOIN KS2_RenoticeApplyGoods CB ON CA.RenoticeApplyID =CB.RenoticeApplyID");
                        sb.AppendLine("                WHERE B.oldRetailorderID = CA.RetailOrderID AND B.BoughtBarcode = CB.Barcode");
                        sb.AppendLine("                  AND CA.RenoticeApplyID = @RenoticeApplyID");
                        sb.AppendLine("      )");
                        sb.AppendLine("AND B.OldRetailorderID = @OldRetailorderID");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "OldRetailorderID", DbType.AnsiString, OldRetailOrderID);
                            db.AddInParameter(cmd, "RenoticeApplyID", DbType.AnsiString, RenoticeApplyID);
                            cmd.ExecuteNonQuery();
                        }

                        // One message row per failure, keyed by the old order.
                        dt.Rows.Add(OldRetailOrderID, "零售订单【" + OldRetailOrderID + "】退货申请【" + RenoticeApplyID + "】作废已经有新换货单的退货单失败，具体原因请查看库存同步工具的文件日志");
                    }
                }

                // Failures are written to the status log with IsSucceed 0 under the old order's
                // online order number.
                if (dt.Rows.Count > 0)
                {
                    string returnMsgTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    sb.Clear();
                    // The INNER JOIN drops messages for orders that cannot be found.
                    sb.AppendLine("INSERT INTO KS2_RetailOrderStatusLog (KSCustomer_ID, EOrderID, IsSucceed, Msg)");
                    sb.AppendLine("SELECT B.KSCustomer_ID,dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID),0,A.Msg");
                    sb.AppendLine(" FROM [" + returnMsgTemp + "] A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");

                    using(DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 更新换货线上订单收货信息-By原订单
        /// </summary>
        /// <param name="dtOnlineExchange"></param>
        public DataTable UpdateExchangeReceiverInfoByOriginalOrder(DataTable dtOnlineExchange)
        {
            // Fills incoming exchange rows with data from the old retail order and returns all
            // rows. Seller address, seller nick, buyer nick and seller logistics are always
            // replaced; buyer phone, name and address are only filled when blank. Rows without a
            // matching unsplit, unmerged order come back unchanged.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // 1、整理临时表
                    string tmpOnlineExchange = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineExchange);
                    // The update joins on BizOrderID.
                    Tool.CreateIndex(db, conn, sb, tmpOnlineExchange, "BizOrderID");
                    
                    // 换货商品商家地址（若有订单收件地址则替换）
                    sb.Length = 0;
                    // SellerNick comes from the shop row through the LEFT JOIN and becomes NULL
                    // when the shop is missing.
                    sb.AppendLine("UPDATE A SET A.Address = C.SellerWarehouseAddress, A.SellerNick = KC.SellerNo, A.BuyerNick = C.BuyerNo, A.SellerLogisticNo = C.ExpressNo, A.SellerLogisticName = C.LogisticsID ");
                    // Composes '^^^'-separated parts in the positions that CreateNewRetailOrder
                    // splits. Example: mobile "M", empty encrypted value and index "I" give
                    // "M^^^^^^I".
                    sb.AppendLine("    , A.BuyerPhone = CASE WHEN RTRIM(ISNULL(A.BuyerPhone,'')) <> '' THEN A.BuyerPhone ELSE ISNULL(C.ReceiverMobile,'') + '^^^' + ISNULL(C.ReceiverMobileEncrypt,'') + '^^^' + ISNULL(C.ReceiverMobileStringIndex,'') END ");
                    sb.AppendLine("    , A.BuyerName = CASE WHEN RTRIM(ISNULL(A.BuyerName,'')) <> '' THEN A.BuyerName ELSE ISNULL(C.ReceiverName,'') + '^^^' + ISNULL(C.ReceiverNameEncrypt,'') + '^^^' + ISNULL(C.ReceiverNameStringIndex,'') END ");
                    // Seven address parts in order: state, city, district, street, address,
                    // encrypted address, index.
                    sb.AppendLine("    , A.BuyerAddress = CASE WHEN RTRIM(ISNULL(A.BuyerAddress,'')) <> '' THEN A.BuyerAddress ELSE ISNULL(C.ReceiverState,'') + '^^^' + ISNULL(C.ReceiverCity,'') + '^^^' + ISNULL(C.ReceiverDistrict,'') + '^^^' + ISNULL(C.ReceiverStreet,'') + '^^^' + ISNULL(C.ReceiverAddress,'') + '^^^' + ISNULL(C.ReceiverAddressEncrypt,'') + '^^^' + ISNULL(C.ReceiverAddressStringIndex,'') END ");
                    sb.AppendLine("FROM [" + tmpOnlineExchange + "] A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.BizOrderID = b.EOrderGoodsID ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder C ON B.RetailOrderID = C.RetailOrderID ");
                    sb.AppendLine("LEFT JOIN KS2_Customer KC ON A.KSCustomer_ID = KC.KSCustomer_ID ");
                    // Split or merged orders are skipped.
                    sb.AppendLine("WHERE ISNULL(C.IsSplit,0) = 0 AND ISNULL(C.IsMerge,0) = 0 ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.ExecuteNonQuery(cmd);
                    }

                    // 取出所有的线上换货单数据
                    sb.Clear();
                    // Returns every staged row, enriched or not, in the incoming column layout.
                    sb.AppendLine("SELECT * FROM [" + tmpOnlineExchange + "] A ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        return ds.Tables[0];
                    }
                }
            }

            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineExchange.UpdateExchangeReceiverInfoByOriginalOrder", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
