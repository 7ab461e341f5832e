/*
 * Works out which kind of WOPI token a decoded JSON payload is from its property names alone,
 * comparing them case-insensitively against the file, container and ecosystem key sets.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Wopi.Security;

internal static class WopiTokenClassifier
{
    private static readonly HashSet<string> FileMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "FileId",
        "FileName",
        "WopiAction",
        "FileSizeInBytes",
    };

    private static readonly HashSet<string> ContainerMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "FolderName",
        "WopiEndpoint",
        "UserCanCreateChildFolders",
    };

    private static readonly HashSet<string> EcosystemKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "DateTimeRequestMade",
        "OwnerId",
        "MeldaRixUrl",
        "ZoneId",
        "MeldaRixCorrelationId",
    };

    public static WopiTokenKind Classify(JObject tokenData, bool isPartial)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JProperty property in tokenData.Properties())
        {
            // Names that differ only in case, such as FileId and fileid, count as duplicates and
            // make the token Unknown.
            if (!keys.Add(property.Name))
            {
                return WopiTokenKind.Unknown;
            }
        }

        bool hasFile = keys.Overlaps(FileMarkers);
        bool hasContainer = keys.Overlaps(ContainerMarkers);
        // Mixing file and container markers gives Unknown, so a partial token effectively needs at
        // least one container marker.
        if (hasFile && hasContainer)
        {
            return WopiTokenKind.Unknown;
        }

        if (isPartial)
        {
            return hasContainer && !hasFile ? WopiTokenKind.Partial : WopiTokenKind.Unknown;
        }

        if (hasFile)
        {
            return WopiTokenKind.File;
        }

        if (hasContainer)
        {
            return WopiTokenKind.Container;
        }

        // With no markers, a token is Ecosystem only if it is non-empty and every key is an
        // ecosystem key: {OwnerId, ZoneId} qualifies, but any other key, or {}, gives Unknown.
        return keys.Count > 0 && keys.IsSubsetOf(EcosystemKeys)
            ? WopiTokenKind.Ecosystem
            : WopiTokenKind.Unknown;
    }
}
