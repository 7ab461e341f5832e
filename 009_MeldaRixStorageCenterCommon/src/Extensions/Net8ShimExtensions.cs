using System;

namespace MeldaRix.StorageCenter.Common.Extensions;

/// <summary>
/// Contains extension methods that provide .NET 8 style APIs for the .NET Framework 4.8 build.
/// </summary>
public static class Net8ShimExtensions
{
    /// <summary>
    /// Argument order is reversed: a.IsAssignableTo(b) asks b.IsAssignableFrom(a).
    /// </summary>
    public static bool IsAssignableTo(this Type type, Type destType) => destType.IsAssignableFrom(type);

    /// <summary>
    /// An empty value is found at index 0, so this returns true.
    /// </summary>
    public static bool Contains(this string str, string value, StringComparison comparisonType) =>
        str.IndexOf(value, comparisonType) >= 0;

    public static string[] Split(this string str, string separator, StringSplitOptions options = StringSplitOptions.None) =>
        str.Split([separator], options);
}
