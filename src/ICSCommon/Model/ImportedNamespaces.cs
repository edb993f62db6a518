namespace Brimerel.ICSCommon.Model.Activity
{
}

namespace Brimerel.ICSCommon.Model.Evidence
{
}
