using System;

namespace Brimerel.ICSCommon.ApiClient
{
    /// <summary>
    /// Logger that the library's caller hands in.
    /// </summary>
    public interface ISimpleAgentLogger
    {
        void Info(string message);

        void Warn(string message, Exception exception);

        void Error(string message, Exception exception);
    }
}
