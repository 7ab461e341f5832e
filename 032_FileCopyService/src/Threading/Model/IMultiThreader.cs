/*
 * Variant of the threaded-work contract whose Execute takes no input and returns nothing.
 */
namespace FileCopyService.Threading.Model
{
    public interface IMultiThreader : IMultiThreaderBase
    {
        void Execute();

        void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption pauseOption = null);
    }
}
