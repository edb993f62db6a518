/*
 * Pairs a long part size with an integer update rate.
 */
namespace Brimerel.AgentApiClient.ObjectStore
{
    public class TransferRate
    {
        public long PartSize { get; set; }

        public int UpdateRate { get; set; }
    }
}
