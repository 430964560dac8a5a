using System;

public class CallActionCompletedEventArgs : EventArgs {
}

public class CallActionLogCompletedEventArgs : EventArgs {
}

public class CallActionZipCompletedEventArgs : EventArgs {
}

public class CallActionZipLogCompletedEventArgs : EventArgs {
}

public class CheckReachableCompletedEventArgs : EventArgs {
}

public class CheckReachableLogCompletedEventArgs : EventArgs {
}

public class CodSendCompletedEventArgs : EventArgs {
}

public class CodSendLogCompletedEventArgs : EventArgs {
}

public class GetFXGoodsAllFieldsCompletedEventArgs : EventArgs {
}

public class GetFXGoodsCompletedEventArgs : EventArgs {
}

public class GetFXGoodsLogCompletedEventArgs : EventArgs {
}

public class GetFXGoodsSKUCompletedEventArgs : EventArgs {
}

public class GetFXGoodsSKULogCompletedEventArgs : EventArgs {
}

public class GetFenxiaoDealerCompletedEventArgs : EventArgs {
}

public class GetFenxiaoDealerLogCompletedEventArgs : EventArgs {
}

public class GetGoodsByNumIIdCompletedEventArgs : EventArgs {
}

public class GetGoodsByOuterIdCompletedEventArgs : EventArgs {
}

public class GetGoodsCompletedEventArgs : EventArgs {
}

public class GetGoodsCountCompletedEventArgs : EventArgs {
}

public class GetGoodsLogByNumIIdCompletedEventArgs : EventArgs {
}

public class GetGoodsLogByOuterIdCompletedEventArgs : EventArgs {
}

public class GetGoodsLogCompletedEventArgs : EventArgs {
}

public class GetJinxiaoOrdersByTidCompletedEventArgs : EventArgs {
}

public class GetJinxiaoOrdersCountCompletedEventArgs : EventArgs {
}

public class GetJinxiaoOrdersLogCompletedEventArgs : EventArgs {
}

public class GetLogisticsOrderCompletedEventArgs : EventArgs {
}

public class GetLogisticsOrderDetailCompletedEventArgs : EventArgs {
}

public class GetLogisticsOrderDetailLogCompletedEventArgs : EventArgs {
}

public class GetLogisticsOrderLogCompletedEventArgs : EventArgs {
}

public class GetO2oGoodsCompletedEventArgs : EventArgs {
}

public class GetO2oGoodsLogCompletedEventArgs : EventArgs {
}

public class GetO2oOrdersCompletedEventArgs : EventArgs {
}

public class GetO2oOrdersCountCompletedEventArgs : EventArgs {
}

public class GetO2oOrdersLogCompletedEventArgs : EventArgs {
}

public class GetOrderLCTransportNoCompletedEventArgs : EventArgs {
}

public class GetOrderLCTransportNoLogCompletedEventArgs : EventArgs {
}

public class GetOrderSensitiveDataCompletedEventArgs : EventArgs {
}

public class GetOrderSensitiveDataLogCompletedEventArgs : EventArgs {
}

public class GetOrdersByTidCompletedEventArgs : EventArgs {
}

public class GetOrdersCompletedEventArgs : EventArgs {
}

public class GetOrdersCountCompletedEventArgs : EventArgs {
}

public class GetOrdersLogByTidCompletedEventArgs : EventArgs {
}

public class GetOrdersLogCompletedEventArgs : EventArgs {
}

public class GetPackQrcodeCompletedEventArgs : EventArgs {
}

public class GetPackQrcodeLogCompletedEventArgs : EventArgs {
}

public class GetPurchaseOrdersByTidCompletedEventArgs : EventArgs {
}

public class GetPurchaseOrdersCompletedEventArgs : EventArgs {
}

public class GetPurchaseOrdersCountCompletedEventArgs : EventArgs {
}

public class GetPurchaseOrdersLogCompletedEventArgs : EventArgs {
}

public class GetPurchaseRefundByIdCompletedEventArgs : EventArgs {
}

public class GetPurchaseRefundByIdLogCompletedEventArgs : EventArgs {
}

public class GetQrcodeCompletedEventArgs : EventArgs {
}

public class GetQrcodeLogCompletedEventArgs : EventArgs {
}

public class GetRDSRefundByIdCompletedEventArgs : EventArgs {
}

public class GetRDSRefundCompletedEventArgs : EventArgs {
}

public class GetRDSRefundCountCompletedEventArgs : EventArgs {
}

public class GetRateCompletedEventArgs : EventArgs {
}

public class GetRateLogCompletedEventArgs : EventArgs {
}

public class GetRefundByIdCompletedEventArgs : EventArgs {
}

public class GetRefundByIdLogCompletedEventArgs : EventArgs {
}

public class GetRefundCompletedEventArgs : EventArgs {
}

public class GetRefundCountCompletedEventArgs : EventArgs {
}

public class GetRefundLogCompletedEventArgs : EventArgs {
}

public class GetTidByConditionCompletedEventArgs : EventArgs {
}

public class GetTraceMessageCompletedEventArgs : EventArgs {
}

public class GetTraceMessageLogCompletedEventArgs : EventArgs {
}

public class GetTraderatesCompletedEventArgs : EventArgs {
}

public class GetTraderatesLogCompletedEventArgs : EventArgs {
}

public class GetUserSellerCompletedEventArgs : EventArgs {
}

public class GetUserSellerLogCompletedEventArgs : EventArgs {
}

public class GetWangWangGroupCompletedEventArgs : EventArgs {
}

public class GetWangWangGroupLogCompletedEventArgs : EventArgs {
}

public class GetWangwangAbstractLogqueryCompletedEventArgs : EventArgs {
}
