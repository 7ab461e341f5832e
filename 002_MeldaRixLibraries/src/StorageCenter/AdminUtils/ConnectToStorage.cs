/*
 * Connects or disconnects a storage share path and reports the outcome as text instead of
 * throwing: any exception becomes its message. On Windows, connecting passes a disk-type
 * NetResource naming only the remote path to WNetAddConnection2 in mpr.dll. A nonzero return code
 * becomes the system's text for that code through Win32Exception. On other platforms, connecting
 * only checks that the path exists as a directory, and disconnecting does nothing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace MeldaRix.Libraries.StorageCenter.AdminUtils
{
    /// <summary>
    /// Opens and closes the session to the zone's storage share. On a Windows host this is the SMB
    /// connection (WNetAddConnection2); elsewhere the share is a mounted path, and connecting checks that
    /// it is reachable. Returns an error text, or an empty string on success.
    /// </summary>
    public static class ConnectToStorage
    {
        /// <summary>
        /// The Windows networking value for a disk resource.
        /// </summary>
        private const int ResourceTypeDisk = 1;

        /// <summary>
        /// Field order and Unicode strings must match the native NETRESOURCE layout, or marshaling
        /// sends the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type = ResourceTypeDisk;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        public static string connectToShare(string sharePath, string userName, string password)
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Directory.Exists(sharePath) ? string.Empty : "Storage location " + sharePath + " is not reachable";
                }
                // Flags 0 asks for no remembered connection; with no local name, no drive letter
                // is mapped.
                var result = WNetAddConnection2(new NetResource { RemoteName = sharePath }, password, userName, 0);
                return result == 0 ? string.Empty : new Win32Exception(result).Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string disconnectFromShare(string sharePath)
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // A mounted path has no session to close.
                    return string.Empty;
                }
                // force true closes the connection even if files are still open on it.
                var result = WNetCancelConnection2(sharePath, 0, true);
                return result == 0 ? string.Empty : new Win32Exception(result).Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
