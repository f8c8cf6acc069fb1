/*
 * Connects and disconnects remote disk shares by calling the Windows network API in mpr.dll
 * through P/Invoke. Connecting fills a NETRESOURCE with the share and an optional local device
 * name. Both calls turn a nonzero result into a Win32Exception that carries the error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Evvovik.NGServerController {
    /// <summary>
    /// "net use" of a remote share through the Windows network API (mpr).
    /// </summary>
    public static class NetUtil {
        /// <summary>
        /// Sequential layout with Unicode strings matches the wide-character structure the W entry
        /// points expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        private const int RESOURCETYPE_DISK = 1;

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Connects the share (\\host\share) under the given local name (null: none) and account;
        /// throws Win32Exception on failure.
        /// </summary>
        public static void NetUseConnect(string remoteUnc, string localName, string user, string password) {
            // The unset fields stay zero and the unset strings stay null, as the native call
            // allows.
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpLocalName = localName;
            resource.lpRemoteName = remoteUnc;
            // The native order is password before user name. Flags 0 asks for no persistent
            // connection entry.
            int result = WNetAddConnection2(ref resource, password, user, 0);
            if (result != 0)
                throw new Win32Exception(result);
        }

        public static void NetUseDisconnect(string remoteUnc) {
            // Force true drops the connection even when files on it are still open.
            int result = WNetCancelConnection2(remoteUnc, 0, true);
            if (result != 0)
                throw new Win32Exception(result);
        }
    }
}
