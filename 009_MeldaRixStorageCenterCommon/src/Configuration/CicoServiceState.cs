/*
 * Keeps the Cico service endpoint URI, set by the initialiser or replaced later through
 * SetEndpoint; null is accepted.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class CicoServiceState : ComponentStateBase
{
    private Uri? _endpoint;

    public Uri? Endpoint
    {
        get => _endpoint;
        init => _endpoint = value;
    }

    public VoidCallResult SetEndpoint(Uri? uri) => _endpoint = uri;
}
