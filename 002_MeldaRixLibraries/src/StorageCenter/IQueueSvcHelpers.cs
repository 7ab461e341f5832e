/*
 * An empty interface with no members.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    public interface IQueueSvcHelpers
    {

    }
}
