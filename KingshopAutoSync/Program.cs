using System;
using System.Collections.Generic;
using System.Data;
using Kingshop.Api;
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;

namespace KingshopAutoSync
{
    // The auto-sync service's start: runs one job for every shop that KS2_Customer lists for it, then the job's After
    // step, if it has one, once.
    public class Program
    {
        private class Job
        {
            public string Usage;
            public Func<string[], List<KSCustomerEx>> Shops;
            public Func<KSCustomerEx, string[], object> Run;
            public Func<object> After;
        }

        private static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>
        {
            { "download", new Job { Usage = "FROM TO: download orders",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoDownload(),
                Run = (c, a) => ApiFactory.NewOrder(c).Download(Time(a, 1, -1), Time(a, 2, 0)) } },
            { "stockout", new Job { Usage = "TO: download orders waiting for the seller's stock-out",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoDownload().FindAll(c => c.PlatformID == (int)EPlatform.Taobao
                    || c.PlatformID == (int)EPlatform.Jingdong || c.PlatformID == (int)EPlatform.JDCZ),
                Run = (c, a) => ApiFactory.NewOrder(c).DownloadWaitSellerStockOutOrders(Time(a, 1, 0)) } },
            { "oxooutstock", new Job { Usage = "HOURS: report Vipoxo stock-outs, confirm orders older than HOURS",
                Shops = a => new KS2_Customer().GetKS2CustomerForOXOOutStock(),
                Run = (c, a) => ((OrderVIPOXO)ApiFactory.NewOrder(c)).ExecOuStock(int.Parse(a[1])) } },
            { "jitxwait", new Job { Usage = "FROM TO: confirm VIP JITX orders waiting for a warehouse, then sort them",
                Shops = a => new KS2_Customer().GetJITXWaitOrderCustomerID(),
                Run = JitxWait,
                After = () => new KS2_RetailOrderProcess().AutoSortingJITXRetailOrder() } },
            { "skunotify", new Job { Usage = "FROM TO: download Taobao SKU-change notices",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoDownload().FindAll(c => c.PlatformID == (int)EPlatform.Taobao),
                Run = (c, a) => ((OrderTaobao)ApiFactory.NewOrder(c)).DownModifySkuNotify(Time(a, 1, -1), Time(a, 2, 0)) } },
            { "goods", new Job { Usage = "download listings",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoDownloadOnlineGoods(),
                Run = (c, a) => ApiFactory.NewGoods(c).Download(null) } },
            { "stock", new Job { Usage = "upload stock",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoStockSync(null),
                Run = (c, a) => ApiFactory.NewIStock(c).Upload(null) } },
            { "fullstock", new Job { Usage = "[KSCUSTOMER_IDS]: upload all stock",
                Shops = a => new KS2_Customer().GetKS2CustomerByFullUploadStock(a.Length > 1 ? a[1] : null),
                Run = (c, a) => ApiFactory.NewStock(c).FullUpload() } },
            { "delivery", new Job { Usage = "KSCUSTOMER_ID FROM TO: send shipping",
                Shops = a => new KS2_Customer().GetKS2CustomerInfoForDelivery(a.Length > 1 ? a[1] : null),
                Run = Deliver } },
            { "refund", new Job { Usage = "download refunds",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoReturn(),
                Run = (c, a) => ApiFactory.NewRefund(c).Download() } },
            { "refundstatus", new Job { Usage = "download refund status",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoReturnCentral(),
                Run = (c, a) => ApiFactory.NewRefundStatus(c).DownloadRefundStatus() } },
            { "agintentrefund", new Job { Usage = "FROM TO: download Taobao refund intents while the sale window is open",
                Shops = a => new KS2_Customer().GetKS2CustomerInfoForDownAgIntentRefund(),
                Run = (c, a) =>
                {
                    RefundTaobao refund = (RefundTaobao)ApiFactory.NewRefund(c);
                    return refund.GetGrandSaleOptions() ? refund.DownAgIntentRefund(Time(a, 1, -1), Time(a, 2, 0)) : (object)"sale window closed";
                } } },
            { "exchange", new Job { Usage = "FROM TO: download exchanges",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoExchange(),
                Run = (c, a) => ApiFactory.NewExchange(c).Download(Time(a, 1, -1), Time(a, 2, 0)) } },
            { "sendgoodscancel", new Job { Usage = "cancel shipping of refunded orders",
                Shops = a => new KS2_Customer().GetKS2CustomerForAG(),
                Run = (c, a) => ApiFactory.NewSendGoodsCancel(c).Cancel() } },
            { "safelog", new Job { Usage = "upload the data-safety log",
                Shops = a => new KS2_Customer().GetKS2CustomerForAutoDownload(),
                Run = (c, a) => { ApiFactory.NewSafeLog(c).UploadSafeLog(c.PlatformID); return "done"; } } },
            { "jdlog", new Job { Usage = "upload the JD operation log",
                Shops = a => new KS2_Customer().GetAllKsCustomerForPlatformID((int)EPlatform.Jingdong),
                Run = (c, a) => { new Kingshop.Api.Jingdong.JDSafe(c).UploadJDLog(); return "done"; } } },
            { "fulllink", new Job { Usage = "send Taobao full-link events",
                Shops = a => new KS2_Customer().GetKS2CustomerForFullLink(),
                Run = (c, a) => new Kingshop.Api.Taobao.Qimen(c).FullLink() } },
        };

        public static int Main(string[] args)
        {
            Job job;
            if (args.Length == 0 || !Jobs.TryGetValue(args[0].ToLowerInvariant(), out job))
            {
                Console.WriteLine("Usage: KingshopAutoSync JOB [ARGS]   (times as yyyy-MM-dd HH:mm:ss; FROM defaults to a day ago, TO to now)");
                foreach (var pair in Jobs)
                {
                    Console.WriteLine("  " + pair.Key.PadRight(16) + pair.Value.Usage);
                }
                return 1;
            }
            List<KSCustomerEx> shops;
            try
            {
                shops = job.Shops(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot list the shops: " + ex.Message);
                return 2;
            }
            Console.WriteLine(args[0] + ": " + shops.Count + " shop(s)");
            foreach (KSCustomerEx shop in shops)
            {
                try
                {
                    object result = job.Run(shop, args);
                    ApiResult apiResult = result as ApiResult;
                    Console.WriteLine(shop.KSCustomer_ID + ": " + (apiResult == null ? result : apiResult.Code + " " + apiResult.Msg));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(shop.KSCustomer_ID + ": error " + ex.Message);
                }
            }
            if (job.After != null)
            {
                Console.WriteLine(args[0] + ": " + job.After());
            }
            return 0;
        }

        private static DateTime Time(string[] args, int index, int daysBack)
        {
            return args.Length > index ? DateTime.Parse(args[index]) : DateTime.Now.AddDays(daysBack);
        }

        // Each row of the delivery data becomes a DeliveryInfo, its columns matched to the properties by name.
        private static object Deliver(KSCustomerEx shop, string[] args)
        {
            KS2_Delivery dal = new KS2_Delivery();
            DataSet orders = dal.GetAllRetailOrder(shop.KSCustomer_ID, Time(args, 2, -1), Time(args, 3, 0));
            DataTable rows = dal.GetDeliveryData(orders).Tables["dtOrder"];
            foreach (DataRow row in rows.Rows)
            {
                DeliveryInfo info = new DeliveryInfo();
                foreach (var property in typeof(DeliveryInfo).GetProperties())
                {
                    string column = property.Name == "Weight" ? "Heavy" : property.Name;
                    if (rows.Columns.Contains(column) && row[column] != DBNull.Value)
                    {
                        property.SetValue(info, Convert.ChangeType(row[column], property.PropertyType));
                    }
                }
                ApiResult result = ApiFactory.NewDelivery(shop).DeliverySend(info);
                if (result.Code == (int)ResultCodes.Success)
                {
                    dal.UpdataOrderStatusByRetailOrderID(info.RetailOrderID);
                }
                Console.WriteLine("  " + info.RetailOrderID + ": " + result.Code + " " + result.Msg);
            }
            return rows.Rows.Count + " order(s)";
        }

        // Downloads the shop's orders waiting for a warehouse, matches each to a warehouse or store, reports the
        // matches to VIP and saves what VIP answered; then downloads the change-warehouse requests.
        private static object JitxWait(KSCustomerEx shop, string[] args)
        {
            Kingshop.Api.VIP.Order order = (Kingshop.Api.VIP.Order)ApiFactory.NewOrder(shop);
            ApiResult result = order.DownloadwaitDeliveryOrders(Time(args, 1, -1), Time(args, 2, 0));
            Console.WriteLine("  waiting orders: " + result.Code + " " + result.Msg);
            KS2_RetailOrderProcess dal = new KS2_RetailOrderProcess();
            DataSet orders = dal.ConfirmWaitDeliveryOrder(shop.KSCustomer_ID);
            if (orders.Tables[0].Rows.Count > 0)
            {
                dal.UpdateJitXWaitDeliveryOrder(order.FeedbackJITXWaitResult(orders));
            }
            return order.DownloadJitXChangeWarehouseApply(Time(args, 1, -1), Time(args, 2, 0));
        }
    }
}
