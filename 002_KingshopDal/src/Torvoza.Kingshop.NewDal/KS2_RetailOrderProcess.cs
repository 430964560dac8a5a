using System;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_RetailOrderProcess
    {
        // Stores a refund (id and status) on the order's goods line of the online sub-order oid.
        public int UpdateRetailOrderGoodsRefundStatus(string retailOrderID, string refundId, string status, string oid)
        {
            return UpdateGoods("UPDATE KS2_RetailOrderGoods SET RefundID = @RefundID, RefundStatus = @Status WHERE RetailOrderID = @RetailOrderID AND EOrderGoodsID = @EOrderGoodsID",
                retailOrderID, refundId, status, oid);
        }

        // Stores the status of a refund on the order's goods lines that carry the refund.
        public int UpdateRetailOrderGoodsRefundStatus(string retailOrderID, string refundId, string status)
        {
            return UpdateGoods("UPDATE KS2_RetailOrderGoods SET RefundStatus = @Status WHERE RetailOrderID = @RetailOrderID AND RefundID = @RefundID",
                retailOrderID, refundId, status, null);
        }

        // Stores the refund status of the online sub-order subOrderId on the order's goods lines.
        public int RefreshRetailOrderGoodsRefundStatus(string retailOrderID, string status, string subOrderId)
        {
            return UpdateGoods("UPDATE KS2_RetailOrderGoods SET RefundStatus = @Status WHERE RetailOrderID = @RetailOrderID AND EOrderGoodsID = @EOrderGoodsID",
                retailOrderID, null, status, subOrderId);
        }

        private static int UpdateGoods(string sql, string retailOrderID, string refundId, string status, string eOrderGoodsID)
        {
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "Status", DbType.AnsiString, status);
                        if (refundId != null)
                        {
                            db.AddInParameter(cmd, "RefundID", DbType.AnsiString, refundId);
                        }
                        if (eOrderGoodsID != null)
                        {
                            db.AddInParameter(cmd, "EOrderGoodsID", DbType.AnsiString, eOrderGoodsID);
                        }
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(UpdateRetailOrderGoodsRefundStatus)", ex, sql);
                throw;
            }
        }

        // Revokes (removes) the open return application renoticeApplyID of the retail order; one that a return
        // notice already stands on is kept. isCheckOnly only checks. The result, as returnMsg, is "撤销成功" or
        // why it failed; returnID is the application's return notice.
        public string RevokeRenoticeApply(string retailOrderID, string renoticeApplyID, string reason, string userNo, bool isCheckOnly,
            ref string returnID, ref string returnMsg, ref bool isExecSucceed)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            isExecSucceed = false;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbTransaction trans = conn.BeginTransaction())
                    {
                        sb.AppendLine("SELECT ISNULL(RenoticeID,'') FROM KS2_RenoticeApply WITH(UPDLOCK)");
                        sb.AppendLine("WHERE RetailOrderID = @RetailOrderID AND RenoticeApplyID = @RenoticeApplyID AND ISNULL(Status,0) = 0");
                        object renoticeID;
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                            db.AddInParameter(cmd, "RenoticeApplyID", DbType.AnsiString, renoticeApplyID);
                            renoticeID = cmd.ExecuteScalar();
                        }
                        if (renoticeID == null || renoticeID == DBNull.Value)
                        {
                            returnMsg = "零售订单【" + retailOrderID + "】的退货申请【" + renoticeApplyID + "】不存在或已处理";
                            return returnMsg;
                        }
                        returnID = renoticeID.ToString().Trim();
                        if (returnID.Length > 0)
                        {
                            returnMsg = "退货申请【" + renoticeApplyID + "】已生成退货单【" + returnID + "】，不能撤销";
                            return returnMsg;
                        }
                        if (!isCheckOnly)
                        {
                            sb.Clear();
                            sb.AppendLine("DELETE FROM KS2_RenoticeApplyGoods WHERE RenoticeApplyID = @RenoticeApplyID");
                            sb.AppendLine("DELETE FROM KS2_RenoticeApply WHERE RenoticeApplyID = @RenoticeApplyID");
                            sb.AppendLine("INSERT INTO LogData(LogTypeID, UserNo, FileName, Source, Module, Action, BillNo, Version)");
                            sb.AppendLine("VALUES(0, @UserNo, 'Kingshop.Dal.dll', 'ObraZo', '退货申请', @Reason, @RenoticeApplyID, @Version)");
                            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                            {
                                cmd.Connection = conn;
                                cmd.Transaction = trans;
                                db.AddInParameter(cmd, "RenoticeApplyID", DbType.AnsiString, renoticeApplyID);
                                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                                db.AddInParameter(cmd, "Reason", DbType.String, reason);
                                db.AddInParameter(cmd, "Version", DbType.AnsiString, Utils.Version);
                                cmd.ExecuteNonQuery();
                            }
                            trans.Commit();
                        }
                    }
                }
                isExecSucceed = true;
                returnMsg = "撤销成功";
                return returnMsg;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(RevokeRenoticeApply)", ex, sb.ToString());
                returnMsg = ex.Message;
                return returnMsg;
            }
        }
    }
}
