/*
 * Parses JSON text leniently and reports failure as a CallResult instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Extensions;

public static class JsonExtensions
{
    public static bool TryParseJson(this string data, out JsonNode? node)
    {
        // Relies on CallResult<JsonNode?> converting implicitly to JsonNode? and to bool.
        var retval = TryParseJson(data);

        node = retval;

        return retval;
    }

    public static CallResult<JsonNode?> TryParseJson(this string data)
    {
        try
        {
            // Matches property names case-insensitively, allows trailing commas and skips
            // comments; malformed or null input throws, and the catch turns that into a failed
            // result.
            var node = JsonNode.Parse(data, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return CallResult.Success(node);
        }
        catch (Exception ex)
        {
            return CallResult.Fail<JsonNode?>("Json data could not be parsed.", ex);
        }
    }
}
