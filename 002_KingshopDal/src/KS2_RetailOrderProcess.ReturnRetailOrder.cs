using System;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        // Runs sql on a new connection; "{0}" in sql names a temp table holding data. parameters: name, value, name, value, ...
        // Returns the first result set, or null when the batch returns none.
        private DataTable ExecuteSqlTable(string logName, string sql, DataTable data, params string[] parameters)
        {
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    if (data != null)
                    {
                        sql = sql.Replace("{0}", DatabaseService.DataTableToSqlTmpTable(db, conn, data));
                    }
                    using (DbCommand cmd = NewCommand(db, conn, null, sql, parameters))
                    {
                        DataSet ds = db.ExecuteDataSet(cmd);
                        return ds.Tables.Count > 0 ? ds.Tables[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(" + logName + ")", ex, sql);
                throw;
            }
        }

        private static DbCommand NewCommand(Database db, DbConnection conn, DbTransaction trans, string sql, params string[] parameters)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            for (int i = 0; i < parameters.Length; i += 2)
            {
                db.AddInParameter(cmd, parameters[i], DbType.AnsiString, parameters[i + 1]);
            }
            return cmd;
        }

        private static void ExecuteInTrans(Database db, DbConnection conn, DbTransaction trans, string sql, params string[] parameters)
        {
            using (DbCommand cmd = NewCommand(db, conn, trans, sql, parameters))
            {
                cmd.ExecuteNonQuery();
            }
        }

        #region 退货（KS2_OnlineExchange.ReturnRetailOrder 调用）

        /// <summary>
        /// 退货明细（每行一个尺码 Size、Quantity）转成尺码列 S1..Sn 的表，返回表名
        /// </summary>
        public string SizeColToRowByRenotice(Database db, DbConnection conn, DbTransaction trans, string tbGoods)
        {
            string tbSize = DatabaseService.NewTempTableName();
            string groupFields = "A.RetailOrderID, A.EOrderGoodsID, A.Goods_No, A.ColorID, A.Long, A.DiscountPrice, A.Explain, A.isExchange, A.IsReturnInvoice";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT " + groupFields);
            // A size left empty stays NULL, so p_GetColDataFromSize makes no row for it.
            sb.AppendLine(", " + Tool.GetSizeStr(s => string.Format("SUM(CASE WHEN B.FieldName = '{0}' THEN A.Quantity END) {0}", s), Tool.GetSizeCount()));
            sb.AppendLine(" INTO [" + tbSize + "]");
            sb.AppendLine(" FROM [" + tbGoods + "] A");
            sb.AppendLine(" INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_no AND A.Size = B.Size");
            sb.AppendLine(" GROUP BY " + groupFields);
            try
            {
                ExecuteInTrans(db, conn, trans, sb.ToString());
                return tbSize;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(SizeColToRowByRenotice)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 生成退货申请（KS2_RenoticeApply、KS2_RenoticeApplyGoods），返回退货申请单号
        /// </summary>
        public string BuildRenoticeApply(Database db, DbConnection conn, DbTransaction trans, string tbGoods, string retailOrderID, string customer_ID, string warehouse_No, string userNo)
        {
            string renoticeApplyID = Tool.GetBillNo("TS", "KS2_RenoticeApply", "RenoticeApplyID");
            StringBuilder sb = new StringBuilder();
            // Status 0: open; RevokeRenoticeApply can still revoke it while no return notice stands on it.
            sb.AppendLine("INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RetailOrderID, Customer_ID, Warehouse_No, [Status], Operator)");
            sb.AppendLine(" VALUES (@RenoticeApplyID, @RetailOrderID, @Customer_ID, @Warehouse_No, 0, @Operator)");
            sb.AppendLine("INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, KSAutoID, Goods_No, ColorID, Long, Size, Barcode, Quantity)");
            sb.AppendLine(" SELECT @RenoticeApplyID, B.AutoID, A.Goods_No, A.ColorID, A.Long, A.Size, B.BarCode, A.Quantity");
            sb.AppendLine(" FROM [" + tbGoods + "] A");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND B.AutoID = A.EOrderGoodsID");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            try
            {
                ExecuteInTrans(db, conn, trans, sb.ToString(), "RenoticeApplyID", renoticeApplyID, "RetailOrderID", retailOrderID,
                    "Customer_ID", customer_ID, "Warehouse_No", warehouse_No, "Operator", userNo);
                return renoticeApplyID;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(BuildRenoticeApply)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 没有收货仓库时生成客户退货通知（KS2_CustomerReNotice、KS2_CustomerReNoticeGoods）
        /// </summary>
        public void BuildCustomerReNotice(Database db, DbConnection conn, DbTransaction trans, string tbGoods, string tbExchange, string retailOrderID, string customer_ID, string userNo, string renoticeApplyID)
        {
            string customerReNoticeID = Tool.GetBillNo("KT", "KS2_CustomerReNotice", "CustomerReNoticeID");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INSERT INTO KS2_CustomerReNotice (CustomerReNoticeID, RetailOrderID, Customer_ID, RenoticeApplyID, Operator)");
            sb.AppendLine(" VALUES (@CustomerReNoticeID, @RetailOrderID, @Customer_ID, @RenoticeApplyID, @Operator)");
            sb.AppendLine("INSERT INTO KS2_CustomerReNoticeGoods (CustomerReNoticeID, EOrderGoodsID, Goods_No, ColorID, Long, Size, Quantity)");
            sb.AppendLine(" SELECT @CustomerReNoticeID, A.EOrderGoodsID, A.Goods_No, A.ColorID, A.Long, A.Size, A.Quantity");
            sb.AppendLine(" FROM [" + tbGoods + "] A");
            sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            // The application is done by this notice: Return_GetReturnData then counts the quantity once, through
            // KS2_CustomerReNoticeGoods, and no longer as a pending application.
            sb.AppendLine("UPDATE KS2_RenoticeApply SET [Status] = 2 WHERE RenoticeApplyID = @RenoticeApplyID");
            // The exchange rows of the returned lines are recorded as BuildRenotice records them; no Renotice stands
            // behind this notice, so RenoticeID stays empty.
            if (!string.IsNullOrEmpty(tbExchange))
            {
                sb.AppendLine("INSERT INTO KS2_RetailExchange (AutoID, RetailOrderID, NewRetailOrderID, RenoticeID, BarCode, ReturnQty, NewBarCode, ChangeQty,");
                sb.AppendLine("    UnitPrice, DiscountPrice, Discount, PostFee, LogisticsID, ReceiverName, ReceiverState, ReceiverCity, ReceiverDistrict,");
                sb.AppendLine("    ReceiverAddress, ReceiverMobile, ReceiverPhone, InputTime, Remark, Operator, OriginalEOrderID)");
                sb.AppendLine(" SELECT NEWID(), RetailOrderID, NewRetailOrderID, '', BarCode, ReturnQty, NewBarCode, ChangeQty,");
                sb.AppendLine("    UnitPrice, DiscountPrice, ISNULL(Discount,0), PostFee, LogisticsID, ReceiverName, ReceiverState, ReceiverCity, ReceiverDistrict,");
                sb.AppendLine("    ReceiverAddress, ReceiverMobile, ReceiverPhone, GETDATE(), Remark, @Operator");
                sb.AppendLine("    , CASE WHEN EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID)");
                sb.AppendLine("           THEN STUFF((SELECT ',' + EOrderID FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID FOR XML PATH('')), 1, 1, '')");
                sb.AppendLine("           ELSE (SELECT EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = A.RetailOrderID) END");
                sb.AppendLine(" FROM [" + tbExchange + "] A");
                sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tbGoods + "] WHERE EOrderGoodsID = A.EOrderGoodsID)");
            }
            try
            {
                ExecuteInTrans(db, conn, trans, sb.ToString(), "CustomerReNoticeID", customerReNoticeID, "RetailOrderID", retailOrderID,
                    "Customer_ID", customer_ID, "RenoticeApplyID", renoticeApplyID, "Operator", userNo);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(BuildCustomerReNotice)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 组合商品结存：按尺码列表（子件为负、主件为正）给客户生成一张已审核的检单（Check / CheckL，同 AutoReturnCustomerToWareHouse）
        /// </summary>
        public void BuildBalance(Database db, DbConnection conn, DbTransaction trans, string tbSize, string retailOrderID, string warehouse_No, string customer_ID, string userNo)
        {
            // The balance is on the stock that takes the return: the customer's, or the warehouse's when the return
            // names no customer (the same rule as the order's StockId).
            string stockID = string.IsNullOrEmpty(customer_ID) ? warehouse_No : customer_ID;
            bool isSelf = IsSelf(stockID);
            string checkTable = isSelf ? "Check" : "CheckL";
            string checkID = Tool.GetBillNo(isSelf ? "K" : "L", checkTable, "CheckID", stockID);
            int sizeCount = Tool.GetSizeCount();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INSERT INTO [" + checkTable + "] (CheckID, Customer_ID, CheckDate, Operator, Posted, PostedDate, PostUser, RetailOrderID, CheckTime, Input_Date)");
            sb.AppendLine(" VALUES (@CheckID, @Customer_ID, CONVERT(VARCHAR(10),GETDATE(),23), @User, 1, CONVERT(VARCHAR(10),GETDATE(),23), @User, @RetailOrderID, GETDATE(), CONVERT(VARCHAR(10),GETDATE(),23))");
            sb.AppendLine("INSERT INTO [" + checkTable + "Goods] (CheckGoodsID, CheckID, Goods_No, UnitPrice, DiscountPrice, Discount, BalancePrice, STATUS)");
            sb.AppendLine(" SELECT @CheckID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0'), @CheckID, A.Goods_No");
            sb.AppendLine("      , ISNULL(MAX(vdp.DpPriceByBatch), 0), ISNULL(MAX(vdp.DpPriceByBatch), 0), 1, ISNULL(MAX(vdp.DpPriceByBatch), 0), '结存'");
            sb.AppendLine(" FROM [" + tbSize + "] A");
            sb.AppendLine(" LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = A.Goods_No AND vdp.Customer_ID = @Customer_ID");
            sb.AppendLine(" GROUP BY A.Goods_No");
            // The sizes keep their signs: components come back into the customer's stock, the main goods go out.
            sb.AppendLine("INSERT INTO [" + checkTable + "Detail] (CheckGoodsID, ColorID, Long, " + Tool.GetSizeStr(s => s, sizeCount) + ")");
            sb.AppendLine(" SELECT B.CheckGoodsID, A.ColorID, A.Long, " + Tool.GetSizeStr(s => "SUM(A." + s + ")", sizeCount));
            sb.AppendLine(" FROM [" + tbSize + "] A INNER JOIN [" + checkTable + "Goods] B ON A.Goods_No = B.Goods_No");
            sb.AppendLine(" WHERE B.CheckID = @CheckID");
            sb.AppendLine(" GROUP BY B.CheckGoodsID, A.ColorID, A.Long");
            sb.AppendLine("UPDATE A SET Quantity = B.Quantity");
            sb.AppendLine(" FROM [" + checkTable + "Goods] A INNER JOIN (SELECT CheckGoodsID, " + Tool.GetSumSizeString(sizeCount, "A.") + " AS Quantity");
            sb.AppendLine("                     FROM [" + checkTable + "Detail] A GROUP BY CheckGoodsID) B ON A.CheckGoodsID = B.CheckGoodsID");
            sb.AppendLine(" WHERE A.CheckID = @CheckID");
            try
            {
                ExecuteInTrans(db, conn, trans, sb.ToString(), "CheckID", checkID, "Customer_ID", stockID, "User", userNo, "RetailOrderID", retailOrderID);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(BuildBalance)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 零售单退货（在自己的事务中调用 KS2_OnlineExchange.ReturnRetailOrder），返回退货单号
        /// </summary>
        public string ReturnRetailOrder(DataSet renoticeData, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    string renoticeID = new KS2_OnlineExchange().ReturnRetailOrder(db, conn, trans, new StringBuilder(), renoticeData, userNo);
                    trans.Commit();
                    return renoticeID;
                }
            }
        }

        /// <summary>
        /// 获取零售单可退货的商品（KS2_OnlineExchange.Return_GetReturnData）
        /// </summary>
        public DataSet Return_GetReturnData(string orderID, bool isEOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return new KS2_OnlineExchange().Return_GetReturnData(db, conn, null, new StringBuilder(), orderID, isEOrderID);
            }
        }

        #endregion

        #region 唯品会 OXO

        /// <summary>
        /// 店铺还没有物流单号的订单（EOrderID）
        /// </summary>
        public DataTable GetNoExpressNoOrder(string ksCustomer_ID)
        {
            return ExecuteSqlTable("GetNoExpressNoOrder",
                "SELECT DISTINCT EOrderID FROM KS2_RetailOrder WHERE KSCustomer_ID = @KSCustomer_ID AND EOrderID > '' AND ISNULL(ExpressNo,'') = '' AND ISNULL(OrderStatusID,0) <> 9",
                null, "KSCustomer_ID", ksCustomer_ID);
        }

        /// <summary>
        /// 回写物流单号（EOrderID、ExpressNo）
        /// </summary>
        public void UpdateExpressNo(DataTable dtExpressNo)
        {
            ExecuteSqlTable("UpdateExpressNo",
                "UPDATE A SET ExpressNo = B.ExpressNo FROM KS2_RetailOrder A INNER JOIN [{0}] B ON A.EOrderID = B.EOrderID WHERE ISNULL(A.ExpressNo,'') = '' AND ISNULL(B.ExpressNo,'') <> ''",
                dtExpressNo);
        }

        /// <summary>
        /// 店铺要开票但还没有下载开票信息（抬头）的订单（EOrderID）
        /// </summary>
        public DataTable GetNoDownInvoiceInfo(string ksCustomer_ID)
        {
            return ExecuteSqlTable("GetNoDownInvoiceInfo",
                "SELECT DISTINCT EOrderID FROM KS2_RetailOrder WHERE KSCustomer_ID = @KSCustomer_ID AND EOrderID > '' AND ISNULL(InvoiceKind,'') <> '' AND ISNULL(InvoiceTitle,'') = ''",
                null, "KSCustomer_ID", ksCustomer_ID);
        }

        /// <summary>
        /// 保存开票信息（EOrderID、InvoiceTitle、InvoiceKind、InvoicCode）
        /// </summary>
        public void SaveInvoiceInfo(DataTable dtInvoiceInfo)
        {
            ExecuteSqlTable("SaveInvoiceInfo",
                "UPDATE A SET InvoiceTitle = B.InvoiceTitle, InvoiceKind = B.InvoiceKind, InvoiceCode = B.InvoicCode FROM KS2_RetailOrder A INNER JOIN [{0}] B ON A.EOrderID = B.EOrderID",
                dtInvoiceInfo);
        }

        /// <summary>
        /// 按平台订单号和条码找零售单商品行（RetailOrderID、AutoID）；合并过的订单找合并后的零售单
        /// </summary>
        public DataTable GetRelateRetailOrderDataByBarcodeForOXO(string eOrderID, string barCode)
        {
            return ExecuteSqlTable("GetRelateRetailOrderDataByBarcodeForOXO",
                "SELECT B.RetailOrderID, B.AutoID FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON B.RetailOrderID = ISNULL(NULLIF(A.MergeRetailOrderID,''), A.RetailOrderID)"
                + " WHERE A.EOrderID = @EOrderID AND B.BarCode = @BarCode ORDER BY B.AutoID",
                null, "EOrderID", eOrderID, "BarCode", barCode);
        }

        #endregion

        #region 淘宝自助修改SKU

        /// <summary>
        /// 保存自助修改SKU通知（Tid、Oid、OuterSkuId、Created），并锁住还未处理的订单
        /// </summary>
        public void SaveModifySkuNotify(DataSet dsNotify, string ksCustomer_ID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DELETE A FROM KS2_ModifySkuNotify A WHERE EXISTS (SELECT 1 FROM [{0}] B WHERE B.Tid = A.Tid AND B.Oid = A.Oid)");
            sb.AppendLine("INSERT INTO KS2_ModifySkuNotify (Tid, Oid, OuterSkuId, Created, KSCustomer_ID, IsModify)");
            sb.AppendLine(" SELECT Tid, Oid, OuterSkuId, Created, @KSCustomer_ID, 0 FROM [{0}]");
            sb.AppendLine("UPDATE A SET IsLock = 1 FROM KS2_RetailOrder A");
            sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.OperatorStatusID = 0");
            sb.AppendLine("   AND EXISTS (SELECT 1 FROM [{0}] B WHERE CONVERT(VARCHAR(50), B.Tid) = A.EOrderID)");
            ExecuteSqlTable("SaveModifySkuNotify", sb.ToString(), dsNotify.Tables[0], "KSCustomer_ID", ksCustomer_ID);
        }

        /// <summary>
        /// 把未处理的修改SKU通知改到还未处理的订单商品上（条码及款色长码），并解锁这些订单
        /// </summary>
        public void ModifySkuAndUnLockOrder(string ksCustomer_ID)
        {
            string from = " FROM KS2_ModifySkuNotify N INNER JOIN KS2_RetailOrder A ON A.EOrderID = CONVERT(VARCHAR(50), N.Tid) AND A.KSCustomer_ID = N.KSCustomer_ID AND A.OperatorStatusID = 0";
            string where = " WHERE N.KSCustomer_ID = @KSCustomer_ID AND ISNULL(N.IsModify,0) = 0";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SET XACT_ABORT ON");
            sb.AppendLine("BEGIN TRAN");
            sb.AppendLine("UPDATE G SET BarCode = BC.BarCode, Goods_No = BC.Goods_No, ColorID = BC.ColorID, Long = BC.Long, Size = BC.Size" + from);
            sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods G ON G.RetailOrderID = A.RetailOrderID AND G.EOrderGoodsID = CONVERT(VARCHAR(50), N.Oid)");
            sb.AppendLine(" INNER JOIN BarCode BC ON BC.BarCode = N.OuterSkuId" + where);
            sb.AppendLine("UPDATE A SET IsLock = 0" + from + where);
            sb.AppendLine("UPDATE N SET IsModify = 1" + from + where);
            sb.AppendLine("COMMIT TRAN");
            ExecuteSqlTable("ModifySkuAndUnLockOrder", sb.ToString(), null, "KSCustomer_ID", ksCustomer_ID);
        }

        #endregion

        /// <summary>
        /// 店铺线上门店（KS2_OnlineStock 类型 1）：ShopID（线上门店编码）、Customer_id
        /// </summary>
        public DataTable GetAllCustomerIDByOnlineStore(string ksCustomer_ID)
        {
            return ExecuteSqlTable("GetAllCustomerIDByOnlineStore",
                "SELECT DISTINCT OnlineArea_ID AS ShopID, Stock_ID AS Customer_id FROM KS2_OnlineStock WHERE KSCustomer_ID = @KSCustomer_ID AND [Type] = 1 AND ISNULL(OnlineArea_ID,'') <> ''",
                null, "KSCustomer_ID", ksCustomer_ID);
        }

        /// <summary>
        /// 平台取消订单：商品行（eOrderGoodsID 为空时整单）标记退款成功；整单取消时未处理的订单改为 orderStatusID，
        /// 已在处理的订单在 isLock 时锁住；记录订单日志
        /// </summary>
        public void UpdateRetailOrderCancelStatus(string eOrderID, string eOrderGoodsID, string platformName, bool isLock, int orderStatusID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UPDATE G SET RefundStatus = 'SUCCESS' FROM KS2_RetailOrderGoods G INNER JOIN KS2_RetailOrder A ON A.RetailOrderID = G.RetailOrderID");
            sb.AppendLine(" WHERE A.EOrderID = @EOrderID AND (@EOrderGoodsID IS NULL OR G.EOrderGoodsID = @EOrderGoodsID)");
            sb.AppendLine("IF @EOrderGoodsID IS NULL");
            sb.AppendLine("BEGIN");
            sb.AppendLine("    UPDATE KS2_RetailOrder SET OrderStatusID = @OrderStatusID WHERE EOrderID = @EOrderID AND OperatorStatusID = 0");
            sb.AppendLine("    UPDATE KS2_RetailOrder SET IsLock = 1 WHERE EOrderID = @EOrderID AND OperatorStatusID <> 0 AND @IsLock = '1'");
            sb.AppendLine("END");
            sb.AppendLine("INSERT INTO KS2_RetailOrderRemarkLog (AutoID, RetailOrderID, Remark, Operator, LogType, ModifyTime)");
            sb.AppendLine(" SELECT NEWID(), RetailOrderID, @Remark, 'SYSTEM', 1, GETDATE() FROM KS2_RetailOrder WHERE EOrderID = @EOrderID");
            ExecuteSqlTable("UpdateRetailOrderCancelStatus", sb.ToString(), null, "EOrderID", eOrderID, "EOrderGoodsID", eOrderGoodsID,
                "OrderStatusID", orderStatusID.ToString(), "IsLock", isLock ? "1" : "0", "Remark", platformName + "取消订单");
        }

        /// <summary>
        /// 平台订单号是否已下载过
        /// </summary>
        public bool ExistsEOrderID(string eOrderID)
        {
            return ExecuteSqlTable("ExistsEOrderID", "SELECT TOP 1 1 FROM KS2_RetailOrder WHERE EOrderID = @EOrderID", null, "EOrderID", eOrderID).Rows.Count > 0;
        }

        /// <summary>
        /// 本批临时订单中新的订单（EOrderID，SendSuccess 为 0，供回传后标记）
        /// </summary>
        public DataTable GetNotExistsData(string guid, string ksCustomer_ID)
        {
            return ExecuteSqlTable("GetNotExistsData",
                "SELECT DISTINCT A.EOrderID, CONVERT(INT, 0) AS SendSuccess FROM KS2_RetailOrderTemp A WITH(NOLOCK)"
                + " WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.Guids = @Guids AND A.EOrderID > ''"
                + " AND NOT EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.PlatformID = (SELECT CB.PlatformID FROM KS2_Customer CB WHERE CB.KSCustomer_ID = @KSCustomer_ID) AND A.EOrderID = CA.EOrderID)",
                null, "KSCustomer_ID", ksCustomer_ID, "Guids", guid);
        }

        /// <summary>
        /// 订单轨迹回传成功：KS2_OnlineOrderExtension 的 fieldName 列（OnlineOrderExtensionFieldName）置 1；只标记 SendSuccess = 1 的行
        /// </summary>
        public void UpdateUpdateTraceBatchRecordSendStatus(DataTable dtOrder, string fieldName)
        {
            ExecuteSqlTable("UpdateUpdateTraceBatchRecordSendStatus",
                "UPDATE A SET [" + fieldName + "] = 1 FROM KS2_OnlineOrderExtension A INNER JOIN [{0}] B ON A.EOrderID = B.EOrderID WHERE B.SendSuccess = 1",
                dtOrder);
        }

        public void UpdateUpdateTraceBatchRecordSendStatus(string eOrderID, string fieldName)
        {
            ExecuteSqlTable("UpdateUpdateTraceBatchRecordSendStatus",
                "UPDATE KS2_OnlineOrderExtension SET [" + fieldName + "] = 1 WHERE EOrderID = @EOrderID", null, "EOrderID", eOrderID);
        }
    }
}
