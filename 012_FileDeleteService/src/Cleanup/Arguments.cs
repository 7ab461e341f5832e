using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Cleanup
{
    public class Arguments
    {
        // Variables
        private readonly StringDictionary _parameters;

        // Constructor
        public Arguments(string[] args)
        {
            // Look for command line args in the following format:
            // -param1 value1 --param2 -param3=value3
            _parameters = new StringDictionary();
            // Splitting on a leading - or -- and on "=" gives one part for a bare value, two for a
            // switch, and three for switch=value. The limit of 3 keeps any later "=" inside the
            // value.
            var splitter = new Regex(@"^-{1,2}|=",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Removes at most one leading and one trailing quote, independently, so mismatched
            // quotes are also removed.
            var remover = new Regex(@"^['""]?(.*?)['""]?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string parameter = null;
            string[] parts;

            // Valid parameters forms:
            // {-,--}param{ ,=}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 -param3="work" 
            //   --param4=happy -param5 'nice'
            foreach (var txt in args)
            {
                // Look for new parameters (- or --) and a
                // possible enclosed value (=)
                parts = splitter.Split(txt, 3);

                switch (parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // For duplicate keys the first value wins, and later ones are dropped
                        // silently. StringDictionary keys are case-insensitive.
                        if (parameter != null)
                        {
                            if (!_parameters.ContainsKey(parameter))
                            {
                                parts[0] =
                                    remover.Replace(parts[0], "$1");

                                _parameters.Add(parameter, parts[0]);
                            }
                            parameter = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (parameter != null)
                        {
                            if (!_parameters.ContainsKey(parameter)) 
                                _parameters.Add(parameter, "true");
                        }
                        // A pending switch with no value becomes "true" before the new switch
                        // takes its place.
                        parameter = parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (parameter != null)
                        {
                            if (!_parameters.ContainsKey(parameter)) 
                                _parameters.Add(parameter, "true");
                        }

                        parameter = parts[1];

                        // Remove possible enclosing characters (",')
                        if (!_parameters.ContainsKey(parameter))
                        {
                            parts[2] = remover.Replace(parts[2], "$1");
                            _parameters.Add(parameter, parts[2]);
                        }

                        parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (parameter != null)
            {
                if (!_parameters.ContainsKey(parameter))
                    _parameters.Add(parameter, "true");
            }
        }

        /// <summary>
        /// Returns null for a switch that was never given, which Get and GetAny rely on.
        /// </summary>
        public string this[string param] => _parameters[param];

        public string Get(string paramName, string defaultValue)
        {
            if (this[paramName] == null)
            {
                return defaultValue;
            }
            else
            {
                return this[paramName];
            }
        }

        /// <summary>
        /// Returns the value of the first name in choices that is present, so the order of the
        /// arguments sets priority.
        /// </summary>
        public string GetAny(params string[] choices)
        {
            foreach (var param in choices)
            {
                if (_parameters[param] != null)
                {
                    return _parameters[param];
                }
            }

            return null;
        }
    }
}
