/*
 * Turns JIT-X orders fetched from the VIP platform into retail order entities, and fills style
 * data into goods rows by barcode. TransToEntity drives the conversion. TransOrderToEntity fills
 * the header, including warehouse routing, and then each goods line is converted and copies the
 * header's priority flag. The header's PO list and quality-check flag are then derived from the
 * lines. Two DataTables act as per-instance caches, one for barcode rows and one for the
 * customer's online-to-local warehouse mapping, so an instance reused across many orders goes to
 * the database less often.
 */
using System;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using vipapis.delivery;
using com.vip.vis.order.jit.service.JitXOrderInfo;

namespace Kingshop.Api.VIP
{
    public class OrderProcessVIP : OrderProcess
    {
        /// <summary>
        /// Cache of barcode rows already fetched from the database, null until the first successful
        /// lookup. Only hits are stored, so an unknown barcode is queried again on every call.
        /// </summary>
        private DataTable _dtBarcode;
        /// <summary>
        /// Online warehouse mapping for this customer. It is loaded on first need by
        /// TransOrderToEntity or ConvertServiceWareHouse and then kept for the life of the
        /// instance, so later changes in the database are not seen by it.
        /// </summary>
        private DataTable _dtJITXOnlineWareHouse;

        private readonly KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();

        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public OrderProcessVIP(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            
        }

        /// <summary>
        /// Overwrites Goods_No, ColorID, Long and Size on each goods row with values looked up by
        /// the row's BarCode column. Rows whose barcode is not found keep their values, and a null
        /// or empty table is a no-op.
        /// </summary>
        public void FillBarcodeInfo(DataTable dtGoods)
        {
            if (dtGoods == null || dtGoods.Rows.Count <= 0)
            {
                return;
            }

            foreach (DataRow drGoods in dtGoods.Rows)
            {
                DataRow drBarcode = GetBarcodeRow(ConvertService.ConvertToString(drGoods["BarCode"]));
                if (drBarcode != null)
                {
                    drGoods["Goods_No"] = ConvertService.ConvertToString(drBarcode["Goods_No"]);
                    drGoods["ColorID"] = ConvertService.ConvertToString(drBarcode["ColorID"]);
                    drGoods["Long"] = ConvertService.ConvertToString(drBarcode["Long"]);
                    drGoods["Size"] = ConvertService.ConvertToString(drBarcode["Size"]);
                }
            }
        }

        private DataRow GetBarcodeRow(string barcode)
        {
            DataRow drResult = null;

            // Once the value starts with an apostrophe, Trim strips apostrophes from both ends, so
            // 'ABC' and 'ABC both become ABC.
            if (barcode != null && barcode.StartsWith("'"))
            {
                barcode = barcode.Trim('\'');
            }

            //如果已存在缓存DataTable中
            if (_dtBarcode != null)
            {
                // Quotes are doubled so the barcode is read as a literal in the filter expression,
                // and a null barcode searches for the empty string.
                DataRow[] drCache = _dtBarcode.Select(string.Format("Barcode='{0}'", (barcode ?? string.Empty).Replace("'", "''")));
                drResult = drCache.Length > 0 ? drCache[0] : null;
            }

            //缓存中没有数据则从数据库获取并加入缓存
            if (drResult == null)
            {
                drResult = _dalKS2_OnlineGoods.GetBarcode(barcode);

                if (drResult != null)
                {
                    // The first fetched row sets up the cache: Copy brings the schema, and
                    // clearing the rows leaves only the columns, so the ItemArray values line up
                    // with them.
                    if (_dtBarcode == null)
                    {
                        _dtBarcode = drResult.Table.Copy();
                        _dtBarcode.Rows.Clear();
                    }
                    _dtBarcode.Rows.Add(drResult.ItemArray);
                }
            }

            return drResult;
        }

        public void SaveWaitDeliveryOrder(DataSet dsOrder)
        {
            _dalKS2_RetailOrderProcess.SaveWaitDeliveryOrder(dsOrder);
        }


        public void SaveJitXChangeWarehouseApplyConfirm(DataSet dsData)
        {
            _dalKS2_RetailOrderProcess.SaveJitXChangeWarehouseApplyConfirm(dsData);
        }


        /// <summary>
        /// The header is built first because each line copies its PriorityDelivery. The PO list is
        /// computed here, after the lines exist, since the call inside TransOrderToEntity sees no
        /// lines yet.
        /// </summary>
        public KS2_RetailOrderInfo TransToEntity(com.vip.vis.order.jit.service.JitXOrderInfo.JitxOrder order)
        {
            var result = TransOrderToEntity(order);

            foreach (var og in order.GetOrder_goods())
            {
                var info = TransOrderGoodsToEntity(og);
                info.PriorityDelivery = result.PriorityDelivery;
                result.KS2_RetailOrderGoods.Add(info);
            }
            // For example, lines with PO numbers P1, blank and P2 give "P1,P2".
            result.VipPoOrderID = GetGoodsPoOrder(result);

            // A single flagged line marks the whole order for quality check.
            if (result.KS2_RetailOrderGoods.Any(x => x.QualityCheckFlag))
            {
                result.QualityCheckFlag = true;
            }
            return result;
        }

        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(com.vip.vis.order.jit.service.JitXOrderInfo.JitxOrderGood orderGoods)
        {
            // The price is used as both unit and discount price with a discount of 1, and a
            // missing quantity counts as 0. For example, quantity 3 at price 19.90 gives TotalFee
            // 59.70, while a null quantity gives 0. The barcode doubles as the SKU ID.
            KS2_RetailOrderGoodsInfo result = new KS2_RetailOrderGoodsInfo
            {
                Quantity = orderGoods.GetQuantity() ?? 0,
                UnitPrice = ConvertService.ConvertToDecimal(orderGoods.GetPrice()),
                DiscountPrice = ConvertService.ConvertToDecimal(orderGoods.GetPrice()),
                Discount = 1,
                TotalFee = (orderGoods.GetQuantity() ?? 0) * ConvertService.ConvertToDecimal(orderGoods.GetPrice()),
                WebGoodsName = orderGoods.GetProduct_name(),
                BarCode = orderGoods.GetBarcode(),
                SkuPropertiesName = string.Empty,
                RefundID = string.Empty,
                RefundStatus = string.Empty,
                SkuID = orderGoods.GetBarcode(),
                VipPoOrderID = orderGoods.GetPo_no(),
                CooperationNo = orderGoods.GetCooperation_no(),
            };

            // A quality-check type above zero flags the line. Zero or below leaves it unflagged,
            // with an empty description and label.
            var qualityCheckFlag = ConvertService.ConvertToInt(orderGoods.GetQuality_check_type()) > 0;
            string problemDesc = string.Empty;
            string orderLabel = string.Empty;
            if (qualityCheckFlag)
            {
                var list = orderGoods.GetCheck_items();

                if (list != null)
                {
                    // For each check item the most specific non-blank text wins: the problem
                    // description, then the third, second and first classification, with a fixed
                    // fallback text when all are blank. The results are joined with the
                    // ideographic comma 、.
                    problemDesc = string.Join("、", list.Select(x =>
                    {
                        var text = x.GetProblem_desc()?.Trim();
                        var third = x.GetThird_classification()?.Trim();
                        var second = x.GetSecond_classification()?.Trim();
                        var first = x.GetFirst_classification()?.Trim();

                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                        else if (!string.IsNullOrWhiteSpace(third))
                        {
                            return third;
                        }
                        else if (!string.IsNullOrWhiteSpace(second))
                        {
                            return second;
                        }
                        else if (!string.IsNullOrWhiteSpace(first))
                        {
                            return first;
                        }

                        return "其他问题";
                    }));

                    orderLabel = string.Join("、", list.Select(x =>
                    {
                        // Labels found in the shared VipJitOrderLabel map are replaced by their
                        // mapped text, and unknown labels pass through trimmed.
                        if (GlobalStaticVariable.VipJitOrderLabel.TryGetValue(ConvertService.ConvertToString(x.GetOrder_label()).Trim(), out string label))
                        {
                            return label;
                        }
                        else
                        {
                            return ConvertService.ConvertToString(x.GetOrder_label()).Trim();
                        }
                    }));
                }
            }
            // A flagged line with no check-item list keeps an empty description and label.
            result.QualityCheckFlag = qualityCheckFlag;
            result.ProblemDesc = problemDesc;
            result.OrderLabel = orderLabel;

            return result;
        }


        /// <summary>
        /// Builds the order header only; goods lines are added by TransToEntity. Buyer fields map
        /// straight across and payment and status go through the base-class converters. Postage,
        /// remarks, invoice fields and completion times start empty.
        /// </summary>
        private KS2_RetailOrderInfo TransOrderToEntity(com.vip.vis.order.jit.service.JitXOrderInfo.JitxOrder order)
        {
            KS2_RetailOrderInfo info = new KS2_RetailOrderInfo();

            info.EOrderID = order.GetOrder_sn();
            info.BuyerRemark = order.GetRemark();
            info.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;

            info.BuyerNo = "";
            info.PaymentTypeID = ConvertPaymentType(order.GetCod_type());
            info.PostFee = 0;
            info.PaymentAmount = ConvertService.ConvertToDecimal(order.GetCod_money());
            info.OrderStatusID = ConvertOrderStatusID(order.GetOrder_status());
            info.SellerRemark = "";
            info.BuyerAlipayNo = string.Empty;

            info.ReceiverName = order.GetBuyer();
            info.ReceiverState = order.GetBuyer_province();
            info.ReceiverCity = order.GetBuyer_city();
            info.ReceiverDistrict = order.GetBuyer_county();
            info.ReceiverAddress = order.GetBuyer_address();
            info.ReceiverZip = order.GetBuyer_postcode();
            info.ReceiverMobile = order.GetBuyer_mobile();
            info.ReceiverPhone = order.GetBuyer_tel();
            info.BuyerAlipayNo = string.Empty;
            info.SellerAlipayNo = string.Empty;
            info.PlatformID = _ksCustomerEx.PlatformID;

            info.NoteTypeID = ConvertNoteType(string.Empty);
            info.InvoiceTypeID = ConvertInvoiceType(string.Empty, EPlatform.JITX);
            info.InvoiceTitle = string.Empty;
            info.InvoiceContent = string.Empty;


            // When the carrier code has no mapping, the raw carrier code is stored instead.
            info.LogisticsID = ConvertLogisticsID(order.GetCarrier_code()) ?? order.GetCarrier_code();
            info.ParentEOrderID = order.GetParent_order_sn();

            // Order type 5 with no delivery warehouse falls back to the customer's default
            // warehouse and leaves IsStoreDelivery unset. Every other order is routed through the
            // online warehouse mapping.
            if (order.GetOrder_type() == 5 && string.IsNullOrWhiteSpace(order.GetDelivery_warehouse()))
            {
                info.Warehouse_No = _ksCustomerEx.Warehouse_No;
            }
            else
            {
                string onlineWareHouseNo = order.GetDelivery_warehouse();
                if (_dtJITXOnlineWareHouse == null)
                {
                    _dtJITXOnlineWareHouse = _dalKS2_RetailOrderProcess.GetJITXOnlineWareHouse(_ksCustomerEx.KSCustomer_ID).Tables[0];
                }

                // A mapped warehouse of type 1 is a store: its number goes to Customer_id and
                // IsStoreDelivery becomes 1. Any other type fills Warehouse_No and sets 0. For
                // example, a row with Warehouse_Type 1 and Warehouse_No S01 sets Customer_id to
                // S01.
                DataRow[] drowWarhouse = _dtJITXOnlineWareHouse.Select(string.Format("WarehouseCode = '{0}'", (onlineWareHouseNo ?? string.Empty).Replace("'", "''")));
                if (drowWarhouse.Length > 0)
                {
                    int type = ConvertService.ConvertToInt(drowWarhouse[0]["Warehouse_Type"]);
                    string ks2Warehouse = ConvertService.ConvertToString(drowWarhouse[0]["Warehouse_No"]);
                    int isStoreDelivery = (type == 1 ? 1 : 0);

                    if (isStoreDelivery == 1)
                    {
                        info.Customer_id = ks2Warehouse;
                    }
                    else
                    {
                        info.Warehouse_No = ks2Warehouse;
                    }
                    info.IsStoreDelivery = isStoreDelivery;

                }
                else
                {
                    // Without a mapping row the platform's own store-delivery flag decides, and
                    // the raw online code is stored unchanged in Customer_id or Warehouse_No.
                    int isStoreDelivery = ConvertService.ConvertToInt(order.GetIs_store_delivery());

                    if (isStoreDelivery == 1)
                    {
                        info.Customer_id = onlineWareHouseNo;
                    }
                    else
                    {
                        info.Warehouse_No = onlineWareHouseNo;
                    }
                    info.IsStoreDelivery = ConvertService.ConvertToInt(order.GetIs_store_delivery());
                }
            }




            info.MergedCode = order.GetMerged_code();
            info.MergedSn = order.GetMerged_sn();

            info.IsJitx = 1;
            // WarehouseCode keeps the platform's code whatever the routing above chose.
            info.WarehouseCode = order.GetDelivery_warehouse();

            // Blank times, and times starting with 0001-01-01 or 1970-01-01, are treated as no
            // time and stored as null.
            if (string.IsNullOrWhiteSpace(order.GetAdd_time()) || order.GetAdd_time().StartsWith("0001-01-01") || order.GetAdd_time().StartsWith("1970-01-01")  )
            {
                info.RetailOrderDate = null;
            }
            else
            {
                info.RetailOrderDate = ConvertService.ConvertToDateTime(order.GetAdd_time());
            }
            info.FinishTime = null;
            info.PayTime = null;
            info.SendTime = null;
            info.InvoicCode = string.Empty;
            // No lines have been added yet, so this yields an empty string; TransToEntity sets it
            // again once the lines exist.
            info.VipPoOrderID = GetGoodsPoOrder(info);
            info.ForbiddingDelivery = order.GetIs_forbidden_delivery() ?? 0;

            // The delivery KPI start time follows the same null rule as the add time.
            if (string.IsNullOrWhiteSpace(order.GetDelivery_kpi_start_time()) || order.GetDelivery_kpi_start_time().StartsWith("0001-01-01")|| order.GetDelivery_kpi_start_time().StartsWith("1970-01-01"))
            {
                info.DeliveryKPITime = null;
            }
            else
            {
                info.DeliveryKPITime = ConvertService.ConvertToDateTime(order.GetDelivery_kpi_start_time());
            }

            var actions = order.GetAction_list();
            if (actions != null)
            {
                // A priority_delivery action sets the header flag that TransToEntity copies to
                // every line.
                if (actions.Any(x => x.GetAction_code() == "priority_delivery"))
                {
                    info.PriorityDelivery = true;
                }

                // Names of the carton, new-carton and gift packaging actions are joined with 、. No
                // such action gives an empty string, and a null action list leaves
                // PackingRequirement untouched.
                info.PackingRequirement = string.Join("、", actions.Where(x => new[] { "carton_package", "newcarton_package", "gift_package" }.Contains(x.GetAction_code())).Select(x => x.GetAction_name()));
            }

            return info;
        }

        /// <summary>
        /// Comma-joins the non-blank PO numbers of the lines in line order, duplicates included.
        /// </summary>
        private string GetGoodsPoOrder(KS2_RetailOrderInfo info)
        {
            return string.Join(",", info.KS2_RetailOrderGoods.Select(a => a.VipPoOrderID).Where(listpo => !string.IsNullOrWhiteSpace(listpo)));
        }

        /// <summary>
        /// Maps an online warehouse code to the local Warehouse_No through the shared cache, and
        /// returns the input unchanged when no mapping row exists. Unlike TransOrderToEntity, it
        /// ignores Warehouse_Type.
        /// </summary>
        private string ConvertServiceWareHouse(string onleWareHouseNo)
        {
            if (_dtJITXOnlineWareHouse == null)
            {
                _dtJITXOnlineWareHouse = _dalKS2_RetailOrderProcess.GetJITXOnlineWareHouse(_ksCustomerEx.KSCustomer_ID).Tables[0];
            }

            DataRow[] drowWarhouse = _dtJITXOnlineWareHouse.Select(string.Format("WarehouseCode = '{0}'", (onleWareHouseNo ?? string.Empty).Replace("'", "''")));
            if (drowWarhouse.Length > 0)
            {
                return ConvertService.ConvertToString(drowWarhouse[0]["Warehouse_No"]);
            }
            return onleWareHouseNo;
        }
    }
}
