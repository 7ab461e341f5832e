/*
 * Contract to run a file; arguments and timeout default to null when omitted.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

public interface IExternalApp
{
    ExternalAppCallResult Run(string filename, IEnumerable<string> arguments = null, TimeSpan? timeout = null);
}
