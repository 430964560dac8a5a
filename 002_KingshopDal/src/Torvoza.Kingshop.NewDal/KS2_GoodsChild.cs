using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_GoodsChild
    {
        // The child lines of a combination product (ERPPra.dbo.Base_GoodsChild), with the child's goods name.
        public DataTable GetGoodsChild(string mainBarCode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("SELECT A.ChildBarCode, A.ChildQuantity, A.PriceRate, C.Goods_Name AS ChildGoodsName");
                    sb.AppendLine("FROM ERPPra.dbo.Base_GoodsChild A");
                    sb.AppendLine("LEFT JOIN BarCode B ON A.ChildBarCode = B.BarCode");
                    sb.AppendLine("LEFT JOIN Goods C ON B.Goods_No = C.Goods_No");
                    sb.AppendLine("WHERE A.MainBarCode = @MainBarCode");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "MainBarCode", DbType.AnsiString, mainBarCode);
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_GoodsChild(GetGoodsChild)", ex, sb.ToString());
                throw;
            }
        }

        public List<string> GetMainBarCodeList()
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT DISTINCT MainBarCode FROM ERPPra.dbo.Base_GoodsChild";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        List<string> list = new List<string>();
                        foreach (DataRow dr in db.ExecuteDataSet(cmd).Tables[0].Rows)
                        {
                            list.Add(ConvertService.ConvertToString(dr["MainBarCode"]).TrimEnd());
                        }
                        return list;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_GoodsChild(GetMainBarCodeList)", ex, sql);
                throw;
            }
        }

        // True when every row of dtGoodsChild (ChildBarCode, ChildQuantity, PriceRate) stands in Base_GoodsChild
        // and the price rates of each main barcode add up to 100%.
        public bool IsGoodsChildValid(DataTable dtGoodsChild)
        {
            decimal rateSum = 0;
            foreach (DataRow dr in dtGoodsChild.Rows)
            {
                rateSum += ConvertService.ConvertToDecimal(dr["PriceRate"]) * ConvertService.ConvertToInt(dr["ChildQuantity"]);
            }
            if (rateSum != 1M)
            {
                return false;
            }
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DataTable dt = new DataTable();
                dt.Columns.Add("ChildBarCode", typeof(string));
                dt.Columns.Add("ChildQuantity", typeof(int));
                dt.Columns.Add("PriceRate", typeof(decimal));
                foreach (DataRow dr in dtGoodsChild.Rows)
                {
                    dt.Rows.Add(ConvertService.ConvertToString(dr["ChildBarCode"]), ConvertService.ConvertToInt(dr["ChildQuantity"]), ConvertService.ConvertToDecimal(dr["PriceRate"]));
                }
                string tbChild = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                sb.AppendLine("SELECT COUNT(1) FROM [" + tbChild + "] A");
                sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM ERPPra.dbo.Base_GoodsChild B");
                sb.AppendLine("                 WHERE B.ChildBarCode = A.ChildBarCode AND B.ChildQuantity = A.ChildQuantity AND B.PriceRate = A.PriceRate)");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar()) == 0;
                }
            }
        }
    }
}
