namespace Kingshop.Api.WSVipshop {
    using System.Xml.Serialization;

    // Written by hand: the rest of the proxy of the company's Vipshop2 WCF service (basicHttpBinding, contract
    // IVipshopService at http://tempuri.org/): only the operation and the types that this project uses.
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="BasicHttpBinding_IVipshopService", Namespace="http://tempuri.org/")]
    public class VipshopService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/IVipshopService/DownloadInventoryOccupiedOrders", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("DownloadInventoryOccupiedOrdersResult", IsNullable=true)]
        public DownloadOccupiedOrdersRespon DownloadInventoryOccupiedOrders([XmlElementAttribute(IsNullable=true)] DownloadOccupiedOrdersRequest request) {
            object[] results = this.Invoke("DownloadInventoryOccupiedOrders", new object[] {
                        request});
            return ((DownloadOccupiedOrdersRespon)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class BaseRequest {

        [XmlElementAttribute(IsNullable=true)]
        public string AccessToken { get; set; }

        [XmlElementAttribute(IsNullable=true)]
        public string AppKey { get; set; }

        [XmlElementAttribute(IsNullable=true)]
        public string AppSecret { get; set; }

        [XmlElementAttribute(IsNullable=true)]
        public string VendorId { get; set; }
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Entitys")]
    public enum Warehouse {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class DownloadOccupiedOrdersRespon {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class CreateDeliveryRespon {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class CreateDeliveryUsePrevRespon {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class ImportDeliveryRespon {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Entitys")]
    public class FailPick {
    }

    [System.SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Entitys")]
    public class SuccessPick {
    }
}
