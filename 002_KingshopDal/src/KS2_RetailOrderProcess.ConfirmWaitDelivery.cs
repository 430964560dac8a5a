/*
 * Matches one customer's pending JitX delivery orders to a single location that can supply every
 * goods line from stock. Warehouses are tried first and shops second. ConfirmWaitDeliveryOrder
 * calls GetWaitDeliveryOrder once per mode (0 warehouse, 1 shop) on one open connection, which
 * gives it orders, goods lines, candidate locations and priorities. It then calls
 * GetWareHouseStock or GetShopStock for stock rows. For each order, candidates are tried in
 * ascending priority, and the in-memory stock is reduced after each match, so orders handled later
 * see what remains. One StringBuilder is cleared and reused by every query, and its last SQL text
 * is what the outer error log records.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using System.Data.SqlClient;
using Kingshop.Tool;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 匹配待寻仓并确定
        /// </summary>
        /// <param name="strKSCustomerId">客户编码</param>
        /// <returns></returns>
        public DataSet ConfirmWaitDeliveryOrder(string strKSCustomerId)
        {
            // The StringBuilder is handed to every helper as a shared SQL buffer, so after a
            // failure it still holds the statement that was being built, which the catch at the
            // end logs.
            var db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                // The one connection stays open for the whole run and is passed to every helper,
                // because later queries read temp tables that earlier queries on this connection
                // created.
                using (DbConnection conn = db.CreateConnection())
                {
                    // 默认优先级
                    int nDefaultPriority = 10000;
                    conn.Open();
                    #region 仓库
                    // 仓库发货
                    var resultWare = GetWaitDeliveryOrder(strKSCustomerId, db, conn, sb, 0);
                    // The table indexes follow the order of the four SELECTs in
                    // GetWaitDeliveryOrder: orders, grouped goods lines, order-to-location pairs,
                    // then distinct location priorities.
                    DataTable dtOrders = resultWare.Tables[0];
                    DataTable dtOrderGoods = resultWare.Tables[1];
                    DataTable dtWarehouse = resultWare.Tables[2];
                    // 仓库优先级
                    DataTable dtWarehousePriority = resultWare.Tables[3];
                    // 仓库库存
                    DataTable dtStock = GetWareHouseStock(db, conn, sb, dtWarehouse, dtOrderGoods, null);
                    // 如果都没有库存，没必要执行销售数据生成了
                    if (dtStock != null && dtStock.Rows.Count > 0)
                    {
                        // Priority is added in memory only, so each candidate row can be sorted.
                        // The ToList snapshot lets the ForEach assign values row by row.
                        dtWarehouse.Columns.Add(new DataColumn("Priority", typeof(int)));
                        dtWarehouse.AsEnumerable().ToList().ForEach(r =>
                        {
                            // Warehouse numbers are trimmed and compared case-insensitively. The
                            // priority query is DISTINCT on number, VendorID and Priority, so one
                            // warehouse can have several rows, and FirstOrDefault takes whichever
                            // comes first.
                            DataRow drPriority = dtWarehousePriority.AsEnumerable().FirstOrDefault(dr => ConvertService.ConvertToString(dr["Warehouse_No"]).Trim().Equals(ConvertService.ConvertToString(r["Warehouse_No"]).Trim(), StringComparison.CurrentCultureIgnoreCase));
                            if (drPriority != null)
                                r["Priority"] = ConvertService.ConvertToInt(drPriority["Priority"]);
                            else
                                r["Priority"] = nDefaultPriority;
                        });
                        // 逐个匹配库存，确定仓库
                        foreach (DataRow order in dtOrders.Rows)
                        {
                            // Each order is matched on its own against the shared dtStock, so the
                            // order of rows in dtOrders decides which order gets scarce stock
                            // first.
                            string strOrderSn = ConvertService.ConvertToString(order["OrderSn"]);
                            // rowsWarehouse holds every candidate pair for this order;
                            // rowsOrderGoods holds its grouped goods lines.
                            DataRow[] rowsWarehouse = dtWarehouse.Select(string.Format("OrderSn='{0}'", strOrderSn));
                            DataRow[] rowsOrderGoods = dtOrderGoods.Select(string.Format("OrderSn='{0}'", strOrderSn));

                            // An exception inside this try is logged and only skips the current
                            // order, which keeps the ConfirmStatus and Reason it had at that
                            // moment.
                            try
                            {
                                // Goods lines are grouped by CooperationNo because an order may be
                                // sent only to locations that share its single cooperation number.
                                var goodsCooNoGroup = rowsOrderGoods.GroupBy(gp => ConvertService.ConvertToString(gp["CooperationNo"]));
                                // 如果常态合作编码不止一个，则设置订单状态为异常状态
                                if (goodsCooNoGroup.Count() > 1)
                                {
                                    // Status 2 is the value every failure path in this loop sets.
                                    // Reason gets a timestamped note appended to any earlier text,
                                    // so notes build up across runs.
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":待寻仓订单存在多个常态合作编码;";
                                    continue;
                                }
                                #region 只寻找常态合作编码的线上仓
                                // Only candidates whose CooperationNo equals the order's one key
                                // (ignoring case) are kept, sorted by Priority. Example:
                                // priorities 5, 10000, 20 are tried as 5, 20, 10000. OrderBy is
                                // stable, so equal priorities keep the table order, which the
                                // query sorted by level.
                                rowsWarehouse = rowsWarehouse.Where(dw => ConvertService.ConvertToString(dw["CooperationNo"]).Equals(goodsCooNoGroup.ToArray()[0].Key, StringComparison.OrdinalIgnoreCase)).OrderBy(x => ConvertService.ConvertToInt(x["Priority"])).ToArray();
                                #endregion
                                // 托寄物品明细判断
                                if (rowsWarehouse == null || rowsWarehouse.Length == 0)
                                {
                                    // These two checks only record a reason and do not leave the
                                    // loop. With no candidate, the foreach below does nothing and
                                    // status 2 stays.
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有可用仓库明细数据;";
                                }
                                if (rowsOrderGoods == null || rowsOrderGoods.Length == 0)
                                {
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有货品明细数据;";
                                }

                                // 遍历订单匹配仓库，明细中所有货品都满足的
                                foreach (DataRow dr in rowsWarehouse)
                                {
                                    // The warehouse number taken here is the key used in both
                                    // stock filters below.
                                    string strWarehouse = ConvertService.ConvertToString(dr["Warehouse_No"]);

                                    // A warehouse qualifies only if every goods line has a single
                                    // stock row with enough quantity for all lines of that SKU.
                                    // Stock is never split across rows or across warehouses.
                                    bool blnAllStock = rowsOrderGoods.All((good) =>
                                    {
                                        // Example: lines for one SKU with quantities 2 and 3 make
                                        // SumSkuQuantity return 5, so only a stock row at this
                                        // warehouse with Quantity of at least 5 passes for either
                                        // line.
                                        DataRow[] stocks = dtStock.Select(string.Format("Warehouse_No='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                                            strWarehouse, good["Goods_no"], good["ColorID"], good["Long"], good["Size"], SumSkuQuantity(rowsOrderGoods, good)));
                                        if (stocks == null || stocks.Length == 0)
                                            return false;
                                        else
                                            return true;
                                    });
                                    // Stock is reduced only after every line has passed, so a
                                    // warehouse that fails part way leaves dtStock untouched for
                                    // the next candidate and the next order.
                                    if (blnAllStock)
                                    {
                                        // Reducing the shared dtStock keeps later orders in the
                                        // same run from reusing the same units. Example: stock 5,
                                        // order A takes 3, and order B needing 3 then fails at
                                        // this warehouse.
                                        foreach (DataRow row in rowsOrderGoods)
                                        {
                                            DataRow[] stocks = dtStock.Select(string.Format("Warehouse_No='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                                            strWarehouse, row["Goods_no"], row["ColorID"], row["Long"], row["Size"], row["Quantity"]));
                                            // The row is found again with the same filter as the
                                            // check above. Two goods lines for the same SKU are
                                            // not merged by the GROUP BY when their BarCode or
                                            // CooperationNo differs. The check above sums such
                                            // lines, so a stock row still covers the second line
                                            // after the first line's decrement.
                                            if (stocks != null && stocks.Length != 0)
                                            {
                                                // Only the first matching stock row is reduced, by
                                                // this line's own quantity, never by the SKU total.
                                                stocks[0]["Quantity"] = ConvertService.ConvertToInt(stocks[0]["Quantity"]) - ConvertService.ConvertToInt(row["Quantity"]);
                                            }
                                        }
                                        // Warehouse_No gets the matched warehouse number and
                                        // WarehouseCode comes from the candidate pair row. The
                                        // break makes the first qualifying candidate in priority
                                        // order the only one used.
                                        order["Warehouse_No"] = strWarehouse;
                                        order["WarehouseCode"] = dr["WarehouseCode"];
                                        order["ConfirmStatus"] = 1;
                                        break;
                                    }
                                }
                                // Orders were selected with ConfirmStatus null or 0, so a value
                                // still at or below zero means no step above set it and no
                                // candidate covered all lines.
                                if (ConvertService.ConvertToInt(order["ConfirmStatus"]) <= 0)
                                {
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有能一次配齐的仓库;";
                                }
                            }
                            catch (Exception ec)
                            {
                                // The log entry names the order number, so one failing order can
                                // be traced while the rest continue.
                                Log.SaveLog("KS2_RetailOrder(ConfirmWaitDeliveryOrder-匹配仓库)", ec, "待寻仓单号：" + strOrderSn);
                                continue;
                            }
                        }
                    }
                    else
                        Log.SaveLog("KS2_RetailOrder(ConfirmWaitDeliveryOrder-匹配仓库库存)", "没找到jitx订单或没有合适的仓库库存");
                    #endregion
                    #region 门店
                    // 门店
                    var resultShop = GetWaitDeliveryOrder(strKSCustomerId, db, conn, sb, 1);
                    // The shop tables have the same four-table layout as the warehouse result,
                    // with Customer_ID in place of Warehouse_No.
                    DataTable dtOrdersShop = resultShop.Tables[0];
                    DataTable dtOrderGoodsShop = resultShop.Tables[1];
                    DataTable dtShop = resultShop.Tables[2];
                    // 店铺优先级
                    DataTable dtShopPriority = resultShop.Tables[3];
                    // 门店库存
                    DataTable dtCStock = GetShopStock(db, conn, sb, dtShop, dtOrderGoodsShop, null);
                    // Without shop stock, the shop tables are never merged, so the returned
                    // DataSet then holds only warehouse-mode rows.
                    if (dtCStock != null && dtCStock.Rows.Count > 0)
                    {
                        // Priority is filled the same way as for warehouses, here matching on
                        // Customer_ID and falling back to the same default of 10000.
                        dtShop.Columns.Add(new DataColumn("Priority", typeof(int)));
                        dtShop.AsEnumerable().ToList().ForEach(r =>
                        {
                            // Customer_ID values are trimmed and compared case-insensitively, and
                            // the first matching priority row wins, as in the warehouse branch.
                            DataRow drPriority = dtShopPriority.AsEnumerable().FirstOrDefault(dr => ConvertService.ConvertToString(dr["Customer_ID"]).Trim().Equals(ConvertService.ConvertToString(r["Customer_ID"]).Trim(), StringComparison.CurrentCultureIgnoreCase));
                            if (drPriority != null)
                                r["Priority"] = ConvertService.ConvertToInt(drPriority["Priority"]);
                            else
                                r["Priority"] = nDefaultPriority;
                        });
                        // 逐个匹配库存，确定门店
                        foreach (DataRow order in dtOrdersShop.Rows)
                        {
                            string strOrderSn = ConvertService.ConvertToString(order["OrderSn"]);
                            // rowsShop holds this order's candidate shop pairs; rowsOrderGoods
                            // holds its grouped goods lines.
                            DataRow[] rowsShop = dtShop.Select(string.Format("OrderSn='{0}'", strOrderSn));
                            DataRow[] rowsOrderGoods = dtOrderGoodsShop.Select(string.Format("OrderSn='{0}'", strOrderSn));
                            try
                            {
                                // A shop order must also carry exactly one CooperationNo before
                                // any shop is tried.
                                var goodsCooNoGroup = rowsOrderGoods.GroupBy(gp => ConvertService.ConvertToString(gp["CooperationNo"]));
                                // 如果常态合作编码不止一个，则设置订单状态为异常状态
                                if (goodsCooNoGroup.Count() > 1)
                                {
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":待寻店铺存在多个常态合作编码;";
                                    continue;
                                }
                                #region 只寻找常态合作编码的线上仓
                                // Shops are filtered to the order's CooperationNo and sorted by
                                // ascending priority, the same way as warehouses.
                                rowsShop = rowsShop.Where(dw => ConvertService.ConvertToString(dw["CooperationNo"]).Equals(goodsCooNoGroup.ToArray()[0].Key, StringComparison.OrdinalIgnoreCase)).OrderBy(x => ConvertService.ConvertToInt(x["Priority"])).ToArray();
                                #endregion
                                // 托寄物品明细判断
                                if (rowsShop == null || rowsShop.Length == 0)
                                {
                                    // As with warehouses, these checks only append reasons, and an
                                    // empty candidate list leaves status 2.
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有可用店铺明细数据;";
                                }
                                if (rowsOrderGoods == null || rowsOrderGoods.Length == 0)
                                {
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有货品明细数据;";
                                }

                                // 遍历订单匹配门店，明细中所有货品都满足的
                                foreach (DataRow dr in rowsShop)
                                {
                                    string sCustomerID = ConvertService.ConvertToString(dr["Customer_ID"]);
                                    // A shop qualifies only when every line finds a shop stock row
                                    // whose quantity covers the summed quantity of that SKU in
                                    // this order.
                                    bool bFind = rowsOrderGoods.All((good) =>
                                    {
                                        // The shop filter keys on Customer_ID against the table
                                        // from GetShopStock; otherwise it is identical to the
                                        // warehouse filter.
                                        DataRow[] rvs = dtCStock.Select(string.Format("Customer_ID='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                                            sCustomerID, good["Goods_no"], good["ColorID"], good["Long"], good["Size"], SumSkuQuantity(rowsOrderGoods, good)));
                                        if (rvs == null || rvs.Length == 0)
                                            return false;
                                        else
                                            return true;
                                    });
                                    // On a match, shop stock is reduced line by line, so later
                                    // shop orders see the reduced quantities.
                                    if (bFind)
                                    {
                                        foreach (DataRow row in rowsOrderGoods)
                                        {
                                            DataRow[] stocks = dtCStock.Select(string.Format("Customer_ID='{0}' AND Goods_No='{1}' AND ColorID='{2}' AND Long='{3}' AND Size='{4}' AND Quantity>='{5}'",
                                            sCustomerID, row["Goods_no"], row["ColorID"], row["Long"], row["Size"], row["Quantity"]));
                                            if (stocks != null && stocks.Length != 0)
                                            {
                                                // Only the first matching row is reduced, by the
                                                // line's own quantity.
                                                stocks[0]["Quantity"] = ConvertService.ConvertToInt(stocks[0]["Quantity"]) - ConvertService.ConvertToInt(row["Quantity"]);
                                            }
                                        }
                                        // For shop orders, Warehouse_No receives the shop's
                                        // Customer_ID value, so callers read the chosen location
                                        // from the same column in both modes.
                                        order["Warehouse_No"] = sCustomerID;
                                        order["WarehouseCode"] = dr["WarehouseCode"];
                                        order["ConfirmStatus"] = 1;
                                        break;
                                    }
                                }
                                // Any shop order still at 0 or less found no shop that could
                                // supply every line in one go.
                                if (ConvertService.ConvertToInt(order["ConfirmStatus"]) <= 0)
                                {
                                    order["ConfirmStatus"] = 2;
                                    order["Reason"] = order["Reason"]?.ToString() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":没有能一次配齐的店铺;";
                                }
                            }
                            catch (Exception ec)
                            {
                                // The failure is logged with the order number and the loop moves
                                // on to the next shop order.
                                Log.SaveLog("KS2_RetailOrder(ConfirmWaitDeliveryOrder-匹配店铺)", ec, "待寻仓单号：" + strOrderSn);
                                continue;
                            }
                        }
                        // Merging adds the shop rows to the warehouse tables so callers read one
                        // DataSet. Because Merge adds missing columns by default, the merged
                        // location table also gains a Customer_ID column. The priority tables are
                        // not merged.
                        resultWare.Tables[0].Merge(dtOrdersShop);
                        resultWare.Tables[1].Merge(dtOrderGoodsShop);
                        resultWare.Tables[2].Merge(dtShop);
                    }
                    else
                        Log.SaveLog("KS2_RetailOrder(ConfirmWaitDeliveryOrder-匹配店铺库存)", "没找到jitx订单或没有合适的店铺库存");
                    #endregion
                    // The first three tables hold the confirmed or rejected order rows and their
                    // lines; nothing in this method writes them back to the database.
                    return resultWare;
                }
            }
            catch (Exception ec)
            {
                // The logged SQL text is the last statement built into the shared buffer before
                // the failure.
                Log.SaveLog("KS2_RetailOrder(ConfirmWaitDeliveryOrder)", ec, sb.ToString());
                throw ec;
            }
        }

        /// <summary>
        /// 获得待处理订单数据
        /// </summary>
        /// <param name="strKSCustomerId">客户编码</param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="nIsStoreDelivery">0 仓库发货，1 门店发货</param>
        /// <returns></returns>
        private DataSet GetWaitDeliveryOrder(string strKSCustomerId, Database db, DbConnection conn, StringBuilder sb, int nIsStoreDelivery)
        {
            // The alias chosen here names the location column Customer_ID for shops and
            // Warehouse_No for warehouses, matching the column names the caller and GetShopStock
            // read.
            string sShopOrStore = nIsStoreDelivery == 1 ? "Customer_ID" : "Warehouse_No";
            // 仓库表临时表
            string sTempOrderIDs = GetTempTableForWaitDeliveryOrderIDs(strKSCustomerId, db, conn, sb);
            // SELECT INTO creates the order-to-location temp table from each order's explicitly
            // listed warehouses. Rows are kept only where a KS2_SynchronousRatioSetting row exists
            // for the customer with ChannelType 2 for warehouse mode or 1 for shop mode, and with
            // ChannelID equal to the location or the fixed literal.
            string sTempTableOrderWareHouse = DatabaseService.NewTempTableName();
            sb.Clear();
            sb.AppendFormat("SELECT A.OrderSn, A.WarehouseCode, B.Warehouse_No AS {0}, CW.CooperationNo \n", sShopOrStore);
            sb.AppendFormat("   INTO {0} \n", sTempTableOrderWareHouse);
            sb.AppendLine("         FROM KS2_JitXDeliveryOrderWarehouse A");
            sb.AppendLine("             INNER JOIN KS2_JitXWarehouse B ON A.WarehouseCode=B.WarehouseCode");
            sb.AppendLine("             INNER JOIN KS2_JitXCooperationNoWarehouse CW ON CW.KSCustomer_ID=B.KSCustomer_ID AND CW.WarehouseCode=B.WarehouseCode");
            sb.AppendLine("             LEFT JOIN KS2_O2oWarehouseLevelSetting C ON B.Warehouse_No=C.Warehouse_No");
            sb.AppendLine("     WHERE 1=1");
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + sTempOrderIDs + "] CA WHERE A.OrderSn=CA.OrderSn");
            sb.AppendFormat("                       AND EXISTS(SELECT 1 FROM KS2_SynchronousRatioSetting CB WHERE CB.KSCustomer_ID=CA.KSCustomer_ID AND CB.ChannelType = {0} AND (B.Warehouse_No = CB.ChannelID OR CB.ChannelID = '全部')) \n", nIsStoreDelivery == 0 ? 2 : 1);
            sb.AppendLine("            )");
            // Locations with an empty number are dropped, so every pair has a usable key for stock
            // lookup.
            sb.AppendLine("         AND B.Warehouse_No<>''");
            sb.AppendLine("         AND B.KSCustomer_ID=@KSCustomer_ID");
            sb.AppendFormat("       AND EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrder jxdo WHERE A.OrderSn = jxdo.OrderSn AND jxdo.Is_Store_Delivery = '{0}') \n", nIsStoreDelivery);

            // Warehouse_Type '1' separates shop locations from warehouse locations, so each mode
            // sees only its own kind.
            if (nIsStoreDelivery == 1)
                sb.AppendFormat("   AND B.Warehouse_Type = '1' \n");
            else
                sb.AppendFormat("   AND B.Warehouse_Type != '1' \n");
            // Locations that have a level sort before those without one, then by ascending level.
            sb.AppendLine(" ORDER BY CASE WHEN  C.[Level] IS NULL THEN 1 ELSE 0 END,C.[Level]");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, strKSCustomerId);
                // ExecuteNonQuery is enough because the statement only creates and fills the temp
                // table.
                cmd.ExecuteNonQuery();
            }
            sb.Clear();
            // The second statement adds fallback pairs: every warehouse of the order's customer
            // and VendorID that passes the same filters. NOT EXISTS limits this to orders that got
            // no pair from the explicit list. Example: an order with listed warehouses keeps only
            // those, while an order with none gets all of its vendor's warehouses.
            sb.AppendFormat("INSERT INTO {0} \n", sTempTableOrderWareHouse);
            sb.AppendFormat("SELECT A.OrderSn, B.WarehouseCode, B.Warehouse_No AS {0}, CW.CooperationNo \n", sShopOrStore);
            sb.AppendLine("         FROM KS2_JitXDeliveryOrder a");
            sb.AppendLine("             INNER JOIN KS2_JitXWarehouse b ON a.KSCustomer_ID = b.KSCustomer_ID and a.VendorID = b.VendorID");
            sb.AppendLine("             INNER JOIN KS2_JitXCooperationNoWarehouse CW ON CW.KSCustomer_ID=B.KSCustomer_ID AND CW.WarehouseCode=B.WarehouseCode");
            sb.AppendLine("             LEFT JOIN KS2_O2oWarehouseLevelSetting C ON B.Warehouse_No=C.Warehouse_No");
            sb.AppendLine("     WHERE 1=1");
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + sTempOrderIDs + "] CA WHERE A.OrderSn=CA.OrderSn");
            sb.AppendFormat("                       AND EXISTS(SELECT 1 FROM KS2_SynchronousRatioSetting CB WHERE CB.KSCustomer_ID=CA.KSCustomer_ID AND CB.ChannelType = {0} AND (B.Warehouse_No = CB.ChannelID OR CB.ChannelID = '全部')) \n", nIsStoreDelivery == 0 ? 2 : 1);
            sb.AppendLine("            )");
            sb.AppendLine("         AND B.Warehouse_No<>''");
            sb.AppendLine("         AND B.KSCustomer_ID=@KSCustomer_ID");
            // Here the delivery mode is checked on the order row itself rather than through an
            // EXISTS subquery.
            sb.AppendFormat("       AND a.Is_Store_Delivery = '{0}' \n", nIsStoreDelivery);
            if (nIsStoreDelivery == 1)
                sb.AppendFormat("   AND B.Warehouse_Type = '1' \n");
            else
                sb.AppendFormat("   AND B.Warehouse_Type != '1' \n");
            sb.AppendFormat("       AND EXISTS(SELECT 1 FROM [{0}] CA WHERE A.OrderSn=CA.OrderSn) \n", sTempOrderIDs);
            sb.AppendFormat("       AND NOT EXISTS(SELECT 1 FROM {0} x WHERE a.OrderSn = x.OrderSn) \n", sTempTableOrderWareHouse);
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, strKSCustomerId);
                cmd.ExecuteNonQuery();
            }
            sb.Clear();
            // The third batch holds four SELECTs, so ExecuteDataSet returns four tables in this
            // order. The first lists the mode's candidate orders, with a constant SendStatus
            // column of 0.
            sb.AppendLine("SELECT A.OrderSn,A.VendorID,A.Warehouse_No,A.[Status],A.WarehouseCode,A.ConfirmStatus,A.Reason,CAST(0 AS SMALLINT) SendStatus");
            sb.AppendLine(" FROM KS2_JitXDeliveryOrder A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + sTempOrderIDs + "] CA WHERE A.OrderSn=CA.OrderSn)");
            sb.AppendFormat("   AND A.Is_Store_Delivery = '{0}' \n ", nIsStoreDelivery);

            // Quantities are summed per order, barcode, SKU and CooperationNo. Lines that share a
            // SKU but differ in barcode or CooperationNo stay as separate rows.
            sb.AppendLine(" SELECT A.OrderSn,A.BarCode,A.Goods_no,A.ColorID,A.Long,A.Size,SUM(A.Quantity) Quantity,A.CooperationNo");
            sb.AppendLine(" FROM KS2_JitXDeliveryOrderGoods A ");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("     AND EXISTS(SELECT 1 FROM [" + sTempOrderIDs + "] CA WHERE A.OrderSn=CA.OrderSn)");
            sb.AppendFormat("   AND EXISTS(SELECT 1 FROM KS2_JitXDeliveryOrder jxdo WHERE A.OrderSn = jxdo.OrderSn AND jxdo.Is_Store_Delivery = '{0}') \n", nIsStoreDelivery);
            sb.AppendLine(" GROUP BY A.OrderSn,A.BarCode,A.Goods_no,A.ColorID,A.Long,A.Size,A.CooperationNo");

            // The pairs are read back sorted by level, and this sorted order is what the caller's
            // stable priority sort starts from.
            sb.AppendFormat("SELECT a.OrderSn, a.WarehouseCode, a.{0}, a.CooperationNo \n", sShopOrStore);
            sb.AppendFormat("   FROM {0} a \n", sTempTableOrderWareHouse);
            sb.AppendFormat("       LEFT JOIN KS2_O2oWarehouseLevelSetting c ON a.{0} = c.Warehouse_No \n", sShopOrStore);
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" ORDER BY CASE WHEN c.[Level] IS NULL THEN 1 ELSE 0 END, C.[Level]");

            // Priorities come only from warehouses listed in KS2_JitXDeliveryOrderWarehouse for
            // candidate orders. Fallback warehouses added by the second statement may therefore
            // have no row, and then they get the default of 10000.
            sb.AppendFormat("SELECT Distinct a.Warehouse_No AS {0}, a.VendorID, a.Priority \n", sShopOrStore);
            sb.AppendFormat("   FROM KS2_JitXWarehouse a  \n");
            sb.AppendFormat("       INNER JOIN KS2_JitXDeliveryOrderWarehouse b ON a.WarehouseCode = b.WarehouseCode");
            sb.AppendFormat("   WHERE 1 = 1 \n");
            if (nIsStoreDelivery == 1)
                sb.AppendFormat("   AND a.Warehouse_Type = '1' \n");
            else
                sb.AppendFormat("   AND a.Warehouse_Type != '1' \n");
            sb.AppendFormat("       AND EXISTS(SELECT 1 FROM [{0}] ca WHERE b.OrderSn = ca.OrderSn) \n", sTempOrderIDs);

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, strKSCustomerId);
                // The caller receives a copy of the four-table DataSet and adds columns and
                // changes values on that copy.
                return db.ExecuteDataSet(cmd).Copy();
            }
        }

        /// <summary>
        /// 建立临时表，获取等待处理的单号
        /// </summary>
        /// <param name="strKSCustomerId">客户</param>
        /// <param name="db">数据库</param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        private string GetTempTableForWaitDeliveryOrderIDs(string strKSCustomerId, Database db, DbConnection conn, StringBuilder sb)
        {
            // Candidate orders are those for this customer with Status 1 or 2, a ConfirmStatus of
            // null or 0, and a DownloadTime within the last 10 minutes of database server time.
            // Once an order is older than that, this method no longer picks it up.
            string sTempTable = DatabaseService.NewTempTableName();
            sb.Clear();
            sb.AppendLine("SELECT A.OrderSn,A.KSCustomer_ID");
            sb.AppendLine(" INTO [" + sTempTable + "]");
            sb.AppendLine(" FROM KS2_JitXDeliveryOrder A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("   AND A.[Status] IN (1,2)");
            sb.AppendLine("   AND ISNULL(A.ConfirmStatus,0)=0");
            sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
            sb.AppendLine("   AND A.DownloadTime>DATEADD(MI,-10,GETDATE())");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, strKSCustomerId);
                cmd.ExecuteNonQuery();
            }
            // The clustered index on OrderSn serves the many EXISTS lookups the later statements
            // run against this table.
            Tool.CreateClusteredIndex(db, conn, sb, sTempTable, "OrderSn");
            return sTempTable;
        }

        /// <summary>
        /// Adds up Quantity over every row that matches good's Goods_no, ColorID, Long and Size as
        /// strings, good included. Barcode and CooperationNo are ignored. Example: lines
        /// (G1,red,L,M,2), (G1,red,L,M,3) and (G1,red,L,S,1) give 5 for either of the first two.
        /// </summary>
        private static int SumSkuQuantity(DataRow[] rows, DataRow good)
        {
            return rows.Where(g => ConvertService.ConvertToString(g["Goods_no"]) == ConvertService.ConvertToString(good["Goods_no"])
                && ConvertService.ConvertToString(g["ColorID"]) == ConvertService.ConvertToString(good["ColorID"])
                && ConvertService.ConvertToString(g["Long"]) == ConvertService.ConvertToString(good["Long"])
                && ConvertService.ConvertToString(g["Size"]) == ConvertService.ConvertToString(good["Size"]))
                .Sum(g => ConvertService.ConvertToInt(g["Quantity"]));
        }

        /// <summary>
        /// Loads each input that is present and has its key column into an indexed temp table, then
        /// asks KS2_StockSync for warehouse stock using those table names. Any input that is
        /// skipped passes an empty name. The caller passes null for dtRetailOrder.
        /// </summary>
        private DataTable GetWareHouseStock(Database db, DbConnection conn, StringBuilder sb, DataTable dtWare, DataTable dtGoods, DataTable dtRetailOrder)
        {
            string sTempWare = "";
            string sTempGoods = "";
            string sTempRetailOrder = "";
            DataTable dtWareTab = null;
            DataTable dtGoodsTab = null;
            DataTable dtRetailOrderTab = null;
            // 删除无用列，索引
            if (dtWare != null && dtWare.Columns.Contains("Warehouse_No"))
            {
                // ToTable(true, ...) keeps one row per warehouse number, because the candidate
                // table has one row per order and warehouse pair.
                dtWareTab = dtWare.DefaultView.ToTable(true, new string[] { "Warehouse_No" });
                sTempWare = DatabaseService.DataTableToSqlTmpTable(db, conn, dtWareTab);
                Tool.CreateClusteredIndex(db, conn, sb, sTempWare, "Warehouse_No");
            }
            if (dtGoods != null && dtGoods.Columns.Contains("Goods_no"))
            {
                // The goods table is uploaded whole, with its order and barcode columns, and
                // indexed on Goods_no.
                sTempGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                Tool.CreateClusteredIndex(db, conn, sb, sTempGoods, "Goods_no");
            }
            if (dtRetailOrder != null && dtRetailOrder.Columns.Contains("RetailOrderID"))
            {
                dtRetailOrderTab = dtRetailOrder.DefaultView.ToTable(true, new string[] { "RetailOrderID" });
                sTempRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderTab);
                Tool.CreateClusteredIndex(db, conn, sb, sTempRetailOrder, "RetailOrderID");
            }
            // The returned table is the one the matching loop filters by Warehouse_No, Goods_No,
            // ColorID, Long, Size and Quantity, and then reduces in memory.
            return KS2_StockSync.GetWarehouseStockTable(sTempWare, sTempGoods, sTempRetailOrder);
        }

        /// <summary>
        /// Builds the same temp table inputs as GetWareHouseStock, but keyed on the shop's
        /// Customer_ID, and calls the customer stock query instead.
        /// </summary>
        private DataTable GetShopStock(Database db, DbConnection conn, StringBuilder sb, DataTable dtShop, DataTable dtGoods, DataTable dtRetailOrder)
        {
            string sTempShop = "";
            string sTempGoods = "";
            string sTempRetailOrder = "";
            DataTable dtWareTab = null;
            DataTable dtRetailOrderTab = null;

            if (dtShop != null && dtShop.Columns.Contains("Customer_ID"))
            {
                // Distinct Customer_ID values are taken, since a shop can appear once per
                // candidate order.
                dtWareTab = dtShop.DefaultView.ToTable(true, new string[] { "Customer_ID" });
                sTempShop = DatabaseService.DataTableToSqlTmpTable(db, conn, dtWareTab);
                Tool.CreateClusteredIndex(db, conn, sb, sTempShop, "Customer_ID");
            }
            if (dtGoods != null && dtGoods.Columns.Contains("Goods_no"))
            {
                sTempGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoods);
                Tool.CreateClusteredIndex(db, conn, sb, sTempGoods, "Goods_no");
            }
            if (dtRetailOrder != null && dtRetailOrder.Columns.Contains("RetailOrderID"))
            {
                dtRetailOrderTab = dtRetailOrder.DefaultView.ToTable(true, new string[] { "RetailOrderID" });
                sTempRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderTab);
                Tool.CreateClusteredIndex(db, conn, sb, sTempRetailOrder, "RetailOrderID");
            }
            // The returned table must contain Customer_ID and the SKU and Quantity columns,
            // because the shop matching filters on them and reduces Quantity.
            return KS2_StockSync.GetCustomerStockTable(sTempShop, sTempGoods, sTempRetailOrder);
        }

    }
}
