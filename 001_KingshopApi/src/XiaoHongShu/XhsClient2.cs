/*
 * Wraps one shop account's calls to a remote open API: token exchange and refresh, orders,
 * receivers, delivery, SKU availability and stock, and after-sale queries and actions. A
 * constructor loads the stored account record and decodes its app id, secret and tokens. Each
 * business method first runs the non-forced RefreshTokenGetAccessToken, then posts a JSON request
 * with appId, version, timestamp, method, a GetSign signature and the access token to one root
 * URL. The success flag of the parsed reply decides between returning data and either throwing or
 * returning an error text. Static fields share the refresh lock and the list-call spacing across
 * instances.
 */
using Kingshop.Safe.Controller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingshop.Api.XiaoHongShu
{
    /// <summary>
    /// Each instance is tied to one ThirdPlatformManagement row through AutoID. The tokens are held
    /// twice: decoded in the AccessToken and RefreshToken properties, and in encoded form, with
    /// their expiry times, in _apiInfo.
    /// </summary>
    public class XhsClient2
    {
        #region 公共参数方法

        /// <summary>
        /// Key of the stored account row. A successful refresh writes the new tokens to the row
        /// whose AutoID column equals this value, so it must be set before a refresh can be stored.
        /// </summary>
        public string AutoID { get; set; }
        /// <summary>
        ///   小红书App
        ///   http://open.xiaohongshu.com/accountManage.html
        /// </summary>
        public string AppId { get; set; } = "YOUR_APP_ID";
        /// <summary>
        /// Goes into GetSign together with AppId and Version. It is appended to the signed text but
        /// is never placed in a request body.
        /// </summary>
        public string AppSecret { get; set; } = "YOUR_APP_SECRET";
        /// <summary>
        /// Sent as the version field of every request and also part of the signed text, so the two
        /// always carry the same value.
        /// </summary>
        public string Version { get; set; } = "2.0";

        /// <summary>
        /// Decoded token that the business methods send as accessToken; it is replaced in memory
        /// when a refresh succeeds.
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Decoded refresh token sent by the oauth.refreshToken call; it is overwritten with the
        /// returned one after each successful refresh.
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Static, so this one lock serialises token refreshes across every XhsClient2 instance in
        /// the process, whatever account each one belongs to.
        /// </summary>
        public static object lockRefreshKey = new object();

        /// <summary>
        /// Stored account record holding the encoded keys and the expiry times that decide whether
        /// a refresh is due. Only the two constructors that take account data set it.
        /// </summary>
        private Torvoza.Kingshop.Api.Interface.ApiInfo _apiInfo;
        #endregion

        #region 默认小红书配置参数
        /// <summary>
        /// Leaves AppId, AppSecret and Version at their initial values and sets no tokens, AutoID
        /// or record. GetAccessToken and GetSign read only the app fields and Version.
        /// </summary>
        public XhsClient2() { }


        /// <summary>
        /// Takes an already loaded account record. Each stored key is passed through Common.Decode
        /// with the shared SetKEY and SetVI pair before use.
        /// </summary>
        public XhsClient2(Torvoza.Kingshop.Api.Interface.ApiInfo apiInfo)
        {
            AppId = Common.Decode(apiInfo.AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            AppSecret = Common.Decode(apiInfo.AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            AccessToken = Common.Decode(apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            RefreshToken = Common.Decode(apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            this.AutoID = apiInfo.AutoID;
            // The record itself is kept so that later expiry checks and the refreshed-key updates
            // act on it.
            _apiInfo = apiInfo;
        }
        /// <summary>
        /// Same as the ApiInfo constructor, except that it first looks the record up by customer id
        /// through GetApiInfo.
        /// </summary>
        public XhsClient2(string ksCustomer_ID)
        {
            var apiInfo = new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(ksCustomer_ID);

            // From here the steps repeat the other constructor line for line, so any change to how
            // keys are decoded has to be made in both places.
            AppId = Common.Decode(apiInfo.AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            AppSecret = Common.Decode(apiInfo.AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            AccessToken = Common.Decode(apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            RefreshToken = Common.Decode(apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            this.AutoID = apiInfo.AutoID;
            _apiInfo = apiInfo;
        }
        #endregion
        #region

        /// <summary>
        /// Time the last order.getOrderList post finished. It is static and shared by every
        /// instance, and GetOrders waits until XHSRotationInterval seconds have passed since it. It
        /// is null until the first such call, so that call never waits.
        /// </summary>
        public static DateTime? GetPackageListLastTime = null;
        /// <summary>
        /// Same kind of marker for the after-sale lists. GetAfterSaleList and GetAfterSaleInfosList
        /// both read and set it, so the two methods share one spacing interval.
        /// </summary>
        public static DateTime? ListAfterSaleApiLastTime = null;
        /// <summary>
        /// Seconds to leave between throttled list calls, read from settings when the instance is
        /// created, with 0 as the fallback. At 0 or below the computed wait is never positive, so
        /// no sleep happens.
        /// </summary>
        public int XHSRotationInterval = UstomConvert.ToInt32(Common.GetSettingsValue(ConfigSettingsEnums.XHSRotationInterval), 0);
        /// <summary>
        /// The timestamp passed here must be the same string sent in the request's timestamp field.
        /// Each caller ensures this by deriving both from a single nowTime.
        /// </summary>
        public string GetSign(string method, string timestamp)
        {
            // The sign input is the method name, then appId, timestamp and version as a query
            // string, then the secret appended directly with no separator. With method
            // "order.getOrderList", timestamp 1700000000 and version 2.0 the input is
            // "order.getOrderList?appId=…&timestamp=1700000000&version=2.0" followed by the
            // secret, and the MD5 of that is the sign.
            string str = $"{method}?appId={AppId}&timestamp={timestamp}&version={Version}" + AppSecret;
            return str.ToMD5();
        }

        /// <summary>
        /// Passed as the timeout argument to every Common.PostHttpResponse call in this class.
        /// </summary>
        private int Timeout = 30000;

        /// <summary>
        /// Every method posts to this one endpoint. The operation is chosen by the method field in
        /// the JSON body, not by the URL path.
        /// </summary>
        public string xhsRootUrl = "https://ark.xiaohongshu.com/ark/open_api/v3/common_controller";
        #endregion
        #region

        /// <summary>
        /// 获取授权码
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetAccessToken(string code)
        {
            // Exchanges an authorization code for tokens. No refresh check runs first. The raw
            // response text is returned unparsed and nothing is stored, so the caller has to read
            // and save the tokens itself.
            DateTime nowTime = DateTime.Now;
            string method = "oauth.getAccessToken";
            AccessTokenRequestModel models = new AccessTokenRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                code = code
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            // This call has no failure branch, so it writes a log only when the openSaveLogTool
            // setting is on, whatever the response says.
            if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
            }
            return resulData;
        }

        /// <summary>
        /// 刷新accessToken
        /// </summary>
        public void RefreshTokenGetAccessToken(bool isForceRefresh = false)
        {
            // Holding the lock across the whole check-and-refresh keeps concurrent callers from
            // posting refreshes at the same time. A waiting caller runs its own expiry check only
            // after the first one has finished and written the new keys to the table.
            lock (lockRefreshKey)
            {
                DateTime nowTime = DateTime.Now;

                // A forced refresh skips both the record reload and the expiry test, and always
                // posts oauth.refreshToken.
                if (!isForceRefresh)
                {
                    // The record is replaced with what RefreshApiInfoKey returns for it before the
                    // expiry test, so the test does not rely only on this instance's copy.
                    _apiInfo = Torvoza.Kingshop.Api.Common.Common.RefreshApiInfoKey(_apiInfo);

                    // A refresh happens only within 25 minutes of expiry. With expiry at 12:00 the
                    // cutoff is 11:35: at 11:30 the cutoff is still ahead and the method returns;
                    // at 11:40 it has passed and the refresh runs. An expiry already in the past
                    // always refreshes.
                    if (_apiInfo.SessionKeyExpireTime.AddMinutes(-25) > nowTime)
                    {
                        return;
                    }
                }

                string method = "oauth.refreshToken";
                // The refresh request carries the stored refresh token and no access token, signed
                // in the same way as the other calls.
                RefreshTokenRequestModel models = new RefreshTokenRequestModel()
                {
                    appId = AppId,
                    version = Version,
                    sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                    timestamp = nowTime.GetSecondsTimeStamp(),
                    method = method,
                    refreshToken = RefreshToken
                };
                string requestJson = UstomConvert.ToJson(models);
                string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
                if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                {
                    // This log is written before the try, so with the setting on the raw refresh
                    // response is kept even if parsing it then fails.
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                }
                try
                {
                    // A parse failure here lands in the catch below, which logs the error and
                    // rethrows it.
                    var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<RefreshTokenModel>());
                    if (model.success)
                    {
                        // With the logging setting on, a successful refresh is logged twice: once
                        // right after the post and again here.
                        if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                        {
                            Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                        }
                        // The new tokens are encoded with the same SetKEY/SetVI pair that the
                        // constructors decode with, so later instances can read the stored form.
                        var AccessToken_EnCode = Common.Encode(model.Data.accessToken, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);

                        // The expiry stamps from the response become DateTime values through
                        // StampToDateTime. They are then formatted as text for the table update
                        // and kept as DateTime for _apiInfo.
                        var AccessToken_Expires = model.Data.accessTokenExpiresAt.StampToDateTime();
                        var AccessToken_Expires_Str = AccessToken_Expires.ToString("yyyy-MM-dd HH:mm:ss");
                        var RefreshToken_EnCode = Common.Encode(model.Data.refreshToken, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                        var RefreshToken_Expires = model.Data.refreshTokenExpiresAt.StampToDateTime();
                        var RefreshToken_Expires_Str = RefreshToken_Expires.ToString("yyyy-MM-dd HH:mm:ss");
                        var SellerId = model.Data.sellerId;
                        // Columns and values are matched by position, eight of each: encoded
                        // access token, its expiry, encoded refresh token, its expiry, sellerId as
                        // ShopID, AuthStatus 1, Operator SYSTEM, and the current time. Both lists
                        // are comma-joined, so their order must be changed together.
                        new KS2_Commons().UpdateTableColumnValue("ThirdPlatformManagement", "AutoID", AutoID, "SessionKey,SessionKeyExpireTime,RefreshKey,RefreshKeyExpireTime,ShopID,AuthStatus,Operator,UpdateTime", $"{AccessToken_EnCode},{AccessToken_Expires_Str},{RefreshToken_EnCode},{RefreshToken_Expires_Str},{SellerId},1,SYSTEM,{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}");
                        // The cached ApiInfo and this instance both receive the new keys.
                        AccessToken = model.Data.accessToken;
                        // The in-memory copies must match what was just written. AccessToken is
                        // what the next business call sends, and _apiInfo is what the next expiry
                        // check starts from.
                        RefreshToken = model.Data.refreshToken;
                        _apiInfo.SessionKey = AccessToken_EnCode;
                        _apiInfo.RefreshKey = RefreshToken_EnCode;
                        _apiInfo.SessionKeyExpireTime = AccessToken_Expires;
                        _apiInfo.RefreshKeyExpireTime = RefreshToken_Expires;
                    }
                    else
                    {
                        // An unsuccessful reply is logged and thrown with the raw text as its
                        // message. The catch below then logs it a second time with that message
                        // appended.
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                        throw new Exception(resulData);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                    // Every failure, a parse error included, leaves through an exception, so a
                    // business method never goes on to its own request after a failed refresh
                    // attempt.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <param name="start_time"></param>
        /// <param name="end_time"></param>
        /// <param name="timeType">表示查询类型的哪种时间，timeType = 1 付款时间 timeType = 2 创建时间 timeType = 3 订单解密完成时间 （必填）</param>
        /// <param name="page_no"></param>
        /// <param name="page_size"></param>
        /// <param name="status">订单状态，可不填</param>
        /// <returns></returns>
        public OrderModel GetOrders(DateTime start_time, DateTime end_time, int page_no, int timeType = 2, int page_size = 50, string status = "")
        {
            // Every business method starts with this non-forced check, so tokens are refreshed
            // lazily by the first call that falls inside the 25-minute window.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "order.getOrderList";
            // An empty or whitespace status leaves orderStatus null; any other text is converted
            // with ConvertToInt.
            int? orderStatus = null;
            if (!string.IsNullOrWhiteSpace(status))
            {
                orderStatus = status.ConvertToInt();
            }
            // start_time and end_time are sent as second timestamps and orderType is fixed at 0.
            // timeType picks which order time the range applies to and defaults to 2.
            OrdersRequestModel models = new OrdersRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,

                startTime = UstomConvert.ToLong(start_time.GetSecondsTimeStamp()),
                endTime = UstomConvert.ToLong(end_time.GetSecondsTimeStamp()),
                timeType = timeType,
                orderType = 0,
                orderStatus = orderStatus,
                pageNo = page_no,
                pageSize = page_size

            };
            string requestJson = UstomConvert.ToJson(models);
            // Spaces out order-list calls: the wait is whatever remains of XHSRotationInterval
            // since the previous call finished. With an interval of 5 seconds and the last call 2
            // seconds ago, t is 3 and the thread sleeps 3000 ms.
            if (GetPackageListLastTime.HasValue)
            {
                var t = (GetPackageListLastTime.Value.AddSeconds(XHSRotationInterval) - DateTime.Now).TotalSeconds;
                if (t > 0)
                {
                    System.Threading.Thread.Sleep(UstomConvert.ToInt32(t * 1000));
                }
            }

            // The post runs only after any wait, so the spacing runs from the end of one list call
            // to the start of the next.
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            // The marker is set right after the post and before the response is parsed, so failed
            // or unparsable replies also count toward the spacing.
            GetPackageListLastTime = DateTime.Now;
            try
            {
                // On success only Data is returned. On failure the raw response becomes the
                // exception message, logged in the else branch and again in the catch before it is
                // rethrown.
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<OrderModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 获取订单详情信息
        /// </summary>
        /// <param name="package_id"></param>
        /// <returns></returns>
        public OrderDetailModel GetOrderDetail(string package_id)
        {
            // Fetches one order's detail, sending package_id as orderId. No spacing applies,
            // unlike the list call.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "order.getOrderDetail";
            OrderDetailRequestModel models = new OrderDetailRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                orderId = package_id
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // Fails in the same way as GetOrders: a false success flag or a parse error
                // surfaces as an exception carrying the raw response.
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<OrderDetailModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 批量获取包裹收货人信息
        /// </summary>
        /// <param name="receiverQueries">ReceiverQueriesModel类型数组</param>
        /// <param name="isReturn"></param>
        /// <returns></returns>
        public ReceiverInfosModel GetPackageReceiverInfo(List<ReceiverQueriesModel> receiverQueries, bool isReturn)
        {
            // Looks up receivers for a whole batch in one request. The query list is serialised as
            // given, and isReturn is sent alongside it.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "order.getOrderReceiverInfo";
            ReceiverQueriesRequestModel models = new ReceiverQueriesRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                isReturn = isReturn,
                receiverQueries = receiverQueries
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<ReceiverInfosModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    // Unlike most methods here, failure does not throw. An unsuccessful reply or
                    // an exception is logged and yields null, so callers must check for null.
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                return null;
            }


        }

        /// <summary>
        /// 订单发货
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="expressNo"></param>
        /// <param name="unpack">true 是拆包裹，false是整包裹。默认为false</param>
        /// <param name="goodNos">最大支持50个订单子标识，当unpack=true才生效。明确知道不需要拆包时，请传false而不是不传，不传或者false，按整单发货，true并且不传skuIdList，按"尽最大能力"拆包，即一个skuId一个包；如果传true且传了skuIdList，则只按skuIdList拆，未出现在skuIdList里的skuId，仍会放在原包裹里</param>
        /// <returns></returns>
        public string OrderDelivery(string packageId, string expressNo, string expressCompanyCode, bool unpack = false, List<string> goodNos = null)
        {
            // Return contract: an empty string means the delivery call succeeded. A non-empty
            // string is either the API's error_code or an exception message.
            string result = "";
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "order.orderDeliver";
            // packageId is sent as orderId, and goodNos, which may be null, as skuIdList.
            DeliverRequestModel models = new DeliverRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                orderId = packageId,
                expressCompanyCode = expressCompanyCode,
                expressNo = expressNo,
                unpack = unpack,
                skuIdList = goodNos
            };
            string requestJson = UstomConvert.ToJson(models);
            // result holds the raw response until it is parsed, so a parse exception still logs
            // the body.
            result = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // Parsed as BaseModel<string> only to read success and error_code; Data is not
                // used.
                var model = UstomConvert.JsonToAnonymousType(result, new BaseModel<string>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + result);
                    }
                    return "";
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + result);
                    // Only error_code is handed back, not error_msg. The full response text is
                    // kept in the log.
                    result = model.error_code;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + result + Environment.NewLine + ex.Message);
                result = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 查询在售有效的商品（不含item sku信息）
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageNo"></param>
        /// <returns></returns>
        public GoodDetailListModel GetOnSaleBaseGoods(int pageNo, int pageSize = 50)
        {
            // Pages through on-sale goods, 50 per page by default. pageNo and pageSize are passed
            // through unchanged.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "product.getDetailSkuList";
            QueryGoodsRequestModel models = new QueryGoodsRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                pageNo = pageNo,
                pageSize = pageSize
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<GoodDetailListModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    // A rate-limit reply is recognised only by this marker text in the raw
                    // response. Any other failure skips the retries and throws at once.
                    if (resulData.Contains("触发限流规则"))
                    {
                        // Retries up to three times, each after a one-minute sleep, while the
                        // latest response still carries the marker. In the worst case the thread
                        // is blocked for about three minutes plus three request times before the
                        // throw.
                        for (int i = 3; i > 0 && resulData.Contains("触发限流规则"); i--)
                        {
                            TimeSpan ts = new TimeSpan(0, 1, 0);
                            System.Threading.Thread.Sleep(ts);
                            resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
                            // A retry that fails in some other way ends the loop, because the loop
                            // condition checks the marker again. The throw below then carries that
                            // latest response.
                            model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<GoodDetailListModel>());
                            if (model.success)
                            {
                                if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                                {
                                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                                }
                                return model.Data;
                            }
                            else
                            {
                                Log.Instance.SaveLog(xhsRootUrl, $"触发限流规则重试" + Environment.NewLine + requestJson + Environment.NewLine + resulData);
                            }
                        }
                    }
                    // Reached when the first failure was not rate limiting or when every retry
                    // failed. The message is the last response received. A parse error during a
                    // retry also ends up in the catch.
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// 修改商品sku可用状态 （会影响前台展示）
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="available"></param>
        /// <returns></returns>
        public string SetAvailable(string itemId, bool available)
        {
            // Empty string on success. Otherwise a text built from error_code and error_msg, or
            // the exception message; nothing is thrown.
            string result = "";
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "product.updateSkuAvailable";
            // itemId is sent as skuId, so callers pass a SKU id; available sets the SKU's
            // availability flag.
            UpdateAvailabilityRequestModel models = new UpdateAvailabilityRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                available = available,
                skuId = itemId
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // The non-generic BaseModel is enough here, since only success, error_code and
                // error_msg are read.
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return result;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    result = $"model.error_code:{model.error_code} ,model.error_msg:{model.error_msg}";
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                result = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public string UpdateStockQt(string itemId, int qty)
        {
            // Sends qty for the SKU given as itemId. The return contract matches SetAvailable:
            // empty on success, an error text on API failure, or the exception message.
            string result = "";
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "inventory.syncSkuStock";
            UpdateStockRequestModel models = new UpdateStockRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                qty = qty,
                skuId = itemId
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return result;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    // The text takes the form "model.error_code:… ,model.error_msg:…", with the
                    // field names written into the string as they stand.
                    result = $"model.error_code:{model.error_code} ,model.error_msg:{model.error_msg}";
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                result = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 查询SKU库存
        /// </summary>
        /// <param name="itemId">skuid</param>
        /// <returns></returns>
        public GoodsStockInfoModel GetStockQt(string itemId)
        {
            // Reads stock for the SKU given as itemId. Unlike UpdateStockQt it throws on failure,
            // with the raw response as the message.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "inventory.getSkuStock";
            GetStockRequestModel models = new GetStockRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                skuId = itemId
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<GoodsStockInfoModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Lists after-sale records over a time range. startTime and endTime are sent as second
        /// timestamps, and a null returnType is sent as null.
        /// </summary>
        public AfterSaleListModel GetAfterSaleList(DateTime startTime, DateTime endTime, int timeType, int pageNo, int pageSize = 50, int? returnType = null)
        {
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.listAfterSaleApi";
            AfterSaleRequestModel models = new AfterSaleRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                pageNo = pageNo,
                pageSize = pageSize,
                startTime = startTime.GetSecondsTimeStamp(),
                endTime = endTime.GetSecondsTimeStamp(),
                timeType = timeType,
                returnType = returnType
            };
            string requestJson = UstomConvert.ToJson(models);
            // Shares ListAfterSaleApiLastTime with GetAfterSaleInfosList, so back-to-back calls to
            // either method wait out XHSRotationInterval from whichever call finished last.
            if (ListAfterSaleApiLastTime.HasValue)
            {
                var t = (ListAfterSaleApiLastTime.Value.AddSeconds(XHSRotationInterval) - DateTime.Now).TotalSeconds;
                if (t > 0)
                {
                    System.Threading.Thread.Sleep(UstomConvert.ToInt32(t * 1000));
                }
            }

            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            ListAfterSaleApiLastTime = DateTime.Now;
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<AfterSaleListModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Fetches one after-sale record by id. No spacing applies, and failure throws with the raw
        /// response.
        /// </summary>
        public AfterSaleDetailModel GetAfterSaleDetail(string afterSaleId)
        {
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.getAfterSaleDetail";
            AfterSaleDetailRequestModel models = new AfterSaleDetailRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                afterSaleId = afterSaleId
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<AfterSaleDetailModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// The range is converted with GetMillisecondsTimeStamp rather than the seconds form used
        /// by GetAfterSaleList. The sign and timestamp fields still use seconds.
        /// </summary>
        public ListAfterSaleInfosResponseModel GetAfterSaleInfosList(DateTime startTime, DateTime endTime, int timeType, int pageNo, int pageSize = 50, List<int> returnType = null)
        {
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.listAfterSaleInfos";
            ListAfterSaleInfosRequestModel models = new ListAfterSaleInfosRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                pageNo = pageNo,
                pageSize = pageSize,
                startTime = UstomConvert.ToLong(startTime.GetMillisecondsTimeStamp()),
                endTime = UstomConvert.ToLong(endTime.GetMillisecondsTimeStamp()),
                timeType = timeType,
            };
            // returnTypes is assigned only when a list is given; a null argument leaves the
            // property at the model's default.
            if (returnType != null)
            {
                models.returnTypes = returnType;
            }

            string requestJson = UstomConvert.ToJson(models);
            if (ListAfterSaleApiLastTime.HasValue)
            {
                var t = (ListAfterSaleApiLastTime.Value.AddSeconds(XHSRotationInterval) - DateTime.Now).TotalSeconds;
                if (t > 0)
                {
                    System.Threading.Thread.Sleep(UstomConvert.ToInt32(t * 1000));
                }
            }

            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            // Set after the post whatever the outcome, which also delays the next GetAfterSaleList
            // call.
            ListAfterSaleApiLastTime = DateTime.Now;
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<ListAfterSaleInfosResponseModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 退单信息
        /// </summary>
        /// <param name="returnsId"></param>
        /// <returns></returns>
        public AfterSaleInfoResponseModel GetAfterSaleInfo(string returnsId)
        {
            // Fetches return details by returnsId, with needNegotiateRecord fixed at false.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.getAfterSaleInfo";
            AfterSaleInfoRequestModel models = new AfterSaleInfoRequestModel()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                returnsId = returnsId,
                needNegotiateRecord = false
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // Parsed with NewBaseModel rather than BaseModel. Success and Data are read from
                // it in the same way.
                var model = UstomConvert.JsonToAnonymousType(resulData, new NewBaseModel<AfterSaleInfoResponseModel>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model.Data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 取消电子面单
        /// </summary>
        /// <param name="cpCode"></param>
        /// <param name="waybillCode"></param>
        /// <returns></returns>
        public cancelEbillOrderResponse CancelWayBillByXiaoHongShu(string cpCode, string waybillCode)
        {
            // Cancels the electronic waybill identified by cpCode and waybillCode; failure throws
            // with the raw response.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "express.cancelEbillOrder";
            cancelEbillOrderRequest models = new cancelEbillOrderRequest()
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                cpCode = cpCode,
                waybillCode = waybillCode
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // The whole reply is parsed into cancelEbillOrderResponse and returned as it is on
                // success, without unwrapping a Data field.
                var model = UstomConvert.JsonToAnonymousType(resulData, new cancelEbillOrderResponse());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 逆向订单审核接口
        /// </summary>
        /// <param name="refundId"></param>
        /// <param name="action">0-审核通过 1-审核不通过</param>
        /// <returns></returns>
        public BaseModel AuditAfterSaleReturns(string refundId, int action)
        {
            // The request body is an anonymous object, so its property names become the JSON field
            // names. action is passed through unchanged.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.auditReturns";
            var models = new
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                refundId = refundId,
                action = action
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                // On success the parsed BaseModel itself is returned; any failure throws with the
                // raw response.
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return model;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    throw new Exception(resulData);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 换季退逆向收货并发起物流
        /// </summary>
        /// <param name="returnsId"></param>
        /// <param name="expressNo"></param>
        /// <param name="expressCompanyCode"></param>
        /// <returns></returns>
        public string AfterSaleReceiveAndShip(string returnsId, string expressNo, string expressCompanyCode)
        {
            // Sends returnsId with the express company code and number, again built as an
            // anonymous object.
            RefreshTokenGetAccessToken(false);

            DateTime nowTime = DateTime.Now;
            string method = "afterSale.receiveAndShip";
            var models = new
            {
                appId = AppId,
                version = Version,
                sign = GetSign(method, nowTime.GetSecondsTimeStamp()),
                timestamp = nowTime.GetSecondsTimeStamp(),
                method = method,
                accessToken = AccessToken,
                returnsId = returnsId,
                expressCompanyCode = expressCompanyCode,
                expressNo = expressNo
            };
            string requestJson = UstomConvert.ToJson(models);
            string resulData = Common.PostHttpResponse(xhsRootUrl, requestJson, Timeout, "application/json");
            try
            {
                var model = UstomConvert.JsonToAnonymousType(resulData, new BaseModel<string>());
                if (model.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.openSaveLogTool)))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    }
                    return "";
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData);
                    // The error text is error_code followed directly by error_msg, with no
                    // separator. Success returns an empty string, and an exception returns its
                    // message instead of being thrown.
                    resulData = $"{model.error_code}{model.error_msg}";
                    return resulData;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, requestJson + Environment.NewLine + resulData + Environment.NewLine + ex.Message);
                resulData = ex.Message;
                return resulData;
            }
        }
        #endregion
    }
}
