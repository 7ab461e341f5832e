/*
 * Turns an incoming HTTP request into an operation context object.
 */
using System.Net.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.Storage.Wopi.Context
{
    public interface IOperationContextService
	{
		IOperationContext Get(HttpRequestMessage request);
	}
}
