/*
 * Answers platform questions (Unix, Mono, Windows, EC2) from checks that run once and are cached
 * in static fields. It also holds two small helpers: a first-match XPath lookup and a
 * path-separator converter that depends on the Unix check. Every public property calls
 * DoRuntimeChecks before it reads its field.
 */
using System;
using System.IO;
using System.Xml.XPath;

namespace MeldaRix.Libraries
{
	public class Compatibility
	{
		private Compatibility()
		{
		}
		


		/// <summary>
		/// Returns the first node the expression selects, or null when nothing matches.
		/// </summary>
		public static XPathNavigator SelectSingleNode(XPathNavigator doc, string expression)
		{
				XPathNodeIterator matches = doc.Select(expression);
				if (matches.MoveNext())
					return matches.Current;
				else
					return null;
		}

		private static bool monoChecked = false;
		private static bool _isMono;
		private static bool _isUnix;
		private static bool _isEC2;
		
		private static void DoRuntimeChecks()
		{
			// The fields are set before monoChecked becomes true, so later calls skip the lock and
			// reuse the cached values.
			if (!monoChecked) 
			{
				lock (myLock) 
				{
				
					Type monoType = Type.GetType("Mono.Runtime");
                    int platform = (int)Environment.OSVersion.Platform;
                    _isUnix = (platform == 4) || (platform == 128);
                   
					_isMono = (monoType != null);
					// Any Unix host counts as EC2; on Windows the answer depends on the agent file
					// probe.
					_isEC2 = (_isUnix || IsEC2Windows());
					monoChecked = true;
			}
			}
		}
		public static string FixBackslash(string s)
		{
			if (IsUnix)
				return s.Replace('\\', '/');
			else
				return s;
		}

        private static object myLock = new object();

		private static bool IsEC2Windows()
		{
			if (_isUnix)
				return false;
			//on a linux box, setting to false. for now
			
			if (File.Exists(@"c:\program files\amazon\ec2configsetup\ec2config.exe"))
				return true;

			if (File.Exists(@"c:\program files\amazon\ec2configservice\ec2config.exe"))
				return true;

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

		public static bool IsWindows {
			get
			{
				DoRuntimeChecks();
				return !_isUnix;

				}
		}
		
		public static bool IsEC2
		{
			get {
				DoRuntimeChecks();
				return _isEC2;
			}
		}
	}
}
