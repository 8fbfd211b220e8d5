using System.Collections.Generic;
using TelneVia.Services;

namespace TelneVia;

/// <summary>
/// Which pages this edition offers, and the page a navigation key actually opens. The Store
/// edition does not contain Smart Route, so its page is not offered there and the Network
/// section opens on the connection tests instead.
/// </summary>
internal static class EditionNav
{
    /// <summary>Pages the Store edition does not offer, each with the page shown in its place.</summary>
    private static readonly Dictionary<string, string> StoreFallback = new()
    {
        ["NavGpn"] = "NavRoute",
    };

    /// <summary>
    /// The page key <paramref name="navName"/> opens in this edition: a page the edition does not
    /// offer becomes its fallback. Anything else is returned as given, so an unknown key stays
    /// unknown to the shell.
    /// </summary>
    internal static string Resolve(string navName) =>
        AppEdition.IsStore && StoreFallback.TryGetValue(navName, out var fallback) ? fallback : navName;

    /// <summary>Whether this edition offers the page behind <paramref name="navName"/>.</summary>
    internal static bool IsOffered(string navName) =>
        !AppEdition.IsStore || !StoreFallback.ContainsKey(navName);
}
