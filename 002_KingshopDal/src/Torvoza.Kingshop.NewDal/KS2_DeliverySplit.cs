using System;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_DeliverySplit
    {
        // Tables "KS2_OrderGoods" (the order's goods lines: EOrderGoodsID, BarCode, Num) and "KS2_DeliverySplit"
        // (the online sub-orders of EOrderID with their shipped quantity DeliveryNum).
        public DataSet GetDeliverySplit(string RetailOrderID, string EOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT B.EOrderGoodsID, B.BarCode, B.Quantity AS Num");
                    sb.AppendLine("FROM KS2_RetailOrder A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(B.EOrderGoodsID,'') <> ''");
                    sb.AppendLine("SELECT A.EOrderGoodsID, A.EOrderId, A.Outer_Sku_Id, A.Refund_Status, A.Num, ISNULL(A.DeliveryNum,0) DeliveryNum");
                    sb.AppendLine("FROM KS2_DeliverySplit A");
                    sb.AppendLine("WHERE A.EOrderId = @EOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_OrderGoods";
                        ds.Tables[1].TableName = "KS2_DeliverySplit";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_DeliverySplit(GetDeliverySplit)", ex, sb.ToString());
                throw;
            }
        }

        // Adds the shipped quantities of dtDeliveryNum (EOrderGoodsID, DeliveryNum) to the sub-orders.
        public void UpdateDeliveryNum(DataTable dtDeliveryNum)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbDeliveryNum = DatabaseService.DataTableToSqlTmpTable(db, conn, dtDeliveryNum);
                    sb.AppendLine("UPDATE A SET A.DeliveryNum = ISNULL(A.DeliveryNum,0) + B.DeliveryNum, A.UpdateTime = GETDATE()");
                    sb.AppendLine("FROM KS2_DeliverySplit A");
                    sb.AppendLine("INNER JOIN [" + tbDeliveryNum + "] B ON A.EOrderGoodsID = B.EOrderGoodsID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_DeliverySplit(UpdateDeliveryNum)", ex, sb.ToString());
                throw;
            }
        }

        // Records the sub-orders just shipped (EOrderGoodsID, EOrderId, and Num when the table has it): a known
        // sub-order gets Num added to DeliveryNum, a new one is inserted as shipped. Without Num the whole
        // sub-order counts as shipped (a new row keeps Num 0, which ExcludeHasDeliveryEOrderGoodsID reads so).
        public void SaveDeliverySplitYouZan(DataTable dtDeliverySplit)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbSplit = DatabaseService.DataTableToSqlTmpTable(db, conn, dtDeliverySplit);
                    bool hasNum = dtDeliverySplit.Columns.Contains("Num");
                    string num = hasNum ? "ISNULL(B.Num,0)" : "0";
                    sb.AppendLine("UPDATE A SET A.DeliveryNum = " + (hasNum ? "ISNULL(A.DeliveryNum,0) + " + num : "A.Num") + ", A.UpdateTime = GETDATE()");
                    sb.AppendLine("FROM KS2_DeliverySplit A");
                    sb.AppendLine("INNER JOIN [" + tbSplit + "] B ON A.EOrderGoodsID = B.EOrderGoodsID AND A.EOrderId = B.EOrderId");
                    sb.AppendLine("INSERT INTO KS2_DeliverySplit(EOrderGoodsID, EOrderId, Outer_Sku_Id, Refund_Status, Num, DeliveryNum, UpdateTime)");
                    sb.AppendLine("SELECT B.EOrderGoodsID, B.EOrderId, '', '', " + num + ", " + num + ", GETDATE()");
                    sb.AppendLine("FROM [" + tbSplit + "] B");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM KS2_DeliverySplit A WHERE A.EOrderGoodsID = B.EOrderGoodsID AND A.EOrderId = B.EOrderId)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_DeliverySplit(SaveDeliverySplitYouZan)", ex, sb.ToString());
                throw;
            }
        }

        // Takes off dt (EOrderGoodsID, Quantity) what KS2_DeliverySplit records as shipped for EOrderID (all of a
        // sub-order recorded with Num 0); lines left with nothing to ship are dropped.
        public DataTable ExcludeHasDeliveryEOrderGoodsID(DataTable dt, string EOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                DataTable dtSplit;
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT EOrderGoodsID, ISNULL(Num,0) Num, ISNULL(DeliveryNum,0) DeliveryNum FROM KS2_DeliverySplit WHERE EOrderId = @EOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        dtSplit = db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
                DataTable result = dt.Copy();
                foreach (DataRow drSplit in dtSplit.Rows)
                {
                    int shipped = ConvertService.ConvertToInt(drSplit["Num"]) == 0 ? int.MaxValue : ConvertService.ConvertToInt(drSplit["DeliveryNum"]);
                    foreach (DataRow dr in result.Select("EOrderGoodsID='" + ConvertService.ConvertToString(drSplit["EOrderGoodsID"]).Replace("'", "''") + "'"))
                    {
                        int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                        int taken = Math.Min(quantity, shipped);
                        shipped -= taken;
                        if (taken == quantity)
                        {
                            dr.Delete();
                        }
                        else
                        {
                            dr["Quantity"] = quantity - taken;
                        }
                    }
                }
                result.AcceptChanges();
                return result;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_DeliverySplit(ExcludeHasDeliveryEOrderGoodsID)", ex, sb.ToString());
                throw;
            }
        }
    }
}
