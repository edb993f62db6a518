/*
 * Declares service-request and inventory model types, none with members.
 */
namespace Brimerel.ICSCommon.Model.ServiceRequest
{
    public class ServiceRequest
    {
    }

    public class InventoryTableModel
    {
    }

    public class InventoryTargetResponse
    {
    }
}
