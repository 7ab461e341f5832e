/*
 * Thread count setting with a default of 10; values below 1 are stored as 1, so 0 becomes 1.
 */
namespace FileCopyService.Threading
{
    public class MultiThreaderConfig
    {
        private int _numberOfThreads = 10;

        public int NumberOfThreads
        {
            get { return _numberOfThreads; }
            set { _numberOfThreads = value > 1 ? value : 1; }
        }
    }
}
