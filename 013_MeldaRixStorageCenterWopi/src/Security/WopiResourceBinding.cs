using System;
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Security;

internal static class WopiResourceBinding
{
    /// <summary>
    /// Checks that a stream URL's <c>{id}</c> route segment matches the partial's stream id.
    /// </summary>
    /// <param name="routeId">
    /// The already-decoded <c>{id}</c> route segment (ordinal compared).
    /// </param>
    /// <param name="streamId">The partial's stream id.</param>
    public static PartialBindingResult CheckPartial(string? routeId, string? streamId)
    {
        // Whitespace-only ids count as missing, so two blank ids never match.
        if (string.IsNullOrWhiteSpace(routeId) || string.IsNullOrWhiteSpace(streamId))
        {
            return PartialBindingResult.BindingMissing;
        }

        return string.Equals(routeId, streamId, StringComparison.Ordinal)
            ? PartialBindingResult.Match
            : PartialBindingResult.BindingMismatch;
    }

    /// <summary>
    /// Checks that a file route's <c>{id}</c> matches the file's <c>FileId</c>,
    /// or its <c>ItemId</c> when <c>FileId</c> and <c>StreamId</c> agree.
    /// A route id that only matches <c>ItemId</c> or <c>StreamId</c> yields
    /// <see cref="FileBindingResult.BindingAlternateId"/>.
    /// </summary>
    /// <param name="routeId">
    /// The already-decoded <c>{id}</c> route segment (ordinal compared).
    /// </param>
    /// <param name="fileInfo">
    /// The file's typed surface carrying <c>FileId</c>,
    /// <c>ItemId</c>, and <c>StreamId</c>.
    /// </param>
    public static FileBindingResult CheckFile(string? routeId, BaseFileInfo fileInfo)
    {
        // Only FileId is required. ItemId and StreamId may be null and then never equal routeId,
        // which is non-blank here.
        if (string.IsNullOrWhiteSpace(routeId) || string.IsNullOrWhiteSpace(fileInfo.FileId))
        {
            return FileBindingResult.BindingMissing;
        }

        if (string.Equals(routeId, fileInfo.FileId, StringComparison.Ordinal))
        {
            return FileBindingResult.Match;
        }

        // ItemId counts as a full match only when FileId equals StreamId. For example, with FileId
        // and StreamId both "a" and ItemId "b", route "b" gives Match; with StreamId "c" it gives
        // BindingAlternateId.
        if (string.Equals(routeId, fileInfo.ItemId, StringComparison.Ordinal)
            && string.Equals(fileInfo.FileId, fileInfo.StreamId, StringComparison.Ordinal))
        {
            return FileBindingResult.Match;
        }

        if (!string.Equals(routeId, fileInfo.ItemId, StringComparison.Ordinal)
            && !string.Equals(routeId, fileInfo.StreamId, StringComparison.Ordinal))
        {
            // No id of the file equals the route id.
            return FileBindingResult.Binding;
        }

        // Here routeId equals ItemId or StreamId but not FileId.
        return FileBindingResult.BindingAlternateId;
    }
}

/// <summary>
/// Outcome of <see cref="WopiResourceBinding.CheckPartial"/>.
/// </summary>
public enum PartialBindingResult
{
    /// <summary>
    /// Partial-token route match.
    /// </summary>
    Match,

    /// <summary>
    /// Partial-token route did not match.
    /// </summary>
    BindingMismatch,

    /// <summary>
    /// Missing partial-token binding input.
    /// </summary>
    BindingMissing,
}

/// <summary>
/// Outcome of <see cref="WopiResourceBinding.CheckFile"/>.
/// </summary>
public enum FileBindingResult
{
    /// <summary>
    /// File-token route match.
    /// </summary>
    Match,

    /// <summary>
    /// No canonical or alternate file-token route match.
    /// </summary>
    Binding,

    /// <summary>
    /// Missing file-token binding input.
    /// </summary>
    BindingMissing,

    /// <summary>
    /// No canonical match, but the route id matches an alternate id of the file.
    /// </summary>
    BindingAlternateId,
}
