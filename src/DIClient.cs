/*
 * Sends gateway requests against the base address as given, with caller-supplied headers. Each
 * GET, POST, PUT or DELETE wrapper reports the path, sent size and elapsed time to a notification
 * callback, then logs a warning when the result is not successful. Send posts a common application
 * message to the "forward" path through the same wrapper.
 */
using System.Collections.Generic;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Tng;

namespace Brimerel.AgentApiClient
{
public class DIClient : ApiClientBaseClass
{
    private readonly System.Func<AdaptUserNameInstrumentToken> _tokenFunc;
    private readonly ISimpleAgentLogger _simpleAgentLogger;
    private readonly System.Func<bool> _isNetworkAvailable;
    private readonly System.Action<string, string> _notifySendData;

    public DIClient(string baseUri, System.Func<AdaptUserNameInstrumentToken> tokenFunc, System.Action<string, string> notifySendData, ISimpleAgentLogger simpleAgentLogger, string serviceId, System.Func<bool> isNetworkAvailable, ClientInfo clientInfo)
        : base(baseUri, serviceId, clientInfo)
    {
        IsGatewayClient = true;
        _tokenFunc = tokenFunc;
        _notifySendData = notifySendData;
        _simpleAgentLogger = simpleAgentLogger;
    }

    public BaseResult<CommonResponse> Send(CommonApplicationMessage requestContent)
    {
        return SendPostRequestH<CommonResponse>(requestContent, "forward");
    }

    /// <summary>
    /// Headers pass through unchanged and no token is added here, so any authentication header must
    /// already be in the list.
    /// </summary>
    public BaseResult<T2> SendGetRequestH<T2>(string actionPath, List<HeaderValue> Headers = null, string uri = null)
    {
        var result = SendGetRequest<T2>(actionPath, Headers);
        NotifySendData(actionPath, result.SentContentSize, result.Elapsed);
        LogNotSuccess(result, actionPath);
        return result;
    }

    /// <summary>
    /// isPut chooses PUT over POST with the same body and path; reporting and logging follow in
    /// either case.
    /// </summary>
    public BaseResult<T2> SendPostRequestH<T2>(object data, string actionPath, List<HeaderValue> Headers = null, bool isPut = false)
    {
        var result = isPut ? SendPutRequest<T2>(data, actionPath, Headers) : SendPostRequest<T2>(data, actionPath, Headers);
        NotifySendData(actionPath, result.SentContentSize, result.Elapsed);
        LogNotSuccess(result, actionPath);
        return result;
    }

    public BaseResult<T2> SendDeleteRequestH<T2>(string actionPath, List<HeaderValue> Headers = null)
    {
        var result = SendDeleteRequest<T2>(actionPath, Headers);
        NotifySendData(actionPath, result.SentContentSize, result.Elapsed);
        LogNotSuccess(result, actionPath);
        return result;
    }

    protected void NotifySendData(string actionPath, int messageSize, double elapsed)
    {
        // Skipped silently when no callback was given; for example path "forward" with 240 bytes
        // in 12.5 ms yields "forward (240 bytes, 12.5 ms)" under the "VerboseSendData" key.
        _notifySendData?.Invoke("VerboseSendData", $"{actionPath} ({messageSize} bytes, {elapsed} ms)");
    }

    private void LogNotSuccess(BaseResultRoot ret, string actionPath)
    {
        if (!ret.IsSuccess)
        {
            _simpleAgentLogger.Warn("GW API call to '" + actionPath + "' error:" + ret.Error + ", ErrorDetail:" + ret.ErrorDetail, ret.Exception);
        }
    }
}
}
