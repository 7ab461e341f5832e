/*
 * Turns one parameter string into separate arguments in a single left-to-right pass. It tracks
 * whether the scan is inside quotes and whether the current argument has started.
 */
using System.Text;

namespace MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

/// <summary>
/// Splits a configured parameter string into arguments like a command line: whitespace separates,
/// double quotes group (a doubled or backslash-escaped quote inside is a literal quote).
/// </summary>
public static class CommandLineArgumentSplitter
{
    public static IReadOnlyList<string> Split(string commandLine)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(commandLine))
            return result;

        var current = new StringBuilder();
        var inQuotes = false;
        // hasToken lets an empty quoted pair "" yield an empty argument, which an empty buffer
        // alone could not show.
        var hasToken = false;

        for (var i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];

            // \" is a literal quote both inside and outside quotes; a backslash before anything
            // else is kept, so C:\dir stays intact.
            if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
            {
                current.Append('"');
                hasToken = true;
                i++;
            }
            else if (c == '"')
            {
                // Inside quotes, a doubled quote is one literal quote: "a ""b""" gives a "b".
                if (inQuotes && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }

                hasToken = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                // Whitespace outside quotes ends an argument once; repeated spaces add nothing, so
                // "a  b" gives a and b.
                if (hasToken)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
            }
            else
            {
                current.Append(c);
                hasToken = true;
            }
        }

        // An unclosed quote raises no error: "a b with no closing quote becomes the single
        // argument a b.
        if (hasToken)
            result.Add(current.ToString());

        return result;
    }
}
