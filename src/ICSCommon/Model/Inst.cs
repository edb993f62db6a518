/*
 * Declares the instrument request, state and event models. None has members, so JsonConvert writes
 * each one as {}, which counts as 2 bytes of request body.
 */
namespace Brimerel.ICSCommon.Model.Inst
{
    public class RegisterInstrumentInfoRequestSM
    {
    }

    public class RegisterInstrumentInfoResultSM
    {
    }

    public class UpdateInstrumentState
    {
    }

    public class UpdateInstrumentStateResponse
    {
    }

    public class AlmanacState
    {
    }

    public class UpdateInstNameWithDeviceIdSM
    {
    }

    public class UpdateInstConfiguredRequest
    {
    }

    public class UpdateInstConfiguredResult
    {
    }

    public class UnregisterInstrumentRequestSM
    {
    }

    public class UpdateServiceBundleExecutionStatus
    {
    }

    public class AddInstrumentEvent
    {
    }

    public class MigrateCollectionIconToDc
    {
    }
}
