/*
 * Reads and writes online refund records and the vendor return and return-notice data tied to
 * them, all through SQL text sent with the DatabaseExtend wrapper. Many write methods follow one
 * path: open a fresh connection, stage the caller's DataTable as a table whose name is returned,
 * begin a transaction, join that table against KS2_OnlineRefund, KS2_RetailOrder and
 * KS2_RetailOrderGoods to update or insert, then commit. SaveOnlineRefund passes its connection,
 * transaction and staged table name to UpdateMultipleRefundAmounts and UpdateReturnExpressNo, so
 * those two run inside its transaction. The refund-status list field is filled by the two Upate
 * methods and then read by ConvertGoodsRefundStatusIDOtherPlatFormID for each row. Vendor returns
 * go from GetJITOnlinRefundEmpty to SaveJitRefundOrder, and CreateRenotice later turns the stored
 * return lines into return notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Kingshop.Entity;
using CommonExtend;
using DatabaseExtend;
using System.Data.Common;
using System.IO;
using Kingshop.Tool;
using Torvoza.Kingshop.Commons;


namespace Kingshop.Dal
{
    /// <summary>
    /// Public methods that reach the database open their own connection from
    /// DatabaseService.NewDatabase, so separate calls share no connection or transaction. The
    /// exceptions are GetPriceTableByBatch, UpdateReturnExpressNo and UpdateMultipleRefundAmounts,
    /// which run on the db, connection and transaction the caller passes in. Database failures are
    /// written to the log together with the SQL text built so far and then rethrown.
    /// UnLockOrderProcessStatus and the private CreateRenotice overload differ: they only log, so
    /// their callers carry on.
    /// </summary>
    public class KS2_OnlineRefund
    {
        /// <summary>
        /// Option reader used only by GetModifyPrice. It asks whether the CopyMemGoodsDetail option
        /// is on for a channel before any manual-price lookup is done; when the option is off, that
        /// lookup is skipped entirely.
        /// </summary>
        private KS2_Options _dalKS2_OptionsProcess = new KS2_Options();

        /// <summary>
        /// 获取Online退款单
        /// </summary>
        /// <returns>Online退款单</returns>
        public DataTable GetOnlinRefundEmpty()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //生成SQL
                    sql.AppendLine("SELECT RefundId, EOrderID, EOrderGoodsID, Status, Created, Modified, Barcode, Num, Numiid, SkuId");
                    sql.AppendLine("    , RefundFee, RefundPhase, RefundVersion, CompanyName, ExpressNo, Reason, Description, AlipayNo, BuyerNo, SellerNick, Cs_status");
                    sql.AppendLine("    , GoodReturnTime, GoodStatus, HasGoodReturn, OrderStatus, Payment, Price, TotalFee, ShippingType, KSCustomer_ID,StoreID, LogisticsID,BuyerOpenId");
                    sql.AppendLine(" FROM KS2_OnlineRefund WITH(NOLOCK)");
                    // WHERE 1 = 2 is never true, so the query returns no rows and only its column
                    // list. The result is an empty table with the right columns for callers to
                    // fill. SaveOnlineRefund's staging table and INSERT read these same column
                    // names (LogisticsID, StoreID and BuyerOpenId included), so the two column
                    // lists have to stay in step.
                    sql.AppendLine(" WHERE 1 = 2");

                    //执行SQL
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
						var result = db.ExecuteDataSet(cmd);

						return result.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // sql is declared before the try so this handler can log the statement that was
                // being built or run when the failure happened. The log key names the method. The
                // exception then goes back to the caller, so the caller still sees the failure.
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetOnlinRefundEmpty)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 获取JIt退供单空结构
        /// </summary>
        /// <returns></returns>
        public DataSet GetJITOnlinRefundEmpty()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //生成SQL
                    sql.Clear();
                    sql.AppendLine("SELECT *");
                    sql.AppendLine(" FROM KS2_JItReturnInfo WITH(NOLOCK)");
                    // Two SELECT statements in one command text give two result sets.
                    // ExecuteDataSet returns them as Tables[0] and Tables[1] in statement order:
                    // the return header shape first and the return line shape second. Each has
                    // zero rows because of WHERE 1 = 2.
                    sql.AppendLine(" WHERE 1 = 2");
                    sql.AppendLine("SELECT *");
                    sql.AppendLine(" FROM KS2_JItReturnInfoGoods WITH(NOLOCK)");
                    sql.AppendLine(" WHERE 1 = 2");

                    //执行SQL
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        var result = db.ExecuteDataSet(cmd);

                        // The tables are renamed because SaveJitRefundOrder looks them up by the
                        // exact names JItReturnInfo and JItReturnInfoGoods. The
                        // DataTableCollection name indexer returns null for any other name, so a
                        // DataSet built some other way must use these names too.
                        result.Tables[0].TableName = "JItReturnInfo";
                        result.Tables[1].TableName = "JItReturnInfoGoods";

                        // Copy returns a new DataSet that holds the same schema and rows,
                        // including the renamed tables. It is separate from the result object the
                        // command produced.
                        return result.Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetJITOnlinRefundEmpty)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 获取所有发货仓库编码
        /// </summary>
        /// <returns></returns>
        public DataTable GetAllSendWareHouse()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //生成SQL
                    sql.Clear();
                    sql.AppendLine("SELECT DISTINCT A.SendWareCode");
                    sql.AppendLine(" FROM WPH_VipShopWarehouse A");
                    sql.AppendLine(" WHERE 1 = 1");
                    // ISNULL(A.SendWareCode,'')<>'' rejects NULL and empty codes in one test.
                    // DISTINCT collapses a code shared by several warehouse rows, so the table
                    // returned under the name sendDelivery lists each usable code once.
                    sql.AppendLine(" AND ISNULL(A.SendWareCode,'')<>''");

                    //执行SQL
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        var result = db.ExecuteDataSet(cmd);

                        result.Tables[0].TableName = "sendDelivery";

                        return result.Tables["sendDelivery"];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetJITOnlinRefundEmpty)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 保存线上退款单
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        public void SaveOnlineRefund(DataTable dtOnlineRefund)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The batch is staged into a table whose name is used by every statement
                    // below, and it gets an index on RefundId, the column those joins use. Staging
                    // and indexing happen before BeginTransaction. Only the writes to the real
                    // tables, including the ones UpdateMultipleRefundAmounts and
                    // UpdateReturnExpressNo make on this connection and transaction, are committed
                    // together at the end.
                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    Tool.CreateClusteredIndex(db, conn, sql, tbOlineRefundTemp, "RefundId");

                    //开始事务
                    var trans = conn.BeginTransaction();

                    // The UPDATE refreshes refunds that are already stored: status, logistics,
                    // return-goods fields, amount, quantity, timestamps and both order ids.
                    // Barcode, Reason, Price and the other columns keep the values from the first
                    // save. It runs before the INSERT, so new RefundIds are left to the INSERT
                    // alone.
                    sql.Length = 0;
                    sql.AppendLine("UPDATE [KS2_OnlineRefund] SET Status = B.Status, CompanyName = B.CompanyName, ExpressNo = B.ExpressNo, LogisticsID = B.LogisticsID");
                    sql.AppendLine(" ,GoodReturnTime=B.GoodReturnTime,GoodStatus=B.GoodStatus,HasGoodReturn=B.HasGoodReturn,RefundFee=B.RefundFee,Num=B.Num");
                    sql.AppendLine(",Created=B.Created, Modified=B.Modified, EOrderID=B.EOrderID, EOrderGoodsID=B.EOrderGoodsID");
                    sql.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON A.RefundId = B.RefundId");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    sql.Length = 0;
                    sql.AppendLine("INSERT INTO [KS2_OnlineRefund](RefundId, EOrderID, EOrderGoodsID, [Status], Created, Modified, Barcode, Num, Numiid, SkuId");
                    sql.AppendLine("    , RefundFee, RefundPhase, RefundVersion, CompanyName, ExpressNo, LogisticsID, Reason, [Description], AlipayNo, BuyerNo, SellerNick, Cs_status");
                    sql.AppendLine("    , GoodReturnTime, GoodStatus, HasGoodReturn, OrderStatus, Payment, Price, TotalFee, ShippingType, KSCustomer_ID, DownloadTime");
                    sql.AppendLine("    , IsUpdateExpressNo,StoreID,BuyerOpenId)");
                    // When the staged Barcode is NULL or empty, the barcode of any one order goods
                    // line with the same EOrderGoodsID is used. TOP 1 has no ORDER BY, so any
                    // matching line may supply it. If no line matches, Barcode stays NULL, and
                    // GetAutoReturnOnlinRefund later skips such refunds.
                    sql.AppendLine("SELECT A.RefundId, A.EOrderID, A.EOrderGoodsID, A.[Status], A.Created, A.Modified, CASE WHEN ISNULL(A.Barcode,'')='' THEN (SELECT TOP 1 CA.Barcode FROM KS2_RetailOrderGoods CA WHERE A.EOrderGoodsID=CA.EOrderGoodsID) ELSE A.Barcode END, A.Num, A.Numiid, A.SkuId");
                    sql.AppendLine("    , A.RefundFee, A.RefundPhase, A.RefundVersion, A.CompanyName, A.ExpressNo, A.LogisticsID, A.Reason, A.[Description], A.AlipayNo, A.BuyerNo, A.SellerNick, A.Cs_status");
                    sql.AppendLine("    , A.GoodReturnTime, A.GoodStatus, A.HasGoodReturn, A.OrderStatus, A.Payment, A.Price, A.TotalFee, A.ShippingType, A.KSCustomer_ID, GETDATE()");
                    // New rows start with IsUpdateExpressNo 0, which lets UpdateReturnExpressNo
                    // pick them up later in this same call. DownloadTime is set to the server time
                    // of the insert.
                    sql.AppendLine("    , 0 IsUpdateExpressNo,StoreID,BuyerOpenId");
                    sql.AppendLine("  FROM [" + tbOlineRefundTemp + "] A");
                    // NOT EXISTS limits the INSERT to RefundIds the UPDATE could not find. A
                    // refund seen again in a later batch is therefore refreshed in place, and not
                    // stored a second time.
                    sql.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM [KS2_OnlineRefund] CA");
                    sql.AppendLine("              WHERE CA.RefundId = A.RefundId)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    sql.Length = 0;
                    // First status pass. A stored refund whose raw Status is already
                    // WAIT_SELLER_AGREE, SUCCESS or CLOSED is copied onto order goods lines with
                    // the same EOrderGoodsID, but only where the order belongs to the same
                    // KSCustomer_ID. Only refunds in this batch are considered, through the
                    // staged-table join.
                    sql.AppendLine(" UPDATE A SET A.RefundStatus = C.[Status]");
                    sql.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sql.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND B.KSCustomer_ID = C.KSCustomer_ID");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] TA ON C.RefundId = TA.RefundId");
                    sql.AppendLine(" WHERE C.[Status] IN ('WAIT_SELLER_AGREE', 'SUCCESS', 'CLOSED')");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //按平台状态映射[修改退款单和退款状态]
                    sql.Length = 0;
                    // Second status pass, for platforms whose refund statuses are their own codes.
                    // KS2_OrderGoodsRefundStatusAdd maps a status to StatusID for the order's
                    // PlatformID, and only the three listed results are written. For example, a
                    // raw status '4' with a mapping row MappingID '4' and StatusID 'SUCCESS' sets
                    // RefundStatus to 'SUCCESS'. This pass also requires the order ids to match.
                    // It runs after the first pass, so where both passes hit a line, the mapped
                    // value is the one that stays.
                    sql.AppendLine(" UPDATE A SET A.RefundStatus = D.[StatusID]");
                    sql.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sql.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND B.EOrderID=C.EOrderID AND B.KSCustomer_ID = C.KSCustomer_ID");
                    sql.AppendLine(" INNER JOIN KS2_OrderGoodsRefundStatusAdd D ON D.PlatformID = B.PlatformID AND  C.[Status] = D.MappingID");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] TA ON C.RefundId = TA.RefundId");
                    sql.AppendLine(" WHERE D.StatusID IN ('WAIT_SELLER_AGREE', 'SUCCESS', 'CLOSED') ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //轮搜退款单，如果一个子订单有多个成功的退款，则汇总退款金额，并更新到订单子表
                    UpdateMultipleRefundAmounts(db, conn, trans, tbOlineRefundTemp);

                    //更新退回物流信息到通知单
                    UpdateReturnExpressNo(db, conn, trans, tbOlineRefundTemp);

                    //提交事务
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveOnlineRefund)", ex, sql.ToString());

                throw ex;
            }
        }


        /// <summary>
        /// 转换线上退款状态为线下
        /// </summary>
        /// <param name="eorderID"></param>
        /// <param name="mappingID"></param>
        /// <returns></returns>
        public string ConvertGoodsRefundStatusIDOtherPlatFormID(string eorderID, string mappingID)
        {
            // Reads the list loaded by UpateWeiMengRefundStatus or UpateRefundStatusBySubOrderID,
            // so one of those must have loaded it on this instance first. MappingID is compared
            // ignoring case, and the ID of the first match is returned. For example, a list entry
            // with MappingID 'refunding' and ID 'WAIT_SELLER_AGREE' turns 'REFUNDING' into
            // 'WAIT_SELLER_AGREE'.
            var ex = from s in _ks2_GoodsRefundStatusExListOtherPlatformID
                     where string.Compare(s.MappingID, mappingID, true) == 0
                     select s;

            if (ex == null || ex.Count() == 0 || ex.First() == null)
            {
                // The order number is used only in the message. The callers run this inside their
                // row loops before staging anything, so one unmapped status stops the whole batch
                // with nothing written.
                throw new ArgumentException(string.Format("线上退款状态转换成线下状态失败：线上订单号 {0} 不包含MappingID = '{1}'的订单状态。", eorderID, mappingID), "mappingID");
            }

            return ex.First().ID;
        }

        /// <summary>
        /// Platform refund-status mapping shared by the methods around it. Each Upate call replaces
        /// it with the list for its own platformID, so two such calls on the same instance at the
        /// same time would overwrite each other's list.
        /// </summary>
        List<KS2_OrderGoodsRefundStatusEx> _ks2_GoodsRefundStatusExListOtherPlatformID;
        /// <summary>
        /// 根据下拉菜单获取退款内容更新店铺商品详细表的退款状态
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        public void UpateWeiMengRefundStatus(DataTable dtOnlineRefund)
        {
            // Forwards to the two-argument overload with platform 60, which only decides which
            // mapping list is loaded. The UPDATE in that overload has its own fixed platform
            // filter.
            UpateWeiMengRefundStatus(dtOnlineRefund, 60);
        }
        /// <summary>
        /// 根据下拉菜单获取退款内容更新店铺商品详细表的退款状态
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        /// <param name="platformID"></param>
        public void UpateWeiMengRefundStatus(DataTable dtOnlineRefund, int platformID)
        {
            DataSet ds = new DataSet();
            if (dtOnlineRefund.DataSet != null)
                ds = dtOnlineRefund.DataSet;
            else
                ds.Tables.Add(dtOnlineRefund);
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    KS2_OrderStatus dalKS2_OrderStatus = new KS2_OrderStatus();
                    // The mapping for platformID is reloaded on every call, just before the row
                    // loop that reads it through ConvertGoodsRefundStatusIDOtherPlatFormID.
                    _ks2_GoodsRefundStatusExListOtherPlatformID = dalKS2_OrderStatus.GetKS2_OrderGoodsRefundStatus(platformID);

                    foreach (DataRow drStatus in dtOnlineRefund.Rows)
                    {
                        // Status is rewritten in place in the caller's DataTable, so the caller
                        // sees the mapped values afterwards. The literal "none" becomes null and
                        // anything else goes through the mapping. DBNull.Value is not null here,
                        // so a DBNull status reaches the lookup as an empty string. For example, a
                        // row with Status "REFUNDING" becomes "WAIT_SELLER_AGREE" when the mapping
                        // holds that pair.
                        drStatus["Status"] = drStatus["Status"] != null && drStatus["Status"].ToString() != "none" ? ConvertGoodsRefundStatusIDOtherPlatFormID(CommonExtend.ConvertService.ConvertToString(drStatus["EOrderID"]), drStatus["Status"].ToString()) : null;
                    }

                    //创建D_OnlineRefund临时表
                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    //开始事务
                    trans = conn.BeginTransaction();
                    sql.Length = 0;
                    // Matches goods lines by EOrderGoodsID and EOrderID and copies the refund id,
                    // mapped status, reason, amount and creation time onto them. HasGoodsReturn
                    // keeps its current value when the staged HasGoodReturn is NULL or 0, and
                    // takes the staged value otherwise. A line with HasGoodsReturn 1 therefore
                    // stays 1 when a later refund reports 0.
                    sql.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.Status, RefundReason = B.Reason, RefundAmount = B.RefundFee, RefundApplyTime = B.Created, HasGoodsReturn = CASE WHEN ISNULL(B.HasGoodReturn,0)=0 THEN A.HasGoodsReturn ELSE B.HasGoodReturn END");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON A.EOrderGoodsID = B.EOrderGoodsID AND B.EOrderID = K.EOrderID");
                    // Only orders on platforms 18 and 34 are touched, whatever platformID was used
                    // to load the mapping.
                    sql.AppendLine(" WHERE K.PlatformID IN (18,34) ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //提交事务
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpateWeiMengRefundStatus)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 更新退款单，绑定退款单行订单，更新退款状态
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        /// <param name="platformID"></param>
        public void UpateRefundStatusBySubOrderID(DataTable dtOnlineRefund, int platformID)
        {
            DataSet ds = new DataSet();
            if (dtOnlineRefund.DataSet != null)
                ds = dtOnlineRefund.DataSet;
            else
                ds.Tables.Add(dtOnlineRefund);
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    KS2_OrderStatus dalKS2_OrderStatus = new KS2_OrderStatus();
                    _ks2_GoodsRefundStatusExListOtherPlatformID = dalKS2_OrderStatus.GetKS2_OrderGoodsRefundStatus(platformID);

                    //平台(40) 退款状态先写死 如果是仅退款就只会下载到申请退款的状态 退货退款是申请成功的
                    foreach (DataRow drStatus in dtOnlineRefund.Rows)
                    {
                        // Platform 40 takes no mapping lookup. Status is set directly from
                        // HasGoodReturn: a row with goods to be returned becomes
                        // WAIT_SELLER_CONFIRM_GOODS, and any other row becomes SUCCESS.
                        if (platformID == 40)
                        {
                            drStatus["Status"] = ConvertService.ConvertToBool(drStatus["HasGoodReturn"]) == true ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                        }
                        else if (platformID == 36 || platformID == 34 || platformID == 38)
                        {
                            // For platforms 36, 34 and 38, a Status of "0" is treated like "none"
                            // and becomes null, so no lookup is tried for it. Other values go
                            // through the mapping, as in the default branch.
                            bool ishigf = (ConvertService.ConvertToString(drStatus["Status"]).Equals("0")) ? true : false;
                            drStatus["Status"] = drStatus["Status"] != null && drStatus["Status"].ToString() != "none" && !ishigf ? ConvertGoodsRefundStatusIDOtherPlatFormID(CommonExtend.ConvertService.ConvertToString(drStatus["EOrderID"]), drStatus["Status"].ToString()) : null;
                        }
                        else
                        {
                            drStatus["Status"] = drStatus["Status"] != null && drStatus["Status"].ToString() != "none" ? ConvertGoodsRefundStatusIDOtherPlatFormID(CommonExtend.ConvertService.ConvertToString(drStatus["EOrderID"]), drStatus["Status"].ToString()) : null;
                        }
                    }

                    //创建D_OnlineRefund临时表
                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    //开始事务
                    trans = conn.BeginTransaction();
                    sql.Length = 0;
                    
                    //如果退款修改了状态值，加入处理日志
                    sql.AppendLine(" INSERT KS2_RetailOrderQuantityLog(AutoID,RetailOrderID, Goods_No, WebGoodsName, ColorID, Long, Size, Barcode, Quantity, Remark, Operator, ModifyTime)");
                    sql.AppendLine(" SELECT newID() AS ID,A.RetailOrderID,A.Goods_No,A.WebGoodsName,A.ColorID,A.Long,A.Size,A.BarCode,A.Quantity");
                    // The remark quotes the old and new values. Each ''' in the SQL text yields
                    // one quote character. For example, an old WAIT_SELLER_AGREE and a new SUCCESS
                    // produce the fixed prefix followed by 'WAIT_SELLER_AGREE' and 'SUCCESS' in
                    // quotes. A NULL old status is shown as an empty pair of quotes.
                    sql.AppendLine(" ,'下载退款单,退款状态发生变更,旧值:'''+ISNULL(A.RefundStatus,'')+''' 新值:'''+ISNULL(B.Status,'')+'''','ToolSystem',GETDATE()");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    // ISNULL on both sides lets an order line with no EOrderGoodsID match a refund
                    // that also has none. Such rows are then paired by EOrderID alone, so every
                    // such line of that order is matched.
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON ISNULL(A.EOrderGoodsID,'') = ISNULL(B.EOrderGoodsID,'') AND B.EOrderID = K.EOrderID");
                    // platformID is an int, so string.Format can only put digits into the IN list.
                    // The UPDATE uses the same filter.
                    sql.AppendLine(string.Format(" WHERE K.PlatformID IN ({0}) ", platformID));
                    // When the mapped Status is NULL, the <> comparison is unknown and no log row
                    // is written. The UPDATE still runs for that line and sets RefundStatus to
                    // NULL.
                    sql.AppendLine("AND ISNULL(A.RefundStatus,'') <> B.Status");

                    // The UPDATE has no changed-status test. Every matched line gets its refund
                    // id, reason, amount and apply time rewritten, using the same HasGoodsReturn
                    // rule as UpateWeiMengRefundStatus.
                    sql.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.Status, RefundReason = B.Reason, RefundAmount = B.RefundFee, RefundApplyTime = B.Created, HasGoodsReturn = CASE WHEN ISNULL(B.HasGoodReturn,0)=0 THEN A.HasGoodsReturn ELSE B.HasGoodReturn END");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON ISNULL(A.EOrderGoodsID,'') = ISNULL(B.EOrderGoodsID,'') AND B.EOrderID = K.EOrderID");
                    sql.AppendLine(string.Format(" WHERE K.PlatformID IN ({0}) ", platformID));

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //提交事务
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpateRefundStatusBySubOrderID)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 退款单自动绑定订单子表并更新退款状态
        /// </summary>
        /// <param name="dtOnlineRefund">线上退款单</param>
        public void UpdateKS2_RetailOrderGoodsRefundStatus(DataTable dtOnlineRefund)
        {
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //创建D_OnlineRefund临时表
                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    //开始事务
                    trans = conn.BeginTransaction();

                    sql.Length = 0;
                    // Refunds are matched to orders through dbo.GetEOrderIDByRetailOrderID and the
                    // order id only, so every goods line of a matched order receives the same
                    // refund id, raw status and amount. RefundApplyTime is taken from Modified,
                    // not Created. No status mapping is applied here, and only platform 33 is
                    // affected.
                    sql.AppendLine("UPDATE A SET A.RefundID = C.RefundId, A.RefundStatus = C.[Status], A.RefundAmount = C.RefundFee,A.RefundApplyTime=C.Modified");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID=B.RetailOrderID");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] C ON C.EOrderID = dbo.GetEOrderIDByRetailOrderID(B.RetailOrderID)");
                    sql.AppendLine(" WHERE B.PlatformID=33");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    sql.Length = 0;
                    // Orders on platform 33 move from OperatorStatusID 0 to 6 only when a staged
                    // refund for them has Status SUCCESS. Orders already in another state are not
                    // touched. This runs in the same transaction as the line update above.
                    sql.AppendLine("UPDATE A SET A.OperatorStatusID=6");
                    sql.AppendLine(" FROM [KS2_RetailOrder] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON B.EOrderID = dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)");
                    sql.AppendLine(" WHERE A.PlatformID=33 AND A.OperatorStatusID=0 AND B.[Status]='SUCCESS'");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //提交事务
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpdateKS2_RetailOrderGoodsRefundStatus)", ex, sql.ToString());

                throw ex;
            }
        }


        /// <summary>
        /// 获取OXO退货订单
        /// </summary>
        /// <param name="dtRefundOrder"></param>
        /// <returns></returns>
        public DataTable GetOXOReturnOnlineRefund(DataTable dtRefundOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRefundOrder);


                    // The staged table must contain Order_Return_Id, EOrderID, BarCode, Quantity
                    // and Return_Reason. They are renamed to RefundId, Num and Reason, with empty
                    // CompanyName and ExpressNo added, so the rows look like the auto-return rows
                    // of GetAutoReturnOnlinRefund. Only reads are done, so no transaction is
                    // opened.
                    sql.AppendLine("Select T.Order_Return_Id RefundId,T.EOrderID,T.BarCode,T.Quantity Num,T.Return_Reason Reason,AG.DiscountPrice,'' CompanyName,'' ExpressNo");
                    sql.AppendLine(",A.KSCustomer_ID ,B.PlatformID, B.ReturnWarehouse, B.Customer_ID,C.Goods_no, C.ColorID, C.Long, C.Size");
                    sql.AppendLine(" From " + tbOlineRefundTemp + " T");
                    // The staged EOrderID is compared with dbo.GetEOrderIDByRetailOrderID
                    // evaluated for each order row. The Barcode join keeps only goods lines whose
                    // barcode exists in the Barcode table.
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder A on T.EorderID=dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrderGoods AG on A.RetailOrderID=AG.RetailOrderID");
                    sql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine(" INNER JOIN Barcode C ON AG.BarCode = C.Barcode");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetOXOReturnOnlineRefund)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// Runs stored procedure p_GetPriceByBatch with a customer id, the name of a goods table
        /// and a newly generated table name, on the caller's open connection and without a
        /// transaction. The generated name is returned. GetModifyPrice then reads Goods_No and
        /// BuPrice from the table under that name.
        /// </summary>
        public static string GetPriceTableByBatch(Database db, DbConnection conn, string customer_ID, string goodsTable)
        {
            string tbName = DatabaseService.NewTempTableName();

            DbCommand cmd = db.GetStoredProcCommand("p_GetPriceByBatch");
            cmd.Connection = conn;

            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, goodsTable);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tbName);

            cmd.ExecuteNonQuery();

            return tbName;
        }


        /// <summary>
        /// 查询并锁定退单，防止退货分拣处理冲突
        /// </summary>
        /// <param name="dtRefund">退单信息</param>
        /// <param name="processID">处理任务ID</param>
        /// <returns></returns>
        public DataTable LockOrderProcessStatus(DataTable dtRefund, ref string processID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbRefundOrderSortTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRefund);
                    // Index on RefundId, the key both statements below join on.
                    Tool.CreateClusteredIndex(db, conn, sql, tbRefundOrderSortTemp, "RefundId");

                    //生成唯一ID
                    processID = Guid.NewGuid().ToString();

                    sql.Clear();
                    sql.AppendLine("UPDATE A");
                    sql.AppendLine(" SET A.ProcessLockUser=@ProcessLockUser");
                    // The claim is a lease: SortingOccupyTime is set ten minutes after the
                    // server's current time. For example, a claim made at 10:00 stops blocking
                    // others at 10:10, even if UnLockOrderProcessStatus is never called.
                    sql.AppendLine(" , A.SortingOccupyTime=DATEADD(MINUTE,10,GETDATE())");
                    sql.AppendLine(" FROM KS2_OnlineRefund A");
                    sql.AppendLine(" INNER JOIN [" + tbRefundOrderSortTemp + "] CA ON A.RefundId=CA.RefundId");
                    sql.AppendLine(" WHERE 1=1");
                    // A row is claimed only when no one holds it (ProcessLockUser NULL or empty)
                    // or when the holder's lease has passed. A row held by another process with
                    // time left keeps its holder.
                    sql.AppendLine(" AND (ISNULL(A.ProcessLockUser,'')='' OR GETDATE()>A.SortingOccupyTime)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "ProcessLockUser", DbType.AnsiString, processID);

                        cmd.ExecuteNonQuery();
                    }

                    sql.Clear();
                    sql.AppendLine(" SELECT A.*");
                    sql.AppendLine(" FROM [" + tbRefundOrderSortTemp + "] A");
                    sql.AppendLine(" WHERE 1=1");
                    // Returns only the input rows this call now holds, matched by the new
                    // processID. For example, if three refunds are passed and one is still leased
                    // to another process, two rows come back. The id goes out through the ref
                    // parameter, so the caller can release the rows with UnLockOrderProcessStatus.
                    sql.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_OnlineRefund CA WHERE A.RefundId=CA.RefundId AND CA.ProcessLockUser=@ProcessLockUser)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "ProcessLockUser", DbType.AnsiString, processID);

                        return db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(LockOrderProcessStatus)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 释放退货单处理进程锁
        /// </summary>
        /// <param name="strProcessID">进程ID</param>
        public void UnLockOrderProcessStatus(string strProcessID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sql.Clear();
                    // Releases every row holding this process id in one statement, by clearing
                    // both the holder and the lease time. Rows this id never claimed are
                    // unaffected.
                    sql.AppendLine("UPDATE KS2_OnlineRefund");
                    sql.AppendLine(" SET ProcessLockUser=''");
                    sql.AppendLine(" ,SortingOccupyTime=NULL");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine(" AND ProcessLockUser=@ProcessLockUser");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "ProcessLockUser", DbType.AnsiString, strProcessID);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a failed release leaves the rows held
                // until their ten-minute lease runs out.
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UnLockOrderProcessStatus)", ex, sql.ToString());
            }
        }

        /// <summary>
        /// 获取所有需要自动退货的退款单
        /// </summary>
        /// <returns>订单数据</returns>
        public DataTable GetAutoReturnOnlinRefund()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            // The query over CentralParameterList is lazy. It is read when the SQL is built below,
            // which is after the connection has been opened.
            var selectItems = from pair in CommonExtend.Utils.CentralParameterList
                              where !string.IsNullOrEmpty(pair.Value.AutoReturnStatus)
                              select pair;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //生成SQL
                    sql.AppendLine("SELECT A.RefundId, A.EOrderID, A.EOrderGoodsID, A.Status, A.Created, A.Modified, A.Barcode, A.Num, A.Numiid, A.SkuId");
                    sql.AppendLine(", A.RefundFee, A.RefundPhase, A.RefundVersion, A.CompanyName, A.ExpressNo, A.LogisticsID, A.Reason, A.Description, A.AlipayNo, A.BuyerNo, A.SellerNick, A.Cs_status");
                    sql.AppendLine(", A.GoodReturnTime, A.GoodStatus, A.HasGoodReturn, A.OrderStatus, A.Payment, A.Price, A.TotalFee, A.ShippingType, A.KSCustomer_ID, B.Customer_ID");
                    sql.AppendLine(", B.PlatformID, B.ReturnWarehouse, C.Goods_no, C.ColorID, C.Long, C.Size, A.Num OriginalNum,A.StoreID");
                    sql.AppendLine("FROM KS2_OnlineRefund A");
                    sql.AppendLine("INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine("INNER JOIN Barcode C ON A.Barcode = C.Barcode");
                    sql.AppendLine("WHERE 1 = 1");
                    // Base filters: the refund has not been processed (OperatorStatus NULL or 0)
                    // and has a barcode. The barcode is needed because the join to Barcode
                    // supplies the goods number, colour, length and size.
                    sql.AppendLine("AND ISNULL(A.OperatorStatus,0) = 0 AND ISNULL(A.Barcode,'') <>''");
                    // The parenthesis opened here holds an OR list of accepted statuses, each tied
                    // to one platform where the codes are platform-specific. It is closed after
                    // the WAIT_BUYER_RETURN_GOODS clause. The two statuses in this first IN are
                    // accepted on any platform.
                    sql.AppendLine("AND (A.[STATUS] IN('待收货','WAIT_SELLER_CONFIRM_GOODS')");
                    sql.AppendLine("or (A.[STATUS]='3' AND B.PlatformID=18)");
                    sql.AppendLine("or (A.[STATUS]='1' AND B.PlatformID=35)");
                    sql.AppendLine("or (A.[STATUS]IN('7','11') AND B.PlatformID=36)");
                    sql.AppendLine("or (A.[STATUS]IN('1','3') AND B.PlatformID=37)");
                    sql.AppendLine("or (A.[STATUS]IN('13','14','15','18','19','20','4010') AND B.PlatformID=38)");
                    // On platform 38, status 2000 counts only when the customer's
                    // KS2_AutoReturnNotProcessEmptyExpressNo option is not on. The option is on
                    // when Data is '1' or, ignoring case, 'TRUE'.
                    sql.AppendLine("or (A.[Status] IN('2000') AND B.PlatformID = 38 ");
                    sql.AppendLine("                                     AND NOT EXISTS (SELECT 1");
                    sql.AppendLine("					            FROM KS2_Options CA");
                    sql.AppendLine("								WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine("									AND CA.[Key] = 'KS2_AutoReturnNotProcessEmptyExpressNo'");
                    sql.AppendLine("									AND (ISNULL(CA.[Data],'0') = '1' OR UPPER(CA.[Data]) = 'TRUE')))");

                    sql.AppendLine("or (A.[STATUS]IN('1','40') AND B.PlatformID=39)");
                    //添加到配置表中的OXO问题件退货类型
                    var optionsItems = (from item in selectItems
                                        select item).Select(s => s);

                    if (optionsItems.Count() > 0)
                    {
                        foreach (KeyValuePair<int, CentralParameterAttribute> item in optionsItems)
                        {
                            // Each configured entry adds one more OR branch, and AutoReturnStatus
                            // is pasted into the IN list as raw SQL text, so it must already be a
                            // quoted list. For example, key 41 with AutoReturnStatus "'5','6'"
                            // adds "or (A.[STATUS]in('5','6') AND B.PlatformID='41')".
                            sql.AppendLine(string.Format("or (A.[STATUS]in({0}) AND B.PlatformID='{1}')", item.Value.AutoReturnStatus, item.Key));
                        }
                    }

                    //等待买家寄回商品 不知道配置是否为真
                    sql.AppendLine("	or (a.Status  = 'WAIT_BUYER_RETURN_GOODS'  and not exists (SELECT 1");
                    sql.AppendLine("								                FROM KS2_Options CA");
                    sql.AppendLine("												WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine("													AND CA.[Key] = 'KS2_AutoReturnNotProcessEmptyExpressNo'");
                    sql.AppendLine("													AND (ISNULL(CA.[Data],'0') = '1' OR UPPER(CA.[Data]) = 'TRUE')))");
                    // This closes the status OR list. WAIT_BUYER_RETURN_GOODS, on any platform,
                    // counts only for customers without the empty-express-number option.
                    sql.AppendLine("	)");

                    // When the customer's KS2_AutoReturnNotProcessEmptyExpressNo option is on,
                    // refunds whose ExpressNo is empty or only leading spaces are held back.
                    // Without the option, they pass this filter.
                    sql.AppendLine("AND (LTRIM(ISNULL(A.ExpressNo,'')) <> '' OR not exists (SELECT 1");
                    sql.AppendLine("								                FROM KS2_Options CA");
                    sql.AppendLine("												WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine("													AND CA.[Key] = 'KS2_AutoReturnNotProcessEmptyExpressNo'");
                    sql.AppendLine("													AND (ISNULL(CA.[Data],'0') = '1' OR UPPER(CA.[Data]) = 'TRUE')))");

                    // Nothing is returned for a customer unless its KS2_IsAutoReturn option is on,
                    // using the same '1' or 'TRUE' test as above.
                    sql.AppendLine("AND EXISTS(SELECT 1");
                    sql.AppendLine("			FROM KS2_Options CA");
                    sql.AppendLine("			WHERE CA.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine("			AND CA.[Key] = 'KS2_IsAutoReturn'");
                    sql.AppendLine("			AND (UPPER(CA.[Data]) = 'TRUE' OR ISNULL(CA.[Data],'0') = '1')");
                    sql.AppendLine("			)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet dsResult = db.ExecuteDataSet(cmd);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetAutoReturnOnlinRefund)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 保存线上退款单处理日志
        /// </summary>
        /// <param name="dtOnlineRefundLog">退款单处理日志</param>
        public bool SaveOnlineRefundLog(DataTable dtOnlineRefundLog)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            DbTransaction trans = null;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The staged log rows need RefundId, RenoticeID, RetailOrderID, AutoID, Num
                    // and the column named Scuccess. Every statement below acts only on rows where
                    // Scuccess = 1, so failed rows are ignored.
                    string tbOlineRefundLogTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefundLog);

                    //开始事务
                    trans = conn.BeginTransaction();

                    sql.Length = 0;
                    // Marks each successfully handled order goods line, matched by AutoID, as
                    // having goods returned.
                    sql.AppendLine("UPDATE [KS2_RetailOrderGoods] SET HasGoodsReturn = 1");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundLogTemp + "] B ON A.AutoID = B.AutoID");
                    sql.AppendLine(" WHERE B.Scuccess = 1");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        db.ExecuteNonQuery(cmd);
                    }

                    sql.Length = 0;
                    // OperatorStatus 1 takes the refund out of GetAutoReturnOnlinRefund,
                    // GetAGRefund and GetAutoOnlineRefund, which all require it to be 0.
                    // IsUpdateExpressNo is set to 1 only when an express number exists. LEN of a
                    // NULL ExpressNo is NULL and falls to 0, so such refunds stay open for
                    // UpdateReturnExpressNo.
                    sql.AppendLine("UPDATE [KS2_OnlineRefund] SET OperatorStatus = 1, OperatorTime = GETDATE()");
                    sql.AppendLine(" ,IsUpdateExpressNo = CASE WHEN LEN(A.ExpressNo) > 0 THEN 1 ELSE 0 END");
                    sql.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundLogTemp + "] B ON A.RefundId = B.RefundId");
                    sql.AppendLine(" WHERE B.Scuccess = 1");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        db.ExecuteNonQuery(cmd);
                    }

                    sql.Length = 0;
                    // One log row is written per successful staged row, stamped with the server
                    // time.
                    sql.AppendLine("INSERT INTO [KS2_OnlineRefundLog](RefundId, RenoticeID, RetailOrderID, AutoID, Num, UpdateTime)");
                    sql.AppendLine("SELECT RefundId, RenoticeID, RetailOrderID, AutoID, Num, GETDATE()");
                    sql.AppendLine("  FROM [" + tbOlineRefundLogTemp + "] A");
                    sql.AppendLine(" WHERE Scuccess = 1");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        db.ExecuteNonQuery(cmd);
                    }

                    //退款申请日期维护到订单子表
                    sql.Length = 0;
                    // The refund's Created time is copied to the goods line only when
                    // RefundApplyTime is still NULL, so an apply time set earlier is kept.
                    sql.AppendLine("UPDATE [KS2_RetailOrderGoods] SET RefundApplyTime = C.Created ");
                    sql.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundLogTemp + "] B ON A.AutoID = B.AutoID");
                    sql.AppendLine(" INNER JOIN KS2_OnlineRefund C ON B.RefundId = C.RefundId");
                    sql.AppendLine(" WHERE B.Scuccess = 1 AND A.RefundApplyTime IS NULL ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        db.ExecuteNonQuery(cmd);
                    }

                    //提交事务
                    trans.Commit();

                    // true is returned only after the commit; any failure raises an exception, so
                    // false is never returned.
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveOnlineRefundLog)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 更新退回物流信息到退货通知单
        /// </summary>
        /// <param name="db">数据库实例</param>
        /// <param name="conn">数据库连接实例</param>
        /// <param name="tran">事务</param>
        /// <param name="tbOlineRefundTemp">抓取的退款单临时表</param>
        public void UpdateReturnExpressNo(DatabaseExtend.Database db, DbConnection conn, DbTransaction tran, string tbOlineRefundTemp)
        {
            StringBuilder sql = new StringBuilder();
            try
            {
                // The staged table holds the refunds of the current batch; the new table collects,
                // for each of them, the return notice and goods line it reaches through the return
                // application tables.
                string tbBuyoutRenoticeRefundIDTemp = DatabaseService.NewTempTableName();

                sql.Length = 0;
                // Refunds qualify when they carry a company name or an express number and have not
                // been propagated yet (IsUpdateExpressNo NULL or 0). A refund that reaches several
                // notice lines yields several rows here.
                sql.AppendLine("SELECT A.RefundId,RA.RenoticeID, KRG.RetailOrderID,KRG.AutoID,A.CompanyName,A.ExpressNo,A.LogisticsID");
                sql.AppendLine("INTO [" + tbBuyoutRenoticeRefundIDTemp + "]");
                sql.AppendLine("FROM KS2_OnlineRefund A");
                sql.AppendLine("INNER JOIN KS2_RetailOrderGoods KRG ON KRG.EOrderGoodsID=A.EOrderGoodsID");
                sql.AppendLine("INNER JOIN KS2_RenoticeApplyGoods RAG ON RAG.KSAutoID=KRG.AutoID");
                sql.AppendLine("INNER JOIN KS2_RenoticeApply RA ON RA.RenoticeApplyID=RAG.RenoticeApplyID");
                sql.AppendLine("INNER JOIN [" + tbOlineRefundTemp + "] TA ON A.RefundId = TA.RefundId");
                sql.AppendLine("WHERE (ISNULL(A.CompanyName,'') <> '' OR ISNULL(A.ExpressNo,'') <> '')");
                sql.AppendLine("AND ISNULL(A.IsUpdateExpressNo,0) = 0");
                // A refund is skipped while an exchange record with the same sub-order id
                // (BizOrderID) exists whose Status differs from the literal shown.
                sql.AppendLine("AND NOT EXISTS(SELECT 1 FROM KS2_OnlineExchange CA WHERE CA.BizOrderID = A.EOrderGoodsID AND CA.[Status] <> '换货关闭')");
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }

                // The three indexes cover RenoticeID, AutoID and RefundId, the join keys of the
                // three updates and the flag update below.
                Tool.CreateIndex(db, conn, tran, sql, tbBuyoutRenoticeRefundIDTemp, "RenoticeID");
                Tool.CreateIndex(db, conn, tran, sql, tbBuyoutRenoticeRefundIDTemp, "AutoID");
                Tool.CreateIndex(db, conn, tran, sql, tbBuyoutRenoticeRefundIDTemp, "RefundId");


                sql.Length = 0;
                // The company and express number are appended to the notice Remark, each preceded
                // by the full-width comma. Manual_ID is overwritten with the express number. When
                // several refunds share a notice, MAX picks one company and one express number
                // independently.
                sql.AppendLine("UPDATE Renotice SET Remark =CAST(A.Remark AS VARCHAR(MAX)) + '，' + B.CompanyName + '，' + B.ExpressNo");
                sql.AppendLine(",Manual_ID=B.ExpressNo");
                sql.AppendLine("FROM Renotice A");
                sql.AppendLine("INNER JOIN (SELECT RenoticeID,MAX(CompanyName) CompanyName,MAX(ExpressNo) ExpressNo FROM [" + tbBuyoutRenoticeRefundIDTemp + "] GROUP BY RenoticeID) B ON A.RenoticeID = B.RenoticeID");
                // The NOT LIKE test stops the same pair being appended twice: a Remark that
                // already ends with the pair is left alone. If the Remark, company or express
                // number is NULL, the comparison is unknown and the notice is not updated.
                sql.AppendLine("WHERE A.Remark NOT LIKE '%，' + B.CompanyName + '，' + B.ExpressNo");
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }

                sql.Length = 0;
                // The return application receives the express number only if it has none yet, so a
                // value already stored is never replaced.
                sql.AppendLine("UPDATE KS2_RenoticeApply SET ReturnExpressNo=B.ExpressNo");
                sql.AppendLine("FROM KS2_RenoticeApply A");
                sql.AppendLine("INNER JOIN [" + tbBuyoutRenoticeRefundIDTemp + "] B ON A.RenoticeID = B.RenoticeID");
                sql.AppendLine("WHERE ISNULL(A.ReturnExpressNo,'') = ''");
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }
                sql.Length = 0;
                // Goods lines, matched by AutoID, get both the express number and the logistics
                // name whenever either one is empty. Both are overwritten together in that case.
                sql.AppendLine("UPDATE KS2_RetailOrderGoods SET ReturnExpressNo=B.ExpressNo,ReturnLogisticsName=B.CompanyName");
                sql.AppendLine("FROM KS2_RetailOrderGoods A");
                sql.AppendLine("INNER JOIN [" + tbBuyoutRenoticeRefundIDTemp + "] B ON A.AutoID = B.AutoID");
                sql.AppendLine("WHERE ISNULL(A.ReturnExpressNo,'') = '' OR ISNULL(A.ReturnLogisticsName,'') = ''");

                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }

                sql.Length = 0;
                // Every refund collected into the new table is flagged IsUpdateExpressNo 1, so
                // later batches skip it.
                sql.AppendLine("UPDATE KS2_OnlineRefund SET IsUpdateExpressNo = 1");
                sql.AppendLine("FROM KS2_OnlineRefund A");
                sql.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbBuyoutRenoticeRefundIDTemp + "] CA WHERE CA.RefundId = A.RefundId) ");

                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OlineRefund(UpdateReturnExpressNo)", ex, sql.ToString());
                // The bare throw passes the original exception on to SaveOnlineRefund, whose own
                // handler logs it again.
                throw;
            }
        }

        /// <summary>
        /// 获取卖家同意退货的线上退款单
        /// </summary>
        /// <param name="ksCustomerID">客商ID</param>
        /// <returns></returns>
        public DataTable GetAGRefund(string ksCustomerID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sql.AppendLine("SELECT A.KSCustomer_ID,A.RefundId, A.EOrderID, A.EOrderGoodsID");
                    sql.AppendLine("FROM KS2_OnlineRefund A");
                    sql.AppendLine("INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sql.AppendLine(" LEFT JOIN KS2_SendGoodsCancelLog C ON C.RefundId = A.RefundId");
                    sql.AppendLine("WHERE 1 = 1");
                    // With the LEFT JOIN, a refund with no cancel-log row has UploadStatus NULL,
                    // which ISNULL turns into 0, so it is included. Only refunds whose log shows
                    // status 0 or 2 are offered again.
                    sql.AppendLine("AND ISNULL(C.UploadStatus,0) in (0,2) ");
                    sql.AppendLine("AND A.KSCustomer_ID = @KSCustomer_ID");
                    // Only refund-only requests (HasGoodReturn 0), still unprocessed, and still in
                    // the raw status WAIT_SELLER_AGREE are returned. Mapped platform statuses are
                    // handled by GetAutoOnlineRefund.
                    sql.AppendLine("AND A.HasGoodReturn = 0");
                    sql.AppendLine("AND ISNULL(A.OperatorStatus,0) = 0 ");
                    sql.AppendLine("AND A.[STATUS] = 'WAIT_SELLER_AGREE'");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);

                        DataSet dsResult = db.ExecuteDataSet(cmd);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetAGRefund)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 获取关联的订单信息
        /// </summary>
        /// <param name="ksCustomerID">客商ID</param>
        /// <param name="eOrderGoodsID">子订单号</param>
        /// <returns></returns>
        public DataSet GetRetailOrderByEOrderGoodsID(string ksCustomerID, string eOrderGoodsID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sql.AppendLine("SELECT A.RetailOrderID,A.OperatorStatusID,A.IsLock");
                    sql.AppendLine("FROM KS2_RetailOrder A");
                    sql.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sql.AppendLine("WHERE B.EOrderGoodsID = @EOrderGoodsID");
                    sql.AppendLine("AND A.KSCustomer_ID = @KSCustomer_ID");
                    // Orders flagged as split or merged are excluded, so a goods line that now
                    // lives in a split or merged order returns no row. The DataSet can hold
                    // several rows when the same sub-order appears in more than one order of the
                    // channel.
                    sql.AppendLine("AND ISNULL(A.IsSplit,0) = 0 AND ISNULL(A.IsMerge,0) = 0");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrderGoodsID", DbType.AnsiString, eOrderGoodsID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);

                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetRetailOrderByEOrderGoodsID)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 记录卖家收货更新日志
        /// </summary>
        /// <param name="model"></param>
        public void SaveSendGoodsCancelLog(KS2_SendGoodsCancelLog model)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sql.Length = 0;
                    // Upsert keyed on KSCustomer_ID and RefundId. The existence check reads
                    // WITH(NOLOCK). An existing row keeps its order ids, CallStatus and CreateTime
                    // and gets only the upload status, message and last upload time.
                    sql.AppendLine("IF EXISTS(SELECT 1 ");
                    sql.AppendLine("           FROM KS2_SendGoodsCancelLog CA WITH(NOLOCK)");
                    sql.AppendLine("           WHERE CA.KSCustomer_ID = @KSCustomer_ID");
                    sql.AppendLine("           AND CA.RefundId = @RefundId)");
                    sql.AppendLine("BEGIN");
                    sql.AppendLine(" UPDATE KS2_SendGoodsCancelLog");
                    sql.AppendLine("  SET UploadStatus = @UploadStatus");
                    sql.AppendLine("    , UploadMsg = @UploadMsg");
                    sql.AppendLine("    , LastUploadTime = @LastUploadTime");
                    sql.AppendLine("  WHERE KSCustomer_ID = @KSCustomer_ID");
                    sql.AppendLine("  AND RefundId = @RefundId");
                    sql.AppendLine("END");
                    sql.AppendLine("ELSE");
                    sql.AppendLine("BEGIN");
                    sql.AppendLine(" INSERT INTO KS2_SendGoodsCancelLog (RefundId");
                    sql.AppendLine("                                     ,EOrderID");
                    sql.AppendLine("                                     ,EOrderGoodsID");
                    sql.AppendLine("                                     ,KSCustomer_ID");
                    sql.AppendLine("                                     ,UploadStatus");
                    sql.AppendLine("                                     ,UploadMsg");
                    sql.AppendLine("                                     ,CallStatus");
                    sql.AppendLine("                                     ,RetailOrderID");
                    sql.AppendLine("                                     ,CreateTime");
                    sql.AppendLine("                                     ,LastUploadTime");
                    sql.AppendLine("                                    )");
                    sql.AppendLine(" VALUES (@RefundId");
                    sql.AppendLine("         ,@EOrderID");
                    sql.AppendLine("         ,@EOrderGoodsID");
                    sql.AppendLine("         ,@KSCustomer_ID");
                    sql.AppendLine("         ,@UploadStatus");
                    sql.AppendLine("         ,@UploadMsg");
                    sql.AppendLine("         ,@CallStatus");
                    sql.AppendLine("         ,@RetailOrderID");
                    sql.AppendLine("         ,@CreateTime");
                    sql.AppendLine("         ,@LastUploadTime");
                    sql.AppendLine("     )");
                    sql.AppendLine("END  ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        db.AddInParameter(cmd, "RefundId", DbType.AnsiString, model.RefundId);
                        db.AddInParameter(cmd, "EOrderGoodsID", DbType.AnsiString, model.EOrderGoodsID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, model.EOrderID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, model.KSCustomer_ID);
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, model.RetailOrderID);
                        // UploadStatus is sent as a 16-bit integer; GetAGRefund and
                        // GetAutoOnlineRefund later read this column and offer the refund again
                        // when it is 0 or 2.
                        db.AddInParameter(cmd, "UploadStatus", DbType.Int16, model.UploadStatus);
                        db.AddInParameter(cmd, "UploadMsg", DbType.AnsiString, model.UploadMsg);
                        db.AddInParameter(cmd, "CallStatus", DbType.AnsiString, model.CallStatus);
                        // DbType.DateTime carries the date and the time of day.
                        db.AddInParameter(cmd, "CreateTime", DbType.DateTime, model.CreateTime);
                        db.AddInParameter(cmd, "LastUploadTime", DbType.DateTime, model.LastUploadTime);
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveSendGoodsCancelLog)", ex, sql.ToString());

                throw ex;
            }
        }

        #region 处理大内贸订单客户（仅退款未发货）问题件
        /// <summary>
        /// 处理大内贸订单客户（仅退款未发货）问题件
        /// </summary>
        /// <param name="dsOrder">意向退款数据</param>
        /// <param name="ksCustomer_ID">客户ID</param>
        public void SaveGrandSaleOrder(DataSet dsOrder, string ksCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Only Tables[0] of dsOrder is staged. Its rows must supply Tid, Oid,
                    // ActionType and Created; KSCustomer_ID comes from the parameter.
                    string tbIntentRefund = DatabaseService.DataTableToSqlTmpTable(db, conn, dsOrder.Tables[0]);

                    sql.Clear();
                    // Existing intent rows with the same Tid and Oid are deleted first, so saving
                    // a pair again replaces its row, and the IsUpload and ErrMsg values the old
                    // row held go with it.
                    sql.AppendLine("Delete KS2_IntentRefund from KS2_IntentRefund a ");
                    sql.AppendLine(" Where 1=1");
                    sql.AppendLine(" AND EXISTS (");
                    sql.AppendLine("    SELECT 1 FROM [" + tbIntentRefund + "] CA WHERE CA.Tid=A.Tid AND CA.Oid=A.Oid");
                    sql.AppendLine("             )");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    sql.Clear();
                    sql.AppendLine("INSERT KS2_IntentRefund");
                    sql.AppendLine("(Tid,Oid,ActionType,KSCustomer_ID,Created)");
                    // Every staged row is inserted under the single ksCustomer_ID passed in,
                    // whatever channel the order belongs to.
                    sql.AppendLine(" SELECT A.Tid,A.Oid,A.ActionType,@ksCustomer_ID,A.Created");
                    sql.AppendLine(" FROM [" + tbIntentRefund + "] A");
                    sql.AppendLine(" WHERE 1=1");
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        db.AddInParameter(cmd, "ksCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveGrandSaleOrder)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 获取需要处理大内贸售前终止单据
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        /// <returns></returns>
        public DataSet GetDeliveryStaticGrandSaleOrder(string ksCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sql.Length = 0;
                    // Rows come from intent rows matched to orders by Tid = EOrderID and to goods
                    // lines by Oid. They are grouped per Tid, Oid, order status and session key,
                    // with OperatorStatusID taken as the highest among the matching orders.
                    sql.AppendLine("SELECT DISTINCT A.Tid,A.Oid,MAX(B.OperatorStatusID) OperatorStatusID,b.OrderStatusID,D.SessionKey FROM KS2_IntentRefund A");
                    sql.AppendLine("INNER JOIN KS2_RetailOrder B ON A.Tid=B.EOrderID");
                    sql.AppendLine("INNER JOIN KS2_Customer D ON B.KSCustomer_ID=D.KSCustomer_ID");
                    sql.AppendLine("INNER JOIN KS2_RetailOrderGoods C ON C.RetailOrderID=B.RetailOrderID");
                    sql.AppendLine("and C.EOrderGoodsID=A.Oid");
                    sql.AppendLine("WHERE 1=1");
                    // Only rows not yet uploaded (IsUpload NULL or 0) are picked, from orders that
                    // are neither split nor merged.
                    sql.AppendLine("AND ISNULL(a.IsUpload,0)=0");
                    sql.AppendLine("AND ISNULL(B.IsSplit,0)=0");
                    sql.AppendLine("AND ISNULL(B.IsMerge,0)=0");
                    sql.AppendLine("GROUP BY A.Tid,A.Oid,D.SessionKey,b.OrderStatusID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetDeliveryStaticGrandSaleOrder)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 记录大内贸售前终止处理状态
        /// </summary>
        /// <param name="Tid"></param>
        /// <param name="Oid"></param>
        /// <param name="success"></param>
        /// <param name="msg"></param>
        public void UpdateGrandSaleOrderStatus(string Tid, string Oid, bool success, string msg)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sql.Clear();
                    sql.AppendLine("UPDATE A");
                    // IsUpload is set to the success flag. A failed row therefore keeps IsUpload
                    // 0, with ErrMsg holding the reason, and GetDeliveryStaticGrandSaleOrder
                    // returns it again on the next run.
                    sql.AppendLine(" SET A.IsUpload=@SUCCESS");
                    sql.AppendLine("   , A.ErrMsg=@MSG");
                    sql.AppendLine(" FROM KS2_IntentRefund A ");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine(" AND A.Tid=@Tid AND A.Oid=@Oid");
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "SUCCESS", DbType.Boolean, success);
                        db.AddInParameter(cmd, "MSG", DbType.AnsiString, msg);
                        db.AddInParameter(cmd, "Tid", DbType.AnsiString, Tid);
                        db.AddInParameter(cmd, "Oid", DbType.AnsiString, Oid);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpdateGrandSaleOrderStatus)", ex, sql.ToString());

                throw ex;
            }
        }
        #endregion

        #region 缺货退供单
        /// <summary>
        /// 保存缺货退供单
        /// </summary>
        /// <param name="dsRefundOrder"></param>
        public void SaveJitRefundOrder(DataSet dsRefundOrder)
        {
            Database dbWx = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            // The DataSet must use the table names set by GetJITOnlinRefundEmpty. The name indexer
            // returns null for any other name.
            DataTable dtJItReturnInfo = dsRefundOrder.Tables["JItReturnInfo"];
            DataTable dtJItReturnInfoGoods = dsRefundOrder.Tables["JItReturnInfoGoods"];
            DataTable dtMsg = null;

            try
            {
                using (DbConnection conn = dbWx.CreateConnection())
                {
                    conn.Open();

                    string tbJItReturnInfoTemp = DatabaseService.DataTableToSqlTmpTable(dbWx, conn, dtJItReturnInfo);
                    string tbJItReturnInfoGoodsTemp = DatabaseService.DataTableToSqlTmpTable(dbWx, conn, dtJItReturnInfoGoods);
                    string tbNotRuleTemp = DatabaseService.NewTempTableName();

                    //建立索引加速
                    Tool.CreateClusteredIndex(dbWx, conn, sql, tbJItReturnInfoTemp, "ReturnSn");
                    Tool.CreateClusteredIndex(dbWx, conn, sql, tbJItReturnInfoGoodsTemp, "ReturnSn");

                    // Return lines missing any of Goods_no, ColorID, Long or Size are collected
                    // before the transaction starts, only for the log written after commit.
                    sql.Clear();
                    sql.AppendLine("SELECT DISTINCT A.ReturnSn, A.BarCode");
                    sql.AppendLine(" FROM [" + tbJItReturnInfoGoodsTemp + "] A");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("   AND( ISNULL(A.Goods_no,'')='' OR ISNULL(A.ColorID,'')='' OR ISNULL(A.Long,'')='' OR ISNULL(A.Size,'')='')");

                    //查询没有货品信息和匹配规则的行数据
                    using (DbCommand cmd = dbWx.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        dtMsg = dbWx.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    // The transaction covers the selection of insertable returns and both inserts,
                    // so headers and lines are committed together.
                    DbTransaction tran = conn.BeginTransaction();

                    sql.Clear();
                    sql.AppendLine("SELECT A.*");
                    sql.AppendLine(" INTO [" + tbNotRuleTemp + "]");
                    sql.AppendLine(" FROM [" + tbJItReturnInfoTemp + "] A");
                    sql.AppendLine(" WHERE 1=1");
                    // A return already in KS2_JItReturnInfo is skipped entirely. A later download
                    // does not update it or add lines to it.
                    sql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfo CA WHERE CA.ReturnSn=A.ReturnSn)");
                    // A return is held back when any one of its lines lacks goods data. For
                    // example, a return with three lines, one missing Size, is not stored at all,
                    // its barcode is logged, and it is tried again on the next download.
                    sql.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [" + tbJItReturnInfoGoodsTemp + "] CA WHERE CA.ReturnSn=A.ReturnSn AND (ISNULL(CA.Goods_no,'')='' OR ISNULL(CA.ColorID,'')='' OR ISNULL(CA.Long,'')='' OR ISNULL(CA.Size,'')=''))");
                    using (DbCommand cmd = dbWx.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sql.Clear();
                    sql.AppendLine("INSERT KS2_JItReturnInfo (KSCustomer_ID, VendorID, ReturnSn, WarehouseCode, ReturnType, PayType, Consignee, Country, [State], City, Region, Town, [Address], PostCode, Telephone, Mobile, ToEmail, CcEmail, SelfReference, OutTime, TotalCases, TotalSkus, DownloadTime)");
                    sql.AppendLine(" SELECT A.KSCustomer_ID, A.VendorID, A.ReturnSn, A.WarehouseCode, A.ReturnType, A.PayType, A.Consignee, A.Country, A.[State], A.City, A.Region, A.Town, A.[Address], A.PostCode, A.Telephone, A.Mobile, A.ToEmail, A.CcEmail, A.SelfReference, A.OutTime, A.TotalCases, A.TotalSkus, GETDATE()");
                    sql.AppendLine(" FROM [" + tbNotRuleTemp + "] A");
                    sql.AppendLine(" Where 1=1");
                    using (DbCommand cmd = dbWx.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sql.Clear();
                    // Lines get a new NEWID() AutoID and are inserted only for the returns
                    // selected into the NotRule table, so lines of skipped returns are never
                    // stored.
                    sql.AppendLine("INSERT KS2_JItReturnInfoGoods (AutoID, ReturnSn, VipPoOrderID, Grade, WebGoodsName, BarCode, Goods_no, ColorID, Long, Size, Quantity, UnitPrice, NotTaxPrice, BoxNo)");
                    sql.AppendLine("SELECT NEWID(), A.ReturnSn, A.VipPoOrderID, A.Grade, A.WebGoodsName, A.BarCode, A.Goods_no, A.ColorID, A.Long, A.Size, A.Quantity, A.UnitPrice, A.NotTaxPrice, A.BoxNo");
                    sql.AppendLine(" FROM [" + tbJItReturnInfoGoodsTemp + "] A");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbNotRuleTemp + "] CA WHERE A.ReturnSn=CA.ReturnSn)");
                    using (DbCommand cmd = dbWx.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                }

                //记录没有规则的退供单条码日志
                if (dtMsg != null && dtMsg.Rows.Count > 0)
                {
                    sql.Clear();
                    foreach (DataRow dr in dtMsg.Rows)
                    {
                        sql.AppendLine("退供单号：" + ConvertService.ConvertToString(dr["ReturnSn"])
                                     + "，条形码：" + ConvertService.ConvertToString(dr["BarCode"]));
                    }

                    // The log is written after the commit and after the connection is disposed. It
                    // lists every incomplete line, one line of text per return number and barcode.
                    Log.SaveLog("拉取退供单失败，以下条码没有对应货品信息：", sql.ToString());
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveJitRefundOrder)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 创建退货通知单
        /// </summary>
        /// <param name="ksCustomerID">客户编码</param>
        public void CreateRenotice(string ksCustomerID)
        {

            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            StringBuilder sbMsg = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    //查询待生成退货通知单的退供单
                    DataTable dtReturnSn = null;
                    // Before the loop, the merge-by-PO option and the largest size column count
                    // are read once and reused for every return.
                    conn.Open();

                    //获取是否是按PO单维度拆单至通知单
                    bool blCreateRenoticeNoSplitByVipPO = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS2_JITCreateRenoticeNoSplitByVipPO"));

                    //获取最多的尺码列数
                    int sizeCount = Tool.GetSizeCount();

                    sql.Clear();
                    sql.AppendLine("SELECT DISTINCT A.ReturnSn,B.ReturnWarehouse,B.Customer_ID,A.KSCustomer_ID");
                    sql.AppendLine(" FROM KS2_JItReturnInfo A");
                    sql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("  AND ISNULL(A.RenoticeStatus,0)=0");
                    // A return is picked while its RenoticeStatus is NULL or 0 and at least one of
                    // its lines has no RenoticeID. Returns that were partly processed are
                    // therefore picked again.
                    sql.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND ISNULL(CA.RenoticeID,'')='')");
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        dtReturnSn = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    foreach (DataRow dr in dtReturnSn.Rows)
                    {
                        string strReturnSn = ConvertService.ConvertToString(dr["ReturnSn"]);
                        string strReturnWare = ConvertService.ConvertToString(dr["ReturnWarehouse"]);
                        string ksCustomer_ID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);

                        // A channel without a default return warehouse is skipped, and its
                        // KSCustomer_ID is collected for a single log entry at the end. The return
                        // keeps RenoticeStatus 0 and is retried next time.
                        if (string.IsNullOrWhiteSpace(strReturnWare))
                        {
                            sbMsg.AppendLine(ksCustomer_ID);
                            continue;
                        }

                        string strCustomerID = ConvertService.ConvertToString(dr["Customer_ID"]);

                        //查询待生成Vip退供单下待生成退货通知单
                        DataTable dtMsg = GetRenoticeTempData(db, conn, sql, strReturnSn);

                        //调用按客户匹配合作号
                        DataTable dtPOTable = dtMsg.Copy();
                        // GetPoCooperationNo is given a copy in which VipPoOrderID is renamed
                        // Po_No. The first table of its result is what the code below uses: its
                        // Po_No column is matched or staged again.
                        dtPOTable.Columns["VipPoOrderID"].ColumnName = "Po_No";
                        // The cooperation lookup and the renotice builder both use the method
                        // argument ksCustomerID. The row's own KSCustomer_ID is only written to
                        // the log messages.
                        DataTable dtPoCoop = new KS2_RetailOrderProcess().GetPoCooperationNo(dtPOTable, ksCustomerID).Tables[0];

                        //判断是否按唯品会PO单合并
                        if (blCreateRenoticeNoSplitByVipPO)
                        {
                            DataTable dt = dtPoCoop.Copy();

                            if (dt.Rows.Count > 0)
                            {
                                // In merge mode the PO list is renamed back to VipPoOrderID and
                                // staged, because the builder's condition joins on
                                // CA.VipPoOrderID. One notice then covers every listed PO of the
                                // return. If the list is empty, nothing is built and the return is
                                // retried on the next run.
                                dt.Columns["Po_No"].ColumnName = "VipPoOrderID";

                                //创建临时表 [按PO单号合并唯品会退供单生成退货通知单用,后续版本都按这种方式生成]
                                string tbVIPreturnPO = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);

                                Tool.CreateClusteredIndex(db, conn, sql, tbVIPreturnPO, "VipPoOrderID");

                                // The empty PO argument makes the builder use the return number as
                                // Manual_ID and leave VipPoOrderID empty on the notice header.
                                CreateRenotice(ksCustomerID, db, sql, conn, sizeCount, strReturnSn, strReturnWare, strCustomerID, string.Empty, tbVIPreturnPO);
                            }
                        }
                        else
                        {
                            // Without merge mode, each PO of the return gets its own notice. A PO
                            // with no cooperation match, compared ignoring case under the current
                            // culture, is logged and skipped.
                            var lnq = from rows in dtPoCoop.AsEnumerable()
                                      select rows;

                            foreach (DataRow drpo in dtMsg.Rows)
                            {
                                string strVipPo = ConvertService.ConvertToString(drpo["VipPoOrderID"]);

                                var eq = from pos in lnq.Where(x => string.Equals(x.Field<string>("Po_No"), strVipPo, StringComparison.CurrentCultureIgnoreCase))
                                         select pos;

                                if (eq.Count() <= 0)
                                {
                                    Log.SaveLog("退供单无法关联匹配PO单信息,已跳过生成", "退供单号:" + strReturnSn + "，PO单号:" + strVipPo + "，电商渠道:" + ksCustomer_ID);
                                    continue;
                                }

                                //创建退货通知单
                                CreateRenotice(ksCustomerID, db, sql, conn, sizeCount, strReturnSn, strReturnWare, strCustomerID, strVipPo, string.Empty);
                            }
                        }
                    }

                    //更新退货通知单标识
                    sql.Clear();
                    // RenoticeStatus 1 is set only for returns that have lines and whose lines all
                    // carry a RenoticeID. Returns with no lines are left at 0. Returns with a
                    // failed or skipped PO stay at 0 and are picked again later.
                    sql.AppendLine(" UPDATE A");
                    sql.AppendLine(" SET A.RenoticeStatus=1");
                    sql.AppendLine(" FROM KS2_JItReturnInfo A ");
                    sql.AppendLine(" WHERE 1=1");
                    sql.AppendLine("  AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND ISNULL(CA.RenoticeID,'')='')");//所有货品都已经使用
                    sql.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn)");//货品还存在
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                }

                // One log entry lists the channels skipped for lack of a return warehouse. A
                // channel with several returns appears once for each of them.
                if (!string.IsNullOrWhiteSpace(sbMsg.ToString()))
                {
                    Log.SaveLog("以下店铺的退供单没有自动生成退货通知单，原因：没有设置默认退货仓库。", sbMsg.ToString());
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(CreateRenotice)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// Builds one return notice for the lines of a vendor return, limited either to a single PO
        /// number or to the POs listed in the table named by tempVipPO. It writes a Renotice
        /// header, a RenoticeGoods row for each goods number and RenoticeDetail rows with sizes
        /// pivoted into columns, then queues a task and stamps the new RenoticeID onto those lines.
        /// sb is the caller's builder and is cleared and reused here. All writes share one
        /// transaction, and a failure is rolled back and logged without being rethrown.
        /// </summary>
        private void CreateRenotice(string ksCustomerID, DatabaseExtend.Database db, StringBuilder sb, DbConnection conn, int sizeCount, string strReturnSn
                                   , string strReturnWare, string strCustomerID, string strVipPo, string tempVipPO)
        {
            //设置条件

            StringBuilder condition = new StringBuilder();
            //进行条件拼接
            if (!string.IsNullOrWhiteSpace(tempVipPO))
            {
                // With a PO table, the condition admits lines whose PO is in that table. Without
                // one, it compares with @VipPoOrderID. The same text is appended to every
                // statement below. @VipPoOrderID is still supplied to each command even when the
                // condition does not use it.
                condition.AppendLine("  AND EXISTS(SELECT 1 FROM [" + tempVipPO + "] CA WHERE CA.VipPoOrderID=A.VipPoOrderID)");
            }
            else
            {
                condition.AppendLine("  AND A.VipPoOrderID=@VipPoOrderID");
            }
            string tbGoodsNoInfo = DatabaseService.NewTempTableName();

            sb.Clear();
            // The distinct goods numbers of the selected lines go into a new table on conn before
            // the transaction starts. GetModifyPrice reads that table to look up manual prices.
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine(" INTO [" + tbGoodsNoInfo + "]");
            sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
            sb.AppendLine(condition.ToString());
            sb.AppendLine(" GROUP BY A.Goods_No");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, strReturnSn);
                db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);
                cmd.ExecuteNonQuery();
            }

            //查询工艺价/手工价，用于货品生成退货通知单

            System.Data.DataTable dtPrice = GetModifyPrice(ksCustomerID, strCustomerID, tbGoodsNoInfo);


            string tbModifyPriceTemp = string.Empty; ;
            // With no price rows, because the option is off or nothing matched, the name stays
            // empty. The RenoticeGoods insert then uses the formula without the MP join.
            if (dtPrice != null && dtPrice.Rows.Count > 0)
            {
                //生成临时存储的表
                tbModifyPriceTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtPrice);
            }




            string newBillNo = Tool.GetBillNo("T", "Renotice", "RenoticeID", "", 6);
            DbTransaction tran = conn.BeginTransaction();
            try
            {

                sb.Clear();
                sb.AppendLine("UPDATE A");
                sb.AppendLine(" SET A.RenoticeID=A.RenoticeID");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(condition.ToString());

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);

                    cmd.ExecuteNonQuery();
                }

                sb.Clear();
                sb.AppendLine("INSERT INTO Renotice (RenoticeID, Esti_Date, Manual_ID, ReturnType, PriceType, RetailOrderID");
                sb.AppendLine("                   , Warehouse_No, Customer_ID, Input_Date,Input_Time, Operator, Posted, PostUser, PostedDate, Remark,VipPoOrderID)");
                // Style 23 gives the date as yyyy-mm-dd text, so Esti_Date, Input_Date and
                // PostedDate hold only the day, while Input_Time gets the full GETDATE(). The
                // header is inserted already posted by the fixed operator name.
                sb.AppendLine(" VALUES (@RenoticeID, Convert(VARCHAR(10),GETDATE(),23), @Manual_ID, @ReturnType, @PriceType, @RetailOrderID");
                sb.AppendLine("       , @Warehouse_No, @Customer_ID, Convert(VARCHAR(10),GETDATE(),23),GETDATE(), @Operator, @Posted, @PostUser, Convert(VARCHAR(10),GETDATE(),23), @Remark,@VipPoOrderID)");


                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {

                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, newBillNo);
                    // Manual_ID is the PO number when one is given and the return number in merge
                    // mode, where the PO argument is empty.
                    db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, string.IsNullOrWhiteSpace(strVipPo) ? strReturnSn : strVipPo);
                    db.AddInParameter(cmd, "ReturnType", DbType.AnsiString, "批发");
                    db.AddInParameter(cmd, "PriceType", DbType.AnsiString, "补货");
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, strReturnWare);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, strCustomerID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, "Toolsystem");
                    db.AddInParameter(cmd, "Posted", DbType.Boolean, true);
                    db.AddInParameter(cmd, "PostUser", DbType.AnsiString, "Toolsystem");
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, string.Format("由唯品会退供单自动生成，退供单号：{0}", strReturnSn));
                    db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);



                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    cmd.ExecuteNonQuery();
                }

                sb.Clear();
                sb.AppendLine("INSERT INTO RenoticeGoods (RenoticeID, RenoticeGoodsID, Goods_No,Quantity, UnitPrice, BalancePrice, Discount,TaxRate)");
                // Goods ids are the bill number followed by a five-digit sequence in Goods_No
                // order. For example, the third goods number gives STR(3,5) = '    3', and REPLACE
                // turns it into '00003', which is appended to @RenoticeID.
                sb.AppendLine("SELECT @RenoticeID,@RenoticeID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0')");
                // Quantity is summed per goods number, and the unit and balance prices are
                // quantity-weighted averages. For example, 2 at 10 and 3 at 20 give (20 + 60) / 5
                // = 16.
                sb.AppendLine(",A.Goods_No,SUM(A.Quantity),SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)");
                sb.AppendLine(",SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)");
                if (!string.IsNullOrWhiteSpace(tbModifyPriceTemp))
                {
                    // When manual prices exist, the discount is the average price divided by
                    // BuPrice. If BuPrice is missing it uses customer Discount times
                    // DpPriceByBatch, then DpPriceByBatch alone, then 1. For example, an average
                    // of 16 gives 16 / 20 = 0.8 with BuPrice 20, and 16 / (0.8 × 40) = 0.5 with no
                    // BuPrice, Discount 0.8 and price 40.
                    sb.AppendLine(", (SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity))/ISNULL(ISNULL(MP.BuPrice,ISNULL(CUS.Discount*vdp.DpPriceByBatch,vdp.DpPriceByBatch)),1)");
                }
                else
                {
                    // Without manual prices, the discount is the average price divided by
                    // DpPriceByBatch, or 1 when that price is NULL or 0. For example, 16 / 40
                    // gives 0.4.
                    sb.AppendLine(", CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN 1 ELSE (SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity))/vdp.DpPriceByBatch END");
                }
                // TaxRate is the weighted average price without tax divided by the weighted
                // average unit price, and 0 when that average is 0 or NULL. For example, 14 / 16
                // gives 0.875.
                sb.AppendLine(",CASE WHEN ISNULL(SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity),0)=0 THEN 0 ELSE (SUM(A.NotTaxPrice*A.Quantity)/SUM(A.Quantity))/(SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)) END");
                sb.AppendLine(" ");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                if (!string.IsNullOrWhiteSpace(tbModifyPriceTemp))
                {
                    sb.AppendLine("LEFT JOIN [" + tbModifyPriceTemp + "] MP ON A.Goods_No=MP.Goods_No");
                }
                // Both joins are inner joins, so a goods number with no vGoodsDpPrice row for this
                // customer gets no RenoticeGoods line. Because the detail insert joins
                // RenoticeGoods, it gets no detail lines either.
                sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                sb.AppendLine(" INNER JOIN Customer cus ON CUS.Customer_ID=@Customer_ID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(condition.ToString());
                // CUS.Discount and vdp.DpPriceByBatch are in GROUP BY so that the discount
                // expressions can use them without aggregation.
                sb.AppendLine(" GROUP BY A.Goods_No,CUS.Discount,vdp.DpPriceByBatch");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, newBillNo);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, strCustomerID);
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }

                sb.Clear();
                // The target size columns and the pivot expressions are both built from the same
                // sizeCount, so the column count of the INSERT and the SELECT match.
                sb.AppendLine("INSERT INTO RenoticeDetail (RenoticeGoodsID, ColorID, Long," + Tool.GetListSizeString(sizeCount, "", false) + ")");
                sb.AppendLine("SELECT  C.RenoticeGoodsID, A.ColorID, A.Long," + GetRowSizeStringForCol(sizeCount, "B.", "A.", ""));
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                // vGoodsSize turns a size into the FieldName of its column. When a size has no row
                // there, FieldName is NULL and every CASE yields 0, so that quantity lands in no
                // size column.
                sb.AppendLine(" LEFT JOIN vGoodsSize B ON A.Goods_No=B.Goods_no AND B.Size=A.Size");
                sb.AppendLine(" INNER JOIN RenoticeGoods C ON A.Goods_No=C.Goods_No");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND C.RenoticeID=@RenoticeID");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(condition.ToString());
                // One detail row is written per goods line, colour and length of this notice, with
                // each size column holding the summed quantity for that size.
                sb.AppendLine(" GROUP BY C.RenoticeGoodsID,A.Goods_No,A.ColorID,A.Long");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, newBillNo);
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }

                //生成任务
                Task.AddTask(db, conn, tran, "channelRenotice", newBillNo, Task.TaskType.Create);

                //退供单更新唯品会的退货通知单编号，直接回写通知单号
                sb.Clear();
                // Writing the new RenoticeID onto the lines is what makes GetRenoticeTempData and
                // the public CreateRenotice skip them later. It is also what the final
                // RenoticeStatus update checks.
                sb.AppendLine("UPDATE A");
                sb.AppendLine(" SET A.RenoticeID=@RenoticeID");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(condition.ToString());
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;

                    db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(cmd, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, newBillNo);

                    cmd.ExecuteNonQuery();
                }

                //事务提交
                tran.Commit();
                tran = null;
            }
            catch (Exception ex)
            {
                // After a failure the caller's loop continues with the next PO or return. The
                // lines keep an empty RenoticeID, so they are tried again on a later run.
                if (tran != null)
                {
                    tran.Rollback();
                }

                Log.SaveLog(string.Format("退供单自动生成退货通知单失败：单号{0},PO单号{1}", strReturnSn, strVipPo), ex, sb.ToString());
            }
        }

        /// <summary>
        ///  根据编码和品牌获取是否有手工价
        /// </summary>
        private DataTable GetModifyPrice(string ksCustomer_ID, string CustomerID, string tbGoodsNoInfo)
        {
            StringBuilder Sql = new StringBuilder();
            Database baseConn = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;
            DataTable dt = null;

            try
            {

                // Manual prices are looked up only when the channel's CopyMemGoodsDetail option is
                // on. Otherwise null is returned and the caller's RenoticeGoods insert uses the
                // DpPriceByBatch formula.
                bool iscopy = _dalKS2_OptionsProcess.IsOptionsTrue(ksCustomer_ID, EOptionsKey.CopyMemGoodsDetail);

                if (!iscopy) return null;     //非工艺价连接到工艺价

                using (DbConnection conn = baseConn.CreateConnection())
                {
                    conn.Open();

                    string tbGoodsNoTemp = DatabaseService.NewTempTableName();

                    Sql.Clear();
                    Sql.AppendLine("SELECT DISTINCT A.Goods_No");
                    Sql.AppendLine(" into [" + tbGoodsNoTemp + "]");
                    Sql.AppendLine(" FROM [" + tbGoodsNoInfo + "] A");

                    using (dbCmd = baseConn.GetSqlStringCommand(Sql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    //新建索引
                    Tool.CreateClusteredIndex(baseConn, conn, Sql, tbGoodsNoTemp, "Goods_No");

                    // The goods table created by the caller is passed to p_GetPriceByBatch
                    // together with the customer id, and the procedure's result table is joined
                    // back below.
                    string tbGoodsTemp = GetPriceTableByBatch(baseConn, conn, CustomerID, tbGoodsNoInfo);

                    Sql.Length = 0;
                    // One row is returned per goods number and BuPrice pair. The caller stages it
                    // and LEFT JOINs it by Goods_No, so a goods number without a price falls back
                    // to the DpPriceByBatch values.
                    Sql.AppendLine("SELECT DISTINCT A.Goods_No,B.BuPrice");
                    Sql.AppendLine("FROM [" + tbGoodsNoInfo + "] A");
                    Sql.AppendLine("INNER JOIN [" + tbGoodsTemp + "] B ON A.Goods_No=B.Goods_No");

                    using (dbCmd = baseConn.GetSqlStringCommand(Sql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dt = baseConn.ExecuteDataSet(dbCmd).Tables[0];
                    }
                }

                return dt;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetModifyPrice)", ex, Sql.ToString());
                throw ex;
            }
            finally
            {
            }
        }

        /// <summary>
        /// 获取临时的退货通知单表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="RefundSn"></param>
        /// <returns></returns>
        private DataTable GetRenoticeTempData(DatabaseExtend.Database db, DbConnection conn, StringBuilder sb, string RefundSn)
        {
            // Returns the PO numbers of a return that still have lines without a RenoticeID. The
            // NOT EXISTS rejects the whole return when any line lacks Goods_no, ColorID, Long or
            // Size. HAVING SUM(Quantity)>0 drops a PO whose unassigned lines total zero or less;
            // for example, quantities 3 and -3 total 0.
            sb.Clear();
            sb.AppendLine("SELECT A.VipPoOrderID");
            sb.AppendLine(" FROM KS2_JItReturnInfoGoods A ");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.RenoticeID,'')=''");
            sb.AppendLine(" AND A.ReturnSn=@ReturnSn");
            sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND (ISNULL(CA.Goods_no,'')='' OR ISNULL(CA.ColorID,'')='' OR ISNULL(CA.Long,'')='' OR ISNULL(CA.Size,'')='') )");
            sb.AppendLine(" GROUP BY A.VipPoOrderID");
            sb.AppendLine(" HAVING SUM(A.Quantity)>0");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ReturnSn", DbType.AnsiString, RefundSn);
                return db.ExecuteDataSet(cmd).Tables[0].Copy();
            }
        }

        /// <summary>
        /// 获取sql批量查询
        /// </summary>
        /// <param name="sizeCount">尺码列数</param>
        /// <returns></returns>
        private string GetRowSizeStringForCol(int sizeCount, string SizePre, string QuePre, string asName)
        {
            StringBuilder tmpSql = new StringBuilder();

            tmpSql.Clear();

            for (int j = 1; j <= sizeCount; j++)
            {
                tmpSql.AppendLine();

                if (j > 1)
                {
                    tmpSql.Append(",");
                }

                // Each size gets one SUM(CASE ...) column that counts the quantity only when the
                // size's FieldName is S followed by that number. For example, sizeCount 2 with
                // prefixes "B." and "A." gives SUM((CASE WHEN B.FieldName='S1' THEN A.Quantity
                // ELSE 0 END)) and a second one for 'S2', separated by a comma. An empty asName
                // leaves the columns unnamed.
                tmpSql.Append(string.Format("SUM((CASE WHEN {0}FieldName='S{1}' THEN {2}Quantity ELSE 0 END)) {3}", SizePre, j, QuePre, asName));
            }

            return tmpSql.ToString();
        }



        /// <summary>
        /// Returns at most one row for the channel and store: IsHeadStore plus the columns of a
        /// bound (IsBind 1) Type 1 stock range. Because of the LEFT JOIN, a store without such a
        /// range still gives a row with NULL range columns. If several ranges match, TOP 1 without
        /// ORDER BY may return any one of them.
        /// </summary>
        public DataTable GetStoreInfo(string ksCustomer_ID, string shopID)
        {
            StringBuilder Sql = new StringBuilder();
            Database baseConn = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;
            DataTable dt = null;

            try
            {
                using (DbConnection conn = baseConn.CreateConnection())
                {
                    conn.Open();

                    Sql.Clear();
                    Sql.AppendLine(" SELECT top 1 A.IsHeadStore,B.* ");
                    Sql.AppendLine(" FROM KS2_StoreInfo A");
                    Sql.AppendLine(" LEFT JOIN  KS2_StoreStockRange B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.StoreID=B.StoreID AND ISNULL(B.IsBind,0) = 1 AND B.[Type]=1");
                    Sql.AppendLine(" WHERE 1=1");
                    Sql.AppendLine(" AND  A.KSCustomer_ID=@KSCustomer_ID AND A.StoreID=@StoreID");

                    using (dbCmd = baseConn.GetSqlStringCommand(Sql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        baseConn.AddInParameter(dbCmd, "ksCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        baseConn.AddInParameter(dbCmd, "StoreID", DbType.AnsiString, shopID);
                        dt = baseConn.ExecuteDataSet(dbCmd).Tables[0].Copy();
                    }
                }

                return dt;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetStoreInfo)", ex, Sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Fills in refund quantities that were stored as 0 for channels on the given platform.
        /// Each is filled from the order goods line that carries the same RefundID and barcode. For
        /// example, a refund with Num 0 whose line has Quantity 2 ends with Num 2.
        /// </summary>
        public void UpdateOnlineRefundNum(int platformID)
        {
            StringBuilder Sql = new StringBuilder();
            Database baseConn = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;

            try
            {
                using (DbConnection conn = baseConn.CreateConnection())
                {
                    conn.Open();

                    Sql.Clear();
                    // The derived table limits the update to refunds with Num 0 whose channel is
                    // on this platform. platformID is an int, so only digits are formatted into
                    // the text.
                    Sql.AppendLine("update a set a.Num = b.Quantity from ( select * from KS2_OnlineRefund ");
                    Sql.AppendLine(string.Format("where Num = 0 and KSCustomer_ID in (select KSCustomer_ID from KS2_Customer c where c.PlatformID = {0})", platformID));
                    Sql.AppendLine(") a INNER JOIN KS2_RetailOrderGoods b");
                    Sql.AppendLine("on a.RefundId = b.RefundID and a.BarCode = b.BarCode");
                    using (dbCmd = baseConn.GetSqlStringCommand(Sql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        baseConn.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(UpdateOnlineRefundNum)", ex, Sql.ToString());
                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// 获取所有需要自动处理的退款单
        /// </summary>
        /// <returns>订单数据</returns>
        public DataTable GetAutoOnlineRefund(string ksCustomerID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sql.AppendLine("SELECT A.KSCustomer_ID,A.RefundId, A.EOrderID, A.EOrderGoodsID");
                    sql.AppendLine("FROM KS2_OnlineRefund A");
                    sql.AppendLine("INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    // The inner join to the mapping table drops any refund whose status has no
                    // mapping row for its platform. Such a refund is excluded even when its raw
                    // status is WAIT_SELLER_AGREE.
                    sql.AppendLine(" INNER JOIN KS2_OrderGoodsRefundStatusAdd D ON D.PlatformID = B.PlatformID AND A.[Status] = D.MappingID");
                    sql.AppendLine(" LEFT JOIN KS2_SendGoodsCancelLog C ON C.RefundId = A.RefundId");
                    sql.AppendLine("WHERE 1 = 1");
                    sql.AppendLine("AND ISNULL(C.UploadStatus,0) in (0,2) ");
                    sql.AppendLine("AND A.KSCustomer_ID = @KSCustomer_ID");
                    sql.AppendLine("AND A.HasGoodReturn = 0");
                    sql.AppendLine("AND ISNULL(A.OperatorStatus,0) = 0 ");
                    // A refund qualifies when either its mapped status or its raw status is
                    // WAIT_SELLER_AGREE. The other filters match GetAGRefund: refund-only,
                    // unprocessed, and cancel-log status 0, 2 or missing.
                    sql.AppendLine("AND (D.StatusID = 'WAIT_SELLER_AGREE' OR A.[STATUS] = 'WAIT_SELLER_AGREE') ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);

                        DataSet dsResult = db.ExecuteDataSet(cmd);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetAutoOnlineRefund)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 保存京东线上退款单
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        public void SaveOnlineRefundApplyJingDong(DataTable dtOnlineRefund)
        {
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            StringBuilder sql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    Tool.CreateClusteredIndex(db, conn, sql, tbOlineRefundTemp, "RefundId");

                    //开始事务
                    trans = conn.BeginTransaction();

                    sql.Length = 0;
                    // Same refresh as in SaveOnlineRefund, except that EOrderID and EOrderGoodsID
                    // keep their stored values here.
                    sql.AppendLine("UPDATE [KS2_OnlineRefund] SET Status = B.Status, CompanyName = B.CompanyName, ExpressNo = B.ExpressNo, LogisticsID = B.LogisticsID");
                    sql.AppendLine(" ,GoodReturnTime=B.GoodReturnTime,GoodStatus=B.GoodStatus,HasGoodReturn=B.HasGoodReturn,RefundFee=B.RefundFee,Num=B.Num");
                    sql.AppendLine(",Created=B.Created, Modified=B.Modified");
                    sql.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] B ON A.RefundId = B.RefundId");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    sql.Length = 0;
                    sql.AppendLine("INSERT INTO [KS2_OnlineRefund](RefundId, EOrderID, EOrderGoodsID, [Status], Created, Modified, Barcode, Num, Numiid, SkuId");
                    sql.AppendLine("    , RefundFee, RefundPhase, RefundVersion, CompanyName, ExpressNo, LogisticsID, Reason, [Description], AlipayNo, BuyerNo, SellerNick, Cs_status");
                    sql.AppendLine("    , GoodReturnTime, GoodStatus, HasGoodReturn, OrderStatus, Payment, Price, TotalFee, ShippingType, KSCustomer_ID, DownloadTime");
                    sql.AppendLine("    , IsUpdateExpressNo,StoreID,BuyerOpenId)");
                    sql.AppendLine("SELECT A.RefundId, A.EOrderID, A.EOrderGoodsID, A.[Status], A.Created, A.Modified, CASE WHEN ISNULL(A.Barcode,'')='' THEN (SELECT TOP 1 CA.Barcode FROM KS2_RetailOrderGoods CA WHERE A.EOrderGoodsID=CA.EOrderGoodsID) ELSE A.Barcode END, A.Num, A.Numiid, A.SkuId");
                    sql.AppendLine("    , A.RefundFee, A.RefundPhase, A.RefundVersion, A.CompanyName, A.ExpressNo, A.LogisticsID, A.Reason, A.[Description], A.AlipayNo, A.BuyerNo, A.SellerNick, A.Cs_status");
                    sql.AppendLine("    , A.GoodReturnTime, A.GoodStatus, A.HasGoodReturn, A.OrderStatus, A.Payment, A.Price, A.TotalFee, A.ShippingType, A.KSCustomer_ID, GETDATE()");
                    sql.AppendLine("    , 0 IsUpdateExpressNo,StoreID,BuyerOpenId");
                    sql.AppendLine("  FROM [" + tbOlineRefundTemp + "] A");
                    sql.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM [KS2_OnlineRefund] CA");
                    sql.AppendLine("              WHERE CA.RefundId = A.RefundId)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //京东线上退款单[修改退款单和退款状态]
                    sql.Length = 0;
                    // Only the platform mapping pass is run, and it also copies the refund's
                    // Created time into RefundApplyTime. Refunds are matched by order id and
                    // channel only, so every goods line of the order gets the status. For example,
                    // an order with two lines and one refund mapped to SUCCESS marks both lines
                    // SUCCESS.
                    sql.AppendLine(" UPDATE A SET A.RefundStatus = D.[StatusID], A.RefundApplyTime = C.Created");
                    sql.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sql.AppendLine(" INNER JOIN KS2_OnlineRefund C ON B.EOrderID=C.EOrderID AND B.KSCustomer_ID = C.KSCustomer_ID");
                    sql.AppendLine(" INNER JOIN KS2_OrderGoodsRefundStatusAdd D ON D.PlatformID = B.PlatformID AND  C.[Status] = D.MappingID");
                    sql.AppendLine(" INNER JOIN [" + tbOlineRefundTemp + "] TA ON C.RefundId = TA.RefundId");
                    sql.AppendLine(" WHERE D.StatusID IN ('WAIT_SELLER_AGREE', 'SUCCESS', 'CLOSED') ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;

                        cmd.ExecuteNonQuery();
                    }

                    //提交事务
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(SaveOnlineRefund)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 获取关联的订单信息
        /// </summary>
        /// <param name="ksCustomerID">客商ID</param>
        /// <param name="eOrderID">线上订单号</param>
        /// <returns></returns>
        public DataSet GetRetailOrderByEOrderID(string ksCustomerID, string eOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The recursive part follows MergeRetailOrderID from the order found by
                    // EOrderID to each order it points to. For example, R1 pointing to R2 gives
                    // both R1 and R2. SQL Server stops the recursion with an error after 100
                    // levels by default, so a cycle in that chain fails the call.
                    sql.AppendLine(" ;WITH MergeRetailOrder AS ( ");
                    sql.AppendLine("     SELECT A.RetailOrderID, A.MergeRetailOrderID ");
                    sql.AppendLine("     FROM KS2_RetailOrder A ");
                    sql.AppendLine("     WHERE 1 = 1 ");
                    sql.AppendLine("         AND A.KSCustomer_ID = @KSCustomer_ID ");
                    sql.AppendLine("         AND A.EOrderID = @EOrderID ");
                    sql.AppendLine("     UNION ALL ");
                    sql.AppendLine("     SELECT B.RetailOrderID, B.MergeRetailOrderID ");
                    sql.AppendLine("     FROM MergeRetailOrder A ");
                    sql.AppendLine("     INNER JOIN KS2_RetailOrder B ON A.MergeRetailOrderID = B.RetailOrderID ");
                    sql.AppendLine(" ) ");
                    sql.AppendLine(" SELECT B.RetailOrderID, B.OperatorStatusID, B.IsLock ");
                    sql.AppendLine(" FROM MergeRetailOrder A ");
                    sql.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID ");
                    sql.AppendLine(" WHERE 1 = 1 ");
                    // Orders flagged as split or merged are filtered out after the chain is
                    // expanded. In the R1 and R2 example, if R1 is flagged merged and R2 has
                    // neither flag, only R2 is returned.
                    sql.AppendLine("     AND ISNULL(B.IsSplit,0) = 0 AND ISNULL(B.IsMerge,0) = 0 ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);

                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(GetRetailOrderByEOrderID)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 更新线上退货单的数据源
        /// </summary>
        /// <param name="dtOnlineRefund">线上退货单</param>
        public DataTable UpdateOnlineRefundByOriginalOrder(DataTable dtOnlineRefund)
        {
            StringBuilder sql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();


            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    Tool.CreateIndex(db, conn, sql, tbOlineRefundTemp, "EOrderID");
                    Tool.CreateIndex(db, conn, sql, tbOlineRefundTemp, "EOrderGoodsID");

                    sql.Clear();
                    // Only the staged copy is changed, never KS2_OnlineRefund. For rows with Num
                    // NULL or 0 that match an order goods line, RefundFee takes the line's
                    // TotalFee and Price its DiscountPrice. Num takes the line Quantity only when
                    // goods are returned; otherwise it stays as it was.
                    sql.AppendLine("UPDATE A SET A.Num = CASE WHEN A.HasGoodReturn = 1 THEN C.Quantity ELSE A.Num END, A.RefundFee = C.TotalFee, A.Price = C.DiscountPrice ");
                    sql.AppendLine("FROM [" + tbOlineRefundTemp + "] A ");
                    sql.AppendLine("INNER JOIN KS2_RetailOrder B ON B.EOrderID = A.EOrderID ");
                    sql.AppendLine("INNER JOIN KS2_RetailOrderGoods C ON B.RetailOrderID = C.RetailOrderID AND A.EOrderGoodsID = C.EOrderGoodsID ");
                    sql.AppendLine("WHERE ISNULL(A.Num,0) = 0 ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.ExecuteNonQuery(cmd);
                    }

                    // Every staged row is returned, including rows the update could not match,
                    // which come back unchanged.
                    sql.Clear();
                    sql.AppendLine("SELECT * FROM [" + tbOlineRefundTemp + "] A ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        var result = db.ExecuteDataSet(cmd);

                        return result.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpdateOnlineRefundByOriginalOrder)", ex, sql.ToString());

                throw ex;
            }
        }



        /// <summary>
        /// 更新微信视频号线上退货单的订单信息
        /// </summary>
        /// <param name="dtOnlineRefund">线上退货单</param>
        public DataTable UpdateWeixinVideoShopOnlineRefundInfo(DataTable dtOnlineRefund)
        {
            StringBuilder sql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();


            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    Tool.CreateIndex(db, conn, sql, tbOlineRefundTemp, "RefundId");
                    Tool.CreateIndex(db, conn, sql, tbOlineRefundTemp, "Numiid");
                    Tool.CreateIndex(db, conn, sql, tbOlineRefundTemp, "SkuId");

                    sql.Clear();
                    // Fills the staged rows from order goods lines that carry the same RefundId
                    // and whose product and SKU numbers equal WebGoodsNum and WebBarcodeNum. Lines
                    // of orders with an empty EOrderID are ignored.
                    sql.AppendLine("UPDATE A SET A.Barcode = B.Barcode, A.Price = B.DiscountPrice, A.TotalFee = B.TotalFee, A.EOrderID = C.EOrderID, A.EOrderGoodsID = B.EOrderGoodsID ");
                    sql.AppendLine("FROM [" + tbOlineRefundTemp + "] A ");
                    sql.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON B.RefundId = A.RefundId AND A.Numiid = B.WebGoodsNum AND A.SkuId = B.WebBarcodeNum");
                    sql.AppendLine("INNER JOIN KS2_RetailOrder C ON B.RetailOrderID = C.RetailOrderID ");
                    sql.AppendLine("WHERE ISNULL(C.EOrderID,'') <> '' ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.ExecuteNonQuery(cmd);
                    }

                    sql.Clear();
                    // The same values are written to stored refunds in this batch, but only where
                    // the stored Barcode is still empty, so a refund completed earlier is left
                    // alone.
                    sql.AppendLine("UPDATE A SET A.Barcode = B.Barcode, A.Price = B.DiscountPrice, A.TotalFee = B.TotalFee, A.EOrderID = C.EOrderID, A.EOrderGoodsID = B.EOrderGoodsID ");
                    sql.AppendLine("FROM [KS2_OnlineRefund] A ");
                    sql.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON B.RefundId = A.RefundId AND A.Numiid = B.WebGoodsNum AND A.SkuId = B.WebBarcodeNum");
                    sql.AppendLine("INNER JOIN KS2_RetailOrder C ON B.RetailOrderID = C.RetailOrderID ");
                    sql.AppendLine("INNER JOIN [" + tbOlineRefundTemp + "] D ON A.RefundId = D.RefundId ");
                    sql.AppendLine("WHERE ISNULL(C.EOrderID,'') <> '' AND ISNULL(A.Barcode,'') = '' ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.ExecuteNonQuery(cmd);
                    }

                    sql.Clear();
                    // The staged rows go back to the caller with the filled values, including rows
                    // nothing matched, which come back unchanged.
                    sql.AppendLine("SELECT * FROM [" + tbOlineRefundTemp + "] A ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        var result = db.ExecuteDataSet(cmd);

                        return result.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_OnlineRefund(UpdateWeixinVideoShopOnlineRefundInfo)", ex, sql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 轮搜退款单，如果一个子订单有多个成功的退款，则汇总退款金额，并更新到订单子表
        /// </summary>
        /// <param name="db">数据库实例</param>
        /// <param name="conn">数据库连接实例</param>
        /// <param name="tran">事务</param>
        /// <param name="tbOlineRefundTemp">抓取的退款单临时表</param>
        public void UpdateMultipleRefundAmounts(DatabaseExtend.Database db, DbConnection conn, DbTransaction tran, string tbOlineRefundTemp)
        {
            StringBuilder sql = new StringBuilder();
            try
            {

                sql.Length = 0;
                // Runs inside the caller's transaction and adds no transaction of its own. For a
                // sub-order with more than one SUCCESS refund, it writes the sum of their
                // RefundFee to the goods line's RefundAmount.
                sql.AppendLine(" UPDATE C SET C.RefundAmount = D.RefundFee ");
                sql.AppendLine(" FROM KS2_RetailOrder A ");
                sql.AppendLine(" INNER JOIN KS2_RetailOrderGoods C ON A.RetailOrderID = C.RetailOrderID ");
                sql.AppendLine(" INNER JOIN ( ");
                sql.AppendLine(" 	SELECT CA.EOrderGoodsID, SUM(CA.RefundFee) AS RefundFee ");
                sql.AppendLine(" 	FROM KS2_OnlineRefund CA ");
                sql.AppendLine("  	WHERE CA.[Status] = 'SUCCESS' ");
                sql.AppendLine("          AND EXISTS (SELECT 1 FROM [" + tbOlineRefundTemp + "] CB WHERE CA.EOrderGoodsID = CB.EOrderGoodsID) ");
                sql.AppendLine(" 	GROUP BY CA.EOrderGoodsID ");
                // HAVING COUNT > 1 leaves sub-orders with a single successful refund alone. Their
                // RefundAmount stays as set by the refund itself. For example, refunds of 30 and
                // 20 on one sub-order give 50.
                sql.AppendLine(" 	HAVING COUNT(CA.EOrderGoodsID) > 1 ");
                sql.AppendLine(" ) D ON D.EOrderGoodsID = C.EOrderGoodsID ");
                // Only goods lines that already carry a refund id other than '0' or empty are
                // updated, and only on platform 1. A NULL RefundID fails the <> test and is
                // skipped too.
                sql.AppendLine(" WHERE C.RefundID <> '0' AND C.RefundID <> '' ");
                sql.AppendLine("       AND A.PlatformID IN ( 1 ) ");

                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("Kingshop.Dal.KS2_OnlineRefund.UpdateMultipleRefundAmounts", ex, sql.ToString());
                throw ex;
            }
        }
    }
}
