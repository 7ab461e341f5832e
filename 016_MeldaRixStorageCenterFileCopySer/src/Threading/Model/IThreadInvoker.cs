/*
 * Runs work through Execute and exposes the last exception through GetLastException.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;

public interface IThreadInvoker
{
  Exception GetLastException();
  void Execute();
}
