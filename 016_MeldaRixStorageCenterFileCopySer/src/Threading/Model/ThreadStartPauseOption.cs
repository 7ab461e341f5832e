/*
 * Holds the pause between thread starts; negative values are stored as zero.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public class ThreadStartPauseOption
{
    private int _pauseInMS;
    public int PauseInMS
    {
        get => _pauseInMS;
        set => _pauseInMS = value > 0 ? value : 0;
    }
}
