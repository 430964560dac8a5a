using System.Web.Services;
using System.Web.Services.Protocols;

[WebServiceBinding(Name = "RegentRDSServiceSoap", Namespace = RegentRDSService.Ns)]
public class RegentRDSService : SoapHttpClientProtocol {
    private const string Ns = "http://www.torvoza.com/";

    public MySoapHeader MySoapHeaderValue;

    public RegentRDSService() {
        this.Url = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "RDS");
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "CallAction", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string CallAction(string action, string jsonValue, string timeStap, string sign) {
        object[] results = this.Invoke("CallAction", new object[] { action, jsonValue, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "CallActionZip", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] CallActionZip(string action, string jsonValue, string timeStap, string sign) {
        object[] results = this.Invoke("CallActionZip", new object[] { action, jsonValue, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "CodSend", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string CodSend(string Tid, string CompanyCode, string TransportNo, string SessionKey, bool IsFx, string timeStap, string sign) {
        object[] results = this.Invoke("CodSend", new object[] { Tid, CompanyCode, TransportNo, SessionKey, IsFx, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetFXGoods", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetFXGoods(string Seller_Nick, int PageIndex, int PageSize, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetFXGoods", new object[] { Seller_Nick, PageIndex, PageSize, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetFXGoodsAllFields", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetFXGoodsAllFields(string Seller_Nick, int PageIndex, int PageSize, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetFXGoodsAllFields", new object[] { Seller_Nick, PageIndex, PageSize, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetFXGoodsSKU", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetFXGoodsSKU(string ProductId, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetFXGoodsSKU", new object[] { ProductId, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetGoods", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetGoods(string Seller_Nick, System.Data.DataTable dtNumId, int PageIndex, int PageSize, string timeStap, string sign) {
        object[] results = this.Invoke("GetGoods", new object[] { Seller_Nick, dtNumId, PageIndex, PageSize, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetGoodsByNumIId", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetGoodsByNumIId(string Num_iid, string timeStap, string sign) {
        object[] results = this.Invoke("GetGoodsByNumIId", new object[] { Num_iid, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetGoodsCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetGoodsCount(string Seller_Nick, string timeStap, string sign) {
        object[] results = this.Invoke("GetGoodsCount", new object[] { Seller_Nick, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetJinxiaoOrdersByTid", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetJinxiaoOrdersByTid(string Seller_Nick, string Tid, string timeStap, string sign) {
        object[] results = this.Invoke("GetJinxiaoOrdersByTid", new object[] { Seller_Nick, Tid, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetJinxiaoOrdersCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetJinxiaoOrdersCount(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, string timeStap, string sign) {
        object[] results = this.Invoke("GetJinxiaoOrdersCount", new object[] { Seller_Nick, BTime, ETime, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetJinxiaoOrdersLog", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetJinxiaoOrdersLog(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string ClientKey, string SID, string timeStap, string sign) {
        object[] results = this.Invoke("GetJinxiaoOrdersLog", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, ClientKey, SID, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetO2oGoods", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetO2oGoods(string O2oCustomerID, int PageIndex, int PageSize, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetO2oGoods", new object[] { O2oCustomerID, PageIndex, PageSize, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetO2oOrders", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetO2oOrders(string Seller_Nick, string O2oCustomerID, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string timeStap, string sign) {
        object[] results = this.Invoke("GetO2oOrders", new object[] { Seller_Nick, O2oCustomerID, BTime, ETime, PageIndex, PageSize, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetO2oOrdersCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetO2oOrdersCount(string Seller_Nick, string O2oCustomerID, System.DateTime BTime, System.DateTime ETime, string timeStap, string sign) {
        object[] results = this.Invoke("GetO2oOrdersCount", new object[] { Seller_Nick, O2oCustomerID, BTime, ETime, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetOrders", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetOrders(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetOrders", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, SessionKey, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetOrdersByTid", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetOrdersByTid(string Seller_Nick, string Tid, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetOrdersByTid", new object[] { Seller_Nick, Tid, SessionKey, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetOrdersCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetOrdersCount(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, string timeStap, string sign) {
        object[] results = this.Invoke("GetOrdersCount", new object[] { Seller_Nick, BTime, ETime, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetOrdersLog", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetOrdersLog(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string SessionKey, string ClientKey, string SID, string timeStap, string sign) {
        object[] results = this.Invoke("GetOrdersLog", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, SessionKey, ClientKey, SID, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetPurchaseOrders", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetPurchaseOrders(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string timeStap, string sign) {
        object[] results = this.Invoke("GetPurchaseOrders", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetPurchaseOrdersByTid", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetPurchaseOrdersByTid(string Seller_Nick, string Tid, string timeStap, string sign) {
        object[] results = this.Invoke("GetPurchaseOrdersByTid", new object[] { Seller_Nick, Tid, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetPurchaseOrdersCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetPurchaseOrdersCount(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, string timeStap, string sign) {
        object[] results = this.Invoke("GetPurchaseOrdersCount", new object[] { Seller_Nick, BTime, ETime, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetPurchaseOrdersLog", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetPurchaseOrdersLog(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string ClientKey, string SID, string timeStap, string sign) {
        object[] results = this.Invoke("GetPurchaseOrdersLog", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, ClientKey, SID, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetPurchaseRefundById", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetPurchaseRefundById(string FxId, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetPurchaseRefundById", new object[] { FxId, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetQrcode", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetQrcode(string type, string content, string name, string style, string channel_name, int size, string logo, string timeStap, string sign) {
        object[] results = this.Invoke("GetQrcode", new object[] { type, content, name, style, channel_name, size, logo, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetRDSRefund", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetRDSRefund(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, int PageIndex, int PageSize, string status, string sessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetRDSRefund", new object[] { Seller_Nick, BTime, ETime, PageIndex, PageSize, status, sessionKey, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetRDSRefundById", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public byte[] GetRDSRefundById(string Seller_Nick, long RefundId, string sessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetRDSRefundById", new object[] { Seller_Nick, RefundId, sessionKey, timeStap, sign });
        return ((byte[])(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetRDSRefundCount", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public int GetRDSRefundCount(string Seller_Nick, System.DateTime BTime, System.DateTime ETime, string status, string timeStap, string sign) {
        object[] results = this.Invoke("GetRDSRefundCount", new object[] { Seller_Nick, BTime, ETime, status, timeStap, sign });
        return ((int)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetRefundById", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetRefundById(string RefundId, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetRefundById", new object[] { RefundId, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetTraderates", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetTraderates(string RateType, string role, System.DateTime BTime, System.DateTime ETime, string SessionKey, int PageIndex, int PageSize, string timeStap, string sign) {
        object[] results = this.Invoke("GetTraderates", new object[] { RateType, role, BTime, ETime, SessionKey, PageIndex, PageSize, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "GetUserSeller", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string GetUserSeller(string fields, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("GetUserSeller", new object[] { fields, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "ItemDelisting", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string ItemDelisting(string NumIid, int Quantity, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("ItemDelisting", new object[] { NumIid, Quantity, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "ItemListing", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string ItemListing(string NumIid, int Quantity, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("ItemListing", new object[] { NumIid, Quantity, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "OfflineSendQm", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string OfflineSendQm(string Tid, string CompanyCode, string TransportNo, string SessionKey, bool IsFx, string Feature, string timeStap, string sign) {
        object[] results = this.Invoke("OfflineSendQm", new object[] { Tid, CompanyCode, TransportNo, SessionKey, IsFx, Feature, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "OfflineSendSubQm", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string OfflineSendSubQm(long tid, string sub_tid, int is_split, string company_code, string out_sid, string session, string feature, string timeStap, string sign) {
        object[] results = this.Invoke("OfflineSendSubQm", new object[] { tid, sub_tid, is_split, company_code, out_sid, session, feature, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "RpRefundsAgree", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string RpRefundsAgree(string code, string refund_infos, string sessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("RpRefundsAgree", new object[] { code, refund_infos, sessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "RpRefundsGoodsAgree", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string RpRefundsGoodsAgree(string refund_id, string name, string address, string post, string tel, string mobile, string remark, string refund_phase, string refund_version, string seller_address_id, string sessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("RpRefundsGoodsAgree", new object[] { refund_id, name, address, post, tel, mobile, remark, refund_phase, refund_version, seller_address_id, sessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "UpdateFXSkuStock", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string UpdateFXSkuStock(string ProductId, string Properties, int Quantity, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("UpdateFXSkuStock", new object[] { ProductId, Properties, Quantity, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "UpdateO2oSkuStock", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string UpdateO2oSkuStock(string O2oCustomerId, string ItemId, string SkuId, int Inventory, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("UpdateO2oSkuStock", new object[] { O2oCustomerId, ItemId, SkuId, Inventory, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "UpdateSkuStock", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public string UpdateSkuStock(string NumIid, string SkuId, int Quantity, string SessionKey, string timeStap, string sign) {
        object[] results = this.Invoke("UpdateSkuStock", new object[] { NumIid, SkuId, Quantity, SessionKey, timeStap, sign });
        return ((string)(results[0]));
    }

    [SoapHeader("MySoapHeaderValue")]
    [SoapDocumentMethod(Ns + "WriteLoginLog", RequestNamespace = Ns, ResponseNamespace = Ns)]
    public bool WriteLoginLog(string Seller_Nick, string ClientKey, string SID, bool isLogin, string timeStap, string sign) {
        object[] results = this.Invoke("WriteLoginLog", new object[] { Seller_Nick, ClientKey, SID, isLogin, timeStap, sign });
        return ((bool)(results[0]));
    }
}
