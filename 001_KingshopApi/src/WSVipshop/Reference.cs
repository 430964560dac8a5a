namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Entitys")]
    public class Sku {
        
        private string barcodeField;
        
        private string colorIDField;
        
        private int cooperationNoField;
        
        private bool cooperationNoFieldSpecified;
        
        private string goodsNoField;
        
        private string longField;
        
        private int quantityField;
        
        private bool quantityFieldSpecified;
        
        private string sizeField;
        
        private int vIPQuantityField;
        
        private bool vIPQuantityFieldSpecified;
        
        private string vIPWarehouseField;
        
        private int vendorIdField;
        
        private bool vendorIdFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Barcode {
            get {
                return this.barcodeField;
            }
            set {
                this.barcodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ColorID {
            get {
                return this.colorIDField;
            }
            set {
                this.colorIDField = value;
            }
        }
        
        public int CooperationNo {
            get {
                return this.cooperationNoField;
            }
            set {
                this.cooperationNoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CooperationNoSpecified {
            get {
                return this.cooperationNoFieldSpecified;
            }
            set {
                this.cooperationNoFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string GoodsNo {
            get {
                return this.goodsNoField;
            }
            set {
                this.goodsNoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Long {
            get {
                return this.longField;
            }
            set {
                this.longField = value;
            }
        }
        
        public int Quantity {
            get {
                return this.quantityField;
            }
            set {
                this.quantityField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool QuantitySpecified {
            get {
                return this.quantityFieldSpecified;
            }
            set {
                this.quantityFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }
        
        public int VIPQuantity {
            get {
                return this.vIPQuantityField;
            }
            set {
                this.vIPQuantityField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool VIPQuantitySpecified {
            get {
                return this.vIPQuantityFieldSpecified;
            }
            set {
                this.vIPQuantityFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string VIPWarehouse {
            get {
                return this.vIPWarehouseField;
            }
            set {
                this.vIPWarehouseField = value;
            }
        }
        
        public int VendorId {
            get {
                return this.vendorIdField;
            }
            set {
                this.vendorIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool VendorIdSpecified {
            get {
                return this.vendorIdFieldSpecified;
            }
            set {
                this.vendorIdFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class SyncStockRespon {
        
        private string errorMagField;
        
        private int flagField;
        
        private bool flagFieldSpecified;
        
        private Sku[] skuListField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ErrorMag {
            get {
                return this.errorMagField;
            }
            set {
                this.errorMagField = value;
            }
        }
        
        public int Flag {
            get {
                return this.flagField;
            }
            set {
                this.flagField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool FlagSpecified {
            get {
                return this.flagFieldSpecified;
            }
            set {
                this.flagFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Entitys")]
        public Sku[] SkuList {
            get {
                return this.skuListField;
            }
            set {
                this.skuListField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class DownloadOccupiedOrdersRequest : BaseRequest {
        
        private string cooperationNoField;
        
        private string customerIdField;
        
        private string et_query_timeField;
        
        private string st_query_timeField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CooperationNo {
            get {
                return this.cooperationNoField;
            }
            set {
                this.cooperationNoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CustomerId {
            get {
                return this.customerIdField;
            }
            set {
                this.customerIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string et_query_time {
            get {
                return this.et_query_timeField;
            }
            set {
                this.et_query_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string st_query_time {
            get {
                return this.st_query_timeField;
            }
            set {
                this.st_query_timeField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class CreateDeliveryByErrRequest : BaseRequest {
        
        private string pickNoField;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string PickNo {
            get {
                return this.pickNoField;
            }
            set {
                this.pickNoField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class ImportDeliveryRequest : BaseRequest
    {
        
        private bool isReImportField;
        
        private bool isReImportFieldSpecified;
        
        private string[] orderIdsField;

        public bool IsReImport {
            get {
                return this.isReImportField;
            }
            set {
                this.isReImportField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsReImportSpecified {
            get {
                return this.isReImportFieldSpecified;
            }
            set {
                this.isReImportFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.microsoft.com/2003/10/Serialization/Arrays")]
        public string[] OrderIds {
            get {
                return this.orderIdsField;
            }
            set {
                this.orderIdsField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class CreateDeliveryRequest : BaseRequest {
        
        private string carrier_codeField;
        
        private string delivery_methodField;
        
        private string[] orderIdsField;
        
        private System.DateTime arrival_timeField;
        
        private bool arrival_timeFieldSpecified;
        
        private string carrier_nameField;
        
        private string delivery_noField;
        
        private System.DateTime delivery_timeField;
        
        private bool delivery_timeFieldSpecified;
        
        private string driverField;
        
        private string driver_telField;
        
        private string plate_numberField;
        
        private string race_timeField;
        
        private string telField;

        private Warehouse warehouseField;
        
        private bool warehouseFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Carrier_code {
            get {
                return this.carrier_codeField;
            }
            set {
                this.carrier_codeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Delivery_method {
            get {
                return this.delivery_methodField;
            }
            set {
                this.delivery_methodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute(Namespace="http://schemas.microsoft.com/2003/10/Serialization/Arrays")]
        public string[] OrderIds {
            get {
                return this.orderIdsField;
            }
            set {
                this.orderIdsField = value;
            }
        }
        
        public System.DateTime arrival_time {
            get {
                return this.arrival_timeField;
            }
            set {
                this.arrival_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool arrival_timeSpecified {
            get {
                return this.arrival_timeFieldSpecified;
            }
            set {
                this.arrival_timeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string carrier_name {
            get {
                return this.carrier_nameField;
            }
            set {
                this.carrier_nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string delivery_no {
            get {
                return this.delivery_noField;
            }
            set {
                this.delivery_noField = value;
            }
        }
        
        public System.DateTime delivery_time {
            get {
                return this.delivery_timeField;
            }
            set {
                this.delivery_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool delivery_timeSpecified {
            get {
                return this.delivery_timeFieldSpecified;
            }
            set {
                this.delivery_timeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string driver {
            get {
                return this.driverField;
            }
            set {
                this.driverField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string driver_tel {
            get {
                return this.driver_telField;
            }
            set {
                this.driver_telField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string plate_number {
            get {
                return this.plate_numberField;
            }
            set {
                this.plate_numberField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string race_time {
            get {
                return this.race_timeField;
            }
            set {
                this.race_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string tel {
            get {
                return this.telField;
            }
            set {
                this.telField = value;
            }
        }
        
        public Warehouse warehouse {
            get {
                return this.warehouseField;
            }
            set {
                this.warehouseField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool warehouseSpecified {
            get {
                return this.warehouseFieldSpecified;
            }
            set {
                this.warehouseFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Requestes")]
    public class DownLoadPickListRequest : BaseRequest {
        
        private string co_modeField;
        
        private string et_create_timeField;
        
        private string et_sell_time_fromField;
        
        private string et_sell_time_toField;
        
        private System.Nullable<int> is_exportField;
        
        private bool is_exportFieldSpecified;
        
        private string order_cateField;
        
        private string pick_noField;
        
        private string po_noField;
        
        private string st_create_timeField;
        
        private string st_sell_time_fromField;
        
        private string st_sell_time_toField;

        private System.Nullable<Warehouse> warehouseField;
        
        private bool warehouseFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string co_mode {
            get {
                return this.co_modeField;
            }
            set {
                this.co_modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string et_create_time {
            get {
                return this.et_create_timeField;
            }
            set {
                this.et_create_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string et_sell_time_from {
            get {
                return this.et_sell_time_fromField;
            }
            set {
                this.et_sell_time_fromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string et_sell_time_to {
            get {
                return this.et_sell_time_toField;
            }
            set {
                this.et_sell_time_toField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<int> is_export {
            get {
                return this.is_exportField;
            }
            set {
                this.is_exportField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool is_exportSpecified {
            get {
                return this.is_exportFieldSpecified;
            }
            set {
                this.is_exportFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string order_cate {
            get {
                return this.order_cateField;
            }
            set {
                this.order_cateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string pick_no {
            get {
                return this.pick_noField;
            }
            set {
                this.pick_noField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string po_no {
            get {
                return this.po_noField;
            }
            set {
                this.po_noField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string st_create_time {
            get {
                return this.st_create_timeField;
            }
            set {
                this.st_create_timeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string st_sell_time_from {
            get {
                return this.st_sell_time_fromField;
            }
            set {
                this.st_sell_time_fromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string st_sell_time_to {
            get {
                return this.st_sell_time_toField;
            }
            set {
                this.st_sell_time_toField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<Warehouse> warehouse {
            get {
                return this.warehouseField;
            }
            set {
                this.warehouseField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool warehouseSpecified {
            get {
                return this.warehouseFieldSpecified;
            }
            set {
                this.warehouseFieldSpecified = value;
            }
        }
    }
}
