using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.Common.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Whitespace-only strings count as having no value.
    /// </summary>
    public static bool HasValue([NotNullWhen(true)] this string str)
    {
        return !string.IsNullOrWhiteSpace(str);
    }

    public static bool HasNoValue([NotNullWhen(false)] this string str)
    {
        return string.IsNullOrWhiteSpace(str);
    }

    /// <summary>
    /// Checks whether the string is a valid host name or IP address.
    ///
    /// Not really ... if "complete authority" is to be met. However this is enough for the Storage Center.
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static bool IsValidHost([NotNullWhen(true)] this string str) 
        => Uri.CheckHostName(str) != UriHostNameType.Unknown;

    /// <summary>
    /// Entries that are not integers are dropped silently and duplicates are kept, so "1, x,1"
    /// gives [1, 1]. Null or blank input gives an empty array.
    /// </summary>
    public static int[] ParseCSVStringInt(this string str)
    {
        if (!str.HasValue())
        {
            return [];
        }

        var values = new List<int>();
        foreach (var segment in str.Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(segment, out var result))
            {
                values.Add(result);
            }
        }

        return values.ToArray();
    }

    /// <summary>
    /// true if value can be parsed (case-insensitively) as a value of the enumeration type T; otherwise, false.
    /// </summary>
    public static bool IsEnum<T>(this string value)
    {
        if (null == value) return false;
        try
        {
            // Numeric strings such as "42" also succeed, even when no member has that value. A
            // non-enum T ends in the catch and returns false.
            Enum.Parse(typeof(T), value, true);
            return true;
        }
        catch { return false; }
    }
}
