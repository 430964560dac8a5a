namespace Kingshop.Api.WSVipshop {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3707.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/Exchange.KS.Vipshop2.Respons")]
    public class DownLoadPickListRespon {
        
        private string errorMsgField;
        
        private int errsField;
        
        private bool errsFieldSpecified;
        
        private FailPick[] failPicksField;
        
        private int isDownField;
        
        private bool isDownFieldSpecified;
        
        private int isOutField;
        
        private bool isOutFieldSpecified;
        
        private int successField;
        
        private bool successFieldSpecified;
        
        private SuccessPick[] successPicksField;
        
        private int totalField;
        
        private bool totalFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ErrorMsg {
            get {
                return this.errorMsgField;
            }
            set {
                this.errorMsgField = value;
            }
        }
        
        public int Errs {
            get {
                return this.errsField;
            }
            set {
                this.errsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ErrsSpecified {
            get {
                return this.errsFieldSpecified;
            }
            set {
                this.errsFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        public FailPick[] FailPicks {
            get {
                return this.failPicksField;
            }
            set {
                this.failPicksField = value;
            }
        }
        
        public int IsDown {
            get {
                return this.isDownField;
            }
            set {
                this.isDownField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsDownSpecified {
            get {
                return this.isDownFieldSpecified;
            }
            set {
                this.isDownFieldSpecified = value;
            }
        }
        
        public int IsOut {
            get {
                return this.isOutField;
            }
            set {
                this.isOutField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsOutSpecified {
            get {
                return this.isOutFieldSpecified;
            }
            set {
                this.isOutFieldSpecified = value;
            }
        }
        
        public int Success {
            get {
                return this.successField;
            }
            set {
                this.successField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SuccessSpecified {
            get {
                return this.successFieldSpecified;
            }
            set {
                this.successFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        public SuccessPick[] SuccessPicks {
            get {
                return this.successPicksField;
            }
            set {
                this.successPicksField = value;
            }
        }
        
        public int Total {
            get {
                return this.totalField;
            }
            set {
                this.totalField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool TotalSpecified {
            get {
                return this.totalFieldSpecified;
            }
            set {
                this.totalFieldSpecified = value;
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class UpdateInventoryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal UpdateInventoryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public SyncStockRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((SyncStockRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DownLoadPickListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal DownLoadPickListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public DownLoadPickListRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((DownLoadPickListRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CreateDeliveryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CreateDeliveryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CreateDeliveryRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CreateDeliveryRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CreateDeliveryUsePrevCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CreateDeliveryUsePrevCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CreateDeliveryUsePrevRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CreateDeliveryUsePrevRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ImportDeliveryDetailCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ImportDeliveryDetailCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public ImportDeliveryRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((ImportDeliveryRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CreateDeliveryAndDetailByErrorCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CreateDeliveryAndDetailByErrorCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CreateDeliveryUsePrevRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CreateDeliveryUsePrevRespon)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetAccesstokenCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetAccesstokenCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}

namespace Kingshop.Api.WSVipshop {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3707.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DownloadInventoryOccupiedOrdersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal DownloadInventoryOccupiedOrdersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public DownloadOccupiedOrdersRespon Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((DownloadOccupiedOrdersRespon)(this.results[0]));
            }
        }
    }
}
