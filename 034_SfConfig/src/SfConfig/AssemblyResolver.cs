/*
 * Supplies an AssemblyResolve handler that, only for simple names in its set, loads the matching
 * .dll from the folder of the executing assembly. For any other name, a missing folder or file, or
 * any exception, it returns null so the runtime keeps its normal failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SfConfig
{
    internal static class AssemblyResolver
    {
        private static readonly HashSet<string> AssemblyNamesToResolve = new HashSet<string> { "Newtonsoft.Json" };

        internal static Assembly GetResolvedAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a full display name such as 'Newtonsoft.Json, Version=...,
                // Culture=neutral'. AssemblyName cuts it to 'Newtonsoft.Json', so the lookup
                // ignores version and key and the file name becomes Newtonsoft.Json.dll.
                string simpleName = new AssemblyName(args.Name).Name;

                if (AssemblyNamesToResolve.Contains(simpleName, StringComparer.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (dir != null && Directory.Exists(dir))
                    {
                        string candidate = Path.Combine(dir, simpleName + ".dll");
                        if (File.Exists(candidate))
                        {
                            return Assembly.LoadFile(candidate);
                        }
                    }
                }
            }
            catch
            {
                // Never throw from resolver
            }

            return null;
        }
    }
}
