using System;
using System.CodeDom.Compiler;
using System.ComponentModel;

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionCompletedEventArgs : AsyncCompletedEventArgs {
    internal CallActionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal CallActionLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionZipCompletedEventArgs : AsyncCompletedEventArgs {
    internal CallActionZipCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CallActionZipLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal CallActionZipLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CheckReachableCompletedEventArgs : AsyncCompletedEventArgs {
    internal CheckReachableCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CheckReachableLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal CheckReachableLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CodSendCompletedEventArgs : AsyncCompletedEventArgs {
    internal CodSendCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class CodSendLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal CodSendLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsAllFieldsCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFXGoodsAllFieldsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFXGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFXGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsSKUCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFXGoodsSKUCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFXGoodsSKULogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFXGoodsSKULogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFenxiaoDealerCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFenxiaoDealerCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetFenxiaoDealerLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetFenxiaoDealerLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsByNumIIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsByNumIIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsByOuterIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsByOuterIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogByNumIIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsLogByNumIIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogByOuterIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsLogByOuterIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetJinxiaoOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetJinxiaoOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetJinxiaoOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetJinxiaoOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetLogisticsOrderCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderDetailCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetLogisticsOrderDetailCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderDetailLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetLogisticsOrderDetailLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetLogisticsOrderLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetLogisticsOrderLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oGoodsCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetO2oGoodsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oGoodsLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetO2oGoodsLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetO2oOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetO2oOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetO2oOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetO2oOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderLCTransportNoCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrderLCTransportNoCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderLCTransportNoLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrderLCTransportNoLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderSensitiveDataCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrderSensitiveDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrderSensitiveDataLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrderSensitiveDataLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersLogByTidCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrdersLogByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPackQrcodeCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPackQrcodeCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPackQrcodeLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPackQrcodeLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersByTidCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseOrdersByTidCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseOrdersCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseOrdersCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseOrdersLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseOrdersLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetPurchaseRefundByIdLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetPurchaseRefundByIdLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetQrcodeCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetQrcodeCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetQrcodeLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetQrcodeLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRDSRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRDSRefundCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRDSRefundCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRDSRefundCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRateCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRateLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRateLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundByIdCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRefundByIdCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundByIdLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRefundByIdLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRefundCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundCountCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRefundCountCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetRefundLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetRefundLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTidByConditionCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetTidByConditionCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraceMessageCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetTraceMessageCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraceMessageLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetTraceMessageLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraderatesCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetTraderatesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetTraderatesLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetTraderatesLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetUserSellerCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetUserSellerCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetUserSellerLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetUserSellerLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangWangGroupCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetWangWangGroupCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangWangGroupLogCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetWangWangGroupLogCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}

[GeneratedCode("wsdl", "2.0.50727.3038")]
public class GetWangwangAbstractLogqueryCompletedEventArgs : AsyncCompletedEventArgs {
    internal GetWangwangAbstractLogqueryCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
    }
}
