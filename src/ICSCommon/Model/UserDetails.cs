/*
 * Declares two user-detail model types, neither of which has members.
 */
namespace Brimerel.ICSCommon.Model.UserDetails
{
    public class UserDetailsSM
    {
    }

    public class SimpleUserDetails
    {
    }
}
