/*
 * Checks the client-side guards. A rejected token or a false network check turns a call into an
 * error result naming its action, and the notify callback never runs. FormatIconAuthToken is
 * checked for its per-field messages and for building the single auth header. A refused connection
 * must come back as an error result with its exception attached, not as a thrown exception.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.Tng;
using Xunit;

namespace Brimerel.AgentApiClient.Tests
{
    /// <summary>
    /// Job 13: guards that run before any request. The clients point at a port where nothing
    /// listens, so a request that went out would fail with a connection error instead.
    /// </summary>
    public class TokenGuardTests
    {
        /// <summary>
        /// FreePort returns a port that was just released, so nothing listens on it. The value is
        /// computed once for the whole class.
        /// </summary>
        private static readonly string ClosedUri = "http://127.0.0.1:" + GatewayFixture.FreePort();

        /// <summary>
        /// Four rejected token cases: no token function, a function returning null, a DeviceId that
        /// is not a GUID, and a null MasterToken. All four must produce the same errors below.
        /// </summary>
        public static IEnumerable<object[]> RejectedTokens()
        {
            yield return new object[] { null };
            yield return new object[] { (Func<AdaptUserNameInstrumentToken>)(() => null) };
            yield return new object[] { (Func<AdaptUserNameInstrumentToken>)(() => { var t = TestToken.Valid(); t.DeviceId = "device-1"; return t; }) };
            yield return new object[] { (Func<AdaptUserNameInstrumentToken>)(() => { var t = TestToken.Valid(); t.MasterToken = null; return t; }) };
        }

        [Theory]
        [MemberData(nameof(RejectedTokens))]
        public void RejectedTokenGivesErrorAndSendsNothing(Func<AdaptUserNameInstrumentToken> tokenFunc)
        {
            var notified = new List<string>();
            var gw = new GwClient(ClosedUri, tokenFunc, (k, m) => notified.Add(m), new TestLogger(), "svc", () => true, null);
            var tng = new TngGwClient(ClosedUri, tokenFunc, (k, m) => notified.Add(m), new TestLogger(), "svc", () => true, null);

            // This action's message starts with lower-case "token", unlike the next two, and the
            // exact strings are asserted.
            Assert.Equal("token is null. Action:infogw/UpdateEulaAcceptance", gw.UpdateEulaAcceptance().Error);
            // A null body does not matter, because the token guard fails first.
            Assert.Equal("Token is null. Action:infogw/Update", gw.Update(null).Error);
            Assert.Equal("Token is null. Action:forward", tng.Send(new CommonApplicationMessage()).Error);
            Assert.Empty(notified);
        }

        [Fact]
        public void NetworkCheckFalseGivesErrorAndSendsNothing()
        {
            var notified = new List<string>();
            // The network check returns false while the token is valid.
            var gw = new GwClient(ClosedUri, TestToken.Valid, (k, m) => notified.Add(m), new TestLogger(), "svc", () => false, null);
            var tng = new TngGwClient(ClosedUri, TestToken.Valid, (k, m) => notified.Add(m), new TestLogger(), "svc", () => false, null);

            Assert.Equal("Network not available. Action:infogw/mydetails", gw.GetMyDetails().Error);
            Assert.Equal("Network not available. Action:infogw/LinkUser", gw.LinkUser(null).Error);
            Assert.Equal("Network not available. Action:forward", tng.Send(null).Error);
            Assert.Empty(notified);
        }

        /// <summary>
        /// Each case fills the fields in order up to the one under test, so exactly that one is
        /// reported. A whitespace UserPrincipalId and an empty MasterToken both count as missing,
        /// and a non-GUID DeviceId counts as a missing DeviceId.
        /// </summary>
        public static IEnumerable<object[]> IncompleteTokens()
        {
            yield return new object[] { null, "Token is missing" };
            yield return new object[] { new AdaptUserNameInstrumentToken { DeviceId = "not-a-guid" }, "DeviceId is missing" };
            yield return new object[] { new AdaptUserNameInstrumentToken { DeviceId = TestToken.DeviceId, UserPrincipalId = " " }, "UserPrincipalId is missing" };
            yield return new object[] { new AdaptUserNameInstrumentToken { DeviceId = TestToken.DeviceId, UserPrincipalId = "p", MasterToken = "" }, "MasterToken is missing" };
            yield return new object[] { new AdaptUserNameInstrumentToken { DeviceId = TestToken.DeviceId, UserPrincipalId = "p", MasterToken = "m" }, "User name is missing" };
        }

        [Theory]
        [MemberData(nameof(IncompleteTokens))]
        public void FormatIconAuthTokenThrowsOnFirstMissingField(AdaptUserNameInstrumentToken token, string missing)
        {
            // Assert.Throws<Exception> matches only the exact type. The null-token case therefore
            // needs FormatIconAuthToken to accept a null receiver rather than fail with a
            // NullReferenceException.
            var exception = Assert.Throws<Exception>(() => token.FormatIconAuthToken());
            Assert.Equal("Instrument token invalid, " + missing, exception.Message);
        }

        [Fact]
        public void FormatIconAuthTokenGivesTheOneAuthHeader()
        {
            var token = TestToken.Valid();
            // Assert.Single requires exactly one header.
            var header = Assert.Single(token.FormatIconAuthToken());
            Assert.Equal("adaptgwauthtoken", header.Name);
            Assert.Equal(token.FormatForHeader(), header.Value);
        }

        [Fact]
        public void RefusedConnectionGivesErrorResultNotThrow()
        {
            // A null ClientInfo is accepted.
            var result = new AnonymousGwClient(ClosedUri, new TestLogger(), "svc", () => true, null).GetFileExtensions();

            Assert.False(result.IsSuccess);
            Assert.NotNull(result.Error);
            // The caught exception is kept on the result alongside its message in Error.
            Assert.NotNull(result.Exception);
        }
    }
}
