/*
 * Writes one configuration key through the on-premises wrapper and retries on failure, blocking
 * the calling thread between attempts.
 */
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace EncryptionService
{
  public class Utils : IUtils
  {
    private readonly IOnPremiseWrapper _onPremiseWrapper;

    public Utils(IOnPremiseWrapper onPremiseWrapper)
    {
      _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
    }
    public bool SetConfigValues(string keyName, string value, string storageLocation, string fileName, int retry = 3)
    {
      // A false result from the disk write means failure and starts a retry.
      var retValue = _onPremiseWrapper.StoreKeyOnDisk(keyName, value, storageLocation, fileName);
      if (!retValue)
      {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("ERROR: Could not set the configuration file : " + fileName + " - Key: " + keyName + " - Value: " + value));
                // Blocks the current thread for 5 seconds before the next attempt.
                Task.Delay(5000).Wait();
        retry--;
        // Example with the default retry of 3: three failed attempts, each followed by a 5-second
        // wait, then false. A starting retry of 1 or less allows a single attempt.
        if (retry > 0)
          return SetConfigValues(keyName, value, storageLocation, fileName, retry);
        else
                {
                    LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("ERROR: Exceeded Retry Attempts, Could not set the configuration file : " + fileName + " - Key: " + keyName + " - Value: " + value));
                    return false;
                }
        

      }
      return true;
    }
  }
}
