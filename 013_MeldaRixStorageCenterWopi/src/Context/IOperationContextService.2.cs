/*
 * Contract for turning an incoming HTTP request into an IOperationContext.
 */
using Microsoft.AspNetCore.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public interface IOperationContextService
    {
        IOperationContext Get(HttpRequest request);
    }
}
