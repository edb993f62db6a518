/*
 * Declares the message and response models, both without members.
 */
namespace Brimerel.ICSCommon.Model.Tng
{
    public class CommonApplicationMessage
    {
    }

    public class CommonResponse
    {
    }
}
