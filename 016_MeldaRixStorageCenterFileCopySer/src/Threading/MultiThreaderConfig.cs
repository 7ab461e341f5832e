/*
 * Holds the pool's thread count: the default is 10, and values below 1 are stored as 1.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;

public class MultiThreaderConfig
{
    public int NumberOfThreads
    {
        get => _numberOfThreads;
        set => _numberOfThreads = value > 1 ? value : 1;
    }
    private int _numberOfThreads = 10;
}
