/*
 * Tracks four progress flags per retail order in KS2_QimenFullLink: ErpTransfer, ErpCheck,
 * CpNotify and CpOut. GetFullLinkData returns a customer's recent orders that still have at least
 * one flag unset, plus an empty table shaped like KS2_QimenFullLink. Save takes a DataTable of
 * flag rows and copies it into a table on the open connection. It then inserts rows for untracked
 * orders and raises flags on existing rows only where the incoming value is 1.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using SDKEntity = Kingshop.Entity;

namespace Kingshop.Dal
{
    public class KS2_QimenFullLink
    {
        public DataSet GetFullLinkData(string ksCutomerID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region SQL
                    sb.Length = 0;
                    // IsSorting and IsDelivery come from the LEFT JOINs below: each is 1 when a
                    // Sorting or Delivery row exists for the order, and 0 otherwise.
                    sb.AppendLine("SELECT A.RetailOrderID,A.OperatorStatusID,CASE WHEN C.SortingID IS NULL THEN 0 ELSE 1 END IsSorting");
                    sb.AppendLine(",CASE WHEN D.DeliveryID IS NULL THEN 0 ELSE 1 END IsDelivery");
                    sb.AppendLine(",dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID");
                    sb.AppendLine(",B.ErpTransfer,B.ErpCheck,B.CpNotify,B.CpOut");
                    // WITH(NOLOCK) reads these tables without waiting on other sessions' locks, so
                    // rows from uncommitted changes can appear.
                    sb.AppendLine("FROM KS2_RetailOrder A WITH(NOLOCK)");
                    sb.AppendLine("LEFT JOIN KS2_QimenFullLink B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("LEFT JOIN Sorting C WITH(NOLOCK) ON A.RetailOrderID = C.RetailOrderID");
                    sb.AppendLine("LEFT JOIN Delivery D WITH(NOLOCK) ON A.RetailOrderID = D.RetailOrderID");
                    // Style 23 formats the cutoff as yyyy-mm-dd and drops the time of day. Run at
                    // 15:00 on day D, the cutoff is midnight at the start of D-14, and both the
                    // download time and the order date must be later than that.
                    sb.AppendLine("WHERE A.DownloadTime > CONVERT(VARCHAR(32),DATEADD(DAY,-14,GetDate()),23)");
                    sb.AppendLine("AND A.RetailOrderDate > CONVERT(VARCHAR(32),DATEADD(DAY,-14,GetDate()),23)");
                    // Split and merged orders are left out, with NULL counted as neither split nor
                    // merged. The platform and order-status filters that follow use fixed codes.
                    sb.AppendLine("AND ISNULL(A.IsSplit,0) = 0");
                    sb.AppendLine("AND ISNULL(A.IsMerge,0) = 0");
                    sb.AppendLine("AND A.PlatformID = 1");
                    sb.AppendLine("AND A.OrderStatusID <> 9");
                    sb.AppendLine("AND A.KSCustomer_ID = @KSCustomer_ID");
                    // Keeps only orders where at least one flag is not yet 1. An order with no
                    // tracking row has all four flags NULL, which counts as 0, so it is included
                    // whenever the other filters pass.
                    sb.AppendLine("AND (ISNULL(B.ErpTransfer,0) = 0 OR ISNULL(B.ErpCheck,0) = 0 OR ISNULL(B.CpNotify,0) = 0 OR ISNULL(B.CpOut,0) = 0)");
                    // This second statement returns no rows, only the column layout of
                    // KS2_QimenFullLink, so the DataSet carries an empty table with that table's
                    // columns.
                    sb.AppendLine("SELECT TOP 0 * FROM KS2_QimenFullLink");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCutomerID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        // Renaming assumes the batch produced two result sets; callers then look
                        // the tables up by these names.
                        ds.Tables[0].TableName = "KS2_QimenFullLinkData";
                        ds.Tables[1].TableName = "KS2_QimenFullLink";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_QimenFullLink(GetFullLinkData)", ex, sb.ToString());

                throw ex;
            }
        }


        public void Save(DataTable dt)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    // The incoming rows are copied into a table whose name is returned. Every
                    // statement below runs on this same open conn and reads that table by name.
                    string TempTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);

                    #region SQL
                    sb.Length = 0;
                    // Orders with no tracking row yet are inserted with all four flags exactly as
                    // given. Orders that already have a row are left to the updates below.
                    sb.AppendLine("INSERT KS2_QimenFullLink(RetailOrderID,ErpTransfer,ErpCheck,CpNotify,CpOut,UpdateTime)");
                    sb.AppendLine("SELECT RetailOrderID,ErpTransfer,ErpCheck,CpNotify,CpOut,GETDATE() ");
                    sb.AppendLine("  FROM [" + TempTableName + "] A");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM KS2_QimenFullLink CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    #region SQL
                    sb.Length = 0;
                    // ErpTransfer is only ever raised: it is copied only when the incoming value
                    // is 1, so an incoming 0 or NULL never clears a stored 1.
                    sb.AppendLine("UPDATE KS2_QimenFullLink SET ErpTransfer = B.ErpTransfer,UpdateTime = GETDATE()");
                    sb.AppendLine("  FROM KS2_QimenFullLink A");
                    sb.AppendLine("INNER JOIN [" + TempTableName + "] B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.ErpTransfer,0) = 1");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    #region SQL
                    sb.Length = 0;
                    // ErpCheck and CpNotify change together, and only when both incoming values
                    // are 1. For example, incoming ErpCheck 1 with CpNotify 0 leaves both stored
                    // values untouched.
                    sb.AppendLine("UPDATE KS2_QimenFullLink SET ErpCheck = B.ErpCheck,CpNotify = B.CpNotify,UpdateTime = GETDATE()");
                    sb.AppendLine("  FROM KS2_QimenFullLink A");
                    sb.AppendLine("INNER JOIN [" + TempTableName + "] B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.ErpCheck,0) = 1 AND ISNULL(B.CpNotify,0) = 1");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    #region SQL
                    sb.Length = 0;
                    // CpOut follows the same raise-only rule as ErpTransfer. Rows inserted by the
                    // first statement also pass through these updates, which rewrite the same
                    // values and refresh UpdateTime.
                    sb.AppendLine("UPDATE KS2_QimenFullLink SET CpOut = B.CpOut,UpdateTime = GETDATE()");
                    sb.AppendLine("  FROM KS2_QimenFullLink A");
                    sb.AppendLine("INNER JOIN [" + TempTableName + "] B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine("WHERE ISNULL(B.CpOut,0) = 1");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_QimenFullLink(Save)", ex, sb.ToString());
                throw ex;
            }
        }

    }
}
