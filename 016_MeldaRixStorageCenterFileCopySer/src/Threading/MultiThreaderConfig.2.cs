/*
 * Pool size setting: 10 threads by default, and any value below 2 is stored as 1.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading
{
    public class MultiThreaderConfig
    {
        private int _numberOfThreads = 10;

        public int NumberOfThreads
        {
            get
            {
                return _numberOfThreads;
            }
            set
            {
                _numberOfThreads = ((value <= 1) ? 1 : value);
            }
        }
    }
}
