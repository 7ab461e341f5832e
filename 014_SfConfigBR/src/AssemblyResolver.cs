/*
 * Answers the runtime's assembly-resolve requests for names in a fixed set by loading the DLL of
 * that name from the folder holding the executing assembly. An unlisted name, a missing folder or
 * file, or any exception returns null, so normal resolution failure takes over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Configuration.Assemblies;

namespace SfConfigBR
{
    internal static class AssemblyResolver
    {
        private static readonly HashSet<String> AssemblyNamesToResolve = new HashSet<String>()
            {
                "Newtonsoft.Json",
            };

        internal static Assembly GetResolvedAssembly(System.Object sender, ResolveEventArgs args)
        {
            try
            {
                // Only resolve Newtonsoft.Json
                var requestedName = new AssemblyName(args.Name).Name;
                // Only the simple name is compared, ignoring case, so every requested version
                // resolves to the same local file.
                if (AssemblyNamesToResolve.Contains(requestedName, StringComparer.OrdinalIgnoreCase))
                {
                    var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (dir != null && Directory.Exists(dir))
                    {
                        var candidate = Path.Combine(dir, requestedName + ".dll");
                        if (File.Exists(candidate))
                        {
                            return Assembly.LoadFile(candidate);
                        }
                    }
                }
            }
            catch
            {
                // swallow; returning null defers to default resolution
            }
            return null;
        }
    }
}
