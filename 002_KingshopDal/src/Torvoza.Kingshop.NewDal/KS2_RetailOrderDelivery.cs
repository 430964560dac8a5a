using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_RetailOrderDelivery
    {
        // The goods lines of a retail order that belong to the online order EOrderID: for a merged order, the
        // lines taken from its source order with that EOrderID.
        private const string OrderGoodsWhere = " WHERE A.RetailOrderID = @RetailOrderID"
            + " AND (NOT EXISTS(SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID = A.RetailOrderID)"
            + " OR EXISTS(SELECT 1 FROM KS2_RetailOrder CB INNER JOIN KS2_RetailOrderGoods CA ON CA.RetailOrderID = CB.RetailOrderID"
            + " WHERE CB.MergeRetailOrderID = A.RetailOrderID AND CB.EOrderID = @EOrderID AND CA.EOrderGoodsID = B.EOrderGoodsID))";

        // The online sub-order IDs of the order, joined with commas. With isSplit only an order split off another
        // one (SplitRetailOrderID set) gives them; a whole order gives "".
        public string GetEOrderGoodsIDByRetailOrderID(string RetailOrderID, string EOrderID, bool isSplit)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT DISTINCT B.EOrderGoodsID");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(OrderGoodsWhere);
                    sb.AppendLine(" AND ISNULL(B.EOrderGoodsID,'') <> ''");
                    sb.AppendLine(" AND (@IsSplit = 0 OR ISNULL(A.SplitRetailOrderID,'') <> '')");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        db.AddInParameter(cmd, "IsSplit", DbType.Boolean, isSplit);
                        List<string> ids = new List<string>();
                        foreach (DataRow dr in db.ExecuteDataSet(cmd).Tables[0].Rows)
                        {
                            ids.Add(ConvertService.ConvertToString(dr["EOrderGoodsID"]).Trim());
                        }
                        return string.Join(",", ids);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetEOrderGoodsIDByRetailOrderID)", ex, sb.ToString());
                throw;
            }
        }

        // The shipping place of the order: the Qimen store code of its warehouse (QmStoreCode) and its store (ShopID).
        public DataSet GetDeliveryFeature(string retailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT ISNULL(W.QmStoreCode,'') QmStoreCode, ISNULL(A.Customer_ID,'') ShopID");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                    sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetDeliveryFeature)", ex, sb.ToString());
                throw;
            }
        }

        public int InsertOrderStatusUploadLog(string eOrderID, bool isSucceed, string request, string response)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "INSERT INTO KS2_OrderStatusUploadLog(EOrderID, IsSucceed, Request, Response, CreatedTime) VALUES(@EOrderID, @IsSucceed, @Request, @Response, GETDATE())";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                        db.AddInParameter(cmd, "IsSucceed", DbType.Boolean, isSucceed);
                        db.AddInParameter(cmd, "Request", DbType.String, request);
                        db.AddInParameter(cmd, "Response", DbType.String, response);
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(InsertOrderStatusUploadLog)", ex, sql);
                throw;
            }
        }

        // EOrderGoodsID, BarCode and Quantity of the order's lines of the online order EOrderID.
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string RetailOrderID, string EOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT B.EOrderGoodsID, B.BarCode, B.Quantity");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(OrderGoodsWhere);
                    sb.AppendLine(" AND ISNULL(B.EOrderGoodsID,'') <> ''");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetGoodsByRetailOrderIDAndEOrderID)", ex, sb.ToString());
                throw;
            }
        }

        // The number of other retail orders that ship the same online order (orders merged into this one aside):
        // above 0 the order is one of several parcels.
        public int GetIsNotDeliverySplitRetailOrderByRetailOrderID(string RetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT COUNT(1)");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON B.EOrderID = A.EOrderID AND B.RetailOrderID <> A.RetailOrderID");
                    sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(B.MergeRetailOrderID,'') <> A.RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        return ConvertService.ConvertToInt(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetIsNotDeliverySplitRetailOrderByRetailOrderID)", ex, sb.ToString());
                throw;
            }
        }

        // WarehouseCode and MergedSn of the JITX order, and the online orders merged into it (MergedEOrderID, comma list).
        public DataTable GetJITXDeliveryInfo(string strRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT ISNULL(A.WarehouseCode,'') WarehouseCode, ISNULL(A.MergedSn,'') MergedSn");
                    sb.AppendLine("     , ISNULL(STUFF((SELECT ',' + CA.EOrderID FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID = A.RetailOrderID FOR XML PATH('')),1,1,''),'') MergedEOrderID");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetJITXDeliveryInfo)", ex, sb.ToString());
                throw;
            }
        }

        // The order's goods, BarCode and Quantity, one row a barcode.
        public DataSet GetDeliveryGoods(string strRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT BarCode, SUM(Quantity) Quantity FROM KS2_RetailOrderGoods WHERE RetailOrderID = @RetailOrderID GROUP BY BarCode";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, strRetailOrderID);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetDeliveryGoods)", ex, sql);
                throw;
            }
        }

        // The lines of the online order EOrderID to report as shipped: refunded lines are left out, and with
        // IsAutoRemoveUnqualified also the lines whose refund is still open.
        public DataSet GetCentralDeliveryGoodsInfoByRetailOrderID(string RetailOrderID, string EOrderID, bool IsAutoRemoveUnqualified)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT B.EOrderGoodsID, B.BarCode, B.WebBarcodeNum, B.Quantity, ISNULL(B.IsGiftGoods,0) IsGiftGoods, A.LogisticsID");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(OrderGoodsWhere);
                    sb.AppendLine(" AND ISNULL(B.RefundStatus,'') <> 'SUCCESS'");
                    sb.AppendLine(" AND (@IsAutoRemoveUnqualified = 0 OR ISNULL(B.RefundStatus,'') IN ('', 'CLOSED', 'SELLER_REFUSE_BUYER'))");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        db.AddInParameter(cmd, "IsAutoRemoveUnqualified", DbType.Boolean, IsAutoRemoveUnqualified);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetCentralDeliveryGoodsInfoByRetailOrderID)", ex, sb.ToString());
                throw;
            }
        }

        // The carriers (their code on platformID) and waybills of the retail orders of the online order eorderID;
        // isIncludeCurrent takes retailOrderID's own in.
        public DataTable GetDeliveryInfoByOrderID(string retailOrderID, string eorderID, int platformID, bool isIncludeCurrent)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT ISNULL(C.PlatformCode,'') LogisticsID, A.ExpressNo");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("LEFT JOIN KS2_LogisticsAdd C ON C.LogisticsID = A.LogisticsID AND C.PlatformID = @PlatformID");
                    sb.AppendLine("WHERE A.EOrderID = @EOrderID AND ISNULL(A.ExpressNo,'') <> ''");
                    sb.AppendLine(" AND (@IsIncludeCurrent = 1 OR A.RetailOrderID <> @RetailOrderID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eorderID);
                        db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID);
                        db.AddInParameter(cmd, "IsIncludeCurrent", DbType.Boolean, isIncludeCurrent);
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(GetDeliveryInfoByOrderID)", ex, sb.ToString());
                throw;
            }
        }

        // Stores the operator status mapped from the platform's after-sale status, where it differs.
        public int UpdataOperatorStatusDiff(string retailOrderID, int operatorStatusID)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "UPDATE KS2_RetailOrder SET OperatorStatusID = @OperatorStatusID WHERE RetailOrderID = @RetailOrderID AND ISNULL(OperatorStatusID,-1) <> @OperatorStatusID";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "OperatorStatusID", DbType.Int32, operatorStatusID);
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderDelivery(UpdataOperatorStatusDiff)", ex, sql);
                throw;
            }
        }
    }
}
