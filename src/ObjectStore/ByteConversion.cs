/*
 * Converts sizes between byte counts and binary units, where each step is a factor of 1024.
 */
namespace Brimerel.AgentApiClient.ObjectStore
{
    public static class ByteConversion
    {
        public enum ByteType
        {
            Mega,
            Giga,
            Tera,
        }

        public static long ToByte(long bytes, ByteType byteType)
        {
            switch (byteType)
            {
                case ByteType.Giga:
                    return bytes * 1024 * 1024 * 1024;
                case ByteType.Tera:
                    return bytes * 1024 * 1024 * 1024 * 1024;
                default:
                    // Mega and any other value land here: 5 becomes 5 × 1024 × 1024 = 5,242,880
                    // bytes.
                    return bytes * 1024 * 1024;
            }
        }

        public static double ToMegaByte(long bytes)
        {
            return (bytes / 1024f) / 1024f;
        }
    }
}
