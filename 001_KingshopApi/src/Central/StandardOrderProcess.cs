/*
 * Calls the central platform through ApiClient for two reverse actions on a retail order and
 * records each outcome as a remark log on that order. CallCancelCentral restores an order. It
 * picks warehouse or store mode from strWarehouse_No, resolves the ID to send, and takes the
 * target apps from the CentralTargetAppSetting configuration. It then calls RestoreRetailOrder
 * once per app and stops at the first failure. RefuseOnlineOrder sends a refusal for the order's
 * online order number, but only for a fixed set of platform codes. Each method catches its own
 * errors and turns them into the returned message or Result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingshop.Dal;
using Torvoza.Kingshop;
using Torvoza.Core;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Torvoza.Common.Dal;
using Log = CommonExtend.Log;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Central
{
    public class StandardOrderProcess
    {
        /// <summary>
        /// 还原订单时，请求中台
        /// </summary>
        /// <param name="strWarehouse_No"></param>
        /// <param name="retailOrderID"></param>
        /// <param name="userNo"></param>
        /// <returns>失败时返回错误信息</returns>
        public string CallCancelCentral(string strWarehouse_No, string retailOrderID, string userNo)
        {
            // Stays empty on success or skip; any non-empty value returned is the failure text.
            string resultMessage = string.Empty;
            // Replaced by the central platform's JSON once a call is made, so an exception message
            // shows whether any call had happened.
            string jsonMessage = "尚未请求中台";
            var dalRetailOrderProcess = new KS2_RetailOrderProcess();
            //还原订单请求中台中台接口,分为配仓和配店
            /*
             * 规则：
             * 1、调用还原的时候，如果StrWarehouse_No不为空，则代表此次调用为配仓请求的还原，如果StrWarehouse_No为空，则代表此次调用是配店请求的还原
             * 2、StrWarehouse_No不为空，那么默认的订单编号为sortingID。
             */
            try
            {
                var haveWarehouseOrNot = false;
                string RetailorderID = "";
                if (!string.IsNullOrWhiteSpace(strWarehouse_No))
                {
                    haveWarehouseOrNot = true;
                    var dtsortingid = Tool.GetDataTable("Sorting", "RetailOrderID", retailOrderID);
                    if (dtsortingid.Rows.Count <= 0)
                    {
                        dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID, "取消配仓：没有找到配货信息", userNo, 1);
                        // Caught by this method's own catch, so the caller receives the exception
                        // text prefixed with '还原订单请求中台异常：' together with the initial jsonMessage.
                        throw new Exception("取消配仓：没有找到配货信息");
                    }
                    // Only the first Sorting row is used. In warehouse mode this SortingID, not
                    // the retail order ID, is sent to the central platform, while remark logs
                    // still go to retailOrderID.
                    RetailorderID = ConvertService.ConvertToString(dtsortingid.Rows[0]["SortingID"]);
                }
                else
                {
                    //当订单为配店单时：RetailOrderID=RetailOrderID 
                    RetailorderID = retailOrderID;
                }

                // The order row supplies Customer_ID in both modes. In store mode it also supplies
                // the warehouse number used for the app lookup below.
                var dtr = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", retailOrderID);

                string strCustomer_ID = ConvertService.ConvertToString(dtr.Rows[0]["Customer_ID"]).Trim();
                if (!haveWarehouseOrNot)
                {
                    strWarehouse_No = ConvertService.ConvertToString(dtr.Rows[0]["Warehouse_No"]).Trim();
                }

                var centralID = "o2oSendNotice";
                if (haveWarehouseOrNot)
                {
                    // Warehouse-mode restores use "sendNotice" only when the option
                    // UseOldSortingTask is exactly "1"; otherwise both modes use "o2oSendNotice".
                    if (new KS2_Options().GetOptionsData("UseOldSortingTask") == "1")
                    {
                        centralID = "sendNotice";
                    }
                }
                var existTargetAppSetting = Commons.ExistTable("CentralTargetAppSetting");
                // This seed sets the anonymous type {App, AppKey}. The later Select projections
                // use the same property names and types, so their results can be assigned to this
                // variable. When the setting table is missing, the seed is never read.
                var targetApps = new[] { new { App = "", AppKey = "" } };
                var stsStandAlone = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS2_UpdateWithStandAlonePatchPackage"));
                if (existTargetAppSetting)
                {
                    if (!stsStandAlone)
                    {
                        //调用配仓至中台api，目前只能获取到一个应用
                        var dtcentral = GetCentralDetail(strWarehouse_No, strCustomer_ID, centralID);

                        // Distinct works on the pair because anonymous types compare by property
                        // values, so rows repeating the same App and AppKey produce only one call.
                        targetApps = dtcentral.AsEnumerable().Select(x => new
                        {
                            App = ConvertService.ConvertToString(x["TargetApp"]),//第三方应用标示
                            AppKey = ConvertService.ConvertToString(x["AppKey"]),//第三方开放平台网关验证密钥
                        }).Distinct().ToArray();
                    }
                    else
                    {
                        // Standalone mode takes the apps from the single Post action row for this
                        // centralID. With zero or several matching rows, orderApp stays empty and
                        // no app matches.
                        var dtAction = Tool.GetTableALLData("CentralActionSetting", " AND CentralID = '" + centralID + "' AND Action = 'Post'");

                        var dtTargetApp = Tool.GetTableALLData("SELECT * FROM CentralTargetAppSetting");

                        var orderApp = "";
                        if (dtAction.Rows.Count == 1)
                        {
                            orderApp = dtAction.Rows[0]["TargetApp"].ToString();
                        }
                        // For example, TargetApp "A,B" gives apps ["A","B"], and only
                        // CentralTargetAppSetting rows with App A or B are kept. A null app table
                        // leaves targetApps null.
                        var apps = orderApp.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        targetApps = dtTargetApp != null ? dtTargetApp.AsEnumerable().Where(x => apps.Contains(ConvertService.ConvertToString(x["App"]))).Select(x => new
                        {
                            App = ConvertService.ConvertToString(x["App"]),
                            AppKey = ConvertService.ConvertToString(x["AppKey"]),
                        }).ToArray() : null;
                    }

                }

                var apiClient = new ApiClient(null);
                // Table present and not standalone: per-app calls, or a logged skip when no app
                // was found. Table present, standalone, with apps: per-app calls. Standalone with
                // no apps, or no table: one call without the app header.
                if (existTargetAppSetting && (!stsStandAlone || (targetApps != null && targetApps.Count() > 0)))
                {
                    if (targetApps != null && targetApps.Count() > 0)
                    {
                        foreach (var t in targetApps)
                        {
                            //中台一定需要请求的应用
                            var extraHeaders = new Dictionary<string, string>() { { "Target-App-Key", t.AppKey } };

                            // Each app's AppKey is sent in the Target-App-Key header; jsonMessage
                            // keeps the latest response.
                            var result = apiClient.RestoreRetailOrder(RetailorderID, haveWarehouseOrNot, extraHeaders);

                            jsonMessage = result.CenterJson;
                            if (result.code == 0)
                            {

                                if (haveWarehouseOrNot)
                                {
                                    dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                                        RetailorderID + "取消应用[" + t.App + "]配仓：请求中台取消接口成功", userNo, 1);
                                }
                                else
                                {
                                    dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                                        RetailorderID + "取消应用[" + t.App + "]配店：请求中台取消接口成功", userNo, 1);
                                }
                            }
                            else
                            {
                                if (haveWarehouseOrNot)
                                {
                                    resultMessage = RetailorderID + "取消应用[" + t.App + "]配仓：请求中台取消接口失败：" + result.CenterJson;
                                    dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID, resultMessage, userNo, 1);
                                }
                                else
                                {
                                    resultMessage = RetailorderID + "取消应用[" + t.App + "]配店：请求中台取消接口失败：" + result.CenterJson;
                                    dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID, resultMessage, userNo, 1);
                                }
                                // The first failing app ends the loop, so later apps are not
                                // called and resultMessage names the app that failed.
                                break;
                            }
                        }
                    }
                    else
                    {
                        // This skip returns an empty message, which the caller cannot tell apart
                        // from success.
                        Log.SaveLog("还原订单请求中台", $"零售订单：[{retailOrderID}]，跳过，未符合推送条件，还原订单不请求中台");
                    }
                }
                else
                {
                    // Fallback single call with no extra headers; its remark logs carry no app
                    // name.
                    var result = apiClient.RestoreRetailOrder(RetailorderID, haveWarehouseOrNot);
                    jsonMessage = result.CenterJson;
                    if (result.code == 0)
                    {
                        if (haveWarehouseOrNot)
                        {
                            dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                                RetailorderID + "取消配仓：请求中台取消接口成功", userNo, 1);
                        }
                        else
                        {
                            dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                                RetailorderID + "取消配店：请求中台取消接口成功", userNo, 1);
                        }
                    }
                    else
                    {
                        if (haveWarehouseOrNot)
                        {
                            resultMessage = RetailorderID + "取消配仓：请求中台取消接口失败：" + result.CenterJson;
                            dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID, resultMessage, userNo, 1);
                        }
                        else
                        {
                            resultMessage = RetailorderID + "取消配店：请求中台取消接口失败：" + result.CenterJson;
                            dalRetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID, resultMessage, userNo, 1);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception, including the missing-sorting throw and errors from the lookups,
                // becomes the returned message along with the last known JSON.
                resultMessage = "还原订单请求中台异常：" + ex.Message + ",中台返回json:" + jsonMessage;
                Log.SaveLog("请求中台取消接口失败", ex, resultMessage);
            }

            return resultMessage;
        }
        private static DataTable GetCentralDetail(string strWarehouse_No, string strCustomer_ID, string centralID)
        {
            // Looks up the "post" direction for this customer and warehouse, passing an empty
            // string as the last argument.
            return Torvoza.Central.Task.GetCentralDetail(centralID, "post", strCustomer_ID, strWarehouse_No, string.Empty);
        }


        /// <summary>
        /// 反向拒单请求中台接口
        /// </summary> 
        /// <param name="retailOrderID"></param>
        /// <param name="reason">拒单原因</param>
        /// <param name="remark">拒单原因文本补充</param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public Torvoza.Core.Result RefuseOnlineOrder(string retailOrderID, string reason, string remark, string userNo)
        {
            // Code is 1 for the two skip paths, 0 for success, and -1 for a failure or exception,
            // with Message then holding the failure text.
            var resu = new Torvoza.Core.Result();

            string jsonMessage = "尚未请求中台";
            string resultMessage = string.Empty;

            try
            {
                var dtr = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", retailOrderID);
                // KSCustomer_ID loads the shop whose platform settings are used to build the
                // ApiClient below.
                var customerID = ConvertService.ConvertToString(dtr.Rows[0]["KSCustomer_ID"]);//获取零售订单的店铺编码
                var eorderID = ConvertService.ConvertToString(dtr.Rows[0]["EOrderID"]);//线上订单编号

                var dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
                //获取当前零售订单下将要拒单的店铺的参数
                var mdkscustomer = new KS2_Customer().GetKS2Customer(customerID);
                var api = new ApiClient(mdkscustomer);
                // Only the five listed platform codes go on; any other returns Code 1 without a
                // remark, without a log entry and without setting Message.
                if (mdkscustomer.PlatformCode != "juyi" &&
                    mdkscustomer.PlatformCode != "E3" &&
                    mdkscustomer.PlatformCode != "wangdiantong" &&
                    mdkscustomer.PlatformCode != "weifuyou" &&
                    mdkscustomer.PlatformCode != "jushuitan"
                    ) {
                    resu.Code = 1;
                    return resu;
                }

                // A blank online order number is logged and also returns Code 1, so callers cannot
                // tell it apart from an unsupported platform by Code alone.
                if (string.IsNullOrWhiteSpace(eorderID))
                {
                    Log.SaveLog("请求中台拒单接口", $"{retailOrderID}反向拒单：线上订单号为空，不请求请求中台拒单接口");
                    resu.Code = 1;
                    return resu; ;
                }

                var result = api.RefuseOnlineOrder(retailOrderID, eorderID, reason, remark);

                jsonMessage = result.CenterJson;
                if (result.code == 0)
                {

                    dalKS2_RetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                        eorderID + "反向拒单：请求中台拒单接口成功", userNo, 1);

                }
                else
                {
                    // The remark records only the failure and the online order number, while the
                    // returned message carries retailOrderID and the response JSON.
                    dalKS2_RetailOrderProcess.InsertRetailOrderRemarkLog(retailOrderID,
                         eorderID + "反向拒单：请求中台拒单接口失败", userNo, 1);

                    resultMessage = retailOrderID + "反向拒单：请求中台拒单接口失败：" + result.CenterJson;
                }

            }
            catch (Exception ex)
            {
                resultMessage = retailOrderID + "反向拒单请求中台异常：" + ex.Message + ",中台返回json:" + jsonMessage;
                Log.SaveLog("请求中台拒单接口失败", ex, resultMessage);
            }
            // Reached only after a call was attempted or an exception occurred; a blank message
            // gives 0 and anything else gives -1.
            resu.Code = string.IsNullOrWhiteSpace(resultMessage) ? 0 : -1;
            resu.Message = resultMessage;
            return resu;
        }

    }
}
