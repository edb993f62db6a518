/*
 * Supplies the tests' fixed instrument token and a logger that keeps only warning messages.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.AgentApiClient.Tests
{
    public static class TestToken
    {
        /// <summary>
        /// Parses as a GUID, so it passes the DeviceId format check, and it is also used inside
        /// expected URL paths.
        /// </summary>
        public const string DeviceId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        public static AdaptUserNameInstrumentToken Valid()
        {
            // Returns a new object on each call, so a test can change one field without affecting
            // other tests.
            return new AdaptUserNameInstrumentToken { DeviceId = DeviceId, UserPrincipalId = "principal-1", MasterToken = "master-1", Username = "tech" };
        }
    }

    public class TestLogger : ISimpleAgentLogger
    {
        public readonly List<string> Warnings = new List<string>();

        public void Info(string message)
        {
        }

        public void Warn(string message, Exception exception)
        {
            // Adds under a lock on the list, so concurrent Warn calls cannot corrupt it; Info and
            // Error messages are discarded.
            lock (Warnings)
                Warnings.Add(message);
        }

        public void Error(string message, Exception exception)
        {
        }
    }
}
