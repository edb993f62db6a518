/*
 * Holds the instrument token and the security request and result models.
 * AdaptUserNameInstrumentToken's four strings are what callers fill in, and FormatForHeader turns
 * them into a single JSON text. MigrateInstrumentToken carries only a device id; the other types
 * have no members.
 */
using Newtonsoft.Json;

namespace Brimerel.ICSCommon.Model.Security
{
    public class AdaptUserNameInstrumentToken
    {
        /// <summary>
        /// The tests expect a value that does not parse as a GUID to be rejected as a missing
        /// DeviceId.
        /// </summary>
        public string DeviceId { get; set; }

        public string UserPrincipalId { get; set; }

        public string MasterToken { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// The value of the "adaptgwauthtoken" header: the token's fields as one JSON object.
        /// </summary>
        public string FormatForHeader()
        {
            // Default Json.NET settings include null properties, so a null field is written as
            // null rather than left out of the JSON.
            return JsonConvert.SerializeObject(this);
        }
    }

    public class MigrateInstrumentToken
    {
        public string DeviceId { get; set; }
    }

    public class MigrateTokenResult
    {
    }

    public class UserRegistrationRequestSM
    {
    }

    public class UserRegistrationResultSM
    {
    }

    public class UnlinkUserRequestSM
    {
    }

    public class UnlinkUserResult
    {
    }

    public class InstSecurityIconSM
    {
    }

    public class InstSecurityAdapt
    {
    }

    public class NewInstrumentAdaptTokenRequest
    {
    }

    public class NewInstrumentAdaptTokenResult
    {
    }

    public class AgentModifyUserRoleRequest
    {
    }

    public class AgentModifyUserRoleResponse
    {
    }

    public class ModifyUserRoleSM
    {
    }

    public class ModifyUserRoleResult
    {
    }
}
