/*
 * Delay between starting successive pool threads; a negative value is stored as zero, meaning no
 * pause.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model
{
    public class ThreadStartPauseOption
    {
        private int _pauseInMS;
        public int PauseInMS
        {
            get
            {
                return _pauseInMS;
            }
            set
            {
                _pauseInMS = ((value <= 0) ? 0 : value);
            }
        }

    }
}
