/*
 * Decides whether a queue request may proceed: operations outside the six mutation names always
 * pass, while mutations must use POST with a form-urlencoded body. The method is checked before
 * the content type.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public static class QueueRequestPolicy
    {
        public const string RequiredMethod = "POST";
        public const string RequiredContentType = "application/x-www-form-urlencoded";

        /// <summary>
        /// Matched case-insensitively, so "Create" and "CREATEQITEM" count as mutations; a null
        /// operation never does.
        /// </summary>
        private static readonly HashSet<string> MutationOperations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "create",
            "update",
            "delete",
            "createqitem",
            "updateqitem",
            "deleteqitem"
        };

        public static bool IsMutationOperation(string operation)
        {
            return operation != null && MutationOperations.Contains(operation);
        }

        public static QueueRequestDecision Evaluate(string operation, string httpMethod, string contentType)
        {
            if (!IsMutationOperation(operation))
            {
                return QueueRequestDecision.Allowed;
            }

            if (!string.Equals(httpMethod, RequiredMethod, StringComparison.OrdinalIgnoreCase))
            {
                return QueueRequestDecision.MethodNotAllowed;
            }

            // Parameters after ';' are dropped, so "application/x-www-form-urlencoded;
            // charset=utf-8" passes, and a null content type becomes empty and is rejected.
            var mediaType = (contentType ?? string.Empty).Split(';')[0].Trim();
            if (!string.Equals(mediaType, RequiredContentType, StringComparison.OrdinalIgnoreCase))
            {
                return QueueRequestDecision.UnsupportedMediaType;
            }

            return QueueRequestDecision.Allowed;
        }
    }
}
