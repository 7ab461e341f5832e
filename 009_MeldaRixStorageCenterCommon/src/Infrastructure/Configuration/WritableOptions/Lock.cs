/*
 * Holds a single static monitor object shared by every WritableOptions<T> instance.
 */
namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions
{
    internal static class Lock
    {
        public static readonly object Object = new object();
    }
}
