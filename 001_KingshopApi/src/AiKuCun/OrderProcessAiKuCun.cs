/*
 * Maps AiKuCun orders of the AiKuCunOrderInfo shape, with fields such as adorderid and
 * realsettlementprice, into retail order and goods entities. Store-level fields come from the
 * inherited _ksCustomerEx, and the status is mapped through the inherited ConvertOrderStatusID.
 * TransToEntity is the public entry: it builds the header, then adds one goods entity per item.
 */
using CommonExtend;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;

namespace Kingshop.Api.AiKuCun
{
  /// <summary>
  /// OrderAiKuCun also uses this class for OrderBatchSaveAmount, SaveAndClearRetailOrder and
  /// ConvertOrderStatusID, which come from OrderProcess.
  /// </summary>
  public class OrderProcessAiKuCun : OrderProcess
  {
    public OrderProcessAiKuCun(KSCustomerEx ksCustomerEx)
      : base(ksCustomerEx)
    {
    }

    /// <summary>
    /// 转换订单对象
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    KS2_RetailOrderInfo TransOrderToEntity(AiKuCunOrderInfo order)
    {
      // Unlike the V2 mapping, this shape has a single receiver layout with no masked or encrypted
      // fields, and adorderid is the only source of the external ID.
      KS2_RetailOrderInfo entity = new KS2_RetailOrderInfo();

      if (string.IsNullOrEmpty(order.ordertime))
        entity.RetailOrderDate = null;
      else
        entity.RetailOrderDate = ConvertService.ConvertToDateTime(order.ordertime);

      entity.PlatformID = _ksCustomerEx.PlatformID;
      entity.EOrderID = order.adorderid;
      entity.OrderStatusID = ConvertOrderStatusID(order.orderstatus);
      entity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
      entity.LogisticsID = _ksCustomerEx.LogisticsID;
      entity.Warehouse_No = _ksCustomerEx.Warehouse_No;
      entity.PaymentAmount = ConvertService.ConvertToDecimal(order.amount);

      if (string.IsNullOrEmpty(order.paytime))
        entity.PayTime = null;
      else
        entity.PayTime = ConvertService.ConvertToDateTime(order.paytime);

      entity.ReceiverName = order.receiver;
      entity.ReceiverState = order.province;
      entity.ReceiverCity = order.city;
      entity.ReceiverDistrict = order.county;
      entity.ReceiverAddress = order.receiverAddress;
      entity.ReceiverMobile = order.receiverTel;
      // Both phone fields take receiverTel.
      entity.ReceiverPhone = order.receiverTel;
      entity.ActivityID = order.activityid;

      return entity;
    }
    /// <summary>
    /// 订单商品转换
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(AiKuCunGoodsInfo item)
    {
      KS2_RetailOrderGoodsInfo entity = new KS2_RetailOrderGoodsInfo();
      // The goods ID is the trimmed skuid, while SkuID below keeps the raw value.
      entity.EOrderGoodsID = item.skuid.Trim();
      entity.Quantity = ConvertService.ConvertToInt(item.num);
      // Unit price is realsettlementprice divided by quantity, with a zero quantity counted as 1:
      // 50 for 2 gives 25, and 50 for 0 gives 50.
      entity.DiscountPrice = ConvertService.ConvertToDecimal(item.realsettlementprice) / (entity.Quantity == 0 ? 1 : entity.Quantity);
      entity.Discount = 1;
      entity.TotalFee = ConvertService.ConvertToDecimal(item.realsettlementprice);
      entity.WebGoodsName = item.name;
      entity.BrandID = item.brandid;
      entity.BrandName = item.brandname;
      entity.Kuanhao = item.kuanhao;
      entity.BarCode = item.barcode;
      entity.SkuID = item.skuid;
      return entity;
    }

    /// <summary>
    /// 转换对象
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public KS2_RetailOrderInfo TransToEntity(AiKuCunOrderInfo order)
    {
      // Same header-then-goods assembly as OrderAiKuCun.TransToEntity, with the goods list created
      // on the first item.
      KS2_RetailOrderInfo entity = TransOrderToEntity(order);

      //商品
      foreach (var item in order.goodsList)
      {
        KS2_RetailOrderGoodsInfo entityGoods = TransOrderGoodsToEntity(item);

        if (entity.KS2_RetailOrderGoods == null)
        {
          entity.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
        }
        entity.KS2_RetailOrderGoods.Add(entityGoods);
      }

      return entity;
    }
  }
}
