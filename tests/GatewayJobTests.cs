using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Adapt.BaseModel;
using Brimerel.ApiClientBase;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Brimerel.ICSCommon.Model.Signatures;
using Brimerel.ICSCommon.Model.Tng;
using Xunit;

namespace Brimerel.AgentApiClient.Tests
{
    /// <summary>
    /// Jobs 1-8, 11 and 12 through the real clients against the gateway stand-in.
    /// </summary>
    [Collection("gateway")]
    public class GatewayJobTests
    {
        private readonly GatewayFixture _gateway;
        /// <summary>
        /// xUnit builds a new instance per test, so this list holds only the current test's
        /// notifications.
        /// </summary>
        private readonly List<string> _notified = new List<string>();
        /// <summary>
        /// A fresh logger per test keeps the warning count at zero at the start, which the failure
        /// test depends on.
        /// </summary>
        private readonly TestLogger _logger = new TestLogger();
        private readonly GwClient _gw;
        private readonly GwDcClient _dc;

        public GatewayJobTests(GatewayFixture gateway)
        {
            _gateway = gateway;
            // TestToken.Valid is passed as a method group, so the client gets a newly built token
            // on each call.
            _gw = new GwClient(gateway.BaseUri, TestToken.Valid, Notify, _logger, "svc", () => true, new ClientInfo());
            _dc = new GwDcClient(gateway.BaseUri, TestToken.Valid, Notify, _logger, "svc", () => true, new ClientInfo());
        }

        /// <summary>
        /// Any notification key other than "VerboseSendData" fails the test inside the client call
        /// that raised it.
        /// </summary>
        private void Notify(string key, string message)
        {
            Assert.Equal("VerboseSendData", key);
            _notified.Add(message);
        }

        /// <summary>
        /// The call succeeded and the stand-in saw this request with the body that was counted.
        /// </summary>
        private void Sent<T>(BaseResult<T> result, string request)
        {
            Assert.True(result.IsSuccess, request + ": " + result.Error);
            Assert.Equal(request + " body=" + result.SentContentSize, _gateway.LastRequest());
        }

        private void Notified<T>(BaseResult<T> result, string actionPath)
        {
            // The expected text is the action path, not the full URL, followed by the size and the
            // Elapsed double in default formatting. Last() throws if nothing was notified, which
            // also fails the test.
            Assert.Equal($"{actionPath} ({result.SentContentSize} bytes, {result.Elapsed} ms)", _notified.Last());
        }

        /// <summary>
        /// A call through the token helpers: header sent, then size and time reported.
        /// </summary>
        private void SentH<T>(BaseResult<T> result, string method, string actionPath, string basePath = "/gw/inst/")
        {
            // For SentH(r, "GET", "infogw/mydetails"), this expects "GET /gw/inst/infogw/mydetails
            // token=yes body=0" and a notification starting "infogw/mydetails (0 bytes, ".
            Sent(result, $"{method} {basePath}{actionPath} token=yes");
            Notified(result, actionPath);
        }

        [Fact]
        public void Job1_GatewayFactsWithoutToken()
        {
            // This client is built without a token function.
            var anonymous = new AnonymousGwClient(_gateway.BaseUri, _logger, "svc", () => true, new ClientInfo());

            // Only the request is checked for GwVersionInfo; its notification is not compared.
            Sent(_gw.GwVersionInfo(), "GET /gw/inst/values/system token=no");
            var health = _gw.GetHealthCheck();
            Sent(health, "GET /gw/inst/healthcheck token=no");
            Notified(health, "healthcheck");
            var extensions = anonymous.GetFileExtensions();
            Sent(extensions, "GET /gw/inst/fileextension/filetypes token=no");
            Assert.NotNull(extensions.Result);
        }

        [Fact]
        public void Job2_RegisterAndRetireInstrument()
        {
            var registered = _gw.RegisterInstrument(new RegisterInstrumentInfoRequestSM());
            // Registration goes out without the auth header but still raises a notification.
            Sent(registered, "POST /gw/inst/newinstrument/register token=no");
            Notified(registered, "newinstrument/register");
            var registeredDc = _dc.RegisterInstrumentDc(new NewInstrumentAdaptTokenRequest());
            Sent(registeredDc, "POST /gw/inst/newinstrument/registerdc token=no");
            Notified(registeredDc, "newinstrument/registerdc");
#pragma warning disable CS0612
            // CS0612 is the warning for using a member marked obsolete without a message; it is
            // suppressed only around this call.
            var migrated = _gw.MigrateIconTokenToAdapt(new MigrateInstrumentToken { DeviceId = TestToken.DeviceId });
#pragma warning restore CS0612
            Sent(migrated, $"POST /gw/inst/device/{TestToken.DeviceId}/migrate token=no");
            Notified(migrated, $"device/{TestToken.DeviceId}/migrate");
            SentH(_gw.UnregisterInstrument(new UnregisterInstrumentRequestSM()), "POST", "infogw/unregisterinstrument");
            // Two different methods, one path: both must produce the same request line.
            SentH(_gw.UnregisterIconInstrument(new UnregisterInstrumentRequestSM()), "POST", "infogw/unregisterinstrument");
            // The device-connect client puts its paths under deviceconnect/ and uses different
            // casing, such as UnregisterInstrument.
            SentH(_dc.UnregisterInstrument(new UnregisterInstrumentRequestSM()), "POST", "deviceconnect/infogw/UnregisterInstrument");
        }

        [Fact]
        public void Job3_CredentialsAndUserDetails()
        {
            // Sent without the auth header; no notification is checked.
            Sent(_gw.ValidateUserCredential(new UserRegistrationRequestSM()), "POST /gw/inst/usercredential/ValidateUserCredential token=no");
            SentH(_gw.GetUserDetailsByName("tech"), "GET", "userdetail/userdetailsbyname?userName=tech");
            // A plus in the address reaches the server escaped, not as a space.
            Sent(_gw.GetUserDetailsByEmailId("a+b@c.d"), "GET /gw/inst/usercredential/getuserdetailsbyemailId?emailId=a%2bb%40c.d token=no");
            SentH(_gw.GetMyDetails(), "GET", "infogw/mydetails");
        }

        [Fact]
        public void Job4_LinkLoginUnlinkAndReRoleUsers()
        {
            SentH(_gw.LinkUser(new UserRegistrationRequestSM()), "POST", "infogw/LinkUser");
            SentH(_gw.LoginUser(new UserRegistrationRequestSM()), "POST", "infogw/LoginUser");
            SentH(_gw.UnLinkUser(new UnlinkUserRequestSM()), "POST", "infogw/unlinkuser");
            SentH(_dc.LinkUser(new UserRegistrationRequestSM()), "POST", "deviceconnect/infogw/LinkUser");
            SentH(_dc.LoginUser(new UserRegistrationRequestSM()), "POST", "deviceconnect/infogw/LoginUser");
            SentH(_dc.UnLinkUser(new UnlinkUserRequestSM()), "POST", "deviceconnect/infogw/UnlinkUser");
            // RemoteLinkUserDc posts under infogw/, not deviceconnect/, even though it is called
            // on the device-connect client.
            var remote = _dc.RemoteLinkUserDc("principal-2");
            SentH(remote, "POST", "infogw/RemoteLinkUserDc");
            // The principal id is sent as a bare JSON string, so the body is the 13 bytes of
            // "principal-2" including its quotes.
            Assert.Equal("\"principal-2\"".Length, remote.SentContentSize);
            SentH(_dc.AgentModifyUserRole(new AgentModifyUserRoleRequest()), "POST", "deviceconnect/infogw/ModifyUserRole");
            SentH(_dc.ModifyUserRole(new ModifyUserRoleSM()), "POST", "deviceconnect/infogw/RemoteModifyUserRole");
        }

        [Fact]
        public void Job5_ReportInstrumentState()
        {
            SentH(_gw.Update(new UpdateInstrumentState()), "POST", "infogw/Update");
            SentH(_gw.UpdateAlmanacState(new AlmanacState()), "POST", "infogw/UpdateAlmanacState");
            SentH(_gw.UpdateEulaAcceptance(), "GET", "infogw/UpdateEulaAcceptance");
            SentH(_gw.RenameDevice(new UpdateInstNameWithDeviceIdSM()), "POST", "infogw/RenameDevice");
            SentH(_dc.RenameDevice(new UpdateInstNameWithDeviceIdSM()), "POST", "deviceconnect/infogw/RenameDevice");
            SentH(_gw.UpdateConfiguredInstruments(new UpdateInstConfiguredRequest()), "POST", "infogw/UpdateConfiguredInstruments");
            var disconnected = _gw.SendAgentServiceDisconnectedStatus();
            SentH(disconnected, "POST", "infogw/agentservicedisconnectstatus");
            // A POST with no body counts 0 bytes.
            Assert.Equal(0, disconnected.SentContentSize);
            Assert.True(disconnected.Result);
            // The warning callback fails the test, so a successful AddInstEvents must not warn.
            SentH(_gw.AddInstEvents(new List<AddInstrumentEvent> { new AddInstrumentEvent() }, (s, m) => Assert.Fail(m)), "POST", "infogw/addinstevents");
            SentH(_dc.MigrateCollIconToDeviceConnect(new MigrateCollectionIconToDc()), "POST", "deviceconnect/infogw/MigrateMongoCollectionsDc");
        }

        [Fact]
        public void Job6_LogToMMPlatform()
        {
            var anonymousEvent = _gw.LogMMEvent(new UpdateServiceBundleExecutionStatus(), true);
            Sent(anonymousEvent, "POST /gw/inst/loganonymousmmgw/LogMMEvent token=no");
            Assert.True(anonymousEvent.Result);
            Sent(_gw.LogMMError(new UpdateServiceBundleExecutionStatus(), true), "POST /gw/inst/loganonymousmmgw/LogMMError token=no");
            // Both anonymous logging calls above went out without a token and raised no
            // notification.
            Assert.Empty(_notified);
            SentH(_gw.LogMMEvent(new UpdateServiceBundleExecutionStatus(), false), "POST", "logmmgw/LogMMEvent");
            SentH(_gw.LogMMError(new UpdateServiceBundleExecutionStatus(), false), "POST", "logmmgw/LogMMError");

            // The token function returns null and ClientInfo is null.
            var noToken = new GwClient(_gateway.BaseUri, () => null, Notify, _logger, "svc", () => true, null);
            // The anonymous variant needs no token, so a null token still succeeds.
            Assert.True(noToken.LogMMEvent(new UpdateServiceBundleExecutionStatus(), true).IsSuccess);
            // The non-anonymous variant fails with an error that names the action path it would
            // have called.
            Assert.Equal("Token is null. Action:logmmgw/LogMMEvent", noToken.LogMMEvent(new UpdateServiceBundleExecutionStatus(), false).Error);
        }

        [Fact]
        public void Job7_ServiceSupport()
        {
            var codes = _gw.GetSelectedSymptomCodes(new[] { "A", "B" });
            // HttpUtility.UrlEncode writes hex digits in lower case; %2c and %2C are the same escape.
            SentH(codes, "GET", "symptomcode/getselectedsymptomcodes?materialIds=A%2cB");
            Assert.NotNull(codes.Result);
            // With no argument, or with an empty array as on the next line, no query string is
            // added at all.
            SentH(_gw.GetSelectedSymptomCodes(), "GET", "symptomcode/getselectedsymptomcodes");
            SentH(_gw.GetSelectedSymptomCodes(new string[0]), "GET", "symptomcode/getselectedsymptomcodes");
            // This call's query key is lower-case materialid, unlike materialIds above.
            SentH(_gw.GetSymptomCodesByMaterialId("M1"), "GET", "symptomcode/getsymptomcodesbymaterialid?materialid=M1");
            // Two parameters are joined with & in the order serial number, then material id.
            SentH(_gw.Verify_ServiceRequestTicketStatus("SN1", "M1"), "GET", "servicerequest/checkinstrumenterrorstatus?instrumentSerialNumber=SN1&materialId=M1");
            SentH(_gw.ValidateSerialNumber(new List<InventoryTableModel> { new InventoryTableModel() }), "POST", "requestsupport/getInventoryTargetRecords");
            SentH(_gw.SendSignaturePacket(new SignaturePacketWrapper(), TestToken.DeviceId), "POST", "signatures/savesignature?deviceId=" + TestToken.DeviceId);
            SentH(_gw.SendServiceBundleUploadStatus(new ServiceBundleUploadStatus()), "POST", "signatures/servicebundleuploadstatus");
            SentH(_gw.SendServiceContactInfo(new List<AgentUserDeviceDetails>()), "POST", "signatures/saveuserdevicedetails");
            SentH(_gw.UpdateServiceBundleUploadStatus(new UpdateServiceBundleExecutionStatus()), "POST", "infogw/UpdateServiceBundleUploadStatus");
        }

        [Fact]
        public void Job8_BrowseAndManageDataManager()
        {
            SentH(_gw.GetQuota(), "GET", "datamanagergw/getquota");
            SentH(_gw.GetFolderTree("tech"), "GET", "datamanagergw/getfoldertree?userName=tech");
            SentH(_gw.ListRootFolders(), "GET", "datamanagergw/ListRootFolders");
            SentH(_gw.GetPathToRoot("a1"), "GET", "datamanagergw/GetPathToRoot?assetId=a1");
            SentH(_gw.ListAssetsInFolder("f1", "tech"), "GET", "datamanagergw/ListAssetsInFolder/?folderId=f1&userName=tech");
            SentH(_gw.GetAssetDetail("a1"), "GET", "datamanagergw/GetAssetDetail/?assetId=a1");
            SentH(_gw.GetDownloadURL(new DownloadURLDetailSM()), "POST", "datamanagergw/getdownloadurl");
            SentH(_gw.CreateFolder(new NewDMFolderInfoSM()), "POST", "datamanagergw/createfolder");

            // The caller's token is used and the token function is not asked.
            var callerToken = new GwClient(_gateway.BaseUri, () => throw new InvalidOperationException("token loaded"), Notify, _logger, "svc", () => true, null);
            // The token is passed in explicitly, so the client's own token function, which would
            // throw, is not called.
            SentH(callerToken.UpdateFileMetadata(new UpdateFileMetadataRequestSM(), TestToken.Valid()), "POST", "datamanagergw/updatefilemetadata");
            // With null passed, the auth header is still sent, which here comes from _gw's own
            // token function.
            SentH(_gw.UpdateFileMetadata(new UpdateFileMetadataRequestSM(), null), "POST", "datamanagergw/updatefilemetadata");
        }

        [Fact]
        public void Job11_ListInstrumentUsersWithPassedToken()
        {
            var callerToken = new GwClient(_gateway.BaseUri, () => throw new InvalidOperationException("token loaded"), Notify, _logger, "svc", () => true, null);

            // Like UpdateFileMetadata, both security listings take the caller's token, so the
            // throwing token function is never reached.
            SentH(callerToken.Security_ListInstrumentUsers(TestToken.Valid()), "GET", "device/security/users");
            SentH(callerToken.Security_ListInstrumentUsersFromCloud(TestToken.Valid()), "GET", "device/security/linkedusers");
        }

        [Fact]
        public void Job12_ForwardApplicationMessages()
        {
            var tng = new TngGwClient(_gateway.BaseUri, TestToken.Valid, Notify, _logger, "svc", () => true, new ClientInfo());
            // The test appends "/di/" itself, so DIClient's action paths are relative to that
            // prefix.
            var di = new DIClient(_gateway.BaseUri + "/di/", TestToken.Valid, Notify, _logger, "svc", () => true, new ClientInfo());
            // Built once from a valid token; it yields exactly one adaptgwauthtoken header.
            var headers = TestToken.Valid().FormatIconAuthToken();

            SentH(_gw.Forward(new CommonApplicationMessage()), "POST", "ext/forward");
            SentH(tng.Send(new CommonApplicationMessage()), "POST", "forward", "/gw/inst/ext/");
            var sent = di.Send(new CommonApplicationMessage());
            // Send on DIClient goes out without the auth header, but it still notifies with the
            // action "forward".
            Sent(sent, "POST /di/forward token=no");
            Notified(sent, "forward");
            // The H helpers send the headers they are given, so token=yes here comes from the
            // header list built above.
            SentH(di.SendGetRequestH<Dictionary<string, string>>("jobs?id=1", headers), "GET", "jobs?id=1", "/di/");
            SentH(di.SendPostRequestH<Dictionary<string, string>>(new { id = 1 }, "jobs", headers), "POST", "jobs", "/di/");
            // isPut: true turns SendPostRequestH into a PUT.
            SentH(di.SendPostRequestH<Dictionary<string, string>>(new { id = 1 }, "jobs/1", headers, isPut: true), "PUT", "jobs/1", "/di/");
            SentH(di.SendDeleteRequestH<Dictionary<string, string>>("jobs/1", headers), "DELETE", "jobs/1", "/di/");
        }

        [Fact]
        public void FailedCallsAreLoggedAndAddInstEventsWarns()
        {
            var nowhere = _gateway.BaseUri + "/nowhere";
            var gw = new GwClient(nowhere, TestToken.Valid, Notify, _logger, "svc", () => true, null);
            var tng = new TngGwClient(nowhere, TestToken.Valid, Notify, _logger, "svc", () => true, null);
            var di = new DIClient(nowhere, TestToken.Valid, Notify, _logger, "svc", () => true, null);
            var warnings = new List<string>();

            // An empty event list is enough to trigger the failure path.
            var result = gw.AddInstEvents(new List<AddInstrumentEvent>(), (source, message) => warnings.Add(source + ": " + message));
            tng.Send(new CommonApplicationMessage());
            // No header list is passed; the call fails on its 404 all the same.
            di.SendDeleteRequestH<NullResult>("jobs/1");

            Assert.False(result.IsSuccess);
            Assert.Equal("404 NOT FOUND", result.Error);
            // The warn callback receives its source and message separately; the test joins them to
            // compare one string.
            Assert.Equal(new[] { "GWApi Client: Unable to report event to API: 404 NOT FOUND" }, warnings);
            // One logger warning per failed call, in call order, across all three client types.
            Assert.Equal(3, _logger.Warnings.Count);
            // Only the first warning is checked for the ErrorDetail part.
            Assert.StartsWith("GW API call to 'infogw/addinstevents' error:404 NOT FOUND, ErrorDetail:", _logger.Warnings[0]);
            Assert.StartsWith("GW API call to 'forward' error:404 NOT FOUND", _logger.Warnings[1]);
            Assert.StartsWith("GW API call to 'jobs/1' error:404 NOT FOUND", _logger.Warnings[2]);
        }
    }
}
