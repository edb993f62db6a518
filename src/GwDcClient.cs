/*
 * Routes gateway calls for device-connect instruments: each method posts its request model to a
 * gateway route and returns the BaseResult unchanged. Most routes carry the "deviceconnect/"
 * prefix, and several methods override the base GwClient versions so the same request goes to that
 * prefixed route instead. All but one call go through the inherited SendPostRequestH helper.
 */
using System;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Activity;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Evidence;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Core;
using Brimerel.ICSCommon.Model.Tng;

namespace Brimerel.AgentApiClient
{
    public class GwDcClient : GwClient
    {
        /// <summary>
        /// Passes every argument to GwClient unchanged; this class adds no state of its own.
        /// </summary>
        public GwDcClient(string baseUri, Func<AdaptUserNameInstrumentToken> tokenFunc, Action<string, string> notifySendData, ISimpleAgentLogger simpleAgentLogger, string serviceId, Func<bool> isNetworkAvailable, ClientInfo clientInfo) :
            base(baseUri, tokenFunc, notifySendData, simpleAgentLogger, serviceId, isNetworkAvailable, clientInfo)
        {
        }
        // GW API
        // Register Device Connect Instrument
        public BaseResult<NewInstrumentAdaptTokenResult> RegisterInstrumentDc(NewInstrumentAdaptTokenRequest data)
        {
            // Unlike the other methods here, this calls SendPostRequest directly, so it reports
            // the route, sent size and elapsed time itself on the next line.
            BaseResult<NewInstrumentAdaptTokenResult> ret = SendPostRequest<NewInstrumentAdaptTokenResult>(data, "newinstrument/registerdc");
            NotifySendData("newinstrument/registerdc", ret.SentContentSize, ret.Elapsed);
            return ret;
        }

        public BaseResult<NullResult> MigrateCollIconToDeviceConnect(MigrateCollectionIconToDc data)
        {
            // The route is "deviceconnect/infogw/MigrateMongoCollectionsDc".
            return SendPostRequestH<NullResult>(data, "deviceconnect/" + "infogw/MigrateMongoCollectionsDc");
        }

        // Remote Link User
        public BaseResult<UserRegistrationResultSM> RemoteLinkUserDc(string principalId)
        {
            // This route has no "deviceconnect/" prefix, and the request body is the bare
            // principal ID string rather than a request model.
            return SendPostRequestH<UserRegistrationResultSM>(principalId, "infogw/RemoteLinkUserDc");
        }

        public override BaseResult<UserRegistrationResultSM> LinkUser(UserRegistrationRequestSM data)
        {
            // Same request as the base LinkUser, redirected to the device-connect route.
            return SendPostRequestH<UserRegistrationResultSM>(data, "deviceconnect/" + "infogw/LinkUser");
        }

        public override BaseResult<UserRegistrationResultSM> LoginUser(UserRegistrationRequestSM data)
        {
            return SendPostRequestH<UserRegistrationResultSM>(data, "deviceconnect/" + "infogw/LoginUser");
        }

        public override BaseResult<UpdateInstNameWithDeviceIdSM> RenameDevice(UpdateInstNameWithDeviceIdSM instInfo)
        {
            // The response is read into the same model type that was sent.
            return SendPostRequestH<UpdateInstNameWithDeviceIdSM>(instInfo, "deviceconnect/" + "infogw/RenameDevice");
        }

        public BaseResult<AgentModifyUserRoleResponse> AgentModifyUserRole(AgentModifyUserRoleRequest data)
        {
            return SendPostRequestH<AgentModifyUserRoleResponse>(data, "deviceconnect/" + "infogw/ModifyUserRole");
        }

        public override BaseResult<NullResult> UnregisterInstrument(UnregisterInstrumentRequestSM data)
        {
            return SendPostRequestH<NullResult>(data, "deviceconnect/" + "infogw/UnregisterInstrument");
        }
        public override BaseResult<UnlinkUserResult> UnLinkUser(UnlinkUserRequestSM data)
        {
            return SendPostRequestH<UnlinkUserResult>(data, "deviceconnect/" + "infogw/UnlinkUser");
        }

        public BaseResult<ModifyUserRoleResult> ModifyUserRole(ModifyUserRoleSM data)
        {
            // Posts to RemoteModifyUserRole, while AgentModifyUserRole above posts to
            // ModifyUserRole; method names and route names do not match one to one.
            return SendPostRequestH<ModifyUserRoleResult>(data, "deviceconnect/" + "infogw/RemoteModifyUserRole");
        }
    }
}
