/*
 * Downloads retail orders for one store from the AiKuCun platform through two order-list
 * interfaces and hands them to OrderProcessAiKuCun for saving. Download first runs
 * DownloadByOldApi over the same time range, then repeats the same routine with the V2 call. Each
 * run writes its own download-log row: the row is inserted before paging starts and updated in a
 * finally block with the end time, outcome and order total. Both runs cut the range into windows
 * of at most one day and page through each window 50 orders at a time. Each order is converted
 * with TransToEntity, and the list is saved in batches whenever it reaches OrderBatchSaveAmount,
 * with a final save after the last window. Orders whose conversion throws ExceptionHelper are
 * logged and skipped; any other exception ends the run.
 */
using Kingshop.Entity;
using Torvoza.Kingshop.Api.AiKuCun;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Text;
using Utils = CommonExtend.Utils;
using Log = CommonExtend.Log;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.AiKuCun
{
  /// <summary>
  /// 下载爱库存订单
  /// </summary>
  public partial class OrderAiKuCun : Kingshop.IApi.IOrder
  {
    /// <summary>
    /// Store settings copied onto every converted order: customer ID, platform, logistics and
    /// warehouse.
    /// </summary>
    private readonly KSCustomerEx _ksCustomerEx;
    /// <summary>
    /// Client bound to this store's customer ID; it provides both GetOrderList and GetOrderList_V2.
    /// </summary>
    private readonly ApiClient2 _apiClient;
    /// <summary>
    /// Owns the batch size and the save-and-clear step that both download routines share.
    /// </summary>
    private readonly OrderProcessAiKuCun _orderProcess;

    /// <summary>
    /// One row per download run: inserted with the start time before any paging, then updated in
    /// the finally block, so the row exists even when the run fails.
    /// </summary>
    private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
    /// <summary>
    /// 用于记录下载订单失败的原因
    /// </summary>
    protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
    /// <summary>
    /// Builds the API client and the order processor from the same store record, so all three
    /// fields refer to one store.
    /// </summary>
    public OrderAiKuCun(KSCustomerEx ksCustomerEx)
    {
      this._ksCustomerEx = ksCustomerEx;
      _apiClient = new ApiClient2(ksCustomerEx.KSCustomer_ID);
      _orderProcess = new OrderProcessAiKuCun(ksCustomerEx);
    }

    /// <summary>
    /// Returns the outcome of the V2 run only. DownloadByOldApi catches its own exceptions and
    /// returns nothing, so an old-interface failure shows only in its own log row and text log and
    /// does not stop this download.
    /// </summary>
    public ApiResult Download(DateTime timeFrom, DateTime timeTo)
    {
      DownloadByOldApi(timeFrom, timeTo);
      
      // The GUID ties the log row to the orders saved in this run, since it is passed to every
      // SaveAndClearRetailOrder call.
      string guid = Utils.NewGuid();
      ApiResult result = new ApiResult();

      //记录下载日志
      KS2_RetailOrderDownloadLog retailOrderDownloadLog = new KS2_RetailOrderDownloadLog()
      {
        GUID = guid,
        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
        TimeFrom = timeFrom,
        TimeTo = timeTo,
        TimeStartDownload = DateTime.Now,
      };

      StringBuilder sbLog = new StringBuilder();
      sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]爱库存平台订单，参数：timeFrom={2}，timeTo={3}",
        Utils.DateTimeNowString(),
        _ksCustomerEx.KSCustomer_ID,
        timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
        timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
      try
      {
        _dalKS2_RetailOrderDownloadLog.Insert(retailOrderDownloadLog);

        List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
        int orderTotal = 0;

        //超过一个时点就要循环提取订单了
        while ((timeTo - timeFrom).TotalDays > 0)
        {
          // Each window starts at timeFrom and ends one day later or at timeTo, whichever is
          // earlier; timeFrom then moves on one day at the end of the outer loop. Example: from
          // the 1st 00:00 to the 3rd 12:00 gives the windows 1st–2nd, 2nd–3rd and 3rd 00:00–12:00,
          // after which timeFrom is the 4th and the loop stops. If timeTo is not after timeFrom,
          // no window runs and only the empty final save happens.
          DateTime timeFromBegin = timeFrom;
          DateTime timeToEnd = timeTo;
          if (timeFromBegin.AddDays(1) < timeToEnd)
          {
            timeToEnd = timeFromBegin.AddDays(1);
          }

          bool hasNext = false;
          // Paging restarts at 1 for every window and continues while the response reports
          // hasNext.
          ; int pageNo = 1;
          do
          {
            var data = _apiClient.GetOrderList_V2(timeFromBegin, timeToEnd, pageNo, 50, "1", "4");
            // A failed response is written to the common log with its full JSON and then thrown,
            // which skips the remaining pages and windows and marks the run as failed in the outer
            // catch.
            if (!data.success)
            {
              Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存:下载订单失败", data.ToJson());
              throw new Exception(data.message);
            }

            // An empty payload ends paging for this window without raising an error.
            if (data?.data == null) break;

            if (data.data.orderList != null)
            {
              //转换到本地数据结构
              foreach (var item in data.data.orderList)
              {
                // Only ExceptionHelper is caught, so one bad order is recorded and skipped, while
                // any other conversion exception ends the whole run.
                try
                {
                  KS2_RetailOrderInfo retailOrderInfo = TransToEntity(item);
                  retailOrderList.Add(retailOrderInfo);
                }
                catch (ExceptionHelper ex)
                {
                  // The error record uses adOrderId, which TransOrderToEntity treats as optional,
                  // so it can be blank for orders that carry only orderNo.
                  var EOrderID = ConvertService.ConvertToString(item.adOrderId);
                  KS2_EOrderDownloadLog eorderDownloadLog = new KS2_EOrderDownloadLog()
                  {
                    EOrderID = EOrderID,
                    KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                    CreatedTime = DateTime.Now,
                    Msg = ex.Message
                  };
                  _dalKS2_RetailOrderStatusLog.InsertAsync(eorderDownloadLog);

                  Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", EOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
              }
              // Counts every order on the page, including ones skipped above, so OrderTotal can
              // exceed the number of orders actually saved.
              orderTotal += data.data.orderList.Count;
            }

            // Checked once per page, after the whole page has been added, so a batch can exceed
            // OrderBatchSaveAmount by up to one page of 50 orders.
            if (retailOrderList.Count >= _orderProcess.OrderBatchSaveAmount)
            {
              _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
            }

            hasNext = data.data.hasNext;
            pageNo++;
          } while (hasNext);

          timeFrom = timeFrom.AddDays(1);
        }
        // OrderTotal is written only when every window finishes; a failed run leaves it unset on
        // the log row.
        retailOrderDownloadLog.OrderTotal = orderTotal;
        //保存此批零售订单并清空集合
        _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

        sbLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), retailOrderDownloadLog.OrderTotal));
        result.Code = 1;

        retailOrderDownloadLog.IsDownloadSucceed = true;
      }
      catch (Exception ex)
      {
        // The exception message becomes the return message and, through result.Msg in the finally
        // block, the log row's Msg.
        result.Code = -1;
        result.Msg = ex.Message;
        retailOrderDownloadLog.IsDownloadSucceed = false;
        sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
        sbLog.AppendLine(ex.Message);
        sbLog.AppendLine(ex.StackTrace);
      }
      finally
      {
        // Runs on success and on failure alike: it closes the log row and writes the accumulated
        // text log in a single call.
        retailOrderDownloadLog.TimeEndDownload = DateTime.Now;
        retailOrderDownloadLog.Msg = result.Msg;

        sbLog.AppendLine();
        sbLog.AppendLine();
        Log.SaveLog(sbLog.ToString());

        _dalKS2_RetailOrderDownloadLog.Update(retailOrderDownloadLog);
      }
      return result;
    }

    /// <summary>
    /// Same routine as Download, but against GetOrderList. It returns nothing and keeps its
    /// ApiResult only to carry an error message into its own log row, so callers cannot tell
    /// whether it failed.
    /// </summary>
    public void DownloadByOldApi(DateTime startTime, DateTime endTime)
    {
      DateTime timeFrom = startTime;
      DateTime timeTo = endTime;
      string guid = Utils.NewGuid();
      ApiResult result = new ApiResult();

      //记录下载日志
      KS2_RetailOrderDownloadLog retailOrderDownloadLog = new KS2_RetailOrderDownloadLog()
      {
        GUID = guid,
        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
        TimeFrom = timeFrom,
        TimeTo = timeTo,
        TimeStartDownload = DateTime.Now,
      };

      StringBuilder sbLog = new StringBuilder();
      sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]爱库存平台订单(老接口)，参数：timeFrom={2}，timeTo={3}",
        Utils.DateTimeNowString(),
        _ksCustomerEx.KSCustomer_ID,
        timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
        timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
      try
      {
        _dalKS2_RetailOrderDownloadLog.Insert(retailOrderDownloadLog);

        List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
        int orderTotal = 0;

        //超过一个时点就要循环提取订单了
        while ((timeTo - timeFrom).TotalDays > 0)
        {
          // Same one-day windowing as Download.
          DateTime timeFromBegin = timeFrom;
          DateTime timeToEnd = timeTo;
          if (timeFromBegin.AddDays(1) < timeToEnd)
          {
            timeToEnd = timeFromBegin.AddDays(1);
          }

          bool hasNext = false;
          ; int pageNo = 1;
          do
          {
            // Old interface, called with the same page size and arguments as the V2 call.
            var data = _apiClient.GetOrderList(timeFromBegin, timeToEnd, pageNo, 50, "1", "4");
            if (!data.success)
            {
              Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存(老接口):下载订单失败", data.ToJson());
              throw new Exception(data.message);
            }

            if (data?.data == null) break;

            if (data.data.orderList != null)
            {
              //转换到本地数据结构
              foreach (var item in data.data.orderList)
              {
                try
                {
                  KS2_RetailOrderInfo retailOrderInfo = TransToEntity(item);
                  retailOrderList.Add(retailOrderInfo);
                }
                catch (ExceptionHelper ex)
                {
                  var EOrderID = ConvertService.ConvertToString(item.adOrderId);
                  KS2_EOrderDownloadLog eorderDownloadLog = new KS2_EOrderDownloadLog()
                  {
                    EOrderID = EOrderID,
                    KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                    CreatedTime = DateTime.Now,
                    Msg = ex.Message
                  };
                  _dalKS2_RetailOrderStatusLog.InsertAsync(eorderDownloadLog);

                  Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", EOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
              }
              orderTotal += data.data.orderList.Count;
            }

            // As in Download, the flush happens after a whole page has been added.
            if (retailOrderList.Count >= _orderProcess.OrderBatchSaveAmount)
            {
              _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
            }

            hasNext = data.data.hasNext;
            pageNo++;
          } while (hasNext);

          // Advancing by exactly one day keeps the windows back to back, with the last one cut
          // short at timeTo.
          timeFrom = timeFrom.AddDays(1);
        }
        retailOrderDownloadLog.OrderTotal = orderTotal;
        //保存此批零售订单并清空集合
        _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

        sbLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), retailOrderDownloadLog.OrderTotal));
        result.Code = 1;

        retailOrderDownloadLog.IsDownloadSucceed = true;
      }
      catch (Exception ex)
      {
        result.Code = -1;
        result.Msg = ex.Message;
        retailOrderDownloadLog.IsDownloadSucceed = false;
        sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
        sbLog.AppendLine(ex.Message);
        sbLog.AppendLine(ex.StackTrace);
      }
      finally
      {
        retailOrderDownloadLog.TimeEndDownload = DateTime.Now;
        retailOrderDownloadLog.Msg = result.Msg;

        sbLog.AppendLine();
        sbLog.AppendLine();
        Log.SaveLog(sbLog.ToString());

        _dalKS2_RetailOrderDownloadLog.Update(retailOrderDownloadLog);
      }
    }

    /// <summary>
    /// 由体验店下载待商家拣货的出库单
    /// （主要用于拆单）
    /// </summary>
    /// <param name="timeTo">下载开始时间</param>
    /// <returns></returns>
    public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
    {
      // Reports success without contacting the platform; timeTo is not read.
      ApiResult result = new ApiResult();
      result.Code = 1;
      return result;
    }

    /// <summary>
    /// 转换对象
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public KS2_RetailOrderInfo TransToEntity(OrderModel order)
    {
      // Header fields are converted first, then one goods entity is added per item of goodsList.
      KS2_RetailOrderInfo entity = TransOrderToEntity(order);

      //商品
      foreach (var item in order.goodsList)
      {
        KS2_RetailOrderGoodsInfo entityGoods = TransOrderGoodsToEntity(item);

        // The goods list is created only when the first item arrives.
        if (entity.KS2_RetailOrderGoods == null)
        {
          entity.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
        }
        entity.KS2_RetailOrderGoods.Add(entityGoods);
      }

      return entity;
    }

    /// <summary>
    /// Store-level fields come from _ksCustomerEx and the rest from the response, which arrives in
    /// two shapes that adOrderId tells apart.
    /// </summary>
    KS2_RetailOrderInfo TransOrderToEntity(OrderModel order)
    {
      KS2_RetailOrderInfo entity = new KS2_RetailOrderInfo();

      if (string.IsNullOrEmpty(order.createTime))
        entity.RetailOrderDate = null;
      else
        entity.RetailOrderDate = ConvertService.ConvertToDateTime(order.createTime);

      entity.PlatformID = _ksCustomerEx.PlatformID;
      // orderNo is the default external ID; a non-blank adOrderId replaces it below.
      entity.EOrderID = order.orderNo;
      // The numeric status is turned into text and mapped to a local status by the order
      // processor.
      entity.OrderStatusID = _orderProcess.ConvertOrderStatusID(order.status.ToString());
      entity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
      entity.LogisticsID = _ksCustomerEx.LogisticsID;
      entity.Warehouse_No = _ksCustomerEx.Warehouse_No;
      entity.PaymentAmount = ConvertService.ConvertToDecimal(order.realPayAmount);

      if (string.IsNullOrEmpty(order.paymentTime))
        entity.PayTime = null;
      else
        entity.PayTime = ConvertService.ConvertToDateTime(order.paymentTime);

      entity.BuyerNo = order.buyerId;
      entity.OAID = order.oaid;
      entity.ActivityID = order.activityId;

      // A non-blank adOrderId selects the consigneeInfo shape; otherwise receiverInfo is read, so
      // the unchosen block is never touched.
      if (!string.IsNullOrWhiteSpace(order.adOrderId))
      {
        //接口1
        entity.EOrderID = order.adOrderId;
        entity.ReceiverName = order.consigneeInfo.receiverName;
        entity.ReceiverState = order.consigneeInfo.receiverProvince;
        entity.ReceiverCity = order.consigneeInfo.receiverCity;
        entity.ReceiverDistrict = order.consigneeInfo.receiverDistrict;
        entity.ReceiverAddress = order.consigneeInfo.receiverAddress;
        entity.ReceiverMobile = order.consigneeInfo.receiverMobile;
        // Both phone fields are filled from receiverMobile.
        entity.ReceiverPhone = order.consigneeInfo.receiverMobile;
      }
      else
      {
        //接口2
        entity.ReceiverState = order.receiverInfo.receiverProvince;
        entity.ReceiverCity = order.receiverInfo.receiverCity;
        entity.ReceiverDistrict = order.receiverInfo.receiverDistrict;

        // With encryptFlag set, the plain fields get the masked values, while the encrypted values
        // and search indexes go to the matching Encrypt and StringIndex fields; phone again
        // mirrors mobile.
        if (order.receiverInfo.encryptFlag)
        {
          //加密接口
          entity.ReceiverName = order.receiverInfo.receiverNameMask;
          entity.ReceiverNameEncrypt = order.receiverInfo.receiverName;
          entity.ReceiverNameStringIndex = order.receiverInfo.receiverNameSearchIndex;
          entity.ReceiverAddress = order.receiverInfo.receiverDetailAddressMask;
          entity.ReceiverAddressEncrypt = order.receiverInfo.receiverDetailAddress;
          entity.ReceiverAddressStringIndex = order.receiverInfo.receiverDetailAddressSearchIndex;
          entity.ReceiverMobile = order.receiverInfo.receiverMobileMask;
          entity.ReceiverMobileEncrypt = order.receiverInfo.receiverMobile;
          entity.ReceiverMobileStringIndex = order.receiverInfo.receiverMobileSearchIndex;
          entity.ReceiverPhone = order.receiverInfo.receiverMobileMask;
          entity.ReceiverPhoneEncrypt = order.receiverInfo.receiverMobile;
          entity.ReceiverPhoneStringIndex = order.receiverInfo.receiverMobileSearchIndex;
        }
        else
        {
          //未加密接口
          entity.ReceiverName = order.receiverInfo.receiverName;
          entity.ReceiverAddress = order.receiverInfo.receiverDetailAddress;
          entity.ReceiverMobile = order.receiverInfo.receiverMobile;
          entity.ReceiverPhone = order.receiverInfo.receiverMobile;
        }
      }

      return entity;
    }
    /// <summary>
    /// 订单商品转换
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(GoodsModel item)
    {
      // skuOrderNo and skuNum are the defaults; a non-blank goodsNo replaces both the ID and the
      // quantity, with goodsNo trimmed and goodsNum used as the count.
      KS2_RetailOrderGoodsInfo entity = new KS2_RetailOrderGoodsInfo();
      entity.EOrderGoodsID = ConvertService.ConvertToString(item.skuOrderNo);
      entity.Quantity = ConvertService.ConvertToInt(item.skuNum);

      if(!string.IsNullOrWhiteSpace(item.goodsNo))
      {
        entity.EOrderGoodsID = item.goodsNo.Trim();
        entity.Quantity = ConvertService.ConvertToInt(item.goodsNum);
      }
     
      // Unit price is the line's paid amount divided by quantity, with a zero quantity treated as
      // 1: 30 paid for 3 gives 10, and 30 for 0 gives 30. Discount is fixed at 1, and TotalFee
      // keeps the whole line amount.
      entity.DiscountPrice = ConvertService.ConvertToDecimal(item.realPayAmount) / (entity.Quantity == 0 ? 1 : entity.Quantity);
      entity.Discount = 1;
      entity.TotalFee = ConvertService.ConvertToDecimal(item.realPayAmount);
      entity.WebGoodsName = item.goodsName;
      entity.BrandID = item.brandId;
      entity.BrandName = item.brandName;
      entity.Kuanhao = item.itemCode;
      entity.BarCode = item.barcode;
      entity.SkuID = item.skuId;
      return entity;
    }
  }
}
