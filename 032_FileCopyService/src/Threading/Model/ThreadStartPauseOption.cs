/*
 * Holds the pause in milliseconds between thread starts; negative values are stored as 0.
 */
namespace FileCopyService.Threading.Model
{
    public class ThreadStartPauseOption
    {
        private int _pauseInMS;

        public int PauseInMS
        {
            get { return _pauseInMS; }
            set { _pauseInMS = value > 0 ? value : 0; }
        }
    }
}
