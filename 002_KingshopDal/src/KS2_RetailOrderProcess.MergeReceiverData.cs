/*
 * Finds groups of retail orders that can be merged because they share customer, receiver and other
 * key fields, and returns those groups with their member orders. Merge_GetReceiverData turns the
 * caller's search conditions into a WHERE filter and asks BuildMergeFieldList which receiver and
 * buyer columns to group and match on. It writes the groups into one temporary table and the
 * matching orders, tagged with their group's ID, into a second. UpdateFields then overwrites the
 * group rows with their orders' buyer and receiver values and joins their remarks. Both tables are
 * read back as "Buyer" and "KS2_RetailOrder" and dropped, all on one open connection.
 */
using System;
using System.Collections.Generic;
using System.Text;

using DatabaseExtend;
using CommonExtend;
using System.Data;
using System.Data.Common;
using Torvoza.Kingshop.NewDal;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        #region 主要方法
        /// <summary>
        /// 合并订单
        /// </summary>
        /// <returns></returns>
        //合并流程改进
        private DataSet Merge_GetReceiverData(DataSet dsFindCondition, bool IsOnlyExchangeOrder = false)
        {
            DbCommand cmd;
            // sb is declared outside the try so the catch block can log whatever SQL text was
            // being built or run when a failure occurred.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                //isLackStock 0 & 1 2种情况合并需要转换  如关联字段条件取消"收货人手机、收货人固定电话"
                FindHelper findHelper = new FindHelper(dsFindCondition);
                // Each AddCondition maps a key of dsFindCondition to a column expression and
                // operator; FindHelper later renders these into the WHERE text fieldFilter and the
                // parameter list bound to the first query.
                findHelper.AddCondition("RetailOrderID", "A.RetailOrderID", DbType.AnsiString, "=");
                findHelper.AddCondition("EOrderID", "A.EOrderID", DbType.AnsiString, "=");
                findHelper.AddCondition("ReceiverName", "A.ReceiverName", DbType.AnsiString, "=");
                findHelper.AddCondition("ReceiverMobile", "A.ReceiverMobile", DbType.AnsiString, "=");
                findHelper.AddCondition("ReceiverPhone", "A.ReceiverPhone", DbType.AnsiString, "=");
                findHelper.AddCondition("ReceiverAddress", "A.ReceiverAddress", DbType.AnsiString, "=");
                findHelper.AddCondition("KSCustomer_ID", "A.KSCustomer_ID", DbType.AnsiString, "=");
                // Goods_No is compared against the goods table B, so an order qualifies when any
                // one of its goods lines has that number.
                findHelper.AddCondition("Goods_No", "B.Goods_No", DbType.AnsiString, "=");
                // The same OrderType input is used either way: with IsOnlyExchangeOrder only
                // orders of that type are searched, otherwise orders of that type are excluded.
                if (IsOnlyExchangeOrder)
                {
                    findHelper.AddCondition("OrderType", "A.OrderType", DbType.AnsiString, "=");
                }
                else
                {
                    findHelper.AddCondition("OrderType", "A.OrderType", DbType.AnsiString, "<>");
                }
                // A NULL IsDeleteMerge is treated as 0 before the "<>" comparison.
                findHelper.AddCondition("IsDeleteMerge", "ISNULL(A.IsDeleteMerge,0)", DbType.AnsiString, "<>");
                // fieldFilter is taken here, so the BuyerNo condition added on the next line is
                // not part of this WHERE text.
                string fieldFilter = findHelper.GetConditionSQL();

                findHelper.AddCondition("BuyerNo", "A.BuyerNo", DbType.AnsiString, "=");
                // When the option equals "1", FenXiaoMan and SecondFenXiaoMan are added to the
                // group SELECT, the GROUP BY and the order join, so orders differing in either
                // never share a group; all three places must change together.
                bool IsCheckFenXiaoMan = _dalKS2_Options.GetOptionsData("KS_FenXiaoManIsDiffNotAllowedMerge") == "1";
                
                Database database = DatabaseService.NewDatabase();
                using (DbConnection conn = database.CreateConnection())
                {
                    // Every command below is assigned this connection, so the tables created by
                    // SELECT INTO are seen by the later queries and by UpdateFields in the same
                    // session.
                    conn.Open();

                    // When true, both queries skip orders flagged as lacking stock and orders
                    // having any goods line so flagged.
                    bool LackStockNoCanMerge = new KS2_Commons().GetOptionsData("LackStockNoCanMerge").ConvertToBool();

                    string fgTable = DatabaseService.NewTempTableName();
                    string tabTable = DatabaseService.NewTempTableName();
                    string ColSplit_ColumnsList, ColSplit_ColumnsList2, ColumnsList_Filter;
                    // Yields the extra select list, the grouping list and the order-to-group join
                    // condition used below; at least one By flag must be 1 (see
                    // BuildMergeFieldList).
                    BuildMergeFieldList(findHelper, out ColSplit_ColumnsList, out ColSplit_ColumnsList2, out ColumnsList_Filter);

                    sb.Length = 0;
                    // Each group row gets a fresh NEWID as ID, which the second query copies onto
                    // every member order; Selected starts false and BillCount is the number of
                    // distinct orders in the group.
                    sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected, CAST(NEWID() AS varchar(64)) AS ID,A.KSCustomer_ID" + ColSplit_ColumnsList + ", COUNT(1) AS BillCount,A.BusiManID, A.isLackStock, A.OnlineArea_ID,A.OAID, ISNULL(A.MergedCode, '') MergedCode, A.OrderType, A.DeliveryMode");
                    sb.AppendLine("     , MAX([PackingRequirement]) AS [PackingRequirement]");
                    // MAX gives one value per group for fields not in GROUP BY; DeliveryToDoor is
                    // converted to INT before MAX is applied.
                    sb.AppendLine("     , MAX(CONVERT(INT, A.[DeliveryToDoor])) AS DeliveryToDoor, A.Entrance");
                    sb.AppendLine("     , MAX(RemoteServiceType) RemoteServiceType");
                    if (IsCheckFenXiaoMan)
                    {
                        sb.AppendLine("     , ISNULL(A.FenXiaoMan, '') FenXiaoMan");
                        sb.AppendLine("     , ISNULL(A.SecondFenXiaoMan, '') SecondFenXiaoMan");
                    }
                    sb.AppendLine(" INTO [" + fgTable + "]");
                    sb.AppendLine(" FROM (");
                    // DISTINCT removes the duplicate rows the join to goods lines produces, so an
                    // order with three goods lines still counts once in COUNT(1).
                    sb.AppendLine("       SELECT DISTINCT A.RetailOrderID,A.KSCustomer_ID, A.BuyerNo, A.BuyerAlipayNo, A.BuyerEmail, A.BuyerRemark, A.ReceiverName, A.ReceiverMobile, A.ReceiverPhone");
                    sb.AppendLine("           , A.ReceiverAddress, ReceiverState, ReceiverCity, ReceiverDistrict, ReceiverStreet, ReceiverZip, A.OperatorRemark,A.OrderStatusID,A.BusiManID,A.isLackStock,A.OnlineArea_ID, A.OrderType, A.DeliveryMode");
                    sb.AppendLine("           ,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.ReceiverNameStringIndex,A.ReceiverAddressStringIndex,A.ReceiverMobileEncrypt,A.ReceiverNameEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                    // The OAID is cut at its first '-': for 'abc-12' CHARINDEX gives 4 and
                    // SUBSTRING(...,1,3) yields 'abc'; an OAID without '-' is kept as is.
                    sb.AppendLine("      , A.BuyerNoStringIndex, A.BuyerAlipayNoStringIndex, A.BuyerEmailStringIndex, A.BuyerNoEncrypt, A.BuyerAlipayNoEncrypt, A.BuyerEmailEncrypt,CASE WHEN CHARINDEX('-',ISNULL(A.OAID,''))>0 THEN  SUBSTRING(ISNULL(A.OAID,''),1,CHARINDEX('-',ISNULL(A.OAID,''))-1) ELSE A.OAID END  OAID, ISNULL(A.MergedCode, '') MergedCode");
                    sb.AppendLine("     , ISNULL(A.BuyerOpenId,'') as BuyerOpenId, A.PackingRequirement, A.DeliveryToDoor, A.PlatformID, A.Entrance, A.RemoteServiceType");
                    if (IsCheckFenXiaoMan)
                    {
                        sb.AppendLine("     , ISNULL(A.FenXiaoMan, '') FenXiaoMan");
                        sb.AppendLine("     , ISNULL(A.SecondFenXiaoMan, '') SecondFenXiaoMan");
                    }
                    sb.AppendLine("       FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    // Only orders with operator status 0, not split, order status 3, not merged
                    // into another order, outside the excluded platform and order-type pairs, and
                    // with exchange status other than 1 are considered.
                    sb.AppendLine("       WHERE A.OperatorStatusID=0 AND ISNULL(A.IsSplit,0)=0 AND A.OrderStatusID=3 AND ISNULL(MergeRetailOrderID, '') = '' AND NOT (((A.PlatformID=18 OR A.PlatformID=20 OR A.PlatformID=37) AND A.OrderType=2) OR (A.PlatformID = 17 AND ISNULL(A.MergedCode,'')='')) AND ISNULL(A.ExchangeStatus, 0) <> 1");
                    sb.AppendLine("   AND ISNULL(A.ForbiddingDelivery,0)=0");
                    sb.AppendLine("       AND ISNULL(A.NoSource,0) = 0");
                    if (LackStockNoCanMerge)
                    {
                        sb.AppendLine(" AND ISNULL(A.isLackStock,0) <> 1 ");
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrderGoods C WHERE A.RetailOrderID=C.RetailOrderID AND ISNULL(C.isLackStock,0) = 1) ");
                    }
                    // Orders that are already the target of another order's merge are excluded.
                    sb.AppendLine("       AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID)");
                    sb.AppendLine("   AND A.DownloadTime >= '" + DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss") + "'"); //合并条件限定为订单下载时间在前推1个月内的（防止合并订单查询结果集超限制）
                    sb.AppendLine("       " + fieldFilter);
                    sb.AppendLine("      ) A");
                    // A group row needs a receiver name, its string index or an OAID; rows where
                    // all three are empty are dropped.
                    sb.AppendLine(" WHERE (ISNULL(A.ReceiverName,'')<>'' OR ISNULL(A.ReceiverNameStringIndex,'')<>'' OR ISNULL(A.OAID,'')<>'')");

                    sb.AppendLine(" GROUP BY A.KSCustomer_ID,A.BusiManID,A.isLackStock,A.OnlineArea_ID,A.OAID, A.MergedCode, A.OrderType, A.DeliveryMode, A.Entrance");
                    // RemoteServiceType is grouped only as LogisticsTransit or anything else, so
                    // LogisticsTransit orders never share a group with other orders; MAX above
                    // then reports one value per group.
                    sb.AppendLine("         , (CASE WHEN a.RemoteServiceType = 'LogisticsTransit' THEN 1 ELSE 2 END)");
                    sb.AppendLine("        , " + ColSplit_ColumnsList2 + "");
                    if (IsCheckFenXiaoMan)
                    {
                        sb.AppendLine("     , ISNULL(A.FenXiaoMan, '')");
                        sb.AppendLine("     , ISNULL(A.SecondFenXiaoMan, '')");
                    }
                    // Only groups holding at least two orders are kept, since a single order has
                    // nothing to merge with.
                    sb.AppendLine(" HAVING COUNT(*) > 1");
                    sb.AppendLine(" ORDER BY " + ColSplit_ColumnsList2 + "");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // These parameters back the placeholders inside fieldFilter.
                        foreach (FindParameter findPara in findHelper.Parameters)
                        {
                            db.AddInParameter(cmd, findPara.Name, findPara.DbType, findPara.Value);
                        }
                        cmd.ExecuteNonQuery();
                    }

                    //非OAID 匹配
                    sb.Length = 0;
                    // The second query writes each eligible order matching a group into tabTable,
                    // carrying that group's ID as B.ID.
                    sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected, B.ID, A.RetailOrderID, A.RetailOrderDate, A.EOrderID, KO.[Status] OrderStatus");
                    sb.AppendLine("     , A.KSCustomer_ID, A.PaymentAmount, A.PostFee, A.PayTime");
                    sb.AppendLine("     , A.BuyerNo, A.BuyerAlipayNo, A.BuyerEmail, A.BuyerRemark, A.ReceiverName, A.ReceiverMobile, A.ReceiverPhone");
                    sb.AppendLine("     , A.ReceiverAddress, A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverZip, A.OperatorRemark ,A.isLackStock");
                    sb.AppendLine(",A.[ReceiverMobileEncrypt],A.[ReceiverMobileStringIndex],A.[ReceiverPhoneStringIndex],A.[ReceiverPhoneEncrypt],A.[ReceiverAddressEncrypt],A.[ReceiverNameEncrypt],A.[ReceiverNameStringIndex],A.[ReceiverAddressStringIndex]");
                    sb.AppendLine("      , A.BuyerNoStringIndex, A.BuyerAlipayNoStringIndex, A.BuyerEmailStringIndex, A.BuyerNoEncrypt, A.BuyerAlipayNoEncrypt, A.BuyerEmailEncrypt");
                    sb.AppendLine("      , ISNULL(a.MergedCode, '') MergedCode, ISNULL(a.ParentEOrderID, '') ParentEOrderID, A.PackingRequirement, A.DeliveryToDoor ");
                    sb.AppendLine("      , ISNULL(a.OutOrderNo, '') OutOrderNo ");
                    sb.AppendLine("      , ISNULL(b.RemoteServiceType, '') RemoteServiceType ");
                    sb.AppendLine(" INTO [" + tabTable + "]");
                    sb.AppendLine(" FROM KS2_RetailOrder A LEFT JOIN KS2_OrderStatus KO ON A.OrderStatusID = KO.ID");
                    sb.AppendLine(" INNER JOIN [" + fgTable + "] B ON A.KSCustomer_ID=B.KSCustomer_ID ");
                    // The join repeats the group key: the same OAID truncation, ISNULL on both
                    // sides so NULL and empty compare equal, the LogisticsTransit split, and
                    // finally the receiver and buyer conditions from BuildMergeFieldList.
                    sb.AppendLine("                                         AND (CASE WHEN CHARINDEX('-',ISNULL(A.OAID,''))>0 THEN  SUBSTRING(ISNULL(A.OAID,''),1,CHARINDEX('-',ISNULL(A.OAID,''))-1) ELSE ISNULL(A.OAID,'') END)=ISNULL(B.OAID,'') ");
                    sb.AppendLine("                                         AND ISNULL(A.OnlineArea_ID,'')=ISNULL(B.OnlineArea_ID,'') ");
                    sb.AppendLine("                                         AND isnull(A.BusiManID,'') = isnull(B.BusiManID,'') ");
                    sb.AppendLine("                                         AND ISNULL(A.isLackStock, 0) = ISNULL(B.isLackStock, 0) ");
                    sb.AppendLine("                                         AND ISNULL(A.OrderType, 0) = ISNULL(B.OrderType, 0) ");
                    sb.AppendLine("                                         AND ISNULL(A.MergedCode, '') = ISNULL(B.MergedCode, '') ");
                    sb.AppendLine("                                         AND ISNULL(A.DeliveryMode, 0) = ISNULL(B.DeliveryMode, 0) ");
                    sb.AppendLine("                                         AND ISNULL(A.Entrance, '') = ISNULL(B.Entrance, '') ");
                    if (IsCheckFenXiaoMan)
                    {
                        sb.AppendLine("                                         AND ISNULL(A.FenXiaoMan, '') = ISNULL(B.FenXiaoMan, '') ");
                        sb.AppendLine("                                         AND ISNULL(A.SecondFenXiaoMan, '') = ISNULL(B.SecondFenXiaoMan, '') ");
                    }
                    sb.AppendLine("                                         AND (CASE WHEN a.RemoteServiceType = 'LogisticsTransit' THEN 1 ELSE 2 END) = (CASE WHEN b.RemoteServiceType = 'LogisticsTransit' THEN 1 ELSE 2 END) ");
                    sb.AppendLine("                                         AND " + ColumnsList_Filter + "");
                    // Eligibility is checked again on the order rows, here also requiring IsMerge
                    // = 0; this query has no goods join, so no DISTINCT is needed.
                    sb.AppendLine("WHERE A.OperatorStatusID=0 AND ISNULL(A.IsSplit,0)=0 AND ISNULL(A.IsMerge,0)=0 AND A.OrderStatusID=3 AND ISNULL(A.MergeRetailOrderID, '') = '' AND NOT (((A.PlatformID=18 OR A.PlatformID=20 OR A.PlatformID=37) AND A.OrderType=2) OR (A.PlatformID = 17 AND ISNULL(A.MergedCode,'')='')) AND ISNULL(A.ExchangeStatus, 0) <> 1");
                    sb.AppendLine("   AND ISNULL(A.ForbiddingDelivery,0)=0");
                    sb.AppendLine("   AND ISNULL(A.NoSource,0) = 0");
                    if (LackStockNoCanMerge)
                    {
                        sb.AppendLine(" AND ISNULL(A.isLackStock,0) <> 1");
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrderGoods C WHERE A.RetailOrderID=C.RetailOrderID AND ISNULL(C.isLackStock,0) = 1)");
                    }
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder WHERE MergeRetailOrderID = A.RetailOrderID)");
                    sb.AppendLine(" ORDER BY A.RetailOrderID");

                    // tabTable must be filled before UpdateFields runs, because it joins the two
                    // tables on ID.
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    //更新字段数据
                    UpdateFields(db, sb, conn, fgTable, tabTable);

                    //返回数据
                    sb.Length = 0;
                    // Two result sets come back in one batch; the first is renamed Buyer and the
                    // second KS2_RetailOrder.
                    sb.AppendLine("SELECT * FROM [" + fgTable + "];".ToString());
                    sb.AppendLine("");
                    sb.AppendLine("SELECT * FROM [" + tabTable + "]");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "Buyer";
                        ds.Tables[1].TableName = "KS2_RetailOrder";

                        // The tables are dropped only after ExecuteDataSet has copied their rows
                        // into memory.
                        DatabaseService.DropTable(conn, null, fgTable);
                        DatabaseService.DropTable(conn, null, tabTable);

                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text in sb at the time of failure is logged and the exception is
                // rethrown to the caller.
                Log.SaveLog("KS2_RetailOrderProcess(Merge_GetReceiverData)", ex, sb.ToString());
                throw ex;
            }
        }

        
        /// <summary>
        /// Builds three SQL fragments from the By{column} flags in findHelper, a value of 1 marking
        /// a column orders must share to be merged. outFields is appended to the group SELECT,
        /// groupFields feeds GROUP BY and ORDER BY, and innerFields is the join condition from
        /// orders to groups. Flagged columns are grouped and matched; the rest are only aggregated
        /// with MAX. Every dictionary key is emitted into outFields by one loop or the other, so
        /// each column UpdateFields sets exists in the group table.
        /// </summary>
        private void BuildMergeFieldList(FindHelper findHelper, out string outFields, out string groupFields, out string innerFields)
        {
            StringBuilder sb_Out = new StringBuilder();
            StringBuilder sb_Group = new StringBuilder();
            // Key is a column that can be grouped on; value is extra SELECT text appended wherever
            // that column is emitted, so BuyerNo brings the other buyer fields and ReceiverAddress
            // the state-to-zip fields.
            Dictionary<string, string> columnsDict = new Dictionary<string, string>();
            List<string> eqColumns = new List<string>();

            outFields = "";
            groupFields = "";
            innerFields = "";

            //ReceiverAddress              收货地址  IsMCol为1需要带省市区。合并后为Max(ReceiverXXX)
            //OperatorRemark               客服备注
            //BuyerRemark                  买家留言
            columnsDict.Add("BuyerNo"
                , ", MAX(BuyerAlipayNo) AS BuyerAlipayNo, MAX(BuyerEmail) AS BuyerEmail, MAX(BuyerAlipayNoEncrypt) AS BuyerAlipayNoEncrypt, MAX(BuyerAlipayNoStringIndex) AS BuyerAlipayNoStringIndex, MAX(BuyerEmailEncrypt) AS BuyerEmailEncrypt, MAX(BuyerEmailStringIndex) AS BuyerEmailStringIndex");
            columnsDict.Add("BuyerRemark", "");
            columnsDict.Add("ReceiverName", "");
            columnsDict.Add("ReceiverMobile", "");
            columnsDict.Add("ReceiverPhone", "");
            columnsDict.Add("OperatorRemark", "");
            columnsDict.Add("ReceiverAddress"
                , ", MAX(ReceiverState) AS ReceiverState, MAX(ReceiverCity) AS ReceiverCity, MAX(ReceiverDistrict) AS ReceiverDistrict, MAX(ReceiverStreet) AS ReceiverStreet, MAX(ReceiverZip) AS ReceiverZip");
            columnsDict.Add("OrderStatusID", "");


            //如果是等于条件
            foreach (string columnName in columnsDict.Keys)
            {
                string columValue = string.Format("By{0}", columnName);
                // The flag is read as an int; only 1 puts the column into the grouping, any other
                // value leaves it to the MAX loop.
                if (findHelper.GetDataByID(columValue).ConvertToInt() == 1)
                {
                    if (columnName.Equals("ReceiverMobile"))
                    {
                        outFields += string.Format(", MAX([{0}]) AS [{0}]{1}", columnName, columnsDict[columnName]);
                        // For mobile, orders from platforms 2 and 43 that have an OAID are grouped
                        // by OAID instead of the number, and the mobile itself is reported as MAX.
                        groupFields += ", CASE WHEN ISNULL(A.OAID,'') <>'' and (A.PlatformID = 2 OR A.PlatformID = 43) THEN A.OAID ELSE [" + columnName + "] END";
                    }
                    else
                    {
                        outFields += string.Format(", [{0}]{1}", columnName, columnsDict[columnName]);
                        groupFields += string.Format(", [{0}]", columnName);
                    }

                    //Add condition
                    if (columnName.Equals("BuyerNo"))
                    {
                        // Buyers must match on plain value, string index and BuyerOpenId, each
                        // with NULL treated as empty.
                        innerFields += string.Format(@"AND ( ISNULL(A.[{0}],'') = ISNULL(B.[{1}],'') AND  ISNULL(A.[{0}StringIndex],'') = ISNULL(B.[{1}StringIndex],'') AND ISNULL(A.[BuyerOpenId],'') = ISNULL(B.[BuyerOpenId],'') )", columnName, columnName);
                        //如果是等于条件列的Encrypt和StringIndex列也一起SELECT出来，后面程序匹配过滤掉买家留言等key-value不匹配的记录，以解决数据库端无法加密的问题
                        groupFields += string.Format(",[{0}StringIndex]", columnName);
                        outFields += string.Format(",[{0}StringIndex],MAX([{0}Encrypt]) {0}Encrypt ,MAX([BuyerOpenId]) BuyerOpenId", columnName);
                    }
                    else if (columnName.Equals("ReceiverName") || columnName.Equals("ReceiverMobile") || columnName.Equals("ReceiverPhone") || columnName.Equals("ReceiverAddress"))
                    {
                        //收货人信息如果是等于+StringIndex等于和不为空或者OAID不为空，则满足
                        innerFields += string.Format(@"AND ((A.[{0}] = B.[{1}] AND A.[{0}]<>'') OR (A.[{0}StringIndex] = B.[{1}StringIndex] AND A.[{0}StringIndex]<>'') OR ISNULL(A.OAID, '') <> '')", columnName, columnName);
                        //如果是等于条件列的Encrypt和StringIndex列也一起SELECT出来，后面程序匹配过滤掉买家留言等key-value不匹配的记录，以解决数据库端无法加密的问题
                        groupFields += string.Format(",[{0}StringIndex]", columnName);
                        // The StringIndex is grouped so values with different indexes stay in
                        // separate groups, while only the Encrypt column is aggregated.
                        outFields += string.Format(",[{0}StringIndex],MAX([{0}Encrypt]) {0}Encrypt", columnName);
                    }
                    else
                        innerFields += string.Format("AND A.[{0}] = B.[{1}]", columnName, columnName);

                    // eqColumns records the flagged columns so the second loop aggregates only the
                    // rest.
                    eqColumns.Add(columnName);
                }
            }


            //如果是忽略条件
            foreach (string columnName in columnsDict.Keys)
            {
                // Unflagged columns are reported as MAX over the group; ReceiverPhone also brings
                // its StringIndex and Encrypt columns.
                if (!eqColumns.Contains(columnName))
                {
                    //Max
                    if (columnName.Equals("ReceiverPhone"))
                    {
                        outFields += string.Format(", MAX([{0}]) AS [{0}]{1}", columnName, columnsDict[columnName]);
                        outFields += string.Format(",MAX([{0}StringIndex]) {0}StringIndex,MAX([{0}Encrypt]) {0}Encrypt", columnName);
                    }
                    else
                    {
                        outFields += string.Format(", MAX([{0}]) AS [{0}]{1}", columnName, columnsDict[columnName]);
                    }
                }
            }

            // Each string begins with a separator from its first append, ", " for groupFields and
            // "AND " for innerFields, which is cut here. If no flag is 1 both are empty and
            // Substring throws ArgumentOutOfRangeException. Example: with only ByReceiverName set,
            // groupFields becomes "[ReceiverName],[ReceiverNameStringIndex]".
            groupFields = groupFields.Substring(2);
            innerFields = innerFields.Substring(4);
        }

        /// <summary>
        /// Runs the same updates with no transaction.
        /// </summary>
        private void UpdateFields(Database db, StringBuilder sb, DbConnection conn, string buyerTable, string retailTable)
        {
            UpdateFields(db, sb, conn, null, buyerTable, retailTable);
        }

        /// <summary>
        /// Copies buyer and receiver values from member orders onto their group rows, then sets
        /// BuyerRemark, OperatorRemark and PackingRequirement to the distinct non-empty member
        /// values joined by commas. sb is the caller's builder and is cleared and reused here; each
        /// command joins trans when one is given.
        /// </summary>
        private void UpdateFields(Database db, StringBuilder sb, DbConnection conn, DbTransaction trans, string buyerTable, string retailTable)
        {
            DbCommand cmd;
            string ColumnName = "";
            try
            {
                //以订单表为准，如果等于条件有加密的，先重新取数据据库解密后的数据              
                sb.Length = 0;
                sb.AppendLine("UPDATE [" + buyerTable + "] SET BuyerNo          = B.BuyerNo");
                sb.AppendLine("                              , BuyerAlipayNo    = B.BuyerAlipayNo");
                sb.AppendLine("                              , BuyerEmail       = B.BuyerEmail");
                sb.AppendLine("                              , ReceiverName     = B.ReceiverName");
                sb.AppendLine("                              , ReceiverMobile   = B.ReceiverMobile");
                sb.AppendLine("                              , ReceiverPhone    = B.ReceiverPhone");
                sb.AppendLine("                              , ReceiverAddress  = B.ReceiverAddress");
                sb.AppendLine("                              , ReceiverState    = B.ReceiverState");
                sb.AppendLine("                              , ReceiverCity     = B.ReceiverCity");
                sb.AppendLine("                              , ReceiverDistrict = B.ReceiverDistrict");
                sb.AppendLine("                              , ReceiverStreet   = B.ReceiverStreet");
                sb.AppendLine("                              , ReceiverZip      = B.ReceiverZip");
                // When a group has several orders, the UPDATE takes its values from one of the
                // matching order rows.
                sb.AppendLine(" FROM [" + buyerTable + "] A INNER JOIN [" + retailTable + "] B ON A.ID = B.ID");
                using (cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                        cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                //买家留言和客服备注需要做特殊处理
                for (int idx = 0; idx < 3; idx++)
                {
                    switch (idx)
                    {
                        case 0:
                            ColumnName = "BuyerRemark";
                            break;
                        case 1:
                            ColumnName = "OperatorRemark";
                            break;
                        case 2:
                            ColumnName = "PackingRequirement";
                            break;
                        default:
                            ColumnName = "";
                            break;
                    }

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [" + buyerTable + "] SET [" + ColumnName + "] = B.[" + ColumnName + "]");
                    sb.AppendLine(" FROM [" + buyerTable + "] A INNER JOIN (");
                    // STUFF removes the leading comma FOR XML PATH leaves: members with 'a', 'b',
                    // 'a' and '' give a string such as ',a,b', trimmed to 'a,b'. If no member has
                    // a value the result is NULL and the group column becomes NULL.
                    sb.AppendLine(@"                                         SELECT X.ID, STUFF((");
                    sb.AppendLine(@"                                                             SELECT DISTINCT ',' + [" + ColumnName + "]");
                    sb.AppendLine(@"                                                             FROM [" + retailTable + "]");
                    sb.AppendLine(@"                                                             WHERE ID = X.ID AND ISNULL([" + ColumnName + @"],'') <> '' FOR XML PATH('')");
                    sb.AppendLine(@"                                                            ), 1, 1, '') AS [" + ColumnName + "]");
                    // X has one row per member order, so each group row is matched several times,
                    // always with the same computed value.
                    sb.AppendLine(@"                                         FROM [" + retailTable + "] X");
                    sb.AppendLine(@"                                         ) B ON A.ID = B.ID");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        if (trans != null)
                            cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The statement text being built or run at failure is logged before the exception
                // is rethrown.
                Log.SaveLog("KS2_RetailOrderProcess(UpdateFields)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
