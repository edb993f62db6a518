using System;

namespace Brimerel.ICSCommon.Model.Core
{
    public static class DeviceIdFormat
    {
        /// <summary>
        /// A device id is a GUID.
        /// </summary>
        public static bool IsCorrect(string deviceId)
        {
            return Guid.TryParse(deviceId, out _);
        }
    }

    public class AppVersionInfo
    {
    }

    public class HealthCheckResultv2
    {
    }
}
