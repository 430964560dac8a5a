using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Kingshop.Dal
{
    // 自动配货方案：按可用库存为订单分配仓库（StockType 2）或门店（StockType 1）
    public class KS2_RetailOrderSorting
    {
        public enum AllocateSolutionState
        {
            未处理,
            无货,
            该平台缺货订单不允许拆单,
            一次配齐,
            拆单配齐,
            缺货
        }

        public class SortingRetailOrder
        {
            public string RetailOrderID { get; set; }
            public int PlatformID { get; set; }
            public bool IsMerge { get; set; }
            // 参与配货的商品
            public DataTable Goods { get; set; }
            // 因退款状态不参与配货的商品
            public DataTable CullingRefundGoodsTable { get; set; }
        }

        public class SortingStock
        {
            public string StockID { get; set; }
            public int StockType { get; set; }
            // 商品行 AutoID -> 由此库存配货的数量
            public Dictionary<string, int> Goods { get; set; }
        }

        public class AllocateSolution
        {
            public SortingRetailOrder RetailOrder { get; set; }
            public List<SortingStock> Stocks { get; set; }
            public AllocateSolutionState State { get; set; }
            public string Msg { get; set; }
            public bool isAutoCreateSorting { get; set; }
        }

        private readonly DataTable _dtRetailOrder;
        private readonly string _ksCustomerID;
        private readonly bool _isCustomerStock;

        // 本次配货已占用的库存（StockID, StockType, Goods_No, ColorID, Long, Size, Quantity），由调用方删除
        public string SoringStockTable { get; set; }
        // SoringStockTable 所在的连接：临时表随它存在，由调用方在各次配货之间保持打开
        public DbConnection SoringStockConnection { get; set; }
        // 店铺|库存类型|库存|SKU -> 本次按比例分给该店铺的数量
        public Dictionary<string, int> _dicCustomerThisDistributionQuantity { get; set; }

        // isCustomerStock：true：按店铺 ksCustomerID 在 KS2_Stock 设置的库存来源及比例配货；false：按订单已指定的仓库或门店配货
        public KS2_RetailOrderSorting(DataTable dtRetailOrder, string ksCustomerID, bool isCustomerStock)
        {
            _dtRetailOrder = dtRetailOrder;
            _ksCustomerID = ksCustomerID;
            _isCustomerStock = isCustomerStock;
            SoringStockTable = string.Empty;
            _dicCustomerThisDistributionQuantity = new Dictionary<string, int>();
        }

        // 不参与配货的商品：退款成功，或等待卖家同意退款且店铺未设置 KS2_RefundGoodsCanSorting（与生成配货单相同）
        internal static string CullingRefundWhere(string goods, string order)
        {
            return string.Format("(ISNULL({0}.RefundStatus,'') = 'SUCCESS' OR (ISNULL({0}.RefundStatus,'') = 'WAIT_SELLER_AGREE'"
                + " AND NOT EXISTS(SELECT 1 FROM KS2_Options CO WHERE CO.KSCustomer_ID = {1}.KSCustomer_ID AND CO.[Key] = 'KS2_RefundGoodsCanSorting' AND (CO.[Data] = '1' OR CO.[Data] = 'TRUE'))))", goods, order);
        }

        public List<AllocateSolution> GetSortingSolutions()
        {
            List<AllocateSolution> solutions = new List<AllocateSolution>();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DataTable dtID = new DataTable();
                    dtID.Columns.Add("RetailOrderID", typeof(string));
                    foreach (DataRow dr in _dtRetailOrder.Rows)
                    {
                        dtID.Rows.Add(dr["RetailOrderID"]);
                    }
                    string tbID = db.DataTableToSqlTmpTable(conn, dtID);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID, A.PlatformID, ISNULL(A.Warehouse_No,'') Warehouse_No, ISNULL(A.Customer_id,'') Customer_id");
                    sb.AppendLine("     , CASE WHEN EXISTS(SELECT 1 FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID = A.RetailOrderID) THEN 1 ELSE 0 END IsMerge");
                    sb.AppendLine("  FROM KS2_RetailOrder A");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbID + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    sb.AppendLine(" ORDER BY A.PayTime, A.RetailOrderID;");
                    sb.AppendLine("SELECT A.RetailOrderID, CAST(A.AutoID AS VARCHAR(50)) AutoID, ISNULL(A.BarCode,'') BarCode, A.EOrderGoodsID");
                    sb.AppendLine("     , ISNULL(A.Goods_No,'') Goods_No, ISNULL(A.ColorID,'') ColorID, ISNULL(A.Long,'') Long, ISNULL(A.Size,'') Size, ISNULL(A.Quantity,0) Quantity");
                    sb.AppendLine("     , ISNULL((SELECT TOP 1 R.MappingData FROM KS2_OrderGoodsRefundStatus R WHERE R.MappingID = A.RefundStatus), ISNULL(A.RefundStatus,'')) MappingData");
                    sb.AppendLine("     , CASE WHEN " + CullingRefundWhere("A", "B") + " THEN 1 ELSE 0 END IsCulling");
                    sb.AppendLine("  FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbID + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    DataSet ds;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        ds = db.ExecuteDataSet(cmd);
                    }
                    DataTable dtGoods = ds.Tables[1];

                    // 库存来源：店铺在 KS2_Stock 中的客户（Type 1）和仓库（Type 2），含分配比例
                    List<(int Type, string ID, decimal Percent)> shopSources = null;
                    if (_isCustomerStock)
                    {
                        string tbSource = KS2_StockSync.GetStockIDAndKSID(db, conn, sb, "", _ksCustomerID);
                        sb.Length = 0;
                        sb.AppendLine("SELECT [Type], StockID, ISNULL([Percent],1) [Percent] FROM [" + tbSource + "] ORDER BY [Type], StockID");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            shopSources = db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>()
                                .Select(r => (r["Type"].ConvertToInt(), r["StockID"].ConvertToString().Trim(), r["Percent"].ConvertToDecimal())).ToList();
                        }
                    }
                    // 订单已指定的门店或仓库排在最前；按订单配货时只用它
                    Func<DataRow, List<(int Type, string ID, decimal Percent)>> getSources = dr =>
                    {
                        string customer = dr["Customer_id"].ConvertToString().Trim();
                        var own = customer.Length > 0 ? (Type: 1, ID: customer, Percent: 1m) : (Type: 2, ID: dr["Warehouse_No"].ConvertToString().Trim(), Percent: 1m);
                        if (shopSources == null)
                        {
                            return own.ID.Length > 0 ? new List<(int Type, string ID, decimal Percent)> { own } : new List<(int Type, string ID, decimal Percent)>();
                        }
                        return shopSources.OrderBy(s => s.Type == own.Type && s.ID == own.ID ? 0 : 1).ToList();
                    };
                    Func<DataRow, string> sku = g => string.Join("|", g["Goods_No"].ConvertToString().Trim(), g["ColorID"].ConvertToString().Trim(), g["Long"].ConvertToString().Trim(), g["Size"].ConvertToString().Trim());

                    if (string.IsNullOrEmpty(SoringStockTable))
                    {
                        // 各次配货之间共用此临时表：建在 SoringStockConnection 上，各次配货和库存查询（各自的连接）都读得到
                        SoringStockTable = DatabaseService.NewTempTableName();
                        sb.Length = 0;
                        sb.AppendLine("CREATE TABLE [" + SoringStockTable + "] (StockID VARCHAR(50), StockType INT, Goods_No VARCHAR(50), ColorID VARCHAR(50), Long VARCHAR(50), Size VARCHAR(50), Quantity INT)");
                        Tool.ExecuteNonQuery(db, SoringStockConnection, sb.ToString());
                    }

                    // 可用库存（已扣除前面各次配货占用的数量）：类型|库存|SKU -> 数量
                    Dictionary<string, int> avail = new Dictionary<string, int>();
                    var allSources = ds.Tables[0].Rows.Cast<DataRow>().SelectMany(getSources).ToList();
                    dtGoods.DefaultView.RowFilter = "IsCulling = 0";
                    DataTable dtSku = dtGoods.DefaultView.ToTable(true, "Goods_No", "ColorID", "Long", "Size");
                    dtGoods.DefaultView.RowFilter = "";
                    if (dtSku.Rows.Count > 0 && allSources.Count > 0)
                    {
                        string tbSku = db.DataTableToSqlTmpTable(conn, dtSku);
                        foreach (int type in new[] { 1, 2 })
                        {
                            DataTable dtStockID = new DataTable();
                            dtStockID.Columns.Add(type == 1 ? "Customer_ID" : "Warehouse_No", typeof(string));
                            foreach (string id in allSources.Where(s => s.Type == type).Select(s => s.ID).Distinct())
                            {
                                dtStockID.Rows.Add(id);
                            }
                            if (dtStockID.Rows.Count == 0) continue;
                            string tbStockID = db.DataTableToSqlTmpTable(conn, dtStockID);
                            DataTable dtStock = type == 1
                                ? KS2_StockSync.GetCustomerStockTable(tbStockID, tbSku, tbID, SoringStockTable)
                                : KS2_StockSync.GetWarehouseStockTable(tbStockID, tbSku, tbID, SoringStockTable);
                            foreach (DataRow r in dtStock == null ? new DataRow[0] : dtStock.Select())
                            {
                                avail[type + "|" + r[0].ConvertToString().Trim() + "|" + sku(r)] = r["Quantity"].ConvertToInt();
                            }
                        }
                    }

                    DataTable dtAlloc = new DataTable(SoringStockTable);
                    foreach (string column in new[] { "StockID", "StockType", "Goods_No", "ColorID", "Long", "Size", "Quantity" })
                    {
                        dtAlloc.Columns.Add(column, column == "StockType" || column == "Quantity" ? typeof(int) : typeof(string));
                    }
                    Func<(int Type, string ID, decimal Percent), string, int> usable = (s, key) =>
                    {
                        int net, taken;
                        avail.TryGetValue(s.Type + "|" + s.ID + "|" + key, out net);
                        _dicCustomerThisDistributionQuantity.TryGetValue(_ksCustomerID + "|" + s.Type + "|" + s.ID + "|" + key, out taken);
                        // 按比例分配：本店铺所得不超过（剩余+已得）×比例
                        return Math.Max(0, Math.Min(net, (int)Math.Floor((net + taken) * s.Percent) - taken));
                    };

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        string retailOrderID = dr["RetailOrderID"].ConvertToString();
                        SortingRetailOrder order = new SortingRetailOrder
                        {
                            RetailOrderID = retailOrderID,
                            PlatformID = dr["PlatformID"].ConvertToInt(),
                            IsMerge = dr["IsMerge"].ConvertToBool(),
                            Goods = dtGoods.Clone(),
                            CullingRefundGoodsTable = dtGoods.Clone()
                        };
                        foreach (DataRow g in dtGoods.Select("RetailOrderID = '" + retailOrderID.Replace("'", "''") + "'"))
                        {
                            (g["IsCulling"].ConvertToBool() ? order.CullingRefundGoodsTable : order.Goods).ImportRow(g);
                        }
                        AllocateSolution solution = new AllocateSolution { RetailOrder = order, Stocks = new List<SortingStock>(), State = AllocateSolutionState.未处理, Msg = "" };
                        solutions.Add(solution);
                        var sources = getSources(dr);
                        if (order.Goods.Rows.Count == 0 || sources.Count == 0) continue;

                        var rows = order.Goods.Rows.Cast<DataRow>().ToList();
                        Dictionary<string, int> remaining = rows.ToDictionary(g => g["AutoID"].ConvertToString(), g => g["Quantity"].ConvertToInt());
                        // 某库存能配的数量（同一 SKU 的多行共用库存）
                        Func<(int Type, string ID, decimal Percent), Dictionary<string, int>> take = s =>
                        {
                            Dictionary<string, int> used = new Dictionary<string, int>(), result = new Dictionary<string, int>();
                            foreach (DataRow g in rows)
                            {
                                string autoID = g["AutoID"].ConvertToString(), key = sku(g);
                                int u;
                                used.TryGetValue(key, out u);
                                int n = Math.Min(remaining[autoID], usable(s, key) - u);
                                if (n <= 0) continue;
                                result[autoID] = n;
                                used[key] = u + n;
                            }
                            return result;
                        };
                        // 每次取能配最多的库存（能配齐的库存优先，同等时订单已指定的库存优先），直到配齐或没有库存可配
                        var chosen = new List<((int Type, string ID, decimal Percent) Source, Dictionary<string, int> Goods)>();
                        var left = sources.ToList();
                        while (left.Count > 0 && remaining.Values.Any(v => v > 0))
                        {
                            var best = left.Select(s => (Source: s, Goods: take(s))).OrderByDescending(x => x.Goods.Values.Sum()).First();
                            if (best.Goods.Count == 0) break;
                            chosen.Add(best);
                            left.Remove(best.Source);
                            foreach (var kv in best.Goods) remaining[kv.Key] -= kv.Value;
                        }

                        bool complete = remaining.Values.All(v => v <= 0);
                        solution.State = chosen.Count == 0 ? AllocateSolutionState.无货
                            : complete ? (chosen.Count == 1 ? AllocateSolutionState.一次配齐 : AllocateSolutionState.拆单配齐)
                            : AllocateSolutionState.缺货;
                        if ((solution.State == AllocateSolutionState.拆单配齐 || solution.State == AllocateSolutionState.缺货) && Utils.lstNoSplitByPlatformID.Contains(order.PlatformID))
                        {
                            solution.State = AllocateSolutionState.该平台缺货订单不允许拆单;
                            chosen.Clear();
                        }
                        solution.Msg = complete ? string.Join(",", chosen.Select(c => c.Source.ID))
                            : "缺货：" + string.Join(",", rows.Where(g => remaining[g["AutoID"].ConvertToString()] > 0).Select(g => g["BarCode"] + "×" + remaining[g["AutoID"].ConvertToString()]));

                        foreach (var c in chosen)
                        {
                            solution.Stocks.Add(new SortingStock { StockID = c.Source.ID, StockType = c.Source.Type, Goods = c.Goods });
                            foreach (var kv in c.Goods)
                            {
                                DataRow g = rows.First(r => r["AutoID"].ConvertToString() == kv.Key);
                                string key = c.Source.Type + "|" + c.Source.ID + "|" + sku(g), dicKey = _ksCustomerID + "|" + key;
                                int net, taken;
                                avail.TryGetValue(key, out net);
                                avail[key] = net - kv.Value;
                                _dicCustomerThisDistributionQuantity.TryGetValue(dicKey, out taken);
                                _dicCustomerThisDistributionQuantity[dicKey] = taken + kv.Value;
                                dtAlloc.Rows.Add(c.Source.ID, c.Source.Type, g["Goods_No"], g["ColorID"], g["Long"], g["Size"], kv.Value);
                            }
                        }
                    }

                    if (dtAlloc.Rows.Count > 0)
                    {
                        SoringStockConnection.SqlBulkCopyToTable(dtAlloc);
                    }
                }
                return solutions;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderSorting(GetSortingSolutions)", ex, sb.ToString());
                throw;
            }
        }
    }
}
