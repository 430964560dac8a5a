/*
 * Supports an order-import pipeline against SQL Server. GetTableTempStructure returns an empty
 * DataSet shaped like the three order temp tables for the caller to fill, and InsertTempByDs
 * bulk-copies that DataSet back under a batch GUID. When the customer option allows it, a
 * region-matching pass then rewrites each batch order's Warehouse_No or Customer_id through a
 * scratch table that is built, joined and dropped in that order. Other members bulk-load external
 * order IDs to find those not yet in KS2_RetailOrder, and list or log out-of-stock and timeout
 * notices through KS2_OXOOutStockLog so that each notice is reported once. Each public method
 * opens and closes its own connection, and on failure it writes the exception and the SQL text
 * built so far to Log.SaveLog before rethrowing.
 */
using CommonExtend;
using DatabaseExtend;
using Kingshop.Dal.Interface;
using Kingshop.Entity;
using PluginManager;
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Kingshop.Dal
{
    public partial class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 订单预处理时处理单据自定义接口，在插入到临时表之后调用 （IOrderDealWithBefore）
        /// </summary>
        private ICustomerSortingBefore iCustomerSortingBefore;
        /// <summary>
        /// 智能审单接口
        /// </summary>
        private IAutoPostSorting iAutoPostSorting;
        /// <summary>
        /// 智能审单接口2
        /// </summary>
        private IAutoPostSorting2 iAutoPostSorting2;
        /// <summary>
        /// 智能审单接口
        /// </summary>
        private IAutoPostSortingQuery iAutoPostSortingQuery;
        // options
        private readonly KS2_Options _dalKS2_Options = new KS2_Options();
        /// <summary>
        /// Resolves plugin implementations by interface name; its search path is set in the
        /// constructor before the lookups run.
        /// </summary>
        private PluginManager.PluginManager plugin = new PluginManager.PluginManager();
        private bool isKS_AutoSortingSplitRandomID = false;

        /// <summary>
        /// Points the plugin manager at the Enhancement folder under the application base
        /// directory, then resolves two of the plugin fields by the name of their interface type.
        /// Because the results are cast directly, a returned object that does not implement the
        /// interface throws InvalidCastException when the class is constructed.
        /// </summary>
        public KS2_RetailOrderProcess()
        {
            // Assigned first so that the GetPluginFunction calls below search this folder.
            plugin.PluginPath = AppDomain.CurrentDomain.BaseDirectory + @"\Enhancement";
            iCustomerSortingBefore = (ICustomerSortingBefore)plugin.GetPluginFunction(typeof(ICustomerSortingBefore).Name);
            iAutoPostSortingQuery = (IAutoPostSortingQuery)plugin.GetPluginFunction(typeof(IAutoPostSortingQuery).Name);
        }

        /// <summary>
        /// 取得临时表结构。
        /// </summary>
        /// <returns>包含 KS2_RetailOrderTemp、KS2_RetailOrderGoodsTemp、KS2_RetailOrderPromotionTemp 表结构的 DataSet。</returns>
        /// <exception cref="DataException">访问数据时出错。</exception>
        public DataSet GetTableTempStructure()
        {
            // Builds one batch of three SELECT statements whose WHERE clause never matches. The
            // batch returns no rows, only the column schema of each temp table, which the caller
            // fills and hands to InsertTempByDs.
            DataSet dsResult;
            DbCommand cmdGetTableTempStructure;
            Database db = DatabaseService.NewDatabase();
             StringBuilder sb = new StringBuilder();
            try
            {
                // Each optional goods column is selected only when it exists in both the temp
                // table and KS2_RetailOrderGoods, so the flag is true only if both checks pass. If
                // either table lacks the column, it is left out of the DataSet.
                bool hasIsGiftGoodsColumn = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "IsGiftGoods") && Tool.ExistColumn("KS2_RetailOrderGoods", "IsGiftGoods");
                bool hasGoodsTypeColumn = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "GoodsType") && Tool.ExistColumn("KS2_RetailOrderGoods", "GoodsType");
                // CooperationNo follows the same rule: it is added to the goods SELECT only when
                // both tables report the column.
                bool hasCooperationNoColumn = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "CooperationNo") && Tool.ExistColumn("KS2_RetailOrderGoods", "CooperationNo");

                // WebBarcodeNum and WebGoodsNum are checked the same way and appended just after
                // GoodsType in the goods column list.
                bool hasWebBarcodeNumColumn = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "WebBarcodeNum") && Tool.ExistColumn("KS2_RetailOrderGoods", "WebBarcodeNum");
                bool hasWebGoodsNumColumn = Tool.ExistColumn("KS2_RetailOrderGoodsTemp", "WebGoodsNum") && Tool.ExistColumn("KS2_RetailOrderGoods", "WebGoodsNum");

                // The schema query runs on its own connection, which the using block disposes even
                // when the query throws.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Clears the builder so that the catch block logs only this method's SQL text.
                    // If a column check above throws first, the logged text is empty.
                    sb.Length = 0;
                    // Order header columns. The column list and order here define the DataTable
                    // that the caller fills and that is later bulk-copied back into
                    // KS2_RetailOrderTemp.
                    sb.AppendLine("SELECT [RetailOrderID]");
                    sb.AppendLine("    , [RetailOrderDate]");
                    sb.AppendLine("    , [Manual_ID]");
                    sb.AppendLine("    , [PlatformID]");
                    sb.AppendLine("    , [EOrderID]");
                    sb.AppendLine("    , [TCOrderID]");
                    sb.AppendLine("    , [OrderStatusID]");
                    sb.AppendLine("    , [AlipayTradeNo]");
                    sb.AppendLine("    , [KSCustomer_ID]");
                    sb.AppendLine("    , [SellerWarehouseAddress]");
                    sb.AppendLine("    , [SellerAlipayNo]");
                    sb.AppendLine("    , [SellerRemark]");
                    sb.AppendLine("    , [BuyerNo]");
                    sb.AppendLine("    , [BuyerAlipayNo]");
                    sb.AppendLine("    , [BuyerRemark]");
                    sb.AppendLine("    , [BuyerEmail]");
                    sb.AppendLine("    , [PaymentAmount]");
                    sb.AppendLine("    , [CodPaymentAmount]");
                    sb.AppendLine("    , [PaymentTypeID]");
                    sb.AppendLine("    , [PostFee]");
                    sb.AppendLine("    , [PayTime]");
                    sb.AppendLine("    , [ReceiverName]");
                    sb.AppendLine("    , [ReceiverState]");
                    sb.AppendLine("    , [ReceiverCity]");
                    sb.AppendLine("    , [ReceiverDistrict]");
                    sb.AppendLine("    , [ReceiverStreet]");
                    sb.AppendLine("    , [ReceiverAddress]");
                    sb.AppendLine("    , [ReceiverZip]");
                    sb.AppendLine("    , [ReceiverMobile]");
                    sb.AppendLine("    , [ReceiverMobileYJ]");
                    sb.AppendLine("    , [ReceiverPhone]");
                    sb.AppendLine("    , [SellerFlag]");
                    sb.AppendLine("    , [SendTime]");
                    sb.AppendLine("    , [NoteTypeID]");
                    sb.AppendLine("    , [InvoiceKind]");
                    sb.AppendLine("    , [InvoiceTypeID]");
                    sb.AppendLine("    , [InvoiceTitle]");
                    sb.AppendLine("    , [InvoiceContent]");
                    sb.AppendLine("    , [IsPaymentReceived]");
                    sb.AppendLine("    , [ConfimTime]");
                    sb.AppendLine("    , [Modi_Date]");
                    sb.AppendLine("    , [Operator]");
                    sb.AppendLine("    , [OperatorStatusID]");
                    sb.AppendLine("    , [OperatorRemark]");
                    sb.AppendLine("    , [PrintOperator]");
                    sb.AppendLine("    , [IsMerge]");
                    sb.AppendLine("    , [IsAutoPosted]");
                    sb.AppendLine("    , [IsLock]");
                    sb.AppendLine("    , [Customer_id]");
                    sb.AppendLine("    , [Warehouse_No]");
                    sb.AppendLine("    , [ISLately]");
                    sb.AppendLine("    , [IsFx]");
                    sb.AppendLine("    , [FxSellerNick]");
                    sb.AppendLine("    , [BuyerPayment]");
                    sb.AppendLine("    , [ExpressNo]");
                    sb.AppendLine("    , [LogisticsID]");
                    sb.AppendLine("    , [FinishTime]");
                    sb.AppendLine("    , [GUIDS]");
                    sb.AppendLine("    , [StoreOrder]");
                    sb.AppendLine("    , [OrderDetailNoStr]");
                    sb.AppendLine("    , [OnlineSaleTypeID]");
                    sb.AppendLine("    , [EExpressType]");
                    sb.AppendLine("    , [InvoiceCode]");
                    sb.AppendLine("    , [IsJitx]");
                    sb.AppendLine("    , [WarehouseCode]");
                    sb.AppendLine("    , [ActivityID]");
                    sb.AppendLine("    , [OrderType]");
                    sb.AppendLine("    , [ForbiddingDelivery]");
                    sb.AppendLine("    , [DeliveryKPITime]");
                    sb.AppendLine("    , [ReceiverMobileEncrypt]");
                    sb.AppendLine("    , [ReceiverMobileStringIndex]");
                    sb.AppendLine("    , [ReceiverPhoneEncrypt]");
                    sb.AppendLine("    , [ReceiverPhoneStringIndex]");
                    sb.AppendLine("    , [ReceiverAddressEncrypt]");
                    sb.AppendLine("    , [ReceiverNameEncrypt]");
                    sb.AppendLine("    , [ReceiverNameStringIndex]");
                    sb.AppendLine("    , [ReceiverNameOriginal]");
                    sb.AppendLine("    , [ReceiverAddressOriginal]");
                    //自提
                    sb.AppendLine("    , [OwnPickTime]");
                    sb.AppendLine("    , [OwnPickSiteID]");
                    sb.AppendLine("    , [OwnPickSiteName]");
                    sb.AppendLine("    , [OwnPickSiteCusID]");
                    sb.AppendLine("    , [OwnPickCustomer_ID]");
                    sb.AppendLine("    , [OwnPickStatus]");
                    sb.AppendLine("    , [OnlineArea_ID]");
                    //全款预售
                    sb.AppendLine("    , [StepTradeStatus]");
                    sb.AppendLine("    , [StepPaidFee]");
                    sb.AppendLine("    , [StepSendTime]");
                    //核销码
                    sb.AppendLine("    , [VerificationCode]");
                    // 加入加密字段
                    sb.AppendLine("    , [ReceiverAddressStringIndex]");
                    sb.AppendLine("    , [BuyerNoEncrypt]");
                    sb.AppendLine("    , [BuyerNoStringIndex]");
                    sb.AppendLine("    , [BuyerAlipayNoEncrypt]");
                    sb.AppendLine("    , [BuyerAlipayNoStringIndex]");
                    sb.AppendLine("    , [BuyerEmailEncrypt]");
                    sb.AppendLine("    , [BuyerEmailStringIndex]");
                    sb.AppendLine("    , [ReceiverCountry]");
                    sb.AppendLine("    , [MergedCode]");
                    sb.AppendLine("    , [IsStoreDelivery]");
                    sb.AppendLine("    , [MergedSn]");
                    sb.AppendLine("    ,[OAID]");//百胜订单
                    sb.AppendLine("    ,[SendLimitDate]");//订单最晚发货时间
                    sb.AppendLine("    , [IsYinZunDa]"); //银尊达平台字段
                    sb.AppendLine("    , [DeliveryMode]");
                    sb.AppendLine("    , [BuyerOpenId]");
                    sb.AppendLine("    , [ParentEOrderID]");
                    sb.AppendLine("    , [IsRestore]");  // 20240920 无法区分线上单逆向 恢复位置
                    sb.AppendLine("    , [LastSortingStockID]");
                    sb.AppendLine("    , [FenXiaoMan]"); // 20250311 添加分销商ID
                    sb.AppendLine("    , [SecondFenXiaoMan]"); // 20250311 二级分销商ID
                    sb.AppendLine("    , [PriorityDelivery]"); // 20250324 优先发货标签
                    sb.AppendLine("    , [QualityCheckFlag]"); // 20250324 优先质检标签
                    sb.AppendLine("    , [PackingRequirement]"); // 20250428 包装要求
                    sb.AppendLine("    , [DeliveryToDoor]"); // 20250428 送货上门字段
                    sb.AppendLine("    , [Entrance]"); // 20250428 入口字段
                    sb.AppendLine("    , [OutOrderNo]"); // 20251113 外部单号
                    sb.AppendLine("    , [OutWaybillOrderCode]"); // 20251113 第三方平台指定物流交给谁运作的递送物代码
                    sb.AppendLine("    , [OutAppId]"); // 20251113 第三方平台的APPID或Channel编码
                    sb.AppendLine("    , [wid]"); // 20251113 分仓ID
                    sb.AppendLine("    , [RemoteServiceType]"); // 20251113 是否是货物并入
                    sb.AppendLine("    , [EwaybillOrderCode]"); // 20251113 是否是货物并入相关字段
                    sb.AppendLine("    , [IsRisk]");// 20260129 是否存在可疑行为标记
                    sb.AppendLine(" FROM KS2_RetailOrderTemp");
                    // The condition 1 = 2 is always false, so SQL Server returns column metadata
                    // with zero rows and no table scan result.
                    sb.AppendLine(" WHERE 1 = 2");

                    // The second result set gives the goods-line schema. Its optional columns are
                    // spliced in by the flags computed above, so the DataTable's column count
                    // changes with the database.
                    sb.AppendLine("SELECT [AutoID]");
                    sb.AppendLine("    , [RetailOrderID]");
                    sb.AppendLine("    , [Goods_No]");
                    sb.AppendLine("    , [WebGoodsName]");
                    sb.AppendLine("    , [ColorID]");
                    sb.AppendLine("    , [Long]");
                    sb.AppendLine("    , [Size]");
                    sb.AppendLine("    , [BarCode]");
                    sb.AppendLine("    , [Quantity]");
                    sb.AppendLine("    , [SkuPropertiesName]");
                    sb.AppendLine("    , [UnitPrice]");
                    sb.AppendLine("    , [DiscountPrice]");
                    sb.AppendLine("    , [Discount]");
                    sb.AppendLine("    , [TotalFee]");
                    sb.AppendLine("    , [RefundID]");
                    sb.AppendLine("    , [RefundStatus]");
                    sb.AppendLine("    , [RefundAmount]");
                    sb.AppendLine("    , [RefundApplyTime]");
                    sb.AppendLine("    , [RefundReason]");
                    sb.AppendLine("    , [EOrderGoodsID]");
                    sb.AppendLine("    , [HasGoodsReturn]");
                    sb.AppendLine("    , [ReturnExpressNo]");
                    sb.AppendLine("    , [ReturnLogisticsName]");
                    sb.AppendLine("    , [ReturnPostFee]");
                    sb.AppendLine("    , [FenxiaoPrice]");
                    sb.AppendLine("    , [GUIDS]");
                    // Selecting a column the table lacks would make the whole batch fail with an
                    // invalid column name, which is why each optional column is guarded.
                    if (hasIsGiftGoodsColumn)
                        sb.AppendLine("     , [IsGiftGoods]");
                    if (hasGoodsTypeColumn)
                        sb.AppendLine("     , [GoodsType]");
                    if (hasWebBarcodeNumColumn)
                        sb.AppendLine("     , [WebBarcodeNum]");
                    if (hasWebGoodsNumColumn)
                        sb.AppendLine("     , [WebGoodsNum]");
                    // These columns follow the optional ones unconditionally, so their position in
                    // the DataTable shifts by however many optional columns were included.
                    sb.AppendLine("    ,[VipPoOrderID]");
                    sb.AppendLine("    , [Kuanhao]");
                    sb.AppendLine("    , [BrandID]");   //WCF需要，修改列上传值加入列
                    sb.AppendLine("    , [BrandName]"); //WCF需要，修改列上传值加入列
                    if (hasCooperationNoColumn)
                    {
                        sb.AppendLine("    , [CooperationNo]");
                    }
                    sb.AppendLine("    , [SFFreeDelivery]");
                    sb.AppendLine("    , [PriorityDelivery]");
                    sb.AppendLine("    , [QualityCheckFlag]");
                    sb.AppendLine("    , [ProblemDesc]");  //问题件处理
                    sb.AppendLine("    , [OrderLabel]");  //电子面单 OrderLabel 标签列表
                    sb.AppendLine(" FROM KS2_RetailOrderGoodsTemp");
                    sb.AppendLine(" WHERE 1 = 2");

                    // The third result set gives the promotion schema, again with no rows.
                    sb.AppendLine("SELECT AutoID");
                    sb.AppendLine("    , [RetailOrderID]");
                    sb.AppendLine("    , [PromotionName]");
                    sb.AppendLine("    , [DiscountAmount]");
                    sb.AppendLine("    , [GiftItemName]");
                    sb.AppendLine("    , [GiftItemQuantity]");
                    sb.AppendLine("    , [GUIDS]");
                    sb.AppendLine(" FROM KS2_RetailOrderPromotionTemp");
                    sb.AppendLine(" WHERE 1 = 2");

                    // All three SELECTs go in one command, so ExecuteDataSet returns one DataTable
                    // per result set in statement order.
                    using (cmdGetTableTempStructure = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmdGetTableTempStructure.Connection = conn;

                        // The tables come back with default names. They are renamed by position
                        // because InsertTempByDs looks them up by these exact names, and the
                        // bulk-copy helper receives only the DataTable.
                        dsResult = db.ExecuteDataSet(cmdGetTableTempStructure);
                        dsResult.Tables[0].TableName = "KS2_RetailOrderTemp";
                        dsResult.Tables[1].TableName = "KS2_RetailOrderGoodsTemp";
                        dsResult.Tables[2].TableName = "KS2_RetailOrderPromotionTemp";
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full SQL text built so far together with the exception.
                Log.SaveLog("KS2_RetailOrderProcess(GetDataSet)", ex, sb.ToString());
                throw ex;
            }

            // dsResult is assigned only inside the try, so this line is reached only after the
            // query succeeded.
            return dsResult;
        }
        /// <summary>
        /// 插入订单到数据库。
        /// </summary>
        /// <param name="ds">包含 KS2_RetailOrderTemp、KS2_RetailOrderGoodsTemp、KS2_RetailOrderPromotionTemp 表实例的 DataSet。</param>
        /// <exception cref="DataException">访问数据时出错。</exception>
        public void InsertTempByDs(DataSet ds, string ksCustomer_ID, string guid)
        {
            // Inserts one import batch. The three tables are bulk-copied on one SqlConnection, and
            // then the RegionZYUzishuju option may trigger the region pass for the same customer
            // and guid. On any failure, DeleteTempData receives the batch guid before the
            // exception is rethrown, and the connection is closed in every case.
            Database db = DatabaseService.NewDatabase();
            // Bulk copy needs a SqlClient connection. The as-cast yields null for any other
            // provider, and that case is rejected before the connection is opened.
            var conn = db.CreateConnection() as System.Data.SqlClient.SqlConnection;
            if (conn == null)
            {
                throw new ArgumentException("不是指定类型的DbConnection，或者conn为空。", "conn");
            }

            try
            {
                conn.Open();
                InsertTempByDs(conn, ds, ksCustomer_ID, guid);
                // The option is read as a string for this customer. bool.TryParse accepts only
                // "true" or "false" in any letter case, with surrounding whitespace ignored.
                // Values such as "1", "yes", an empty string or null leave the flag false, so the
                // region pass is skipped.
                var regionZYUzishuju = _dalKS2_Options.GetOptions(ksCustomer_ID, EOptionsKey.RegionZYUzishuju);
                bool regionZYUzishujuFlag = false;
                if (bool.TryParse(regionZYUzishuju, out regionZYUzishujuFlag) && regionZYUzishujuFlag)
                {
                    // This pass opens its own connection and runs after all three bulk copies have
                    // returned. It matches rows by KSCustomer_ID and GUIDS, so only rows whose
                    // GUIDS equals guid are affected.
                    UpdataDeliveryByRegion(ksCustomer_ID, guid);
                }
            }
            catch (System.Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.InsertTempByDs(DataSet ds, string ksCustomer_ID, string guid)", ex, "");

                // Runs for failures in the bulk copy, the option lookup or the region pass alike,
                // so a batch that was partly inserted or partly updated is handed over for removal
                // by its guid.
                DeleteTempData(guid);

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    // The null check always passes here because a null connection already threw
                    // above; Close runs whether or not the try succeeded.
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Checks that all three tables are present by name before copying anything, so a DataSet
        /// missing a table throws ArgumentOutOfRangeException with no rows written. The copies then
        /// run orders, goods, promotions, each on its own. If a later copy fails, rows from the
        /// earlier ones remain, and the public overload handles that failure.
        /// </summary>
        private void InsertTempByDs(System.Data.SqlClient.SqlConnection conn, DataSet ds, string ksCustomer_ID, string guid)
        {
            DataTable dtOrder = ds.Tables["KS2_RetailOrderTemp"];
            DataTable dtOrderGoods = ds.Tables["KS2_RetailOrderGoodsTemp"];
            DataTable dtOrderPromotion = ds.Tables["KS2_RetailOrderPromotionTemp"];

            if (dtOrder == null)
            {
                throw new ArgumentOutOfRangeException("ds", "不包含表 KS2_RetailOrderTemp");
            }
            if (dtOrderGoods == null)
            {
                throw new ArgumentOutOfRangeException("ds", "不包含表 KS2_RetailOrderGoodsTemp");
            }
            if (dtOrderPromotion == null)
            {
                throw new ArgumentOutOfRangeException("ds", "不包含表 KS2_RetailOrderPromotionTemp");
            }

            // The batch rows must already carry GUIDS and KSCustomer_ID values set by the caller.
            // The region pass finds the batch only through those columns, not through the guid
            // argument.
            DatabaseService.SqlBulkCopyToTable(conn, dtOrder);
            DatabaseService.SqlBulkCopyToTable(conn, dtOrderGoods);
            DatabaseService.SqlBulkCopyToTable(conn, dtOrderPromotion);
        }

        /// <summary>
        /// 按地区调整订单的配货模式。
        /// </summary>
        /// <param name="ksCustomer_ID">客服ID</param>
        /// <param name="guid">导入批次</param>
        private void UpdataDeliveryByRegion(string ksCustomer_ID, string guid)
        {
            // Runs the region-based delivery reassignment on a fresh connection. It builds a
            // scratch table of candidate delivery units per order, applies the top-ranked
            // candidate to each order, and then drops the scratch table. The builder is shared
            // with both helpers so the catch block logs whichever statement was last being built.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // 生成发货单位表。
                    string tbDeliveryUnit = GetDeliveryUnit(db, conn, sb, ksCustomer_ID, guid);
                    // 更新订单的发货单位。
                    UpdateDeliveryUnit(db, conn, tbDeliveryUnit, sb);
                    // The scratch table name comes from GetDeliveryUnit, and the table is dropped
                    // only after UpdateDeliveryUnit has finished reading it.
                    DatabaseService.DropTable(conn, null, tbDeliveryUnit);
                }

            }
            catch (System.Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess.UpdataDeliveryByRegion(string ksCustomer_ID, string guid)", ex, sb.ToString());

                throw;
            }

        }

        /// <summary>
        /// Copies the winning delivery unit of each order into KS2_RetailOrderTemp. The scratch
        /// table holds only rows of the current batch, so the join limits the update to that batch.
        /// Orders with no scratch row keep their existing Warehouse_No and Customer_id because the
        /// join is an inner join.
        /// </summary>
        private static void UpdateDeliveryUnit(Database db, DbConnection conn, string tbDeliveryUnit, StringBuilder sb)
        {
            // 变更 Customer_id、Warehouse_No。
            sb.Length = 0;
            sb.AppendLine("UPDATE A");
            // Type decides which column receives ItemID, and the other column is set to NULL, so
            // an updated order ends with at most one delivery unit. For example, a row with Type =
            // 2 and ItemID 'W01' sets Warehouse_No = 'W01' and Customer_id = NULL. A Type that is
            // neither 1 nor 2 clears both columns.
            sb.AppendLine(" SET A.Warehouse_No = CASE WHEN B.Type = 2 THEN B.ItemID ELSE NULL END");
            sb.AppendLine("   , A.Customer_id = CASE WHEN B.Type = 1 THEN B.ItemID ELSE NULL END");
            sb.AppendLine(" FROM KS2_RetailOrderTemp A");
            // The scratch table name is concatenated into the SQL inside brackets because it is an
            // identifier and cannot be passed as a parameter.
            sb.AppendLine(" INNER JOIN [" + tbDeliveryUnit + "] B ON A.RetailOrderID = B.RetailOrderID");
            // RowNum is assigned per RetailOrderID by the ROW_NUMBER ordering in GetDeliveryUnit,
            // so RowNum = 1 is the lowest Level, and among equal Levels the lowest ItemID.
            sb.AppendLine(" WHERE B.RowNum = 1"); // 可能有多条匹配，只变更匹配优先级高的那一条。

            using (DbCommand cmdUpdateDeliveryUnit = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdUpdateDeliveryUnit.Connection = conn;
                cmdUpdateDeliveryUnit.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 生成发货单位表。
        /// </summary>
        /// <param name="db">DB</param>
        /// <param name="conn">连接</param>
        /// <param name="sb">StringBuilder</param>
        /// <param name="ksCustomer_ID">客服ID</param>
        /// <param name="guid">导入批次</param>
        /// <returns>发货单位表</returns>
        private string GetDeliveryUnit(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID, string guid)
        {
            // The generated name is used three ways: as the scratch table, inside the clustered
            // index name, and as the return value. The caller must drop this table.
            string tbDeliveryUnit = DatabaseService.NewTempTableName();

            // 创建临时表。
            sb.Length = 0;
            // SELECT TOP 0 … INTO creates an empty table whose column types are taken from these
            // expressions. The join only supplies types, and no rows are copied.
            sb.AppendLine("SELECT TOP 0 ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID ORDER BY B.Level ASC, B.ItemID ASC) RowNum");
            sb.AppendLine("    , A.RetailOrderID");
            sb.AppendLine("    , B.Type");
            sb.AppendLine("    , B.ItemID");
            sb.AppendLine(" INTO [" + tbDeliveryUnit + "]");
            sb.AppendLine(" FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine(" INNER JOIN KS2_RegionSetting B WITH(NOLOCK) ON A.ReceiverState LIKE '%' + B.ReceiverState + '%'");
            
            using (DbCommand cmdGetDeliveryUnit = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdGetDeliveryUnit.Connection = conn;
                cmdGetDeliveryUnit.ExecuteNonQuery();
            }

            // 插入发货单位数据。
            sb.Length = 0;
            // 处理时销售平台
            sb.AppendLine("IF (COL_LENGTH('KS2_Customer','StockIDPriority') IS NULL AND COL_LENGTH('KS2_Customer','DelCustomer_ID') IS NULL)");//暂时未加字段
            sb.AppendLine("BEGIN");

            sb.AppendLine("     INSERT INTO [" + tbDeliveryUnit + "] (RowNum, RetailOrderID, Type, ItemID)");
            // A region setting matches when its province text is contained in the order's
            // ReceiverState. For example, an order state '广东省' matches a setting of '广东'. An empty
            // setting value becomes '%%' and matches any non-null state, while a NULL setting
            // value makes LIKE unknown and the row is dropped.
            sb.AppendLine("     SELECT ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID ORDER BY B.Level ASC, B.ItemID ASC) RowNum");
            sb.AppendLine("         , A.RetailOrderID");
            sb.AppendLine("         , B.Type");
            sb.AppendLine("         , B.ItemID");
            sb.AppendLine("     FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine("     INNER JOIN KS2_RegionSetting B WITH(NOLOCK) ON A.ReceiverState LIKE '%' + B.ReceiverState + '%'");
            // The customer and batch filter keeps the scratch table limited to the rows just
            // bulk-copied.
            sb.AppendLine("     WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine("     AND A.GUIDS = @GUIDS");
            // '> ''' excludes both NULL and empty states, so orders without a province are never
            // reassigned.
            sb.AppendLine("     AND A.ReceiverState > ''"); // 优化：按空条件排除
            sb.AppendLine("     AND A.ReceiverCity LIKE '%' + B.ReceiverCity + '%'");
            // The city and district use the same containment test. When an order's city is NULL,
            // the row never matches. When the city is an empty string, it matches only a setting
            // whose city is also empty, because '' LIKE '%%' is true while '' LIKE '%x%' is false.
            sb.AppendLine("     AND A.ReceiverDistrict LIKE '%' + B.ReceiverDistrict + '%' "); // A.ReceiverCity / A.ReceiverDistrict 可能为空。
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            // 3:强制指定 2.本阶段配货优先级高于地区 范围是按导入客服查找(没有启用也按默认配货逻辑)
            sb.AppendLine("     DECLARE @StockIDPriority VARCHAR(30)"); 
            // Takes the first character of StockIDPriority and defaults it to 1 when the column is
            // NULL. For example, '2…' becomes '2' and selects the forced branch. If the customer
            // has no KS2_Customer row, the variable stays NULL, the IF below is false, and region
            // matching is used.
            sb.AppendLine("     SELECT @StockIDPriority = ISNULL(LEFT(StockIDPriority,1),1) FROM KS2_Customer WHERE KSCustomer_ID = @KSCustomer_ID"); 
            sb.AppendLine("     IF( @StockIDPriority = 3 OR @StockIDPriority = 2)"); 
            sb.AppendLine("     BEGIN");
            sb.AppendLine("         INSERT INTO [" + tbDeliveryUnit + "] (RowNum, RetailOrderID, Type, ItemID)");
            // In the forced branch every batch order gets a Type 1 row carrying the customer's
            // DelCustomer_ID, with no region check. UpdateDeliveryUnit then sets Customer_id to
            // that value and clears Warehouse_No. A NULL DelCustomer_ID therefore leaves
            // Customer_id NULL.
            sb.AppendLine("         SELECT ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID ORDER BY A.RetailOrderID  ASC) RowNum");
            sb.AppendLine("             , A.RetailOrderID");
            sb.AppendLine("             , 1");
            sb.AppendLine("             , C.DelCustomer_ID");
            sb.AppendLine("         FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine("         INNER JOIN KS2_Customer C WITH(NOLOCK) ON A.KSCustomer_ID = C.KSCustomer_ID");
            sb.AppendLine("         WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine("         AND A.GUIDS = @GUIDS");
            sb.AppendLine("         ");
            sb.AppendLine("     END");
            sb.AppendLine("     ELSE");
            sb.AppendLine("     BEGIN");
            sb.AppendLine("         INSERT INTO [" + tbDeliveryUnit + "] (RowNum, RetailOrderID, Type, ItemID)");
            // This is the same region ranking as the first branch. It is used when the priority
            // columns exist but the customer's priority is neither 2 nor 3.
            sb.AppendLine("         SELECT ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID ORDER BY B.Level ASC, B.ItemID ASC) RowNum");
            sb.AppendLine("             , A.RetailOrderID");
            sb.AppendLine("             , B.Type");
            sb.AppendLine("             , B.ItemID");
            sb.AppendLine("         FROM KS2_RetailOrderTemp A WITH(NOLOCK)");
            sb.AppendLine("         INNER JOIN KS2_RegionSetting B WITH(NOLOCK) ON A.ReceiverState LIKE '%' + B.ReceiverState + '%'");
            sb.AppendLine("         WHERE A.KSCustomer_ID = @KSCustomer_ID");
            sb.AppendLine("         AND A.GUIDS = @GUIDS");
            sb.AppendLine("         AND A.ReceiverState > ''"); // 优化：按空条件排除
            sb.AppendLine("         AND A.ReceiverCity LIKE '%' + B.ReceiverCity + '%'");
            sb.AppendLine("         AND A.ReceiverDistrict LIKE '%' + B.ReceiverDistrict + '%' "); // A.ReceiverCity / A.ReceiverDistrict 可能为空。
            sb.AppendLine("     END");
            sb.AppendLine("END");
            // The clustered index is created after whichever branch ran, to serve the
            // RetailOrderID join in UpdateDeliveryUnit.
            sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tbDeliveryUnit + " ON [" + tbDeliveryUnit + "](RetailOrderID)");

            using (DbCommand cmdGetDeliveryUnit = db.GetSqlStringCommand(sb.ToString()))
            {
                cmdGetDeliveryUnit.Connection = conn;
                // Both filters are bound as AnsiString parameters, and every branch of the batch
                // uses them.
                db.AddInParameter(cmdGetDeliveryUnit, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(cmdGetDeliveryUnit, "GUIDS", DbType.AnsiString, guid);
                cmdGetDeliveryUnit.ExecuteNonQuery();
            }

            // The scratch table is returned filled and indexed, and the caller owns dropping it.
            return tbDeliveryUnit;
        }

        /// <summary>
        /// 取得指定EOrderID在KS2_RetailOrder不存在的订单号
        /// </summary>
        /// <param name="dt">订单用eorderid数据源</param>
        /// <param name="guid">guid</param>
        /// <returns>节点名：EOrderID</returns>
        public DataTable GetNotExistsOrders(DataTable dt, string guid)
        {
            // Bulk-loads the caller's external order IDs into KS2_EOrderIDTemp and returns the IDs
            // in this batch that have no KS2_RetailOrder row for the same KSCustomer_ID. The same
            // EOrderID stored under another customer still counts as not existing. The result has
            // one column, EOrderID. The finally block closes the connection and deletes this
            // batch's staging rows on a separate connection, whether the query succeeded or
            // failed.
            Database db = DatabaseService.NewDatabase();
            // The SqlClient connection is required for bulk copy, and a non-SqlClient provider is
            // rejected before opening.
            System.Data.SqlClient.SqlConnection conn = db.CreateConnection() as System.Data.SqlClient.SqlConnection;
            if (conn == null)
            {
                throw new ArgumentException("不是指定类型的DbConnection，或者conn为空。", "conn");
            }

            StringBuilder sb = new StringBuilder();
            try
            {
                conn.Open();
                // This overwrites the caller's TableName. The bulk-copy helper receives only the
                // DataTable, so this name is what ties it to KS2_EOrderIDTemp. The table needs
                // GUID, KSCustomer_ID and EOrderID columns for the query below.
                dt.TableName = "KS2_EOrderIDTemp";
                DatabaseService.SqlBulkCopyToTable(conn, dt);//导入数据到sql临时表
                sb.Length = 0;
                sb.AppendLine("SELECT A.EOrderID");
                sb.AppendLine("  FROM KS2_EOrderIDTemp A");
                // Filtering on GUID keeps staging rows from other batches in the shared table out
                // of the result.
                sb.AppendLine(" WHERE A.[GUID] = @GUID");
                sb.AppendLine("   AND NOT EXISTS(SELECT 1");
                sb.AppendLine("                    FROM KS2_RetailOrder CA WITH(NOLOCK)");
                sb.AppendLine("                   WHERE CA.EOrderID = A.EOrderID");
                sb.AppendLine("                     AND CA.KSCustomer_ID = A.KSCustomer_ID)");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "GUID", DbType.AnsiString, guid);
                    // The returned table is materialised before the finally block deletes the
                    // staging rows, so the deletion does not affect the result.
                    return db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("GetNotExistsOrders", ex, sb.ToString());
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
                // Only rows whose GUID equals guid are removed. Staging rows the caller loaded
                // with a different GUID stay in the table.
                DeleteEOrderIDTemp(guid);
            }
        }

        /// <summary>
        /// 删除SQL临时表数据
        /// </summary>
        /// <param name="guid">导入批次</param>
        private void DeleteEOrderIDTemp(string guid)
        {
            // Removes one batch's staging rows from KS2_EOrderIDTemp on its own connection. With
            // no matching GUID it deletes nothing and does not fail.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("DELETE FROM KS2_EOrderIDTemp");
                    sb.AppendLine(" WHERE [GUID] = @GUID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "GUID", DbType.AnsiString, guid);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("DeleteEOrderIDTemp", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 记录已回写订单日志
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <param name="EOrderID"></param>
        /// <param name="type">1.缺货消息，2.超时消息</param>
        public void InsertOXOLog(string RetailOrderID, string EOrderID, int type)
        {
            // Records that a notice was sent for an order. IF NOT EXISTS skips the insert when the
            // same RetailOrderID, EOrderID and Type are already logged, so repeated calls for one
            // notice leave a single row. The logged rows are what make GetOutStock (Type 1) and
            // GetOutTimeOrder (Type 2) stop returning that order.
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                sb.Clear();
                sb.AppendLine(" IF NOT EXISTS(select 1 from KS2_OXOOutStockLog where RetailOrderID=@RetailOrderID and EOrderID=@EOrderID and [Type]=@Type)");
                sb.AppendLine("Insert Into KS2_OXOOutStockLog(RetailOrderID,EOrderID,[Type],inputTime)");
                // inputTime is taken from the database server's clock through GetDate(), not from
                // the calling machine.
                sb.AppendLine("Values(@RetailOrderID,@EOrderID,@Type,GetDate()) ");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                    db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                    // type is bound with DbType.AnsiString, so the integer is sent as text for
                    // both the existence check and the insert.
                    db.AddInParameter(cmd, "Type", DbType.AnsiString, type);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("KS2_RetailOrderProcess(InsertOXOLog)", ex, sb.ToString());
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取缺货订单
        /// </summary>
        /// <param name="ksCustomerID"></param>
        /// <returns></returns>
        public DataTable GetOutStock(string ksCustomerID)
        {
            // Lists the customer's orders that have OperatorStatusID 0 and isLackStock 1 and no
            // Type 1 log row. Once InsertOXOLog(…, 1) records an order, it drops out of later
            // calls. The result has the columns EOrderID and RetailOrderID.
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                sb.Clear();
                sb.AppendLine(" Select dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.RetailOrderID");
                sb.AppendLine(" From KS2_RetailOrder A");
                sb.AppendLine(" Where 1=1");
                sb.AppendLine(" And A.KSCustomer_ID=@KSCustomer_ID");
                sb.AppendLine(" And a.OperatorStatusID=0");
                sb.AppendLine(" And A.isLackStock=1");
                sb.AppendLine(" And Not Exists(");
                // The log match requires both RetailOrderID and the EOrderID computed for that
                // order. If the function later yields a different EOrderID, the existing log row
                // no longer matches and the order is returned again.
                sb.AppendLine("        Select 1 From KS2_OXOOutStockLog CA Where CA.RetailOrderID=A.RetailOrderID And dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=CA.EOrderID");
                sb.AppendLine("              and CA.[Type]=1");
                sb.AppendLine("               )");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                    // Copy returns a new DataTable with the same schema and rows that does not
                    // belong to the DataSet produced by ExecuteDataSet.
                    return db.ExecuteDataSet(cmd).Tables[0].Copy();
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetOutStock)", ex, sb.ToString());
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取超时订单
        /// </summary>
        /// <param name="ksCustomerID"></param>
        /// <param name="OutStockTime"></param>
        /// <returns></returns>
        public DataTable GetOutTimeOrder(string ksCustomerID,int OutStockTime)
        {
            // Uses the same selection as GetOutStock, narrowed to orders whose DownloadTime plus
            // OutStockTime hours has passed, and de-duplicated against Type 2 log rows instead of
            // Type 1. InsertOXOLog(…, 2) then removes an order from later results.
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                conn = db.CreateConnection();
                conn.Open();
                sb.Clear();
                sb.AppendLine(" Select dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.RetailOrderID");
                sb.AppendLine(" From KS2_RetailOrder A");
                sb.AppendLine(" Where 1=1");
                sb.AppendLine(" And A.KSCustomer_ID=@KSCustomer_ID");
                sb.AppendLine(" And a.OperatorStatusID=0");
                sb.AppendLine(" And A.isLackStock=1");
                // For example, with DownloadTime at 10:00 and OutStockTime 24, the order qualifies
                // from 10:00 the next day. With OutStockTime 0, every lacking order qualifies at
                // once. A NULL DownloadTime never qualifies.
                sb.AppendLine(" And DATEADD(hh,@OutStockTime,a.DownloadTime)<=GetDate()");
                sb.AppendLine(" And Not Exists(");
                sb.AppendLine("        Select 1 From KS2_OXOOutStockLog CA Where CA.RetailOrderID=A.RetailOrderID And dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)=CA.EOrderID");
                sb.AppendLine("              and CA.[Type]=2");
                sb.AppendLine("               )");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                    // The hour offset is bound as Int32 because DATEADD needs an integer count of
                    // hours.
                    db.AddInParameter(cmd, "OutStockTime", DbType.Int32, OutStockTime);
                    return db.ExecuteDataSet(cmd).Tables[0].Copy();
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrderProcess(GetOutStock)", ex, sb.ToString());
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }
    }
}
