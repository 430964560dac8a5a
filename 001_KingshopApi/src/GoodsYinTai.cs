/*
 * Downloads one YinTai shop's goods into the online-goods table, with one SKU request and one
 * inventory request per item code. A full download pages through the goods list. A barcode
 * download first checks how many barcodes map to online item codes and runs a full download when
 * some are missing; it then fetches only the mapped codes. Online stock is AvailableNum from an
 * inventory response, and any stock lookup failure counts as 0. Failures while building a row
 * propagate to Download, which logs them and returns code -1.
 */
using System;
using System.Data;
using Kingshop.Entity;
using Kingshop.Api.YinTai;
using Kingshop.Dal;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;

namespace Kingshop.Api
{
    public class GoodsYinTai : IGoods
    {
        #region 私有成员
        /// <summary>
        /// 银泰客户端
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 线上商品数据访问对象
        /// </summary>
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        /// <summary>
        /// 银泰商铺实体类
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public GoodsYinTai(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        #endregion

        #region 下载线上商品
        /// <summary>
        /// 下载线上商品
        /// </summary>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();

            try
            {
                // Null selects the paged full download; otherwise only barcodes found in the
                // mapping table are fetched.
                DataTable dtOnlineGoods = null;
                if (dtBarcode == null)
                {
                    dtOnlineGoods = GetOnlineGoodsAll();
                }
                else
                {
                    dtOnlineGoods = GetOnlineGoods(dtBarcode);
                }
                //保存数据
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // The third argument is true only when no barcode table was given.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        #endregion

        #region 获取线上库存

        /// <summary>
        /// 获取线上库存
        /// </summary>
        /// <param name="barcode">条形码</param>
        /// <returns></returns>
        public int GetOnlineQuantity(string barcode)
        {
            // An empty barcode returns 0 without an API call.
            if (string.IsNullOrEmpty(barcode)) { return 0; }

            int OnlineQuantity = 0;
            string jsonStr = string.Empty;

            try
            {
                /*示例
{ 
   "description":"接口调用成功",
   "isSuccessful":true,
   "Data":{ 
      "ItemCode":"63786700000001",
      "AvailableNum":4,
      "LockNum":43
   }
}   
                 */

                jsonStr = _apiClient.GetInventoryByItemCode(barcode);
                var jsonObj = (JObject)JsonConvert.DeserializeObject(jsonStr);

                if (!ConvertService.ConvertToBool(jsonObj["isSuccessful"]))
                {
                    //不成功
                    string desc = jsonObj["description"].ToString().Trim();
                    throw new Exception(desc);
                }

                // Only AvailableNum is used; LockNum from the sample is not read. A value that is
                // not an integer makes int.Parse throw, which the catch handles.
                OnlineQuantity = int.Parse(ConvertService.ConvertToString(jsonObj["Data"]["AvailableNum"]));

                return OnlineQuantity;
            }
            catch (Exception ex)
            {
                // Every failure here, including an unsuccessful response, is logged and returned
                // as 0. A failed lookup therefore looks the same as zero stock to
                // FillOnlineGoodsByItemCode.
                Log.SaveLog("获取商品线上数量,传入参数：" + barcode, ex, jsonStr);
                return 0;
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 获取线上商品,全部下载
        /// </summary>
        private DataTable GetOnlineGoodsAll()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            int pageIndex = 1;
            int pageSize = 100;
            // pageIndex only grows, so the loop ends only through a break. That happens on a
            // response that is unsuccessful or not a JSON object, or on an empty Data page.
            while (pageIndex > 0)
            {
                #region 获取线上商品
                var jsonStr = _apiClient.GetGoodList(pageIndex, pageSize);

                #region 判断是否成功并且解析成json
                JObject jobj = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (!(jobj != null && jobj["isSuccessful"] != null && jobj["isSuccessful"].ToObject<bool>()))
                {
                    break;
                }
                JToken beforeDecodejobj = jobj["Data"];
                if ((beforeDecodejobj == null || !beforeDecodejobj.HasValues))
                {
                    break;
                }
                #endregion

                foreach (JToken jt in beforeDecodejobj)
                {
                    // Entries without a usable ItemCode are skipped. Each other entry costs a SKU
                    // request and an inventory request in FillOnlineGoodsByItemCode.
                    if (jt["ItemCode"] == null) { continue; }

                    string itemCode = jt["ItemCode"].ToObject<string>();
                    if (string.IsNullOrEmpty(itemCode))
                    {
                        continue;
                    }

                    FillOnlineGoodsByItemCode(dtOnlineGoods, itemCode);
                }
                pageIndex++;

                #endregion
            }
            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取线上商品,从数据库查询条形码包含的先获取
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            //先查对比表
            DataTable dtCheckData = _dalKS2_OnlineGoods.GetAllWebBarcodeNumByBarcode(dtBarcode, _ksCustomerEx.KSCustomer_ID);
            // Fewer mapped rows than requested barcodes starts a full download first.
            if (dtCheckData.Rows.Count < dtBarcode.Rows.Count)
            {
                // Download(null) runs the full path and saves its rows. Its result is not checked
                // and it catches its own exceptions, so the second lookup below runs either way.
                Download(null);
            }

            // The mapping is read again so codes saved by that download are included. For example,
            // with 5 barcodes and 3 mapped, the full download runs first, then the loop uses
            // whatever this second query returns.
            dtCheckData = _dalKS2_OnlineGoods.GetAllWebBarcodeNumByBarcode(dtBarcode, _ksCustomerEx.KSCustomer_ID);
            foreach (DataRow dr in dtCheckData.Rows)
            {
                string itemCode = dr["WebBarcodeNum"].ToString();
                FillOnlineGoodsByItemCode(dtOnlineGoods, itemCode);
            }

            return dtOnlineGoods;
        }

        /// <summary>
        /// 添加行
        /// </summary>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="itemCode"></param>
        private bool FillOnlineGoodsByItemCode(DataTable dtOnlineGoods, string itemCode)
        {
            // Fetches one SKU by item code and appends it as a row. Returns true on success; after
            // logging, any failure is rethrown and aborts the calling download.
            string jsonStr = string.Empty;
            try
            {
                #region 处理json串成为实体
                jsonStr = _apiClient.QuerySku(itemCode);
                JObject jobj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                if (!(jobj != null && jobj["isSuccessful"] != null && jobj["isSuccessful"].ToObject<bool>()) || jobj["Data"] == null)
                {
                    string desc = jobj["description"].ToString().Trim();
                    throw new Exception(desc);
                }

                // Data holds a JSON string, so it is parsed a second time to reach the SKU fields.
                JToken beforeDecodejobj = JsonConvert.DeserializeObject<JToken>(jobj["Data"].ToObject<string>());
                #endregion
                DataRow newRow = dtOnlineGoods.NewRow();
                newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                newRow["WebGoods_No"] = beforeDecodejobj["OuterId"].ToString();//其实是货号
                newRow["WebGoods_Name"] = beforeDecodejobj["ItemCode"].ToString();//其实是商品名称
                newRow["Barcode"] = beforeDecodejobj["Barcode"].ToString();
                newRow["Heavy"] = 0;
                newRow["WebGoodsNum"] = beforeDecodejobj["ItemCode"].ToString();
                newRow["WebBarcodeNum"] = beforeDecodejobj["ItemCode"].ToString();
                newRow["Price"] = beforeDecodejobj["Price"].ToObject<decimal>();
                // Stock is looked up by the SKU's Barcode, not its ItemCode, and a failed lookup
                // gives 0. GoodsStatus, CanAutoOnSale and ListTime are not set for this platform.
                newRow["WebQuantity"] = GetOnlineQuantity(beforeDecodejobj["Barcode"].ToString());
                dtOnlineGoods.Rows.Add(newRow);

                return true;
            }
            catch (Exception ex)
            {
                Log.SaveLog("填充商品表信息", ex, jsonStr);
                throw;
            }
        }
        #endregion
    }



}
