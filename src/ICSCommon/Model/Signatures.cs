/*
 * Declares three signature-namespace model types; none has any members.
 */
namespace Brimerel.ICSCommon.Model.Signatures
{
    public class SignaturePacketWrapper
    {
    }

    public class ServiceBundleUploadStatus
    {
    }

    public class AgentUserDeviceDetails
    {
    }
}
