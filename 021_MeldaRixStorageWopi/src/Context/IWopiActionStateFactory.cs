/*
 * Builds per-request WOPI state and extracts a correlation id from decrypted data.
 */
using System.Web.Http.Controllers;

namespace MeldaRix.Storage.Wopi.Context
{
    public interface IWopiActionStateFactory
	{
		WopiActionState GetState(HttpActionContext actionContext);
		string RetrieveMeldaRixCorrelationId(string decryptedData);
	}
}
