/*
 * Detects once, on first use, whether the process runs on a Unix-like OS, under Mono, or on an EC2
 * host, and caches the answers in static flags. Every public property calls DoRuntimeChecks before
 * reading its flag, so callers never need to initialize anything. FixBackslash uses IsUnix to
 * choose the path separator. SelectSingleNode returns the first XPath match, or null when nothing
 * matches.
 */
using System;
using System.IO;
using System.Xml.XPath;

namespace MeldaRix.Libraries
{
    public class Compatibility
    {
        static bool monoChecked = false;
        static bool _isMono = false;
        static bool _isUnix = false;
        static bool _isEC2 = false;
        static object myLock = new object();


        /// <summary>
        /// The private constructor means the class cannot be instantiated; it only holds static
        /// members.
        /// </summary>
        private Compatibility() { }


        public static XPathNavigator SelectSingleNode(XPathNavigator doc, string expression)
        {
            // An invalid expression throws from Select. An expression that matches nothing falls
            // through to the null return below.
            XPathNodeIterator iter = doc.Select(expression);

            if (iter.MoveNext())
            {
                return iter.Current;
            }

            return default(XPathNavigator);
        }

        static void DoRuntimeChecks()
        {
            if (!monoChecked)
            {
                // The flag is tested outside the lock, so two first callers may both run this
                // body, one after the other. The body only recomputes the same values.
                lock (myLock)
                {
                    // Type.GetType returns null when the type does not exist, so a non-null result
                    // marks the Mono runtime.
                    Type monoRuntimeType = Type.GetType("Mono.Runtime");
                    PlatformID pid = Environment.OSVersion.Platform;
                    _isUnix = ((pid == PlatformID.Unix) || (pid == PlatformID.MacOSX));
                    _isMono = (monoRuntimeType != null);
                    // Any Unix or MacOSX host counts as EC2 here. On other platforms, the two file
                    // probes in IsEC2Windows decide.
                    _isEC2 = _isUnix || IsEC2Windows();
                    monoChecked = true;
                }
            }
        }


        public static string FixBackslash(string s)
        {
            // The conversion happens only on Unix: "a\b\c" becomes "a/b/c". Elsewhere the string
            // comes back unchanged.
            if (IsUnix)
            {
                return s.Replace('\\', '/');
            }

            return s;
        }


        static bool IsEC2Windows()
        {
            if (_isUnix)
            {
                return false;
            }

            if (File.Exists(@"c:\program files\amazon\ec2configsetup\ec2config.exe"))
            {
                return true;
            }

            if (File.Exists(@"c:\program files\amazon\ec2configservice\ec2config.exe"))
            {
                return true;
            }

            return false;
        }


        public static bool IsUnix
        {
            get
            {
                DoRuntimeChecks();
                return _isUnix;
            }
        }


        public static bool IsMono
        {
            get
            {
                DoRuntimeChecks();
                return _isMono;
            }
        }


        public static bool IsWindows
        {
            get
            {
                DoRuntimeChecks();
                // Every platform other than Unix and MacOSX reports as Windows, not only Win32.
                return !_isUnix;
            }
        }


        public static bool IsEC2
        {
            get
            {
                DoRuntimeChecks();
                return _isEC2;
            }
        }

    }
}
