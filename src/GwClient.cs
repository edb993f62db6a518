/*
 * Calls the instrument gateway API beneath "/gw/inst/", mostly on behalf of a registered
 * instrument and its user. Most operations go through SendGetRequestH or SendPostRequestH. These
 * take a token from the supplied factory unless one is passed, and return an error result without
 * sending when the token is unusable or the network check reports false. Otherwise they attach the
 * token as an auth header, send, report size and timing, and log any failure. Version info, health
 * check, credential validation, email lookup, registration, migration and anonymous logging use
 * the base send methods directly with no token.
 */
using System;
using System.Collections.Generic;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.Adapt.BaseModel.QueryOptions;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.UserDetails;
using Brimerel.ICSCommon.Model.Core;
using Brimerel.ICSCommon.Model.SymptomCode;
using Brimerel.ICSCommon.Model.Tng;
using System.Web;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.AgentApiClient
{
    public class GwClient : ApiClientBaseClass
    {
        /// <summary>
        /// Asked through LoadToken on every authenticated call without an explicit token, so a
        /// token replaced elsewhere is picked up without rebuilding the client.
        /// </summary>
        private readonly Func<AdaptUserNameInstrumentToken> _tokenFunc;
        private readonly Action<string, string> _notifySendData;
        private readonly ISimpleAgentLogger _simpleAgentLogger;
        /// <summary>
        /// Optional; when it is null, calls proceed as if the network were up.
        /// </summary>
        private readonly Func<bool> _isNetworkAvailable;
        /// <summary>
        /// Source label handed to the caller's warning callback in AddInstEvents.
        /// </summary>
        private string _gwApiClientEventSource = "GWApi Client";

        public GwClient(string baseUri, Func<AdaptUserNameInstrumentToken> tokenFunc, Action<string, string> notifySendData, ISimpleAgentLogger simpleAgentLogger, string serviceId, Func<bool> isNetworkAvailable, ClientInfo clientInfo)
            : base(baseUri + "/gw/inst/", serviceId, clientInfo)
        {
            IsGatewayClient = true;
            _tokenFunc = tokenFunc;
            _notifySendData = notifySendData;
            _simpleAgentLogger = simpleAgentLogger;
            _isNetworkAvailable = isNetworkAvailable;
        }

        #region Public methods

        /// <summary>
        /// Read through the base GET with no token, no reporting and no failure logging.
        /// </summary>
        public BaseResult<AppVersionInfo> GwVersionInfo()
        {
            return SendGetRequest<AppVersionInfo>("values/system");
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByName(string userName)
        {
            // The user name is URL-encoded so characters such as spaces or ampersands stay inside
            // the query value.
            return SendGetRequestH<UserDetailsSM>("userdetail/userdetailsbyname?userName=" + HttpUtility.UrlEncode(userName));
        }

        public BaseResult<UserRegistrationResultSM> ValidateUserCredential(UserRegistrationRequestSM userRegistrationRequest)
        {
            // Goes through the base POST, so no token header is attached and failures are neither
            // reported nor logged here.
            return SendPostRequest<UserRegistrationResultSM>(userRegistrationRequest, "usercredential/ValidateUserCredential");
        }

        public BaseResult<UserDetailsSM> GetUserDetailsByEmailId(string emailId)
        {
            // No token is sent.
            return SendGetRequest<UserDetailsSM>("usercredential/getuserdetailsbyemailId?emailId=" + HttpUtility.UrlEncode(emailId));
        }

        #endregion Public methods

        private BaseResult<T2> SendGetRequestH<T2>(string actionPath, AdaptUserNameInstrumentToken token = null)
        {
            // A token passed in skips LoadToken and its checks and goes straight to
            // FormatIconAuthToken, which throws rather than returning an error result if that
            // token is incomplete.
            if (token == null)
                token = LoadToken();
            if (token == null)
                return new BaseResult<T2>() { Error = "token is null. Action:" + actionPath };
            // With no check supplied, the null-conditional yields null, and null == false is
            // false, so only an explicit false from the check stops the call.
            if (_isNetworkAvailable?.Invoke() == false)
                return new BaseResult<T2>() { Error = "Network not available. Action:" + actionPath };
            // FormatIconAuthToken can still throw at this point, because LoadToken does not check
            // every field it requires.
            var result = SendGetRequest<T2>(actionPath, token.FormatIconAuthToken());
            NotifySendData(actionPath, result.SentContentSize, result.Elapsed);
            LogNotSuccess(result, actionPath);
            return result;
        }

        public BaseResult<RegisterInstrumentInfoResultSM> RegisterInstrument(RegisterInstrumentInfoRequestSM data)
        {
            // Registration sends no token; it reports size and timing but, unlike the helper
            // paths, does not log a warning on failure.
            var result = SendPostRequest<RegisterInstrumentInfoResultSM>(data, "newinstrument/register");
            NotifySendData("newinstrument/register", result.SentContentSize, result.Elapsed);
            return result;
        }

        [Obsolete]
        public BaseResult<MigrateTokenResult> MigrateIconTokenToAdapt(MigrateInstrumentToken data)
        {
            // The device id is placed in the path, e.g. device id "D1" gives "device/D1/migrate",
            // and the same string is rebuilt for the report.
            var result = SendPostRequest<MigrateTokenResult>(data, "device/" + data.DeviceId + "/migrate");
            NotifySendData("device/" + data.DeviceId + "/migrate", result.SentContentSize, result.Elapsed);
            return result;
        }

        public BaseResult<HealthCheckResultv2> GetHealthCheck()
        {
            // The health check needs no token and is reported but not logged on failure.
            var result = SendGetRequest<HealthCheckResultv2>("healthcheck");
            NotifySendData("healthcheck", result.SentContentSize, result.Elapsed);
            return result;
        }

        public BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState)
        {
            return SendPostRequestH<UpdateInstrumentStateResponse>(updateState, "infogw/Update");
        }

        public BaseResult<NullResult> UpdateAlmanacState(AlmanacState almanacState)
        {
            return SendPostRequestH<NullResult>(almanacState, "infogw/UpdateAlmanacState");
        }

        public BaseResult<NullResult> UpdateEulaAcceptance()
        {
            return SendGetRequestH<NullResult>("infogw/UpdateEulaAcceptance");
        }

        public virtual BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo)
        {
            return SendPostRequestH<UpdateInstNameWithDeviceIdSM>(instInfo, "infogw/RenameDevice");
        }

        public BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest data)
        {
            return SendPostRequestH<UpdateInstConfiguredResult>(data, "infogw/UpdateConfiguredInstruments");
        }

        public virtual BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data)
        {
            return SendPostRequestH<NullResult>(data, "infogw/unregisterinstrument");
        }

        /// <summary>
        /// Posts to the same path as UnregisterInstrument; the only difference is that this method
        /// is not virtual.
        /// </summary>
        public BaseResult<NullResult> UnregisterIconInstrument(UnregisterInstrumentRequestSM data)
        {
            return SendPostRequestH<NullResult>(data, "infogw/unregisterinstrument");
        }

        public virtual BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data)
        {
            return SendPostRequestH<UserRegistrationResultSM>(data, "infogw/LinkUser");
        }

        public virtual BaseResult<UserRegistrationResultSM> LoginUser(UserRegistrationRequestSM data)
        {
            return SendPostRequestH<UserRegistrationResultSM>(data, "infogw/LoginUser");
        }

        public virtual BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data)
        {
            return SendPostRequestH<UnlinkUserResult>(data, "infogw/unlinkuser");
        }

        public BaseResult<NullResult> UpdateServiceBundleUploadStatus(UpdateServiceBundleExecutionStatus data)
        {
            return SendPostRequestH<NullResult>(data, "infogw/UpdateServiceBundleUploadStatus");
        }

        /// <summary>
        /// Logs an event to MM platform.
        /// </summary>
        public BaseResult<bool> LogMMEvent(UpdateServiceBundleExecutionStatus updateServiceBundleExecutionStatus, bool anonymous)
        {
            // anonymous selects the "loganonymousmmgw" route through the base POST, which skips
            // the token, the network check, reporting and failure logging; otherwise the
            // authenticated "logmmgw" route is used.
            if (anonymous)
            {
                return SendPostRequest<bool>(updateServiceBundleExecutionStatus, "loganonymousmmgw/LogMMEvent");
            }
            return SendPostRequestH<bool>(updateServiceBundleExecutionStatus, "logmmgw/LogMMEvent");
        }

        /// <summary>
        /// Logs an error to MM platform.
        /// </summary>
        public BaseResult<bool> LogMMError(UpdateServiceBundleExecutionStatus updateServiceBundleExecutionStatus, bool anonymous)
        {
            // Same split as LogMMEvent, aimed at the error endpoint.
            if (anonymous)
            {
                return SendPostRequest<bool>(updateServiceBundleExecutionStatus, "loganonymousmmgw/LogMMError");
            }
            return SendPostRequestH<bool>(updateServiceBundleExecutionStatus, "logmmgw/LogMMError");
        }

        public BaseResult<NullResult> AddInstEvents(List<AddInstrumentEvent> data, Action<string, string> notifyWarning)
        {
            var result = SendPostRequestH<NullResult>(data, "infogw/addinstevents");
            // SendPostRequestH has already logged the failure; this additionally passes the error
            // text to the caller's callback, which must not be null when a failure occurs.
            if (!result.IsSuccess)
                notifyWarning(_gwApiClientEventSource, "Unable to report event to API: " + result.Error);
            return result;
        }

        public BaseResult<SimpleUserDetails> GetMyDetails()
        {
            return SendGetRequestH<SimpleUserDetails>("infogw/mydetails");
        }

        public BaseResult<List<SymptomCode>> GetSelectedSymptomCodes(string[] materialIds = null)
        {
            // With null or an empty array the suffix is null and concatenation leaves the bare
            // path; ids {"A","B"} are joined to "A,B" and encoded as a single materialIds value.
            string suffix = (materialIds != null && materialIds.Length > 0) ?
                            ("?materialIds=" + HttpUtility.UrlEncode(string.Join(",", materialIds))) : null;
            return SendGetRequestH<List<SymptomCode>>("symptomcode/getselectedsymptomcodes" + suffix);
        }

        public BaseResult<SymptomCode> GetSymptomCodesByMaterialId(string materialId)
        {
            return SendGetRequestH<SymptomCode>("symptomcode/getsymptomcodesbymaterialid?materialid=" + materialId);
        }

        public BaseResult<NullResult> SendSignaturePacket(SignaturePacketWrapper data, string deviceId)
        {
            return SendPostRequestH<NullResult>(data, "signatures/savesignature?deviceId=" + deviceId);
        }

        public BaseResult<NullResult> SendServiceBundleUploadStatus(ServiceBundleUploadStatus serviceBundleUploadStatus)
        {
            return SendPostRequestH<NullResult>(serviceBundleUploadStatus, "signatures/servicebundleuploadstatus");
        }

        public BaseResult<NullResult> SendServiceContactInfo(List<AgentUserDeviceDetails> agentUserDeviceDetails)
        {
            return SendPostRequestH<NullResult>(agentUserDeviceDetails, "signatures/saveuserdevicedetails");
        }

        public BaseResult<ServiceRequest> Verify_ServiceRequestTicketStatus(string instrumentSerialNumber, string materialId)
        {
            return SendGetRequestH<ServiceRequest>("servicerequest/checkinstrumenterrorstatus?instrumentSerialNumber=" + instrumentSerialNumber + "&materialId=" + materialId);
        }

        public BaseResult<List<InventoryTargetResponse>> ValidateSerialNumber(List<InventoryTableModel> instConfig)
        {
            return SendPostRequestH<List<InventoryTargetResponse>>(instConfig, "requestsupport/getInventoryTargetRecords");
        }

        /// <summary>
        /// Authenticated GET with no parameters, written in expression-bodied form.
        /// </summary>
        public BaseResult<QuotaUsageSM> GetQuota() => SendGetRequestH<QuotaUsageSM>("datamanagergw/getquota");

        public BaseResult<FolderAssetTreeSM> GetFolderTree(string userName)
        {
            return SendGetRequestH<FolderAssetTreeSM>("datamanagergw/getfoldertree?userName=" + HttpUtility.UrlEncode(userName));
        }

        public BaseResult<FolderAssetTreeSM> ListRootFolders()
        {
            return SendGetRequestH<FolderAssetTreeSM>("datamanagergw/ListRootFolders");
        }

        public BaseResult<List<AssetIdAndNameSM>> GetPathToRoot(string assetId)
        {
            return SendGetRequestH<List<AssetIdAndNameSM>>("datamanagergw/GetPathToRoot?assetId=" + assetId);
        }

        public BaseResult<FileFolderAssetTreeSM> ListAssetsInFolder(string folderId, string userName)
        {
            return SendGetRequestH<FileFolderAssetTreeSM>("datamanagergw/ListAssetsInFolder/?folderId=" + folderId + "&userName=" + HttpUtility.UrlEncode(userName));
        }

        public BaseResult<AssetDetailInfoSM> GetAssetDetail(string assetId)
        {
            return SendGetRequestH<AssetDetailInfoSM>("datamanagergw/GetAssetDetail/?assetId=" + assetId);
        }

        public BaseResult<DownloadURLResultSM> GetDownloadURL(DownloadURLDetailSM data)
        {
            return SendPostRequestH<DownloadURLResultSM>(data, "datamanagergw/getdownloadurl");
        }

        public BaseResult<CreateFolderResultSM> CreateFolder(NewDMFolderInfoSM data)
        {
            return SendPostRequestH<CreateFolderResultSM>(data, "datamanagergw/createfolder");
        }

        public BaseResult<MultipartUploadResultSM> InitiateMultipartUpload(MultipartUploadRequestSM data)
        {
            return SendPostRequestH<MultipartUploadResultSM>(data, "datamanagergw/initiatemultipartupload");
        }

        public BaseResult<UploadCompleteResultSM> CompleteMultipartUpload(MultipartUploadCompleteRequestSM data, string uploadId)
        {
            return SendPostRequestH<UploadCompleteResultSM>(data, "datamanagergw/CompleteMultipartUpload?uploadId=" + uploadId);
        }

        public BaseResult<NullResult> UpdateFileMetadata(UpdateFileMetadataRequestSM data, AdaptUserNameInstrumentToken unt)
        {
            // The caller's token replaces the factory's, so LoadToken's checks are skipped and an
            // incomplete token makes FormatIconAuthToken throw.
            return SendPostRequestH<NullResult>(data, "datamanagergw/updatefilemetadata", unt);
        }

        public BaseResult<MultipartUploadResultSM> InitiateUploadToServiceFolder(ServiceBundleMultipartUploadRequestSM data)
        {
            return SendPostRequestH<MultipartUploadResultSM>(data, "datamanagergw/initiateuploadtoservicefolder");
        }

        public BaseResult<bool> SendAgentServiceDisconnectedStatus()
        {
            // Posts a null body through the authenticated path.
            return SendPostRequestH<bool>(data: null, "infogw/agentservicedisconnectstatus");
        }

        /// <summary>
        /// Same steps as SendGetRequestH with a body: resolve the token, stop with an error result
        /// on a missing token or an explicit network-down signal, then send, report and log; isPut
        /// switches to PUT on the same path.
        /// </summary>
        protected BaseResult<T2> SendPostRequestH<T2>(object data, string actionPath, AdaptUserNameInstrumentToken token = null, bool isPut = false)
        {
            if (token == null)
                token = LoadToken();

            if (token == null)
                return new BaseResult<T2>() { Error = "Token is null. Action:" + actionPath };

            if (_isNetworkAvailable?.Invoke() == false)
                return new BaseResult<T2>() { Error = "Network not available. Action:" + actionPath };

            var result = isPut ? 
                SendPutRequest<T2>(data, actionPath, token.FormatIconAuthToken()) : 
                SendPostRequest<T2>(data, actionPath, token.FormatIconAuthToken());
            
            NotifySendData(actionPath, result.SentContentSize, result.Elapsed);
            LogNotSuccess(result, actionPath);
            return result;
        }

        public BaseResult<InstSecurityIconSM> Security_ListInstrumentUsers(AdaptUserNameInstrumentToken token)
        {
            // Uses the supplied token in place of the factory's, so the request is made under that
            // token's device and user.
            return SendGetRequestH<InstSecurityIconSM>("device/security/users", token);
        }

        public BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken token)
        {
            return SendGetRequestH<InstSecurityAdapt>("device/security/linkedusers", token);
        }

        public BaseResult<CommonResponse> Forward(CommonApplicationMessage requestContent)
        {
            // The same forward operation as DIClient.Send, but under "ext/forward" on the
            // instrument gateway path and with a token header.
            return SendPostRequestH<CommonResponse>(requestContent, "ext/forward");
        }
        

        protected void NotifySendData(string actionPath, int messageSize, double elapsed)
        {
            // Does nothing when no callback was given; the message joins path, byte count and
            // milliseconds, such as "healthcheck (512 bytes, 37.5 ms)".
            _notifySendData?.Invoke("VerboseSendData", $"{actionPath} ({messageSize} bytes, {elapsed} ms)");
        }

        private AdaptUserNameInstrumentToken LoadToken()
        {
            // Returns null instead of throwing, so the send helpers can turn a missing or unusable
            // token into an error result.
            if (_tokenFunc == null)
                return null;

            var token = _tokenFunc();
            if (token == null)
                return null;
            // Only the device id format and a non-null master token are checked here;
            // FormatIconAuthToken also rejects a blank master token, user principal id or user
            // name, and throws for them.
            if (!DeviceIdFormat.IsCorrect(token.DeviceId) || token.MasterToken == null)
                return null;
            return token;
        }

        private void LogNotSuccess(BaseResultRoot ret, string actionPath)
        {
            if (!ret.IsSuccess)
            {
                // The result's error, detail and exception are all passed on, so the warning holds
                // whatever the base client recorded about the failure.
                _simpleAgentLogger.Warn("GW API call to '" + actionPath + "' error:" + ret.Error + ", ErrorDetail:" + ret.ErrorDetail, ret.Exception);
            }
        }
    }
}
