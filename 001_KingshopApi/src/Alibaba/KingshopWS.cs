namespace Kingshop.Api.Alibaba {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.79.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="KingshopWSSoap", Namespace="http://www.torvoza.com/")]
    public class KingshopWS : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private System.Threading.SendOrPostCallback GetPostResultOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public KingshopWS() {
            this.Url = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "AliRDSUrl");
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event GetPostResultCompletedEventHandler GetPostResultCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.torvoza.com/GetPostResult", RequestNamespace="http://www.torvoza.com/", ResponseNamespace="http://www.torvoza.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetPostResult(string accessToken, string url, string postData) {
            object[] results = this.Invoke("GetPostResult", new object[] {
                        accessToken,
                        url,
                        postData});
            return ((string)(results[0]));
        }
        
        public void GetPostResultAsync(string accessToken, string url, string postData) {
            this.GetPostResultAsync(accessToken, url, postData, null);
        }
        
        public void GetPostResultAsync(string accessToken, string url, string postData, object userState) {
            if ((this.GetPostResultOperationCompleted == null)) {
                this.GetPostResultOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetPostResultOperationCompleted);
            }
            this.InvokeAsync("GetPostResult", new object[] {
                        accessToken,
                        url,
                        postData}, this.GetPostResultOperationCompleted, userState);
        }
        
        private void OnGetPostResultOperationCompleted(object arg) {
            if ((this.GetPostResultCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetPostResultCompleted(this, new GetPostResultCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
