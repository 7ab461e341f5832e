/*
 * Builds log dictionaries from a WopiActionState at two levels. ToSlimLogState starts from the
 * state's identifiers and adds caller arguments; ToRichLogState builds on it with token and caller
 * details plus the request's own log state, and the overload taking an HttpActionContext adds the
 * action name and forwards the context's request.
 */
namespace MeldaRix.Storage.Wopi.Extensions {

    using System.Collections.Generic;
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using MeldaRix.Storage.Wopi.Context;

    public static class WopiActionStateExtensions {

        /// <summary>
        /// ActionName is added into the args dictionary the caller passed in, so that dictionary is
        /// changed, and reusing it for a second call throws on the duplicate key. A null
        /// actionContext passes args through unchanged with a null request.
        /// </summary>
        public static IDictionary<string, object> ToRichLogState(this WopiActionState state, HttpActionContext actionContext, IDictionary<string, object> args = null) {
            if (actionContext != null) {
                if (args == null) {
                    args = new Dictionary<string, object>();
                }

                args.Add("ActionName", actionContext.ActionDescriptor.ActionName);
            }

            return state.ToRichLogState(actionContext?.Request, args);
        }

        /// <summary>
        /// Keys are added in order: slim identifiers, args, then the state flags and infos, then
        /// RequestInfo; an arg using any of the later key names makes the later Add throw.
        /// </summary>
        public static IDictionary<string, object> ToRichLogState(this WopiActionState state, HttpRequestMessage request = null, IDictionary<string, object> args = null) {
            IDictionary<string, object> dict = state.ToSlimLogState(args);

           
            if (state != null) {
                dict.Add("IsPartialAccessToken", state.IsPartialAccessToken);
                dict.Add("IsOfficeOnlineRequest", state.IsOfficeOnlineRequest);
                

                dict.Add("CallerInfo", state.CallerInfo);
                dict.Add("ActionInfo", state.ActionInfo);
            }

            // RequestInfo is always present, holding null when no request is given.
            dict.Add("RequestInfo", request?.ToLogState());
                
            return dict;
        }
        
        /// <summary>
        /// A null state gives just the args. Args whose keys clash with LogId, ItemId,
        /// RequestStartTime or MeldaRixCorrelationId throw an ArgumentException.
        /// </summary>
        public static IDictionary<string, object> ToSlimLogState(this WopiActionState state, IDictionary<string, object> args = null) {
            // A fresh dictionary is built on each call, so args are copied in rather than mutated.
            Dictionary<string, object> dict = state == null ? new Dictionary<string, object>() : new Dictionary<string, object> {
                                                                                                                                     {"LogId", state.LogId},
                                                                                                                                     {"ItemId", state.Id},
                                                                                                                                     {"RequestStartTime", state.RequestStartTime},
                                                                                                                                     {"MeldaRixCorrelationId", state.MeldaRixCorrelationId}
                                                                                                                                  };
            if (args != null) {
                foreach (var kvp in args) {
                    dict.Add(kvp.Key, kvp.Value);
                }
            }

            return dict;
        }
    }
}
