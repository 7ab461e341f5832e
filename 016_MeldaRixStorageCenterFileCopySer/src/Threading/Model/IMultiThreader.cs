/*
 * Threader contract whose Execute takes no input; StartInvokerPool receives a threader of the same
 * kind.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public interface IMultiThreader : IMultiThreaderBase
{
  void Execute();
  void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption? pauseOption = null);
}
