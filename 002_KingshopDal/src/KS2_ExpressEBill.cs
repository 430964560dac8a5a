/*
 * Reads express e-bill (waybill) data for retail orders. SelectExpressInfoByOrderID copies a
 * caller's table of order IDs into a temporary table and joins it to orders, e-bills and logistics
 * settings. CancelByOrderID returns waybill and print details for a single order. Both choose the
 * carrier code from the KS2_LogisticsEExpressAdd row that matches the order's EExpressType and
 * fall back to the KS2_Logistics code. Both log the SQL text on failure and rethrow.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Dal
{
	/// <summary>
	/// 数据访问类:KS2_ExpressEBill
	/// </summary>
	public class KS2_ExpressEBill
	{
        /// <summary>
        /// orderTable must contain a RetailOrderID column, because the join reads K.RetailOrderID.
        /// The method returns the first table of the result set.
        /// </summary>
        public DataTable SelectExpressInfoByOrderID(DataTable orderTable)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The temporary table belongs to this connection, so the query must run on the
                    // same conn, which is why cmd.Connection is set below.
                    string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, orderTable);
                    strSql.Length = 0;
                    // DISTINCT collapses repeated rows, for example when orderTable lists the same
                    // order twice. E.KSCustomer_ID is NULL for orders that have no e-bill row yet.
                    strSql.AppendLine("SELECT DISTINCT A.RetailOrderID, A.KSCustomer_ID AS OrderKSCustomer_ID, E.KSCustomer_ID, A.PlatformID, A.LogisticsID");
                    // A code from the type-specific logistics row wins; B.JDCpCode is used only
                    // when no CE row matched.
                    strSql.AppendLine(",ISNULL(CE.CpCode,B.JDCpCode) JDCpCode");
                    strSql.AppendLine("FROM KS2_RetailOrder A WITH(NOLOCK) ");
                    strSql.AppendLine("INNER JOIN " + tempTable + " K ON A.RetailOrderID = K.RetailOrderID ");
                    strSql.AppendLine("LEFT JOIN KS2_ExpressEBill E ON A.RetailOrderID = E.RetailOrderID");
                    strSql.AppendLine("LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    // A NULL or 0 EExpressType is treated as type 1, so an order with NULL matches
                    // the CE row of type 1, while an order with type 3 matches type 3.
                    strSql.AppendLine("LEFT JOIN KS2_LogisticsEExpressAdd CE ON B.LogisticsID = CE.LogisticsID AND CE.EExpressType=CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END");
                    
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        var ds = db.ExecuteDataSet(cmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_ExpressEBill(SelectExpressInfoByOrderID)", ex, strSql.ToString());
                throw ex;
            }
        }

        #region 根据RetailOrderID单号，获取快递面单
		/// <summary>
        /// 根据RetailOrderID单号，获取快递面单
		/// </summary>
        public DataTable CancelByOrderID(string RetailOrderID)
		{
            Database db = DatabaseService.NewDatabase();
            var strSql = new StringBuilder();
			try
			{
                 using (var conn = db.CreateConnection())
                 {
                     conn.Open();
                     strSql.Length = 0;
                     // ExpressNo comes from WaybillCode. ApplyKSCustomer_ID and ExpressEBillCpCode
                     // come from the e-bill row, apart from the order's own customer and resolved
                     // code.
                     strSql.AppendLine("SELECT A.RetailOrderID,A.EOrderID,A.KSCustomer_id,Isnull(CE.CpCode,C.CpCode) CpCode,B.WaybillCode ExpressNo,B.KSCustomer_ID ApplyKSCustomer_ID,B.PrintData PrintData,B.CpCode ExpressEBillCpCode, B.ShippingBranchCode, B.PrintConfig");
                     
                     // RealUserId falls back to an empty string when the order's customer has no
                     // KS2_Customer row.
                     strSql.AppendLine(",ISNULL(D.RealUserId,'') RealUserId");
                     
                     strSql.AppendLine(", A.Warehouse_No, A.Customer_id");
                     strSql.AppendLine(" FROM KS2_RetailOrder A");
                     // The INNER JOIN means an order without an e-bill row yields an empty table.
                     strSql.AppendLine(" INNER JOIN KS2_ExpressEBill B ON A.RetailOrderID = B.RetailOrderID");
                     strSql.AppendLine(" LEFT JOIN KS2_Logistics C ON C.LogisticsID = A.LogisticsID");
                     strSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON C.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=CE.EExpressType");
                     
                     strSql.AppendLine(" LEFT JOIN KS2_Customer D ON D.KSCustomer_ID = A.KSCustomer_ID");
                     // E-bills whose Feature is 'JD' or 'SFAPI' are excluded; a NULL Feature
                     // becomes '' and is kept.
                     strSql.AppendLine("WHERE A.RetailOrderID=@RetailOrderID AND ISNULL(B.Feature,'') <> 'JD' AND ISNULL(B.Feature,'') <> 'SFAPI'");
                     using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                     {
                         db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);

                         cmd.Connection = conn;
                         var ds = db.ExecuteDataSet(cmd);
                         return ds.Tables[0];
                     }
                 }
			}
			catch (Exception ex)
			{
                Log.SaveLog("KS2_ExpressEBill(CancelByOrderID)", ex, strSql.ToString());
				throw ex;
			}
		}
        #endregion
	}
}
