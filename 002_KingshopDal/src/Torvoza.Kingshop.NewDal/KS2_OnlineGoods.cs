using System;
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_OnlineGoods
    {
        public DataTable GetWebGoodsNumByBarcode(DataTable dtBarcode, string ksCustomer_ID)
        {
            return new global::Kingshop.Dal.KS2_OnlineGoods().GetWebGoodsNumByBarcode(ksCustomer_ID, dtBarcode);
        }

        public int UpdateGoodsStatusByWebGoodsNum(string webGoodsNum, string ksCustomer_ID, string goodsStatus)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "UPDATE KS2_OnlineGoods SET GoodsStatus = @GoodsStatus WHERE KSCustomer_ID = @KSCustomer_ID AND WebGoodsNum = @WebGoodsNum";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "GoodsStatus", DbType.AnsiString, goodsStatus);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(cmd, "WebGoodsNum", DbType.AnsiString, webGoodsNum);
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OnlineGoods(UpdateGoodsStatusByWebGoodsNum)", ex, sql);
                throw;
            }
        }

        public DataTable CreateOnlineGoodsTB()
        {
            return new global::Kingshop.Dal.KS2_OnlineGoods().GetOnlineGoodsEmpty();
        }

        // The listings of one shop: the shop is the KSCustomer_ID of the rows.
        public bool SaveOnLineGoods(DataTable dtOnlineGoods, bool isRemoveNotExists)
        {
            string ksCustomer_ID = ConvertService.ConvertToString(dtOnlineGoods.Rows[0]["KSCustomer_ID"]);
            return new global::Kingshop.Dal.KS2_OnlineGoods().SaveOnlineGoods(ksCustomer_ID, dtOnlineGoods, isRemoveNotExists);
        }
    }
}
