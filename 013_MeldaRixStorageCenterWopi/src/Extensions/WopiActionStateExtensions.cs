using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;

using MeldaRix.StorageCenter.Wopi.Context;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class WopiActionStateExtensions
    {
        /// <summary>
        /// Create a log state (key/value store that only contains string/object key/value pairs) including action state
        /// information in addition to rich HTTP request information.
        /// The equivalent of ToSlimLogState() + properties from HTTP context.
        /// </summary>
        /// <param name="state">WOPI action state</param>
        /// <param name="context">HttpContext instance to use to generate rich information</param>
        /// <param name="args">Extra information to add to the outout message (if any)</param>
        /// <returns>Output IDictionary containing log information</returns>
        public static IDictionary<string,object> ToRichLogState(this WopiActionState state, HttpContext context, ControllerActionDescriptor actionDescriptor, IDictionary<string,object> args = null)
        {
            // ActionName is added to the caller's args dictionary itself when one is passed, and
            // Add throws if that key is already there.
            if (actionDescriptor != null) {
                args ??= new Dictionary<string,object>();

                args.Add(nameof(ControllerActionDescriptor.ActionName), actionDescriptor.ActionName);
            }

            // context must not be null, since its Request is read before any check.
            return ToRichLogState(state, context.Request, args);
        }
        /// <summary>
        /// Create a log state (key/value store that only contains string/object key/value pairs) including action state
        /// information in addition to rich HTTP request information.
        /// The equivalent of ToSlimLogState() + ToLogState(request)
        /// </summary>
        /// <param name="state">WOPI action state</param>
        /// <param name="request">HTTP request instance to use to generate rich information</param>
        /// <param name="args">Extra information to add to the outout message (if any)</param>
        /// <returns>Output IDictionary containing log information</returns>
        public static IDictionary<string,object> ToRichLogState(this WopiActionState state, HttpRequest request = null, IDictionary<string,object> args = null)
        {
            // Slim state is built first, so its keys come before the rich ones; a key in args that
            // repeats a rich key makes Add throw.
            var toReturn = state.ToSlimLogState(args);

            if (state != null)
            {
                toReturn.Add(nameof(IWopiActionState.IsPartialAccessToken), state.IsPartialAccessToken);
                toReturn.Add(nameof(IWopiActionState.IsOfficeOnlineRequest), state.IsOfficeOnlineRequest);
                toReturn.Add(nameof(IWopiActionState.CallerInfo), state.CallerInfo);
                toReturn.Add(nameof(IWopiActionState.ActionInfo), state.ActionInfo);
            }

            // RequestInfo is always present, null when no request was given; being a non-string
            // value it is left out by the string logger extensions.
            toReturn.Add("RequestInfo", request?.ToLogState() ?? null);

            return toReturn;
        }
        /// <summary>
        /// Create a slimmed-down log state (key/value store that only contains string/object key/value pairs).
        /// Usually used as the foundation for any other operation - it's very important that we don't include
        /// too much here, as it could be dragging down performance (and in the case of perf log info, implementing
        /// a blatant observer effect - the act of measuring performance degrades performance).
        /// </summary>
        /// <param name="state">WOPI action state</param>
        /// <param name="args">Extra information to add to the outout message (if any)</param>
        /// <returns>Output IDictionary containing log information</returns>
        public static IDictionary<string,object> ToSlimLogState(this WopiActionState state, IDictionary<string,object> args = null)
        {
            // A null state still yields an empty dictionary, so callers can add to the result
            // without a null check.
            var toReturn = state is null ? new() : new Dictionary<string, object>() {
                { nameof(IWopiActionState.LogId), state.LogId },
                { "ItemId", state.Id },
                { nameof(WopiActionState.RequestStartTime), state.RequestStartTime },
                { nameof(IWopiActionState.MeldaRixCorrelationId), state.MeldaRixCorrelationId },
            };

            // Add, not the indexer, so an args key equal to LogId, ItemId, RequestStartTime or
            // MeldaRixCorrelationId throws instead of overwriting.
            if (args is not null) {
                foreach (var pair in args) {
                    toReturn.Add(pair.Key, pair.Value);
                }
            }

            return toReturn;
        }
    }
}
