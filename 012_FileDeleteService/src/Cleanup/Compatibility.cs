using System;

namespace Cleanup
{
    /// <summary>
    ///     Provides helper functions that can be used to make code work across the .NET
    ///     Framework and Mono.
    /// </summary>
    public class Compatibility
    {
        private static readonly object MyLock = new object();
        private static bool _monoChecked;
        private static bool _isMono;
        private static bool _isUnix;

        private Compatibility()
        {
        }

        private static void DoRuntimeChecks()
        {
            // The flag is checked outside the lock and not rechecked inside, so two threads may
            // both run the checks. They compute the same values, so the result does not change.
            if (!_monoChecked)
            {
                lock (MyLock)
                {
                    var monoRuntimeType = Type.GetType("Mono.Runtime");
                    var p = (int)Environment.OSVersion.Platform;
                    // PlatformID values 4 and 128 both count as Unix. On .NET Framework, MacOSX
                    // (6) is not in that set.
                    _isUnix = (p == 4) || (p == 128);
                    _isMono = monoRuntimeType != null;
                    _monoChecked = true;
                }
            }
        }

        /// <summary>
        ///     If on a Unix/Linux OS, returns the same string with all '\' backslashes replaced with
        ///     '/' frontslashes. Useful for file names. On a Windows system, it will simply return
        ///     the current string unchanged.
        /// </summary>
        /// <param name="s">The string that you want to remove the backslash from.</param>
        /// <returns>The new string, with backslash removed.</returns>
        public static string FixBackslash(string s)
        {
            if (IsUnix)
            {
                // Backslashes are swapped only on Unix, so Windows paths pass through untouched.
                return s.Replace('\\', '/');
            }
            return s;
        }

        /// <summary>
        ///     Determines whether the program is being run on a UNIX or Linux kernel.
        /// </summary>
        /// <value>
        ///     <c>true</c> if running on a UNIX or Linux kernel, <c>false</c> if running on a
        ///     Windows kernel.
        /// </value>
        public static bool IsUnix
        {
            get
            {
                DoRuntimeChecks();
                return _isUnix;
            }
        }

        /// <summary>
        ///     Determines whether the program is being run on the .NET Framework or Mono.
        /// </summary>
        /// <value>
        ///     <c>true</c> if /'Mono Runtime/' is being used, <c>false</c> if .NET Framework is
        ///     being used.
        /// </value>
        public static bool IsMono
        {
            get
            {
                DoRuntimeChecks();
                return _isMono;
            }
        }

        /// <summary>
        ///     Determines whether the program is being run on a Windows kernel.
        /// </summary>
        /// <value>
        ///     <c>true</c> if running on a Windows kernel, <c>false</c> if running on a UNIX or
        ///     Linux kernel.
        /// </value>
        public static bool IsWindows
        {
            get
            {
                DoRuntimeChecks();
                return !_isUnix;
            }
        }
    }
}
