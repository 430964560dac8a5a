using System;
using System.CodeDom.Compiler;
using System.ComponentModel;

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CallActionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CallActionLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionZipCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CallActionZipCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionZipLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CallActionZipLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CheckReachableCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CheckReachableCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CheckReachableLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CheckReachableLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CodSendCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CodSendCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CodSendLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal CodSendLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsAllFieldsCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFXGoodsAllFieldsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFXGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFXGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsSKUCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFXGoodsSKUCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsSKULogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFXGoodsSKULogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFenxiaoDealerCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFenxiaoDealerCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFenxiaoDealerLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetFenxiaoDealerLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsByNumIIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsByNumIIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsByOuterIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsByOuterIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogByNumIIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsLogByNumIIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogByOuterIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsLogByOuterIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetJinxiaoOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetJinxiaoOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetJinxiaoOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetLogisticsOrderCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderDetailCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetLogisticsOrderDetailCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderDetailLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetLogisticsOrderDetailLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetLogisticsOrderLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetO2oGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetO2oGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetO2oOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetO2oOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetO2oOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderLCTransportNoCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrderLCTransportNoCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderLCTransportNoLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrderLCTransportNoLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderSensitiveDataCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrderSensitiveDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderSensitiveDataLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrderSensitiveDataLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersLogByTidCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrdersLogByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPackQrcodeCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPackQrcodeCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPackQrcodeLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPackQrcodeLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseRefundByIdLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetPurchaseRefundByIdLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetQrcodeCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetQrcodeCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetQrcodeLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetQrcodeLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRDSRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRDSRefundCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRDSRefundCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRateCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRateLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRateLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundByIdLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRefundByIdLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRefundCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundCountCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRefundCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetRefundLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTidByConditionCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetTidByConditionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraceMessageCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetTraceMessageCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraceMessageLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetTraceMessageLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraderatesCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetTraderatesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraderatesLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetTraderatesLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetUserSellerCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetUserSellerCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetUserSellerLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetUserSellerLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangWangGroupCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetWangWangGroupCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangWangGroupLogCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetWangWangGroupLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangwangAbstractLogqueryCompletedEventArgs : AsyncCompletedEventArgs {
    private object[] results;

    internal GetWangwangAbstractLogqueryCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }

    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}
