using System.CodeDom.Compiler;

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CallActionCompletedEventHandler(object sender, CallActionCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CallActionLogCompletedEventHandler(object sender, CallActionLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CallActionZipCompletedEventHandler(object sender, CallActionZipCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CallActionZipLogCompletedEventHandler(object sender, CallActionZipLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CheckReachableCompletedEventHandler(object sender, CheckReachableCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CheckReachableLogCompletedEventHandler(object sender, CheckReachableLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CodSendCompletedEventHandler(object sender, CodSendCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void CodSendLogCompletedEventHandler(object sender, CodSendLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFXGoodsAllFieldsCompletedEventHandler(object sender, GetFXGoodsAllFieldsCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFXGoodsCompletedEventHandler(object sender, GetFXGoodsCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFXGoodsLogCompletedEventHandler(object sender, GetFXGoodsLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFXGoodsSKUCompletedEventHandler(object sender, GetFXGoodsSKUCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFXGoodsSKULogCompletedEventHandler(object sender, GetFXGoodsSKULogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFenxiaoDealerCompletedEventHandler(object sender, GetFenxiaoDealerCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetFenxiaoDealerLogCompletedEventHandler(object sender, GetFenxiaoDealerLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsByNumIIdCompletedEventHandler(object sender, GetGoodsByNumIIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsByOuterIdCompletedEventHandler(object sender, GetGoodsByOuterIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsCompletedEventHandler(object sender, GetGoodsCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsCountCompletedEventHandler(object sender, GetGoodsCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsLogByNumIIdCompletedEventHandler(object sender, GetGoodsLogByNumIIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsLogByOuterIdCompletedEventHandler(object sender, GetGoodsLogByOuterIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetGoodsLogCompletedEventHandler(object sender, GetGoodsLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetJinxiaoOrdersByTidCompletedEventHandler(object sender, GetJinxiaoOrdersByTidCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetJinxiaoOrdersCountCompletedEventHandler(object sender, GetJinxiaoOrdersCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetJinxiaoOrdersLogCompletedEventHandler(object sender, GetJinxiaoOrdersLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetLogisticsOrderCompletedEventHandler(object sender, GetLogisticsOrderCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetLogisticsOrderDetailCompletedEventHandler(object sender, GetLogisticsOrderDetailCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetLogisticsOrderDetailLogCompletedEventHandler(object sender, GetLogisticsOrderDetailLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetLogisticsOrderLogCompletedEventHandler(object sender, GetLogisticsOrderLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetO2oGoodsCompletedEventHandler(object sender, GetO2oGoodsCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetO2oGoodsLogCompletedEventHandler(object sender, GetO2oGoodsLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetO2oOrdersCompletedEventHandler(object sender, GetO2oOrdersCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetO2oOrdersCountCompletedEventHandler(object sender, GetO2oOrdersCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetO2oOrdersLogCompletedEventHandler(object sender, GetO2oOrdersLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrderLCTransportNoCompletedEventHandler(object sender, GetOrderLCTransportNoCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrderLCTransportNoLogCompletedEventHandler(object sender, GetOrderLCTransportNoLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrderSensitiveDataCompletedEventHandler(object sender, GetOrderSensitiveDataCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrderSensitiveDataLogCompletedEventHandler(object sender, GetOrderSensitiveDataLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrdersByTidCompletedEventHandler(object sender, GetOrdersByTidCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrdersCompletedEventHandler(object sender, GetOrdersCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrdersCountCompletedEventHandler(object sender, GetOrdersCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrdersLogByTidCompletedEventHandler(object sender, GetOrdersLogByTidCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetOrdersLogCompletedEventHandler(object sender, GetOrdersLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPackQrcodeCompletedEventHandler(object sender, GetPackQrcodeCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPackQrcodeLogCompletedEventHandler(object sender, GetPackQrcodeLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseOrdersByTidCompletedEventHandler(object sender, GetPurchaseOrdersByTidCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseOrdersCompletedEventHandler(object sender, GetPurchaseOrdersCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseOrdersCountCompletedEventHandler(object sender, GetPurchaseOrdersCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseOrdersLogCompletedEventHandler(object sender, GetPurchaseOrdersLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseRefundByIdCompletedEventHandler(object sender, GetPurchaseRefundByIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetPurchaseRefundByIdLogCompletedEventHandler(object sender, GetPurchaseRefundByIdLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetQrcodeCompletedEventHandler(object sender, GetQrcodeCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetQrcodeLogCompletedEventHandler(object sender, GetQrcodeLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRDSRefundByIdCompletedEventHandler(object sender, GetRDSRefundByIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRDSRefundCompletedEventHandler(object sender, GetRDSRefundCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRDSRefundCountCompletedEventHandler(object sender, GetRDSRefundCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRateCompletedEventHandler(object sender, GetRateCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRateLogCompletedEventHandler(object sender, GetRateLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRefundByIdCompletedEventHandler(object sender, GetRefundByIdCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRefundByIdLogCompletedEventHandler(object sender, GetRefundByIdLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRefundCompletedEventHandler(object sender, GetRefundCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRefundCountCompletedEventHandler(object sender, GetRefundCountCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetRefundLogCompletedEventHandler(object sender, GetRefundLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetTidByConditionCompletedEventHandler(object sender, GetTidByConditionCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetTraceMessageCompletedEventHandler(object sender, GetTraceMessageCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetTraceMessageLogCompletedEventHandler(object sender, GetTraceMessageLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetTraderatesCompletedEventHandler(object sender, GetTraderatesCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetTraderatesLogCompletedEventHandler(object sender, GetTraderatesLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetUserSellerCompletedEventHandler(object sender, GetUserSellerCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetUserSellerLogCompletedEventHandler(object sender, GetUserSellerLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetWangWangGroupCompletedEventHandler(object sender, GetWangWangGroupCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetWangWangGroupLogCompletedEventHandler(object sender, GetWangWangGroupLogCompletedEventArgs e);

[GeneratedCode("wsdl", "2.0.50727.3038")]
public delegate void GetWangwangAbstractLogqueryCompletedEventHandler(object sender, GetWangwangAbstractLogqueryCompletedEventArgs e);
