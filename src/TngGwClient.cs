/*
 * Sends messages to the gateway's instrument extension endpoint, whose base path is the given URI
 * with "/gw/inst/ext/" appended. Send posts a message to "forward" through SendPostRequestH, which
 * resolves a token, checks the network, sends the request with an auth header built from the
 * token, then reports size and timing and logs any failure.
 */
using System;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Evidence;
using Brimerel.ICSCommon.Model.Core;
using Brimerel.ICSCommon.Model.Activity;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Tng;

namespace Brimerel.AgentApiClient
{
    public class TngGwClient : ApiClientBaseClass
    {
        private readonly Func<AdaptUserNameInstrumentToken> _tokenFunc;
        private readonly ISimpleAgentLogger _simpleAgentLogger;
        private readonly Func<bool> _isNetworkAvailable;
        private readonly Action<string, string> _notifySendData;

        public TngGwClient(string baseUri, Func<AdaptUserNameInstrumentToken> tokenFunc,
                                Action<string, string> notifySendData, ISimpleAgentLogger simpleAgentLogger,
                                string serviceId, Func<bool> isNetworkAvailable, ClientInfo clientInfo)
            : base(baseUri + "/gw/inst/ext/", serviceId, clientInfo)
        {
            IsGatewayClient = true;
            _tokenFunc = tokenFunc;
            _notifySendData = notifySendData;
            _simpleAgentLogger = simpleAgentLogger;
            _isNetworkAvailable = isNetworkAvailable;
        }

        public BaseResult<CommonResponse> Send(CommonApplicationMessage requestContent)
        {
            return SendPostRequestH<CommonResponse>(requestContent, "forward");
        }

        /// <summary>
        /// Checks run in order token, then network, then send; a failure before sending returns a
        /// result holding only Error, and such a result is neither reported nor logged.
        /// </summary>
        protected BaseResult<T2> SendPostRequestH<T2>(object data, string actionPath, AdaptUserNameInstrumentToken token = null, bool isPut = false)
        {
            // If a token is not passed in, load it from settings:
            if (token == null)
                token = LoadToken();

            if (token == null)
                return new BaseResult<T2> { Error = "Token is null. Action:" + actionPath };

            // Compared with false so a missing delegate, which gives null, counts as network
            // available.
            if (_isNetworkAvailable?.Invoke() == false)
                return new BaseResult<T2> { Error = "Network not available. Action:" + actionPath };

            var ret = isPut
                    ? SendPutRequest<T2>(data, actionPath, HeaderFormatter.FormatIconAuthToken(token))
                    : SendPostRequest<T2>(data, actionPath, HeaderFormatter.FormatIconAuthToken(token));

            NotifySendData(actionPath, ret.SentContentSize, ret.Elapsed);

            LogNotSuccess(ret, actionPath);

            return ret;
        }

        protected void NotifySendData(string actionPath, int messageSize, double elapsed)
        {
            // Sent under the key "VerboseSendData" as text such as "forward (120 bytes, 35.5 ms)".
            if (_notifySendData != null)
                _notifySendData("VerboseSendData", string.Format("{0} ({1} bytes, {2} ms)", actionPath, messageSize, elapsed));
        }

        private AdaptUserNameInstrumentToken LoadToken()
        {
            if (_tokenFunc == null)
                return null;

            var token = _tokenFunc();

            // A token is usable only with a device ID that passes DeviceIdFormat.IsCorrect and a
            // master token; otherwise null is returned and the caller gets a "Token is null"
            // error.
            if (token == null || !DeviceIdFormat.IsCorrect(token.DeviceId) || token.MasterToken == null)
                return null;

            return token;
        }

        private void LogNotSuccess(BaseResultRoot ret, string actionPath)
        {
            // Only unsuccessful results are logged, as warnings with the error, its detail and any
            // exception.
            if (ret.IsSuccess == false)
                _simpleAgentLogger.Warn("GW API call to '" + actionPath + "' error:" + ret.Error + ", ErrorDetail:" + ret.ErrorDetail, ret.Exception);
        }
    }
}
