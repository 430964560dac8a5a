/*
 * Turns the goods returned from a retail order into return records, all written through a
 * connection and transaction that the caller passes in. BuildRenotice writes a posted return
 * notice: header, goods lines, per-size detail and quantity totals. It then queues a task, records
 * the return or exchange rows, copies invoice-return flags back to the order lines and hands back
 * the new notice ID. AutoReturnCustomerToWareHouse takes a notice ID and writes a posted check and
 * a posted dealer return, both with negated size quantities. The check goes into one of two table
 * families, chosen by IsSelf from the customer's Mathod. SaveReturnReason stores a reason text
 * once, on its own connection. Size columns are S1..Sn, with n taken from Tool.GetSizeCount, and
 * scratch tables get names from NewTempTableName.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Kingshop.Entity;
using Kingshop.Tool;
using System;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Dal
{
    ///<summary>
    /// 零售订单表
    ///</summary>
    public partial class KS2_RetailOrderProcess 
    {
        /// <summary>
        /// 判断是否自营的批发商
        /// </summary>
        /// <param name="customer_ID"></param>
        /// <returns></returns>
        public static bool IsSelf(string customer_ID)
        {
            // Counts Customer rows with this ID whose Mathod is one of the two listed values, so
            // an unknown customer gives 0 and the method returns false.
            string sql = "SELECT COUNT(*) FROM Customer WHERE Customer_ID = @Customer_ID AND Mathod IN ('自营','专柜')";
            // This opens a fresh Database and runs without any connection or transaction passed
            // in, so when it is called from inside a transaction it does not run in that
            // transaction.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) >= 1;
        }

        /// <summary>
        /// 自动创建退货信息, 这里只考虑正常的回来, 没有卖出的码数回来了
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="sizeRowTable">sizeRow记录表</param>
        /// <param name="retailOrderID">零售单ID</param>
        /// <param name="renoticeID">退货通知单ID</param>
        /// <param name="warehouse_No">仓库编号</param>
        /// <param name="customer_ID">客户编号</param>
        /// <param name="userNo">系统用户编号</param>
        private void AutoReturnCustomerToWareHouse(
            Database db, DbConnection conn, DbTransaction trans,
            string sizeRowTable, string retailOrderID, string renoticeID,
            string warehouse_No, string customer_ID, string userNo)
        {
            // One builder is reused for every statement in the method, so each block empties it
            // with Length = 0 or Clear before appending.
            StringBuilder sqlText = new StringBuilder();
            int sizeCount = Tool.GetSizeCount();

            // The answer picks the bill prefix and the set of check tables that every later
            // statement in the Check region writes to.
            bool isSelf = IsSelf(customer_ID);

            // Defaults are the self-operated family: bill prefix "K" and the Check, CheckGoods and
            // CheckDetail tables.
            string tableName = "K";
            string checkTable = "Check";
            string checkGoodsTable = "CheckGoods";
            string checkDetailTable = "CheckDetail";

            // Other customers switch to prefix "L" and the CheckL tables, so both families must
            // have the same columns for the shared SQL below.
            if (!isSelf)//的非自营
            {
                tableName = "L";
                checkTable = "CheckL";
                checkGoodsTable = "CheckLGoods";
                checkDetailTable = "CheckLDetail";
            }

            sqlText.Length = 0;
            // Builds ", S1, S2, …" and Remove(0,1) drops the first comma; for sizeCount 3 this
            // gives " S1, S2, S3". With sizeCount 0 the builder is empty and Remove throws
            // ArgumentOutOfRangeException.
            for (int i = 1; i <= sizeCount; i++)
            {
                sqlText.AppendFormat(", S{0}", i.ToString());
            }
            sqlText = sqlText.Remove(0, 1);
            string sizeString = sqlText.ToString();
            // Sum expression over the "A."-prefixed size columns, used later to total each check
            // goods line.
            string sumSizeString = Tool.GetSumSizeString("A.");


            //通过SizeRow得到ColRow
            string colRow = DatabaseExtend.DatabaseService.NewTempTableName();
            //零售订单的商品资料
            string retailOrderGoodsTable = DatabaseExtend.DatabaseService.NewTempTableName();
            //分拣批次商品资料
            string tmpsortingGoods = DatabaseExtend.DatabaseService.NewTempTableName();

            #region Check // CheckL表头，一单一个客户
            // The check number comes from the prefix, table, key column and customer, and it is
            // also used as the prefix of every CheckGoodsID below.
            string checkID = Tool.GetBillNo(tableName, checkTable, "CheckID", customer_ID);

            sqlText.Length = 0;
            // The header is written already posted (Posted = 1, with post date and user). Date
            // style 23 stores yyyy-mm-dd text, while CheckTime keeps the full timestamp.
            sqlText.AppendLine(" insert into [" + checkTable + "](CheckID,Customer_ID,CheckDate,Operator,Posted,PostedDate,PostUser,RetailOrderID,CheckTime,Input_Date)");
            sqlText.AppendLine(" values( @CheckID,@Customer_ID,Convert(VARCHAR(10),GETDATE(),23),@User");
            sqlText.AppendLine(" , 1 ,Convert(VARCHAR(10),GETDATE(),23),@User,@RetailOrderID,GETDATE(),Convert(VARCHAR(10),GETDATE(),23))");
            sqlText.AppendLine(" ");

            // Each command is bound to the passed connection and transaction, so all of these
            // writes commit or roll back with the caller's work.
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "CheckID", DbType.AnsiString, checkID);
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                db.AddInParameter(cmd, "User", DbType.AnsiString, userNo);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            #endregion

            #region CheckGoods & CheckDetail
            //得到colDataTable
            string tmpTable = DatabaseExtend.DatabaseService.NewTempTableName();
            sqlText.Length = 0;
            // p_GetColDataFromSize reads sizeRowTable and creates tmpTable, which the CheckGoods
            // insert joins on RetailOrderID, EOrderGoodsID and Goods_No. It must run before that
            // insert. Table names are concatenated into the exec text.
            sqlText.AppendLine("exec p_GetColDataFromSize '" + sizeRowTable + "','" + tmpTable + "'");//This is SP name
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }


            //得到客户商城返利
            decimal MarketPlaceDiscount = 0;
            // The customer's MarketPlaceDiscount is read inside the transaction and later becomes
            // the multiplier for BalancePrice.
            using (DbCommand cmd = db.GetSqlStringCommand(" select MarketPlaceDiscount from customer where customer_id=@Customer_ID"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                MarketPlaceDiscount = ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            }

            //取分享批次的商品单价
            string tmpSortingGoods = DatabaseExtend.DatabaseService.NewTempTableName();
            sqlText.Length = 0;
            // Numbers the sorting lines of this order per Goods_No, by SortingGoodsID. RowNum = 1
            // therefore marks the earliest sorting line, whose price and discount take precedence
            // over the order's own. SELECT INTO creates the temp table.
            sqlText.AppendLine("SELECT ROW_NUMBER() OVER(PARTITION BY B.Goods_No ORDER BY B.SortingGoodsID ASC) RowNum");
            sqlText.AppendLine("     , B.Goods_No");
            sqlText.AppendLine("     , B.UnitPrice");
            sqlText.AppendLine("     , B.Discount");
            sqlText.AppendLine("  INTO [" + tmpSortingGoods + "]");
            sqlText.AppendLine("  FROM Sorting A");
            sqlText.AppendLine(" INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sqlText.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }

            sqlText.Clear();
            // Inserts one line per group of Goods_No, unit price and discount. Its ID is checkID
            // plus a five-digit zero-padded row number: STR(7,5) gives "    7", which REPLACE
            // turns into "00007". DiscountPrice is the average of the grouped tmpTable rows.
            sqlText.AppendLine("insert into [" + checkGoodsTable + "] (CheckGoodsID,CheckID,Goods_No,UnitPrice,DiscountPrice,Discount,BalancePrice,STATUS)");
            sqlText.AppendLine("Select @CheckID+REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0') CheckGoodsID,@CheckID CheckID,A.Goods_No");
            sqlText.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END UnitPrice");
            sqlText.AppendLine("     , sum(A.DiscountPrice)/COUNT(A.Goods_No) DiscountPrice");
            sqlText.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END Discount");
            // BalancePrice is the chosen unit price times MarketPlaceDiscount, written into the
            // SQL as literal text, with "0" when the discount is zero; for example, a price of 100
            // and a discount of 0.9 gives 90.
            sqlText.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END *" + (ConvertService.ConvertToDecimal(MarketPlaceDiscount) == 0 ? "0" : ConvertService.ConvertToDecimal(MarketPlaceDiscount).ToString()));
            sqlText.AppendLine("     ,'退货'");
            sqlText.AppendLine("FROM [" + tmpTable + "] A ");
            sqlText.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID=B.AutoID");
            // The LEFT JOIN keeps products that have no sorting line; for those, the CASE
            // expressions fall back to the price and discount on KS2_RetailOrderGoods.
            sqlText.AppendLine("LEFT JOIN [" + tmpSortingGoods + "] C ON C.Goods_No = A.Goods_No AND C.RowNum = 1");
            sqlText.AppendLine("WHERE B.RetailOrderID = @RetailOrderID");
            sqlText.AppendLine("GROUP BY A.Goods_No");
            sqlText.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END");
            sqlText.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END");

            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "CheckID", DbType.AnsiString, checkID);
                db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                cmd.ExecuteNonQuery();
            }

            //插入检单明细表
            sqlText.Length = 0;
            // Writes one detail row per check line, color and length, each size summed from
            // sizeRowTable and negated; a returned S2 total of 3 is stored as -3. Rows are matched
            // to check lines by Goods_No only, limited to this checkID.
            sqlText.AppendLine("INSERT INTO [" + checkDetailTable + "] (CheckGoodsID, ColorID, Long, " + sizeString + ")");
            sqlText.AppendLine(" SELECT B.CheckGoodsID, A.ColorID, A.Long ");
            for (int i = 1; i <= sizeCount; i++)
            {
                sqlText.AppendFormat(",-SUM(A.S{0}) ", i);
            }
            sqlText.AppendLine(" FROM [" + sizeRowTable + "] A INNER JOIN " + checkGoodsTable + " B ON A.Goods_No = B.Goods_No");
            sqlText.AppendLine(" WHERE B.CheckID = @CheckID");
            sqlText.AppendLine(" GROUP BY B.CheckGoodsID, B.CheckID, A.ColorID, A.Long ");
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                db.AddInParameter(cmd, "CheckID", DbType.AnsiString, checkID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            sqlText.Length = 0;
            // Totals each line's detail sizes and stores the negated sum. Because the details are
            // negative, Quantity comes out positive; details of -2 and -1 sum to -3, stored as 3.
            // This must run after the detail insert.
            sqlText.AppendLine("UPDATE [" + checkGoodsTable + "] SET Quantity = -B.Quantity");
            sqlText.AppendLine(" FROM [" + checkGoodsTable + "] A INNER JOIN (");
            sqlText.AppendLine("                                 SELECT CheckGoodsID, " + sumSizeString + " AS Quantity");
            sqlText.AppendLine("                                 FROM " + checkDetailTable + " A");
            sqlText.AppendLine("                                 GROUP BY CheckGoodsID");
            sqlText.AppendLine("                                 ) B ON A.CheckGoodsID = B.CheckGoodsID");
            sqlText.AppendLine(" WHERE A.CheckID = @CheckID");
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                db.AddInParameter(cmd, "CheckID", DbType.AnsiString, checkID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            #endregion

            #region 自动生成退货单

            // tableName is reused as the dealer-return bill prefix "N", whichever check family was
            // chosen above.
            tableName = "N";
            string dealeReturnID = Tool.GetBillNo(tableName, "DealeReturn", "DealeReturnID", customer_ID);
            sqlText.Clear();

            // The dealer return header links to the given return notice and warehouse, and is
            // inserted with Flag 1 and already posted by the same user.
            sqlText.AppendLine(" insert into Dealereturn (DealereturnID,RenoticeID,Customer_id,Return_Date,Modi_Date,Flag,Operator,Warehouse_No,Posted,PostedDate,PostUser)");
            sqlText.AppendLine(" values( @DealereturnID,@RenoticeID,@Customer_id,Convert(VARCHAR(10),GETDATE(),23),Convert(VARCHAR(10),GETDATE(),23),1,@User,@Warehouse_No,1,Convert(VARCHAR(10),GETDATE(),23),@User)");
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "DealereturnID", DbType.AnsiString, dealeReturnID);
                db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                db.AddInParameter(cmd, "Customer_id", DbType.AnsiString, customer_ID);
                db.AddInParameter(cmd, "User", DbType.AnsiString, userNo);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            sqlText.Clear();
            // Goods lines are read from Vn_CheckGoods for this check, with Quantity negated. The
            // IDs follow the same rule of bill number plus five-digit zero-padded row number.
            sqlText.AppendLine("insert into DealereturnGoods (DealereturnGoodsID,DealereturnID,Goods_No,Quantity,UnitPrice,Discount,BalancePrice)");
            sqlText.AppendLine("Select @DealereturnID+REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0'),@DealereturnID ,Goods_No");
            sqlText.AppendLine("     ,-Quantity,  UnitPrice");
            sqlText.AppendLine("     ,  Discount");
            sqlText.AppendLine("     , BalancePrice");
            sqlText.AppendLine("FROM [Vn_CheckGoods] A ");
            sqlText.AppendLine("Where A.CheckID=@CheckID");

            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "DealereturnID", DbType.AnsiString, dealeReturnID);
                db.AddInParameter(cmd, "CheckID", DbType.AnsiString, checkID);
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }


            sqlText.Length = 0;
            // Same negated size grouping as the check detail, but keyed to the new
            // DealereturnGoods lines. The sizes are read again from sizeRowTable, not from the
            // check detail.
            sqlText.AppendLine("INSERT INTO DealereturnDetail (DealereturnGoodsID, ColorID, Long, " + sizeString + ")");
            sqlText.AppendLine(" SELECT B.DealereturnGoodsID, A.ColorID, A.Long ");
            for (int i = 1; i <= sizeCount; i++)
            {
                sqlText.AppendFormat(",-SUM(A.S{0}) ", i);
            }
            sqlText.AppendLine(" FROM [" + sizeRowTable + "] A INNER JOIN DealereturnGoods B ON A.Goods_No = B.Goods_No");
            sqlText.AppendLine(" WHERE B.DealereturnID = @DealereturnID");
            sqlText.AppendLine(" GROUP BY  B.DealereturnGoodsID, A.ColorID, A.Long ");
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText.ToString()))
            {
                db.AddInParameter(cmd, "DealereturnID", DbType.AnsiString, dealeReturnID);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            #endregion
        }

        #region 保存退货理由

        /// <summary>
        /// 保存退货原因表
        /// </summary>
        /// <returns></returns>
        public void SaveReturnReason(string Reason)
        {
            // Uses its own Database and connection with no transaction, so the reason is saved on
            // its own, apart from any return being written.
            Database dbSale = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection connSale = dbSale.CreateConnection())
                {
                    connSale.Open();
                    sb.Length = 0;
                    // Inserts only when the exact text is missing, so saving the same reason twice
                    // leaves one row. The insert has no column list, so it gives a single value.
                    sb.AppendLine("IF not exists (select 1 from KS2_ReturnReason where Reason=@Reason)");
                    sb.AppendLine(" Begin");
                    sb.AppendLine("   INSERT KS2_ReturnReason values (@Reason)");
                    sb.AppendLine(" END");
                    using (DbCommand cmd = dbSale.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = connSale;
                        dbSale.AddInParameter(cmd, "Reason", DbType.AnsiString, Reason);
                        dbSale.ExecuteNonQuery(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure with the SQL text that was built, then rethrows so the caller
                // still sees the exception.
                Log.SaveLog("KS2_RetailExchange(SaveReturnReason)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 创建退货通知单
        /// </summary>
        private string BuildRenotice(
            Database db, DbConnection conn, DbTransaction trans,
            string tempTable, string exchangeTable, string retailOrderID,
            string warehouse_No, string customer_ID, string userNo, string remark, string manual_id)
        {
            // sb is declared outside the try so the catch can log the last statement built. cmd is
            // reassigned by each using block below.
            StringBuilder sb = new StringBuilder();
            DbCommand cmd = null;
            try
            {
                int sizeCount = Tool.GetSizeCount();

                // sizeString is the plain S1..Sn list for the RenoticeDetail column list, and
                // sumSizeString totals the "A."-prefixed sizes for RenoticeGoods.Quantity.
                string sizeString = Tool.GetListSizeString(sizeCount, "", false);
                string We_sizeString = Tool.GetListSizeString(sizeCount, "A.", false);
                string sumSizeString = Tool.GetSumSizeString("A.");

                // The notice number uses prefix "T" and, unlike the check and dealer-return
                // numbers, no customer ID.
                string renoticeID = Tool.GetBillNo("T", "Renotice", "RenoticeID");
                string returnType = "批发";
                string mathod = "";
                // A missing customer leaves mathod empty, which keeps ReturnType as 批发. The same
                // two Mathod values that IsSelf tests switch it to 零售.
                DataTable dt_mathod = FgsCommon.GetCustomTableColumns("Customer", "Customer_ID", customer_ID, "Mathod").Tables[0];
                if (dt_mathod.Rows.Count > 0)
                {
                    mathod = ConvertService.ConvertToString(dt_mathod.Rows[0]["Mathod"]);
                }
                if (mathod == "自营" || mathod == "专柜")
                {
                    returnType = "零售";
                }
 
                //退货通知单表头
                sb.Length = 0;
                // The header is inserted already posted, with PriceType fixed to 补货. Esti_Date,
                // Input_Date and PostedDate are yyyy-mm-dd text, and Input_Time is the full
                // timestamp.
                sb.AppendLine("INSERT INTO Renotice (RenoticeID, Esti_Date, Manual_ID, ReturnType, PriceType, RetailOrderID");
                sb.AppendLine("                   , Warehouse_No, Customer_ID, Input_Date,Input_Time, Operator, Posted, PostUser, PostedDate, Remark)");
                sb.AppendLine(" VALUES (@RenoticeID, Convert(VARCHAR(10),GETDATE(),23), @Manual_ID, @ReturnType, @PriceType, @RetailOrderID");
                sb.AppendLine("       , @Warehouse_No, @Customer_ID, Convert(VARCHAR(10),GETDATE(),23),GETDATE(), @Operator, @Posted, @PostUser, Convert(VARCHAR(10),GETDATE(),23), @Remark)");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, manual_id);
                    db.AddInParameter(cmd, "ReturnType", DbType.AnsiString, returnType);
                    db.AddInParameter(cmd, "PriceType", DbType.AnsiString, "补货");
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_No);
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_ID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "Posted", DbType.Boolean, true);
                    db.AddInParameter(cmd, "PostUser", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "Remark", DbType.AnsiString, remark);

                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                //得到彩码总表
                string colTable = DatabaseExtend.DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Builds colTable from tempTable with the same stored procedure. Its Explain,
                // IsReturnInvoice, EOrderGoodsID and Quantity columns feed the goods lines,
                // exchange rows and invoice flags below.
                sb.AppendLine("exec p_GetColDataFromSize '" + tempTable + "','" + colTable + "'");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                #region 将数据写到退货单明细表

                string tmpSortingGoods = DatabaseExtend.DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Same earliest-sorting-line lookup as in AutoReturnCustomerToWareHouse: RowNum =
                // 1 per Goods_No picks the price that overrides the order line.
                sb.AppendLine("SELECT ROW_NUMBER() OVER (PARTITION BY B.Goods_No ORDER BY B.SortingGoodsID ASC) RowNum");
                sb.AppendLine("     , B.Goods_No");
                sb.AppendLine("     , B.UnitPrice");
                sb.AppendLine("     , B.Discount");
                sb.AppendLine("  INTO [" + tmpSortingGoods + "]");
                sb.AppendLine("  FROM Sorting A");
                sb.AppendLine(" INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                // Groups and prices goods the same way as the check lines, but the BalancePrice
                // column receives the average DiscountPrice. Explain joins every Explain value for
                // the product in colTable with commas: FOR XML PATH gives ",a,b" and STUFF removes
                // the first comma, giving "a,b".
                sb.AppendLine("INSERT INTO RenoticeGoods (RenoticeID, RenoticeGoodsID, Goods_No, UnitPrice, BalancePrice, Discount,Explain)");
                sb.AppendLine(" SELECT @RenoticeID");
                sb.AppendLine("     , @RenoticeID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0')");
                sb.AppendLine("     , A.Goods_No");
                sb.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END UnitPrice");
                sb.AppendLine("     , sum(A.DiscountPrice)/COUNT(A.Goods_No) DiscountPrice");
                sb.AppendLine("     , CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END Discount");
                sb.AppendLine("     ,stuff((select ','+Explain from " + colTable + " where Goods_No=A.Goods_No for xml path('')),1,1,'')  ");
                sb.AppendLine("FROM [" + colTable + "] A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID=B.AutoID");
                sb.AppendLine("LEFT JOIN [" + tmpSortingGoods + "] C ON C.Goods_No = A.Goods_No AND C.RowNum = 1");
                sb.AppendLine("WHERE B.RetailOrderID = @RetailOrderID");
                sb.AppendLine("GROUP BY A.Goods_No");
                sb.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN B.UnitPrice ELSE C.UnitPrice END");
                sb.AppendLine(", CASE WHEN C.Goods_No IS NULL THEN ISNull(B.Discount, 0) ELSE ISNULL(C.Discount, 0) END");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 将数据写到退货单明细码码表
                sb.Length = 0;
                // Unlike the check and dealer-return details, sizes here are summed without
                // negation, so the notice holds positive quantities.
                sb.AppendLine("INSERT INTO RenoticeDetail (RenoticeGoodsID, ColorID, Long, " + sizeString + ")");
                sb.AppendLine(" SELECT B.RenoticeGoodsID, A.ColorID, A.Long ");
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendFormat(",SUM(A.S{0}) ", i);
                }
                sb.AppendLine(" FROM [" + tempTable + "] A INNER JOIN RenoticeGoods B ON A.Goods_No = B.Goods_No");
                sb.AppendLine(" WHERE B.RenoticeID = @RenoticeID");
                sb.AppendLine(" GROUP BY  B.RenoticeGoodsID, A.ColorID, A.Long ");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
                //将明细码数的汇总写入退货单商品表

                sb.Length = 0;
                // Sets each notice line's Quantity to the sum of its detail sizes. It must follow
                // the detail insert, or lines keep no quantity.
                sb.AppendLine("UPDATE RenoticeGoods SET Quantity = B.Quantity");
                sb.AppendLine(" FROM RenoticeGoods A INNER JOIN (");
                sb.AppendLine("                                 SELECT RenoticeGoodsID, " + sumSizeString + " AS Quantity");
                sb.AppendLine("                                 FROM RenoticeDetail A");
                sb.AppendLine("                                 GROUP BY RenoticeGoodsID");
                sb.AppendLine("                                 ) B ON A.RenoticeGoodsID = B.RenoticeGoodsID");
                sb.AppendLine(" WHERE A.RenoticeID = @RenoticeID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                #endregion

                //插入任务
                Kingshop.Tool.Task.AddTask(db, conn, trans, "channelRenotice", renoticeID, Kingshop.Tool.Task.TaskType.BFNY);


                //交换表中有本次退货的行时为换货
                bool isExchange = false;
                // With no exchange table the notice is treated as a plain return. Otherwise it
                // counts as an exchange when any exchange row's EOrderGoodsID also appears in
                // tempTable.
                if (!string.IsNullOrEmpty(exchangeTable))
                {
                    sb.Length = 0;
                    sb.AppendLine(" SELECT COUNT(1)");
                    sb.AppendLine(" FROM [" + exchangeTable + "] A ");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tempTable + "] WHERE EOrderGoodsID = A.EOrderGoodsID)");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        object obj = cmd.ExecuteScalar();
                        isExchange = ConvertService.ConvertToInt(obj) > 0;
                    }
                }

                //创建交换记录
                sb.Length = 0;
                if (!isExchange)//都是退货的
                {
                    // Return-only path: one row per returned order line, with barcode and returned
                    // quantity, an empty new barcode, zero change quantity and prices, Discount 1
                    // and Explain as the remark. Rows are limited to this order and to isExchange
                    // = 1.
                    sb.AppendLine("INSERT INTO KS2_RetailExchange (AutoID,RetailOrderID,NewRetailOrderID,RenoticeID,BarCode,ReturnQty, ");
                    sb.AppendLine("      NewBarCode,ChangeQty,UnitPrice,DiscountPrice,Discount,PostFee,LogisticsID,Remark,Operator) ");
                    sb.AppendLine("SELECT distinct NewID(),B.RetailOrderID,'',@RenoticeID, B.BarCode,A.Quantity,'',0");
                    sb.AppendLine("     ,0,0,1,0,'',A.Explain,@Operator");
                    sb.AppendLine(" FROM [" + colTable + "] A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID = B.AutoID");
                    sb.AppendLine(" WHERE B.RetailOrderID = @RetailOrderID");
                    sb.AppendLine("       AND isExchange=1 ");
                }
                else
                {
                    // Exchange path: copies the matching exchange-table rows, including receiver
                    // fields. OriginalEOrderID becomes the comma-joined EOrderIDs of orders merged
                    // into this one, or the order's own EOrderID when none are merged. Both paths
                    // leave NewRetailOrderID empty.
                    sb.AppendLine("INSERT INTO KS2_RetailExchange (AutoID,RetailOrderID,NewRetailOrderID,RenoticeID,BarCode,ReturnQty,NewBarCode,ChangeQty,");
                    sb.AppendLine("    UnitPrice,DiscountPrice,Discount,PostFee,LogisticsID,ReceiverName,ReceiverState,ReceiverCity,ReceiverDistrict,");
                    sb.AppendLine("    ReceiverAddress,ReceiverMobile,ReceiverPhone,InputTime,Remark,Operator,OriginalEOrderID) ");
                    sb.AppendLine("SELECT NewID(),RetailOrderID,'',@RenoticeID,BarCode,ReturnQty,NewBarCode,ChangeQty,");
                    sb.AppendLine("    UnitPrice,DiscountPrice,isNull(Discount,0) AS Discount,PostFee,LogisticsID,ReceiverName,ReceiverState,ReceiverCity,ReceiverDistrict,");
                    sb.AppendLine("    ReceiverAddress,ReceiverMobile,ReceiverPhone,getdate(),Remark,@Operator ");
                    sb.AppendLine("    ,CASE WHEN ( SELECT COUNT(1) FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID ) > 0 THEN ");
                    sb.AppendLine("    stuff((select ','+ EOrderID from KS2_RetailOrder where MergeRetailOrderID  = A.RetailOrderID for xml path('')),1,1,'') ");
                    sb.AppendLine("    ELSE ( SELECT EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = A.RetailOrderID) END ");
                    sb.AppendLine(" FROM [" + exchangeTable + "] A");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tempTable + "] WHERE EOrderGoodsID = A.EOrderGoodsID)");
                }
                // All three parameters are added for either branch, and each command text refers
                // only to those it needs.
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, renoticeID);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, userNo);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                //回写是否退发票
                sb.Length = 0;
                // Copies each line's IsReturnInvoice choice from colTable back to the matching
                // order goods line of this order.
                sb.AppendLine(" UPDATE KS2_RetailOrderGoods SET IsReturnInvoice=A.IsReturnInvoice ");
                sb.AppendLine(" FROM [" + colTable + "] A ");
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID AND A.EOrderGoodsID = B.AutoID");
                sb.AppendLine(" WHERE B.RetailOrderID = @RetailOrderID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            
                // The new notice number is returned only after every insert and update above has
                // run in the caller's transaction.
                return renoticeID;
            }
            catch (Exception ex)
            {
                // Logs the failure together with the last SQL text built in sb, then rethrows so
                // the caller can roll back the transaction.
                Log.SaveLog("KS2_RetailOrderProcess(BuildRenotice)", ex, sb.ToString());
                throw ex;
            }
        }



       
    }
}
