/*
 * Turns an instrument token into the single "adaptgwauthtoken" header that the gateway clients
 * send. It first checks that the token has a well-formed device id and a non-blank user principal
 * id, master token and user name.
 */
using System.Collections.Generic;
using System;
using Brimerel.ApiClientBase;
using Brimerel.ICSCommon.Model.Core;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient
{
    public static class HeaderFormatter
    {
        public static List<HeaderValue> FormatIconAuthToken(this AdaptUserNameInstrumentToken token)
        {
            // Throws on the first missing part, so an incomplete token fails before any header is
            // built; the null-conditional after it is never reached with a null token.
            ValidateToken(token);
            return new List<HeaderValue> { new HeaderValue("adaptgwauthtoken", token?.FormatForHeader()) };
        }

        private static void ValidateToken(AdaptUserNameInstrumentToken token)
        {
            if (token == null)
                throw new Exception("Instrument token invalid, Token is missing");
            if (!DeviceIdFormat.IsCorrect(token.DeviceId))
                throw new Exception("Instrument token invalid, DeviceId is missing");
            if (String.IsNullOrWhiteSpace(token.UserPrincipalId))
                throw new Exception("Instrument token invalid, UserPrincipalId is missing");
            if (String.IsNullOrWhiteSpace(token.MasterToken))
                throw new Exception("Instrument token invalid, MasterToken is missing");
            if (String.IsNullOrWhiteSpace(token.Username))
                throw new Exception("Instrument token invalid, User name is missing");
        }
    }
}
