/*
 * Decides whether cancelling a retail order must be forwarded to Exchange, and records the outcome
 * in the order's remark log. It returns an empty string when the call succeeds or is skipped, and
 * error text otherwise.
 */
using Kingshop.Dal;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Data;
using System.Data.SqlClient;
namespace Kingshop.Api.Exchange
{
   public class StandardOrderProcess
   {
 
       /// <summary>
       ///通知Exchange取消
       /// </summary>
       /// <param name="retailOrderID"></param>
       /// <returns></returns>
       public string CallCancelExchange(string retailOrderID, string userNo)
       {
           string resultStr = string.Empty;
           string Eresult = "尚未请求Exchange";
           try
           {
               // If no order row matches, nothing is logged and the empty string is returned.
               DataTable dt = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", retailOrderID);
               if (dt.Rows.Count > 0)
               {
                  
                   KS2_RetailOrderProcess kp = new KS2_RetailOrderProcess();
                   // An operator status of 1 skips the Exchange call, with a remark logged and an
                   // empty result.
                   if (ConvertService.ConvertToInt(dt.Rows[0]["OperatorStatusID"]) == 1)
                   {
                       kp.InsertRetailOrderRemarkLog(retailOrderID, "订单操作状态是店铺配货中，还原订单不请求Exchange", userNo, 1);
                       return resultStr;
                   }
                   // The service URL is read from options on each call; an empty value makes the
                   // ExchangeClient constructor throw, which lands in the catch below.
                   string url = new KS2_Options().GetOptionsData("KS_ExchangeApiServiceUrl");
                   ExchangeApiInfo apiInfo = new ExchangeApiInfo { ExchangeBaseUrl = url };
                   ExchangeClient client = new ExchangeClient(apiInfo);
                   var res = client.RestoreRetailOrder(retailOrderID);
                   // A shipOrId of 1 counts as success; any other value is logged and returned as
                   // a failure message.
                   if (ConvertService.ConvertToInt(res.shipOrId) == 1)
                   {
                       kp.InsertRetailOrderRemarkLog(retailOrderID, "还原订单请求Exchange成功:" + res.msg, userNo, 1);
                       return resultStr;
                   }
                   resultStr = "还原订单请求Exchange失败:" + res.msg;
                   kp.InsertRetailOrderRemarkLog(retailOrderID, resultStr, userNo, 1);
               }
           }
           catch (Exception ex)
           {
               // Exceptions become the returned text and go to the general log only, not to the
               // order's remark log; Eresult is never reassigned, so it always reports its initial
               // text.
               resultStr = "还原订单请求Exchange异常：" + ex.Message + ",Exchange返回json:" + Eresult;
               Log.Instance.SaveLog("请求Exchange取消接口失败", ex, resultStr);
           }
           return resultStr;
       }
   }
}
