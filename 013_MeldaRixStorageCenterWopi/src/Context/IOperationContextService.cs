/*
 * Defines building a business-logic operation context from an incoming HTTP request.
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
