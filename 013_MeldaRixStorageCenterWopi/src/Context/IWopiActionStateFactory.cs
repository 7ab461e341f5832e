/*
 * Defines building per-action WOPI state from a filter context and reading a token's correlation
 * id.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public interface IWopiActionStateFactory
    {
        WopiActionState GetState(ActionExecutingContext actionContext);
        string RetrieveMeldaRixCorrelationId(JObject tokenData);
    }
}
