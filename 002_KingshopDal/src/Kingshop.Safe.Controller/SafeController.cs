using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Safe.Controller
{
    // Receiver data that the platforms hand out encrypted. Only the Taobao side is encrypted and decrypted here,
    // through the company's RDS service (Kingshop.Safe.Api.TaoBao). The other platforms' cipher formats, index rules
    // and decrypt services are not in this project: their controllers are plain stand-ins that let the jobs run (data
    // counts as not encrypted, no search index, encrypting leaves the rows as they are), and a decrypt of such orders
    // leaves their receiver data as stored, which is logged (or thrown with isThrowException).
    public class SafeController
    {
        private static readonly string[] ReceiverColumns = { "ReceiverName", "ReceiverAddress", "ReceiverMobile", "ReceiverPhone" };

        public static void DecryptDataTableReceiverInfo(DataTable dt)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DecryptDataTableReceiverInfo(dt, false, db, conn, null);
            }
        }

        public static void DecryptDataTableReceiverInfo(DataTable dt, Database db, DbConnection conn, DbTransaction trans)
        {
            DecryptDataTableReceiverInfo(dt, false, db, conn, trans);
        }

        // JD orders keep the JD cipher text in the receiver columns themselves; JD's key service is not to be had.
        public static void DecryptDataTableReceiverInfo(DataTable dt, bool isThrowException, Database db, DbConnection conn, DbTransaction trans)
        {
            List<string> ids = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                if (ReceiverColumns.Any(c => dt.Columns.Contains(c) && Jd.ACES.TDEClient.isEncryptData(ConvertService.ConvertToString(dr[c]))))
                {
                    ids.Add(dt.Columns.Contains("RetailOrderID") ? ConvertService.ConvertToString(dr["RetailOrderID"]) : "");
                }
            }
            NotDecrypted("京东", ids, isThrowException);
        }

        // The orders of dt (column RetailOrderID) on platformID whose receiver is stored encrypted: RetailOrderID,
        // the shop's SessionKey and the cipher texts (ReceiverNameEncrypt ...).
        internal static DataTable GetEncryptedOrders(DataTable dt, int platformID, Database db, DbConnection conn, DbTransaction trans)
        {
            DataTable dtID = new DataTable();
            dtID.Columns.Add("RetailOrderID", typeof(string));
            if (dt.Columns.Contains("RetailOrderID"))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    dtID.Rows.Add(ConvertService.ConvertToString(dr["RetailOrderID"]));
                }
            }
            if (dtID.Rows.Count == 0)
            {
                return dtID;
            }
            string tbID = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtID);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT A.RetailOrderID, C.SessionKey, A.ReceiverNameEncrypt, A.ReceiverAddressEncrypt, A.ReceiverMobileEncrypt, A.ReceiverPhoneEncrypt");
            sb.AppendLine("FROM KS2_RetailOrder A");
            sb.AppendLine("INNER JOIN KS2_Customer C ON A.KSCustomer_ID = C.KSCustomer_ID");
            sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbID + "] B WHERE B.RetailOrderID = A.RetailOrderID)");
            sb.AppendLine("  AND C.PlatformID = @PlatformID");
            sb.AppendLine("  AND (ISNULL(A.ReceiverNameEncrypt,'') <> '' OR ISNULL(A.ReceiverAddressEncrypt,'') <> ''");
            sb.AppendLine("       OR ISNULL(A.ReceiverMobileEncrypt,'') <> '' OR ISNULL(A.ReceiverPhoneEncrypt,'') <> '')");
            sb.AppendLine("DROP TABLE [" + tbID + "]");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID);
                return db.ExecuteDataSet(cmd, trans).Tables[0];
            }
        }

        internal static void NotDecrypted(string platform, List<string> retailOrderIDs, bool isThrowException)
        {
            if (retailOrderIDs.Count == 0)
            {
                return;
            }
            string msg = platform + "订单的收货信息是加密的，本程序没有" + platform + "的解密服务，未解密：" + string.Join(",", retailOrderIDs);
            if (isThrowException)
            {
                throw new NotSupportedException(msg);
            }
            Log.SaveLog("SafeController(DecryptDataTableReceiverInfo)", msg);
        }

        internal static void NotDecrypted(string platform, DataTable encryptedOrders, bool isThrowException)
        {
            NotDecrypted(platform, encryptedOrders.Rows.Cast<DataRow>().Select(r => ConvertService.ConvertToString(r["RetailOrderID"])).ToList(), isThrowException);
        }
    }
}
