/*
 * Picks the platform connector object to build for one customer's shop. It covers orders, goods,
 * stock, delivery, refunds, refund status, exchanges, send-goods cancellation and security logs.
 * Every factory method first runs the shared gate checks (account stop status, then authorization
 * expiry), and the order and refund methods also check a per-customer no-download option before
 * that. Each then confirms that PlatformID is an EPlatform value and matches the customer to a
 * connector. Central customers and several named platforms get a Central class after PlatformCode
 * is set; the rest go through a switch on the platform. Anything unmatched is looked up in
 * CommonExtend.Utils.CentralParameterList before an ArgumentOutOfRangeException is thrown. Two
 * option values are read once into static fields and shared by every call.
 */
using System;
using System.Collections.Generic;
using Kingshop.IApi;
using Torvoza.Kingshop.Commons;
using Commons = Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Torvoza.Common.Dal;
using Kingshop.Dal;
using Torvoza.Core;

namespace Kingshop.Api
{
    /// <summary>
    /// 各电商平台API工厂
    /// </summary>
    public class ApiFactory
    {
        /// <summary>
        /// Read once, when the type is first initialised, from a global option key that has no
        /// customer id. It holds for the life of the AppDomain, so changing KS_YunjiApiVersion
        /// takes effect only after the process restarts. Zero selects the original Yunji classes
        /// and any other value selects the _V3 classes, in the order, goods, stock, delivery and
        /// refund factories alike. If this read throws, the initializer fails and every later use
        /// of ApiFactory raises TypeInitializationException.
        /// </summary>
        private static readonly int yunjiVersion = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData("KS_YunjiApiVersion"));
        /// <summary>
        /// Used only by NewDelivery. A value of 0 lets a central customer whose PlatformCode is
        /// "jushuitan" take the Central.Delivery shortcut. Any other value sends that customer on
        /// to the PlatformID checks and the switch.
        /// </summary>
        private static readonly int jushuitanMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData("KS_JushuitanMode"));
        /// <summary>
        /// 创建IOrder的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的IOrder实例</returns>
        public static IOrder NewOrder(KSCustomerEx ksCustomerEx)
        {
            // Runs before the stop and expiry checks, so a customer with the no-download option
            // set gets that message even if the account is also stopped or expired. The bool
            // result is ignored because the method throws instead of returning false.
            JudgeNotDownloadOrder(ksCustomerEx);

            // Throws if the account is stopped or if the session has expired for a platform whose
            // expiry is checked. See IsAuthorizationExpired for which platforms are checked.
            ThrowIsAuthorizationExpired(ksCustomerEx);

            // Because of this test, a PlatformID that exists only as a CentralParameterList key,
            // with no EPlatform member, is rejected here and never reaches the list fallback
            // further down.
            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IOrder的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            // Null means no connector has matched yet. The fallback block tests for exactly this.
            IOrder iOrder = null;

            // IsCentral is tested before PlatformID. Any customer flagged central gets
            // OrderCentral whatever its platform id, and its PlatformCode is passed through
            // unchanged. The two exceptions are the codes rejected just below.
            if (ksCustomerEx.IsCentral)
            {
                // String == is ordinal and case-sensitive, so only the exact codes "E3" and
                // "weifuyou" are refused. A code such as "e3" would get an OrderCentral.
                if (ksCustomerEx.PlatformCode == "E3")
                {
                    throw new ArgumentOutOfRangeException("百胜E3不支持下载订单，订单由百胜E3推送");
                }
                else if (ksCustomerEx.PlatformCode == "weifuyou")
                {
                    throw new ArgumentOutOfRangeException("维富友不支持下载订单，订单由维富友推送");
                }
                else
                {
                    iOrder = new OrderCentral(ksCustomerEx);
                }
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
            {
                // Per-customer option. Any value other than exactly "1", including null, means
                // orders are not downloaded here. Note that a plain Exception is thrown, not
                // ArgumentOutOfRangeException, so callers that catch by type see a different
                // exception than for other refusals.
                string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                if (youzanYzOpenMode != "1")
                {
                    throw new Exception("有赞对接方式为Exchange，订单由Exchange处理");
                }
                // PlatformCode is overwritten before construction so that OrderCentral receives
                // "youzan" whatever code the record held.
                ksCustomerEx.PlatformCode = "youzan";
                iOrder = new OrderCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Weimeng)
            {
                //微盟中台
                ksCustomerEx.PlatformCode = "weimeng";
                // Weimeng, CaoDong, XiaoDian and YiKe all follow the same pattern: a fixed code,
                // then OrderCentral, with no option lookup and no IsCentral requirement.
                iOrder = new OrderCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.CaoDong)
            {
                //草动中台
                ksCustomerEx.PlatformCode = "caodong";
                iOrder = new OrderCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.XiaoDian)
            {
                //小店中台
                ksCustomerEx.PlatformCode = "xiaodian";
                iOrder = new OrderCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.YiKe)
            {
                //一刻中台
                ksCustomerEx.PlatformCode = "yike";
                iOrder = new OrderCentral(ksCustomerEx);
            }
            else
            {
                // Reached only for non-central customers on none of the five middle platforms
                // above. There is no default case, so a defined platform without a case here (for
                // example Am, KuaiShou or TmallGlobal) leaves iOrder null for the fallback.
                switch ((EPlatform)(ksCustomerEx.PlatformID))
                {
                    case Commons.EPlatform.Taobao:
                        iOrder = new OrderTaobao(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Jingdong:
                        iOrder = new OrderJingdong(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yihaodian:
                        iOrder = new OrderYihaodian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.SuNing:
                        iOrder = new OrderSuning(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Alibaba:
                        iOrder = new OrderAlibaba(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Amazon:
                        iOrder = new OrderAmazon(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Dangdang:
                        iOrder = new OrderDangdang(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yougou:
                        iOrder = new OrderYougou(ksCustomerEx);
                        break;
                    case Commons.EPlatform.ShangPin:
                        iOrder = new OrderShangPin(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JingDongDJ:
                        iOrder = new OrderJingdongDJ(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yintai:
                        iOrder = new OrderYinTai(ksCustomerEx);
                        break;
                    case Commons.EPlatform.XHS:
                        iOrder = new OrderXiaoHongShu(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Kaola:
                        iOrder = new OrderKaoLa(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Secoo:
                        iOrder = new OrderSecoo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Mogujie:
                        iOrder = new OrderMogujie(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Vipoxo:
                        iOrder = new OrderVIPOXO(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JM:
                        // JM maps to OrderWeiXuan, while JuMei has its own case and class, so the
                        // two enum members must not be merged.
                        iOrder = new OrderWeiXuan(ksCustomerEx);
                        break;
                    case Commons.EPlatform.PinDuoDuo:
                        iOrder = new OrderPinDuoDuo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JuMei:
                        iOrder = new OrderJuMei(ksCustomerEx);
                        break;
                    case Commons.EPlatform.VIP:
                        // VIP and VIPMarketPlace are separate enum members with separate connector
                        // classes.
                        iOrder = new Kingshop.Api.VIP.Order(ksCustomerEx);
                        break;
                    case Commons.EPlatform.AiKuCun:
                        iOrder = new Kingshop.Api.AiKuCun.OrderAiKuCun(ksCustomerEx);
                        break;
                    case Commons.EPlatform.BeiDian:
                        iOrder = new Kingshop.Api.BeiDian.OrderBeiDian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.alixiaoshou:
                        // alixiaoshou is served by OrderYangtao.
                        iOrder = new OrderYangtao(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yunji:
                        // Uses the static version read at startup. For example, a stored option of
                        // 0 gives OrderYunji, while 3 gives OrderYunji_V3.
                        if (yunjiVersion == 0)
                            iOrder = new Kingshop.Api.Yunji.OrderYunji(ksCustomerEx);
                        else
                            iOrder = new Kingshop.Api.Yunji.OrderYunji_V3(ksCustomerEx);
                        break;
                    case Commons.EPlatform.VIPMarketPlace:
                        iOrder = new Kingshop.Api.VIPMarketPlace.OrderVIPMarketPlace(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JDCZ:
                        //京东云贸
                        ksCustomerEx.PlatformCode = "jdcz";
                        // JDCZ and WeixinVideoShop are the only switch cases here that set
                        // PlatformCode before construction. The other switch cases pass the
                        // record's own code through.
                        iOrder = new JingDongCZ.Order(ksCustomerEx);
                        break;
                    case Commons.EPlatform.WeixinVideoShop:
                        //视频号
                        ksCustomerEx.PlatformCode = "weixinvideoshop";
                        iOrder = new WeixinVideoShop.Order(ksCustomerEx);
                        break;
                }
            }
            // Platforms that matched nothing above end up here. A Youzan customer never does,
            // because a non-"1" mode has already thrown.
            if (iOrder == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    // The entry is keyed by PlatformID and needs both IsJoinCentral and IsOrder.
                    // For example, an entry with IsJoinCentral true and IsOrder false still ends
                    // in the exception below.
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsOrder)
                    {
                        // The list entry's code replaces whatever PlatformCode the customer record
                        // carried before OrderCentral is built.
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iOrder = new OrderCentral(ksCustomerEx);
                    }
                }
                if (iOrder == null)
                {
                    // This is the single exit for any defined platform that has no connector class
                    // and no enabled list entry.
                    throw new ArgumentOutOfRangeException(string.Format("无法创建IOrder的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                }
            }
            return iOrder;
        }

        /// <summary>
        /// 创建IGoods的实例
        /// </summary>
        /// <param name="ksCustomerEx">客户对象</param>
        /// <returns>new出来的IGoods实例</returns>
        public static IGoods NewGoods(KSCustomerEx ksCustomerEx)
        {
            // Unlike NewOrder, there is no no-download check. Goods connectors are built even when
            // the customer has turned off order download.
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IGoods的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            IGoods iGoods = null;

            // Every central customer gets GoodsCentral, including the E3 and weifuyou codes that
            // NewOrder refuses.
            if (ksCustomerEx.IsCentral)
            {
                iGoods = new GoodsCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
            {
                string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                // Unlike NewOrder, a mode other than "1" does not throw. It leaves iGoods null, so
                // a Youzan list entry with IsJoinCentral and IsGoods can still supply
                // GoodsCentral; without one, the generic exception follows.
                if (youzanYzOpenMode == "1")
                {
                    ksCustomerEx.PlatformCode = "youzan";
                    iGoods = new GoodsCentral(ksCustomerEx);
                }
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Weimeng)
            {
                //微盟中台
                ksCustomerEx.PlatformCode = "weimeng";
                iGoods = new GoodsCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.CaoDong)
            {
                //草动中台
                ksCustomerEx.PlatformCode = "caodong";
                // CaoDong uses the multi-point goods class rather than GoodsCentral. The stock
                // factories do the same with StockMultiPointCentral.
                iGoods = new Central.GoodsMultiPointCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.XiaoDian)
            {
                //小店中台
                ksCustomerEx.PlatformCode = "xiaodian";
                iGoods = new GoodsCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.YiKe)
            {
                //一刻中台
                ksCustomerEx.PlatformCode = "yike";
                iGoods = new GoodsCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.TmallGlobal)
            {
                //天猫国际中台
                ksCustomerEx.PlatformCode = "tmallglobal";
                // TmallGlobal has a fixed mapping only in this factory. The order, stock and
                // delivery factories rely on the list fallback for it.
                iGoods = new GoodsCentral(ksCustomerEx);
            }
            else
            {
                // This switch differs from the order switch: it has Am and AiKuCun.Goods, but no
                // VIP or alixiaoshou cases. Those platforms go to the fallback.
                switch ((EPlatform)(ksCustomerEx.PlatformID))
                {
                    case Commons.EPlatform.Taobao:
                        iGoods = new GoodsTaobao(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Jingdong:
                        iGoods = new GoodsJingdong(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yihaodian:
                        iGoods = new GoodsYihaodian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.SuNing:
                        iGoods = new GoodsSuning(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Alibaba:
                        iGoods = new GoodsAlibaba(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Amazon:
                        iGoods = new GoodsAmazon(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Dangdang:
                        iGoods = new GoodsDangdang(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yougou:
                        iGoods = new GoodsYougou(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Am:
                        iGoods = new GoodsAM(ksCustomerEx);
                        break;
                    case Commons.EPlatform.ShangPin:
                        iGoods = new GoodsShangPin(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JingDongDJ:
                        iGoods = new GoodsJingdongDJ(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yintai:
                        iGoods = new GoodsYinTai(ksCustomerEx);
                        break;
                    case Commons.EPlatform.XHS:
                        iGoods = new GoodsXiaoHongShu(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Kaola:
                        iGoods = new GoodsKaoLa(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Secoo:
                        iGoods = new GoodsSecoo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Mogujie:
                        iGoods = new GoodsMogujie(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Vipoxo:
                        iGoods = new GoodsVIPOXO(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JM:
                        iGoods = new GoodsWeiXuan(ksCustomerEx);
                        break;
                    case Commons.EPlatform.PinDuoDuo:
                        iGoods = new GoodsPinDuoDuo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JuMei:
                        iGoods = new GoodsJuMei(ksCustomerEx);
                        break;
                    case Commons.EPlatform.BeiDian:
                        iGoods = new Kingshop.Api.BeiDian.GoodsBeiDian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yunji:
                        if (yunjiVersion == 0)
                            iGoods = new Kingshop.Api.Yunji.GoodsYunji(ksCustomerEx);
                        else
                            iGoods = new Kingshop.Api.Yunji.GoodsYunji_V3(ksCustomerEx);
                        break;
                    case Commons.EPlatform.VIPMarketPlace:
                        iGoods = new Kingshop.Api.VIPMarketPlace.GoodsVIPMarketPlace(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JDCZ:
                        //京东云贸
                        ksCustomerEx.PlatformCode = "jdcz";
                        iGoods = new JingDongCZ.Goods(ksCustomerEx);
                        break;
                    case Commons.EPlatform.WeixinVideoShop:
                        //视频号
                        ksCustomerEx.PlatformCode = "weixinvideoshop";
                        iGoods = new WeixinVideoShop.Goods(ksCustomerEx);
                        break;
                    case Commons.EPlatform.AiKuCun:
                        iGoods = new AiKuCun.Goods(ksCustomerEx);
                        break;
                }
            }
            // The goods fallback is gated by IsGoods, so a platform joined to central for orders
            // only still throws here.
            if (iGoods == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsGoods)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iGoods = new GoodsCentral(ksCustomerEx);
                    }
                }
                if (iGoods == null)
                {
                    throw new ArgumentOutOfRangeException(string.Format("无法创建IGoods的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                }
            }
            return iGoods;
        }

        /// <summary>
        /// 创建IStock的实例
        /// </summary>
        /// <param name="ksCustomerEx">客户对象</param>
        /// <returns>new出来的IStock实例</returns>
        public static IStock NewIStock(KSCustomerEx ksCustomerEx)
        {
            // NewIStock and NewStock have the same branches and classes but different return
            // types. A platform added to one must be added to the other, or the two callers will
            // disagree.
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IStock的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            Kingshop.IApi.IStock iStock = null;

            // Every central customer gets StockCentral, with no PlatformCode exclusions.
            if (ksCustomerEx.IsCentral)
            {
                iStock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
            {
                string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                // A mode other than "1" leaves iStock null for the fallback instead of throwing.
                if (youzanYzOpenMode == "1")
                {
                    ksCustomerEx.PlatformCode = "youzan";
                    iStock = new StockCentral(ksCustomerEx);
                }
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Weimeng)
            {
                //微盟中台
                ksCustomerEx.PlatformCode = "weimeng";
                iStock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.CaoDong)
            {
                //草动中台
                ksCustomerEx.PlatformCode = "caodong";
                // CaoDong stock goes through the multi-point class, matching its goods mapping.
                iStock = new Central.StockMultiPointCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.XiaoDian)
            {
                //小店中台
                ksCustomerEx.PlatformCode = "xiaodian";
                iStock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.YiKe)
            {
                //一刻中台
                ksCustomerEx.PlatformCode = "yike";
                iStock = new StockCentral(ksCustomerEx);
            }
            else
            {
                // This switch covers the same platforms as the goods switch, including Am and
                // AiKuCun, and excludes VIP and alixiaoshou.
                switch ((EPlatform)(ksCustomerEx.PlatformID))
                {
                    case Commons.EPlatform.Taobao:
                        iStock = new StockTaobao(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Jingdong:
                        iStock = new StockJingdong(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yihaodian:
                        iStock = new StockYihaodian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.SuNing:
                        iStock = new StockSuning(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Alibaba:
                        iStock = new StockAlibaba(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Amazon:
                        iStock = new StockAmazon(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Dangdang:
                        iStock = new StockDangdang(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yougou:
                        iStock = new StockYougou(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Am:
                        iStock = new StockAM(ksCustomerEx);
                        break;
                    case Commons.EPlatform.ShangPin:
                        iStock = new StockShangPin(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JingDongDJ:
                        iStock = new StockJingdongDJ(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yintai:
                        iStock = new StockYinTai(ksCustomerEx);
                        break;
                    case Commons.EPlatform.XHS:
                        iStock = new StockXiaoHongShu(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Kaola:
                        iStock = new StockKaoLa(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Secoo:
                        iStock = new StockSecoo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Mogujie:
                        iStock = new StockMogujie(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Vipoxo:
                        iStock = new StockVIPOXO(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JM:
                        iStock = new StockWeiXuan(ksCustomerEx);
                        break;
                    case Commons.EPlatform.PinDuoDuo:
                        iStock = new StockPinDuoDuo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JuMei:
                        iStock = new StockJuMei(ksCustomerEx);
                        break;
                    case Commons.EPlatform.BeiDian:
                        iStock = new Kingshop.Api.BeiDian.StockBeiDian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yunji:
                        if (yunjiVersion == 0)
                            iStock = new Kingshop.Api.Yunji.StockYunji(ksCustomerEx);
                        else
                            iStock = new Kingshop.Api.Yunji.StockYunji_V3(ksCustomerEx);
                        break;
                    case Commons.EPlatform.VIPMarketPlace:
                        iStock = new Kingshop.Api.VIPMarketPlace.StockVIPMarketPlace(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JDCZ:
                        //京东云贸
                        ksCustomerEx.PlatformCode = "jdcz";
                        iStock = new JingDongCZ.Stock(ksCustomerEx);
                        break;
                    case Commons.EPlatform.WeixinVideoShop:
                        //视频号
                        ksCustomerEx.PlatformCode = "weixinvideoshop";
                        iStock = new WeixinVideoShop.Stock(ksCustomerEx);
                        break;
                    case Commons.EPlatform.AiKuCun:
                        iStock = new AiKuCun.Stock(ksCustomerEx);
                        break;
                }
            }
            // The IsStock flag governs this fallback and the one in NewStock, so one list entry
            // enables both.
            if (iStock == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsStock)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iStock = new StockCentral(ksCustomerEx);
                    }
                }
                if (iStock == null)
                {
                    throw new ArgumentOutOfRangeException(string.Format("无法创建IStock的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                }
            }
            return iStock;
        }

        /// <summary>
        /// 创建Stock的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的Stock实例</returns>
        public static Stock NewStock(KSCustomerEx ksCustomerEx)
        {
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建Stock的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            // Declared as Stock rather than IStock, so every class assigned below must be a Stock.
            // They are the same classes NewIStock uses.
            Stock stock = null;

            if (ksCustomerEx.IsCentral)
            {
                // Central customers get StockCentral, as in NewIStock.
                stock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
            {
                string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                // As in NewIStock, a mode other than "1" falls through to the list fallback rather
                // than throwing.
                if (youzanYzOpenMode == "1")
                {
                    ksCustomerEx.PlatformCode = "youzan";
                    stock = new StockCentral(ksCustomerEx);
                }
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Weimeng)
            {
                //微盟中台
                ksCustomerEx.PlatformCode = "weimeng";
                stock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.CaoDong)
            {
                //草动中台
                ksCustomerEx.PlatformCode = "caodong";
                // CaoDong again uses the multi-point stock class.
                stock = new Central.StockMultiPointCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.XiaoDian)
            {
                //小店中台
                ksCustomerEx.PlatformCode = "xiaodian";
                stock = new StockCentral(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.YiKe)
            {
                //一刻中台
                ksCustomerEx.PlatformCode = "yike";
                stock = new StockCentral(ksCustomerEx);
            }
            else
            {
                // Keep this switch identical to the one in NewIStock.
                switch ((EPlatform)(ksCustomerEx.PlatformID))
                {
                    case Commons.EPlatform.Taobao:
                        stock = new StockTaobao(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Jingdong:
                        stock = new StockJingdong(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yihaodian:
                        stock = new StockYihaodian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.SuNing:
                        stock = new StockSuning(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Alibaba:
                        stock = new StockAlibaba(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Amazon:
                        stock = new StockAmazon(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Dangdang:
                        stock = new StockDangdang(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yougou:
                        stock = new StockYougou(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Am:
                        stock = new StockAM(ksCustomerEx);
                        break;
                    case Commons.EPlatform.ShangPin:
                        stock = new StockShangPin(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JingDongDJ:
                        stock = new StockJingdongDJ(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yintai:
                        stock = new StockYinTai(ksCustomerEx);
                        break;
                    case Commons.EPlatform.XHS:
                        stock = new StockXiaoHongShu(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Kaola:
                        stock = new StockKaoLa(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Secoo:
                        stock = new StockSecoo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Mogujie:
                        stock = new StockMogujie(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Vipoxo:
                        stock = new StockVIPOXO(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JM:
                        stock = new StockWeiXuan(ksCustomerEx);
                        break;
                    case Commons.EPlatform.PinDuoDuo:
                        stock = new StockPinDuoDuo(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JuMei:
                        stock = new StockJuMei(ksCustomerEx);
                        break;
                    case Commons.EPlatform.BeiDian:
                        stock = new Kingshop.Api.BeiDian.StockBeiDian(ksCustomerEx);
                        break;
                    case Commons.EPlatform.Yunji:
                        if (yunjiVersion == 0)
                            stock = new Kingshop.Api.Yunji.StockYunji(ksCustomerEx);
                        else
                            stock = new Kingshop.Api.Yunji.StockYunji_V3(ksCustomerEx);
                        break;
                    case Commons.EPlatform.VIPMarketPlace:
                        stock = new Kingshop.Api.VIPMarketPlace.StockVIPMarketPlace(ksCustomerEx);
                        break;
                    case Commons.EPlatform.JDCZ:
                        //京东云贸
                        ksCustomerEx.PlatformCode = "jdcz";
                        stock = new JingDongCZ.Stock(ksCustomerEx);
                        break;
                    case Commons.EPlatform.WeixinVideoShop:
                        //视频号
                        ksCustomerEx.PlatformCode = "weixinvideoshop";
                        stock = new WeixinVideoShop.Stock(ksCustomerEx);
                        break;
                    case Commons.EPlatform.AiKuCun:
                        stock = new AiKuCun.Stock(ksCustomerEx);
                        break;
                }
            }
            // Same fallback as NewIStock, gated by IsStock.
            if (stock == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsStock)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        stock = new StockCentral(ksCustomerEx);
                    }
                }
                if (stock == null)
                {
                    throw new ArgumentOutOfRangeException(string.Format("无法创建Stock的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                }
            }
            return stock;
        }

        /// <summary>
        /// 创建IDelivery的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的IDelivery实例</returns>
        public static IDelivery NewDelivery(KSCustomerEx ksCustomerEx)
        {
            // No no-download check applies to delivery.
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IDelivery的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            IDelivery iDelivery = null;

            // Computed once before the central test. Only an exact "juyi" counts.
            bool isJuYiPlatformCode = "juyi" == ksCustomerEx.PlatformCode;
            // IsCentral alone is not enough here. The PlatformCode must be juyi, E3, wangdiantong
            // or weifuyou, or jushuitan when jushuitanMode is 0. For example, a central customer
            // with code "jushuitan" gets Central.Delivery when the mode is 0. When the mode is 2,
            // that customer continues to the PlatformID checks and, if no case matches, to the
            // list fallback.
            if (ksCustomerEx.IsCentral &&
                    (isJuYiPlatformCode ||
                    ksCustomerEx.PlatformCode == "E3" || ksCustomerEx.PlatformCode == "wangdiantong" || ksCustomerEx.PlatformCode == "weifuyou" ||
                    (ksCustomerEx.PlatformCode == "jushuitan" && jushuitanMode == 0)))
            {
                // Returns directly, so these paths skip the null check and fallback at the end.
                // The PlatformCode is left as the record had it.
                return new Kingshop.Api.Central.Delivery(ksCustomerEx);
            }
            // This chain is separate from the central test above, so any central customer whose
            // code is not listed there is matched here by PlatformID like any other customer.
            if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
            {
                string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                // A mode other than "1" leaves nothing returned, and the switch below has no
                // Youzan case. The customer therefore reaches the list fallback.
                if (youzanYzOpenMode == "1")
                {
                    ksCustomerEx.PlatformCode = "youzan";
                    return new Kingshop.Api.Central.Delivery(ksCustomerEx);
                }
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Weimeng)
            {
                //微盟中台
                ksCustomerEx.PlatformCode = "weimeng";
                return new Kingshop.Api.Central.Delivery(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.CaoDong)
            {
                //草动中台
                ksCustomerEx.PlatformCode = "caodong";
                return new Kingshop.Api.Central.Delivery(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.XiaoDian)
            {
                //小店中台
                ksCustomerEx.PlatformCode = "xiaodian";
                return new Kingshop.Api.Central.Delivery(ksCustomerEx);
            }
            else if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.YiKe)
            {
                //一刻中台
                ksCustomerEx.PlatformCode = "yike";
                return new Kingshop.Api.Central.Delivery(ksCustomerEx);
            }

            // Runs only when nothing above returned. Platforms without a case, such as Suning,
            // Alibaba or Dangdang, get a delivery connector only through a list entry with
            // IsDelivery.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.Taobao:
                    iDelivery = new Kingshop.Api.Taobao.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.Jingdong:
                    iDelivery = new Kingshop.Api.Jingdong.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.Secoo:
                    iDelivery = new Kingshop.Api.Secoo.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.Kaola:
                    iDelivery = new Kingshop.Api.KaoLa.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.XHS:
                    iDelivery = new Kingshop.Api.XiaoHongShu.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.Mogujie:
                    iDelivery = new Kingshop.Api.Mogujie.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.AiKuCun:
                    iDelivery = new Kingshop.Api.AiKuCun.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.VIP:
                    iDelivery = new Kingshop.Api.VIP.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.PinDuoDuo:
                    iDelivery = new Kingshop.Api.PinDuoDuo.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.BeiDian:
                    iDelivery = new Kingshop.Api.BeiDian.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.alixiaoshou:
                    iDelivery = new Kingshop.Api.Yangtao.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.Yunji:
                    // Same version rule as the other factories: zero selects Delivery and anything
                    // else selects Delivery_V3.
                    if (yunjiVersion == 0)
                        iDelivery = new Kingshop.Api.Yunji.Delivery(ksCustomerEx);
                    else
                        iDelivery = new Kingshop.Api.Yunji.Delivery_V3(ksCustomerEx);
                    break;
                case Commons.EPlatform.VIPMarketPlace:
                    iDelivery = new Kingshop.Api.VIPMarketPlace.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.JDCZ:
                    //京东云贸
                    ksCustomerEx.PlatformCode = "jdcz";
                    iDelivery = new JingDongCZ.Delivery(ksCustomerEx);
                    break;
                case Commons.EPlatform.WeixinVideoShop:
                    //视频号
                    ksCustomerEx.PlatformCode = "weixinvideoshop";
                    iDelivery = new WeixinVideoShop.Delivery(ksCustomerEx);
                    break;
            }

            // Gated by IsJoinCentral and IsDelivery. The list code replaces PlatformCode before
            // Central.Delivery is built.
            if (iDelivery == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsDelivery)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iDelivery = new Kingshop.Api.Central.Delivery(ksCustomerEx);
                    }
                }
                if (iDelivery == null)
                {
                    throw new ArgumentOutOfRangeException(string.Format("无法创建IDelivery的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                }
            }
            return iDelivery;
        }

        /// <summary>
        /// 创建IRefund的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的IRefund实例</returns>
        public static IRefund NewRefund(KSCustomerEx ksCustomerEx)
        {
            // The refund no-download option is checked first, and it throws if set.
            // NewRefundStatus makes the same check.
            JudgeNotDownloadRefundReturnGoods(ksCustomerEx);
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IRefund的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            IRefund iRefund = null;

            // There is no IsCentral branch in this factory. Central customers are matched only by
            // their PlatformID.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.Taobao:
                    iRefund = new RefundTaobao(ksCustomerEx);
                    break;
                case Commons.EPlatform.Jingdong:
                    iRefund = new RefundJingdong(ksCustomerEx);
                    break;
                case Commons.EPlatform.VIP:
                    iRefund = new Kingshop.Api.VIP.Refund(ksCustomerEx);
                    break;
                case Commons.EPlatform.Yunji:
                    if (yunjiVersion == 0)
                        iRefund = new Kingshop.Api.Yunji.RefundYunji(ksCustomerEx);
                    else
                        iRefund = new Kingshop.Api.Yunji.RefundYunji_V3(ksCustomerEx);
                    break;
                case Commons.EPlatform.VIPMarketPlace:
                    iRefund = new Kingshop.Api.VIPMarketPlace.RefundVIPMarketPlace(ksCustomerEx);
                    break;
                case Commons.EPlatform.Youzan:
                    // Inside this case the PlatformID test is always true, so only the option
                    // decides. A value other than "1" leaves iRefund null for the list fallback,
                    // where NewOrder would throw instead.
                    if (ksCustomerEx.PlatformID == (int)Commons.EPlatform.Youzan)
                    {
                        string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                        if (youzanYzOpenMode == "1")
                        {
                            ksCustomerEx.PlatformCode = "youzan";
                            iRefund = new RefundCentral(ksCustomerEx);
                        }
                    }
                    break;
                case Commons.EPlatform.Weimeng:
                    // Weimeng keeps the record's existing PlatformCode here. The other
                    // middle-platform cases in this switch set a fixed code.
                    iRefund = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.CaoDong:
                    ksCustomerEx.PlatformCode = "caodong";
                    iRefund = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.XiaoDian:
                    ksCustomerEx.PlatformCode = "xiaodian";
                    iRefund = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.YiKe:
                    ksCustomerEx.PlatformCode = "yike";
                    iRefund = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.JDCZ:
                    //京东云贸
                    ksCustomerEx.PlatformCode = "jdcz";
                    iRefund = new JingDongCZ.Refund(ksCustomerEx);
                    break;
                case Commons.EPlatform.XHS:
                    //小红书
                    ksCustomerEx.PlatformCode = "xhs";
                    iRefund = new XiaoHongShu.Refund(ksCustomerEx);
                    break;
                case Commons.EPlatform.PinDuoDuo://拼多多
                    ksCustomerEx.PlatformCode = "pdd";
                    iRefund = new PinDuoDuo.Refund(ksCustomerEx);
                    break;
                case Commons.EPlatform.WeixinVideoShop://视频号
                    ksCustomerEx.PlatformCode = "weixinvideoshop";
                    iRefund = new WeixinVideoShop.Refund(ksCustomerEx);
                    break;
            }

            // The refund fallback needs both IsJoinCentral and IsRefund.
            if (iRefund == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsRefund)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iRefund = new RefundCentral(ksCustomerEx);
                    }
                }
            }


            // A single throw covers both a missing switch case and a list entry that is absent or
            // not enabled.
            if (iRefund == null)
                throw new ArgumentOutOfRangeException(string.Format("无法创建IRefund的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
            else
                return iRefund;
        }


        /// <summary>
        /// 创建IRefundStatus的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的IRefundStatus实例</returns>
        public static IRefundStatus NewRefundStatus(KSCustomerEx ksCustomerEx)
        {
            // Same refund no-download gate as NewRefund.
            JudgeNotDownloadRefundReturnGoods(ksCustomerEx);
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IRefundStatus的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            IRefundStatus iRefundStatus = null;

            // Only the middle-platform cases, XHS and the central-list fallback can produce a
            // refund-status connector. Every other platform, Taobao included, ends in the
            // exception.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.Youzan:
                    // A central customer already coded "youzan" gets RefundCentral without the
                    // option lookup. Any other Youzan customer needs the option to be exactly "1",
                    // otherwise a plain Exception is thrown rather than falling to the list.
                    if (ksCustomerEx.IsCentral && ksCustomerEx.PlatformCode == "youzan")
                    {
                        iRefundStatus = new RefundCentral(ksCustomerEx);
                    }
                    else
                    {
                        string youzanYzOpenMode = new KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.YouzanYzOpenMode_53);
                        if (youzanYzOpenMode != "1")
                        {
                            throw new Exception("有赞对接方式为Exchange，退款由Exchange处理");
                        }
                        ksCustomerEx.PlatformCode = "youzan";
                        iRefundStatus = new RefundCentral(ksCustomerEx);
                    }
                    break;
                case Commons.EPlatform.Weimeng:
                    //微盟中台
                    ksCustomerEx.PlatformCode = "weimeng";
                    iRefundStatus = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.CaoDong:
                    //草动中台
                    ksCustomerEx.PlatformCode = "caodong";
                    iRefundStatus = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.XiaoDian:
                    //小店中台
                    ksCustomerEx.PlatformCode = "xiaodian";
                    iRefundStatus = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.YiKe:
                    //一刻中台
                    ksCustomerEx.PlatformCode = "yike";
                    iRefundStatus = new RefundCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.XHS:
                    //小红书
                    ksCustomerEx.PlatformCode = "xhs";
                    // XiaoHongShu.Refund is the same class NewRefund builds for XHS, so here it is
                    // used through IRefundStatus.
                    iRefundStatus = new XiaoHongShu.Refund(ksCustomerEx);
                    break;
                // This explicit break leaves the value null, so VIPMarketPlace gets a
                // refund-status connector only through a list entry with IsRefundStatus.
                case Commons.EPlatform.VIPMarketPlace:
                    break;
            }

            if (iRefundStatus == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    // Gated by IsJoinCentral and IsRefundStatus. The list code replaces
                    // PlatformCode before RefundCentral is built.
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsJoinCentral && CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsRefundStatus)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        iRefundStatus = new RefundCentral(ksCustomerEx);
                    }
                }
            }


            if (iRefundStatus == null)
                throw new ArgumentOutOfRangeException(string.Format("无法创建IRefundStatus的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
            else
                return iRefundStatus;
        }

        /// <summary>
        /// 创建IExchange的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的IExchange实例</returns>
        public static IExchange NewExchange(KSCustomerEx ksCustomerEx)
        {
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建IExchange的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            IExchange iExchange = null;

            // No IsCentral test, option lookup or PlatformCode change happens in this switch. Each
            // connector receives the record as it stands.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.Taobao:
                    iExchange = new ExchangeTaobao(ksCustomerEx);
                    break;
                case Commons.EPlatform.PinDuoDuo:
                    //拼多多
                    iExchange = new Kingshop.Api.PinDuoDuo.Exchange(ksCustomerEx);
                    break;
                case Commons.EPlatform.XHS:
                    //小红书
                    iExchange = new Kingshop.Api.XiaoHongShu.Exchange(ksCustomerEx);
                    break;
                case Commons.EPlatform.Weimeng:
                // Weimeng and XiaoDian share ExchangeCentral through the fall-through case labels.
                case Commons.EPlatform.XiaoDian:
                    iExchange = new Central.ExchangeCentral(ksCustomerEx);
                    break;
            }

            // Every path inside this block throws, and IsJoinCentral is never consulted. When the
            // entry has IsExchange, PlatformCode is overwritten with the list code before the
            // exception, so the record no longer holds its earlier code.
            if (iExchange == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsExchange)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        throw new ArgumentOutOfRangeException(string.Format("无法创建IExchange的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                    }
                }
                if (iExchange == null)
                    throw new ArgumentOutOfRangeException(string.Format("无法创建IExchange的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
            }

            return iExchange;
        }


        /// <summary>
        /// 创建ISendGoodsCancel的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的ISendGoodsCancel实例</returns>
        public static ISendGoodsCancel NewSendGoodsCancel(KSCustomerEx ksCustomerEx)
        {
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建ISendGoodsCancel的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            ISendGoodsCancel iSendGoodsCancel = null;

            // Only Taobao, XHS, XiaoDian and Jingdong have send-goods-cancel connectors. No
            // PlatformCode is set for any of them.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.Taobao:
                    iSendGoodsCancel = new SendGoodsCancelTaobao(ksCustomerEx);
                    break;
                case Commons.EPlatform.XHS:
                    //小红书
                    iSendGoodsCancel = new Kingshop.Api.XiaoHongShu.SendGoodsCancel(ksCustomerEx);
                    break;
                case Commons.EPlatform.XiaoDian:
                    //小店中台
                    iSendGoodsCancel = new SendGoodsCancelCentral(ksCustomerEx);
                    break;
                case Commons.EPlatform.Jingdong:
                    iSendGoodsCancel = new SendGoodsCancelJingDong(ksCustomerEx);
                    break;
            }

            // As in NewExchange, both paths here throw. An IsSendGoodsCancel entry only changes
            // PlatformCode first.
            if (iSendGoodsCancel == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsSendGoodsCancel)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        throw new ArgumentOutOfRangeException(string.Format("无法创建ISendGoodsCancel的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                    }
                }
                if (iSendGoodsCancel == null)
                    throw new ArgumentOutOfRangeException(string.Format("无法创建ISendGoodsCancel的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
            }
            return iSendGoodsCancel;
        }

        /// <summary>
        /// 创建ISafeLog的实例
        /// </summary>
        /// <param name="ksCustomerEx">包含了客户信息和平台AppKey、AppSercret信息</param>
        /// <returns>new出来的ISafeLog实例</returns>
        public static ISafeLog NewSafeLog(KSCustomerEx ksCustomerEx)
        {
            ThrowIsAuthorizationExpired(ksCustomerEx);

            if (!Enum.IsDefined(typeof(Torvoza.Kingshop.Commons.EPlatform), ksCustomerEx.PlatformID))
            {
                throw new ArgumentOutOfRangeException(string.Format("无法创建ISafeLog的实例，枚举EPlatform未包含值：{0}", ksCustomerEx.PlatformID.ToString()));
            }

            ISafeLog iSafeLog = null;

            // Only KuaiShou, XiaoDian and VIPMarketPlace have security-log connectors.
            switch ((EPlatform)(ksCustomerEx.PlatformID))
            {
                case Commons.EPlatform.KuaiShou:
                    iSafeLog = new Kingshop.Api.Central.SafeLogKuaiShou(ksCustomerEx);
                    break;
                case Commons.EPlatform.VIPMarketPlace:
                    iSafeLog = new Kingshop.Api.VIPMarketPlace.SafeLogVIPMarketPlace(ksCustomerEx);
                    break;
                case Commons.EPlatform.XiaoDian:
                    iSafeLog = new Kingshop.Api.Central.SafeLogDouDian(ksCustomerEx);
                    break;
            }

            // The same pattern again: with iSafeLog null, every path throws, and an IsSafeLog
            // entry only rewrites PlatformCode beforehand.
            if (iSafeLog == null)
            {
                if (CommonExtend.Utils.CentralParameterList.ContainsKey(ksCustomerEx.PlatformID))
                {
                    if (CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].IsSafeLog)
                    {
                        ksCustomerEx.PlatformCode = CommonExtend.Utils.CentralParameterList[ksCustomerEx.PlatformID].PlatformCode;
                        throw new ArgumentOutOfRangeException(string.Format("无法创建ISafeLog的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
                    }
                }
                if (iSafeLog == null)
                    throw new ArgumentOutOfRangeException(string.Format("无法创建ISafeLog的实例，API未实现平台{0}对应的接口类", ksCustomerEx.PlatformID.ToString()));
            }
            return iSafeLog;
        }

        /// <summary>
        /// 授权是否仍有效（未过期返回true）
        /// </summary>
        /// <param name="kSCustomerEx"></param>
        /// <param name="offsetMinutes">允许的偏移值（分钟）：减去偏移值后，授权日期大于当前时间，返回true，否则返回false</param>
        /// <returns></returns>
        private static bool IsAuthorizationExpired(KSCustomerEx kSCustomerEx, double offsetMinutes = 1)
        {
            // These five platforms always have their session expiry checked, whether or not they
            // appear in the central list.
            List<int> NotSessionKeyOverdue = new List<int>() { (int)EPlatform.Taobao, (int)EPlatform.PinDuoDuo, (int)EPlatform.VIP, (int)EPlatform.Vipoxo, (int)EPlatform.VIPMarketPlace };

            // Returns true, meaning not expired, without reading any date when both hold: the
            // platform has no list entry with IsAuthorizationExpired set, and it is not one of the
            // five above. For example, Jingdong with no flagged entry always passes.
            if ((!CommonExtend.Utils.CentralParameterList.ContainsKey(kSCustomerEx.PlatformID) || !CommonExtend.Utils.CentralParameterList[kSCustomerEx.PlatformID].IsAuthorizationExpired) && !NotSessionKeyOverdue.Contains(kSCustomerEx.PlatformID))
                return true;

            // A missing expiry date on a checked platform counts as expired.
            if (kSCustomerEx.SessionKeyOverdue == null)
                return false;

            // The offset moves the deadline earlier. For example, an expiry of 10:00:30 with the
            // default one minute becomes 09:59:30. At 09:59:45 local time this returns false; at
            // 09:59:00 it returns true.
            if (kSCustomerEx.SessionKeyOverdue.Value.AddMinutes(-offsetMinutes) <= DateTime.Now)
                return false;

            return true;
        }

        private static void ThrowIsAuthorizationExpired(KSCustomerEx kSCustomerEx, double offsetMinutes = 1)
        {
            // The stop check runs before the expiry check, so a stopped account reports "已停用" even
            // when its session has also expired.
            ThrowIsksCustomerStop(kSCustomerEx.KSCustomer_ID);

            // IsAuthorizationExpired returns true while the session is still valid, so only a
            // false result throws.
            if (!IsAuthorizationExpired(kSCustomerEx, offsetMinutes))
            {

                // A plain Exception carrying the customer id, not an ArgumentOutOfRangeException.
                throw new Exception("[" + kSCustomerEx.KSCustomer_ID + "]授权已过期，请重新授权");
            }
        }

        /// <summary>
        /// 客户账号是否被停用
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        public static void ThrowIsksCustomerStop(string ksCustomer_ID)
        {
            // A null id becomes an empty string. Doubling single quotes keeps an apostrophe in the
            // id from ending the T-SQL string literal. ISNULL makes a NULL Status read as 0, and
            // TOP 1 limits the result to one value even if the id repeats.
            var status = Torvoza.Common.Dal.Commons.GetScalar("SELECT TOP 1 ISNULL(Status,0) FROM  KS2_Customer WHERE  ksCustomer_ID='" + (ksCustomer_ID ?? string.Empty).Replace("'", "''") + "'", null);
            // Whenever ToBool reports true for the Status value, every factory call for this
            // customer fails before any platform logic runs.
            if (status.ToBool())
            {
                throw new Exception("[" + ksCustomer_ID + "]已停用");
            }
        }

        /// <summary>
        /// 判断是否允许下载订单
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        /// <returns></returns>
        public static bool JudgeNotDownloadOrder(KSCustomerEx ksCustomerEx)
        {
            // Only a row whose Key is KS2_NotDownloadOrder and whose DATA is exactly '1' blocks
            // the download. When the query yields null, Convert.ToInt16 gives 0 and the check
            // passes.
            if (Convert.ToInt16(Torvoza.Common.Dal.Commons.GetScalar("SELECT 1 FROM KS2_Options WHERE KSCustomer_ID='" + (ksCustomerEx.KSCustomer_ID ?? string.Empty).Replace("'", "''") + "'  AND DATA='1' AND [Key]='KS2_NotDownloadOrder' ", null)) == 1)
            {
                throw new System.Exception("已开启不下载订单的选项，不允许下载");
            }
            // The method never returns false. It returns true or throws.
            return true;
        }

        /// <summary>
        /// 判断是否允许下载退款退货
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        /// <returns></returns>
        public static bool JudgeNotDownloadRefundReturnGoods(KSCustomerEx ksCustomerEx)
        {
            // Same test as the order check, but for the KS2_NotDownloadRefundAndReturnGoods key.
            // Only DATA equal to '1' blocks.
            if (Convert.ToInt16(Torvoza.Common.Dal.Commons.GetScalar("SELECT 1 FROM KS2_Options WHERE KSCustomer_ID='" + (ksCustomerEx.KSCustomer_ID ?? string.Empty).Replace("'", "''") + "'  AND DATA='1' AND [Key]='KS2_NotDownloadRefundAndReturnGoods' ", null)) == 1)
            {
                throw new System.Exception("已开启不下载退款退货的选项，不允许下载");
            }
            // As with the order check, the only outcomes are true or an exception.
            return true;
        }
    }
}
