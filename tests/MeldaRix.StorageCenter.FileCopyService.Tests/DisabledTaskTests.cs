/*
 * Writes settings with the copy task disabled, clears state, keeps a worker alive for four
 * seconds, and checks the task never recorded a run.
 */
namespace MeldaRix.StorageCenter.FileCopyService.Tests;

[Collection("worker")]
public class DisabledTaskTests
{
    [Fact]
    public void DisabledCopyTask_DoesNotRun()
    {
        Worker.WriteSettings(Path.Combine(Worker.Root, "storage-idle"), enabled: false);
        Worker.ClearState();

        using (new Worker())
        {
            Thread.Sleep(TimeSpan.FromSeconds(4));
        }

        Assert.False(Worker.TaskHasRun());
    }
}
