/*
 * Creates a new table holding the stock locations of every customer that has 'KS2_OpenYouZanChain'
 * or 'KS2_OpenYikeMultipleStores' set to '1', indexes it by KSCustomer_ID, and returns the table's
 * name. Each row comes from a chain shop, through its linked chain warehouse, to that warehouse's
 * stock config rows. The caller's StringBuilder is cleared and reused, and both the SELECT INTO
 * and the index creation run on the caller's connection.
 */
using System;
using System.Data;
using System.Text;
using Kingshop.Entity;
using DatabaseExtend;
using System.Data.SqlClient;

namespace Kingshop.Dal
{
    public partial class KS2_StockSync
    {
        public static string GetStockIDAndKSIDForChain(Database db, System.Data.Common.DbConnection conn, StringBuilder sb, string tbKSCustomer_ID, string KSCustomer_ID)
        {
            // Both flags are true when their argument is blank. A customer ID takes precedence
            // over the table name, and when both are blank the filter becomes AND 1=2, so an empty
            // table with the same columns is still created and returned.
            bool isExistsKSCustomerID = string.IsNullOrWhiteSpace(KSCustomer_ID);
            bool isExistsTbKSCustomerID = string.IsNullOrWhiteSpace(tbKSCustomer_ID);
            string tbStockIDAndKSID = DatabaseService.NewTempTableName();

            sb.Clear();
            sb.AppendLine("SELECT A.KSCustomer_ID,A.[Type],A.StockID,A.StoreID ");
            sb.AppendLine(" INTO [" + tbStockIDAndKSID + "]");

            sb.AppendLine(" FROM  (");
            // This branch goes from shop config (UnitType 3) to the chain shop, then to the chain
            // warehouse link, and back to that warehouse's config rows with UnitType 1. The branch
            // after UNION is identical but selects UnitType 2.
            sb.AppendLine("SELECT A.KSCustomer_ID, D.UnitType AS [Type], D.ID AS StockID, A.MainID AS StoreID, D.IsPriorityDelivery");
            sb.AppendLine("  FROM KS2_WarehouseShopConfig A");
            sb.AppendLine("  INNER JOIN KS2_RetailChainShop B ON A.MainID = B.ShopNo AND A.KSCustomer_ID = B.KSCustomer_ID AND A.UnitType = 3");
            sb.AppendLine("  INNER JOIN KS2_RetailChainWarehouse C ON A.ID = C.WarehouseID AND B.KSCustomer_ID = C.KSCustomer_ID");
            sb.AppendLine("  INNER JOIN KS2_WarehouseShopConfig D ON C.WarehouseID = D.MainID AND C.KSCustomer_ID = D.KSCustomer_ID ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("     AND D.UnitType = 1");
            sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_Options CA");
            sb.AppendLine("\t\t\t\t\t\t WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("\t\t\t\t\t\t AND CA.[Key] IN ('KS2_OpenYouZanChain', 'KS2_OpenYikeMultipleStores')");
            sb.AppendLine("\t\t\t\t\t\t AND CA.[Data] = '1')  ");
            if (!isExistsKSCustomerID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!isExistsTbKSCustomerID)
            {
                // Doubling ']' keeps the caller-supplied table name inside the bracketed
                // identifier.
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID.Replace("]", "]]") + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            // UNION, unlike UNION ALL, drops rows that repeat across all five selected columns.
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT A.KSCustomer_ID, D.UnitType AS [Type], D.ID AS StockID, A.MainID AS StoreID, D.IsPriorityDelivery");
            sb.AppendLine("  FROM KS2_WarehouseShopConfig A");
            sb.AppendLine("  INNER JOIN KS2_RetailChainShop B ON A.MainID = B.ShopNo AND A.KSCustomer_ID = B.KSCustomer_ID AND A.UnitType = 3");
            sb.AppendLine("  INNER JOIN KS2_RetailChainWarehouse C ON A.ID = C.WarehouseID AND B.KSCustomer_ID = C.KSCustomer_ID");
            sb.AppendLine("  INNER JOIN KS2_WarehouseShopConfig D ON C.WarehouseID = D.MainID AND C.KSCustomer_ID = D.KSCustomer_ID ");
            sb.AppendLine("  WHERE 1=1 ");
            sb.AppendLine("     AND D.UnitType = 2");
            sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_Options CA");
            sb.AppendLine("\t\t\t\t\t\t WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
            sb.AppendLine("\t\t\t\t\t\t AND CA.[Key] IN ('KS2_OpenYouZanChain', 'KS2_OpenYikeMultipleStores')");
            sb.AppendLine("\t\t\t\t\t\t AND CA.[Data] = '1')  ");
            if (!isExistsKSCustomerID)
            {
                sb.AppendLine("AND A.KSCustomer_ID=@KSCustomer_ID");
            }
            else if (!isExistsTbKSCustomerID)
            {
                sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tbKSCustomer_ID.Replace("]", "]]") + "] CA WHERE A.KSCustomer_ID=CA.KSCustomer_ID)");
            }
            else
            {
                sb.AppendLine("AND 1=2");
            }
            sb.AppendLine("       ) A ORDER BY A.IsPriorityDelivery DESC");

            using (var cmdKSCustomer = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdKSCustomer.Connection = conn;

                // The parameter is added in every case, even when the text has no @KSCustomer_ID
                // because the table or 1=2 filter was chosen.
                db.AddInParameter(cmdKSCustomer, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);

                // SELECT INTO creates and fills the table without returning rows, so
                // ExecuteNonQuery is enough.
                cmdKSCustomer.ExecuteNonQuery();
            }
            //建立索引
            Tool.CreateClusteredIndex(db, conn, sb, tbStockIDAndKSID, "KSCustomer_ID");

            return tbStockIDAndKSID;
        }
    }
}
