/*
 * Encrypts a WireGuard configuration the way the WireGuard tunnel service reads a .conf.dpapi file:
 * CryptProtectData with machine scope and the tunnel name as the data description (the service
 * checks it). ProtectedData cannot set the description, hence the direct call. Windows only.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PelmeVia.Remote
{
    internal static class WireGuardDpapi
    {
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
        private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[] ProtectForMachine(byte[] config, string tunnelName)
        {
            if (config == null) throw new ArgumentNullException("config");
            GCHandle pinned = GCHandle.Alloc(config, GCHandleType.Pinned);
            var output = new DATA_BLOB();
            try
            {
                var input = new DATA_BLOB { cbData = config.Length, pbData = pinned.AddrOfPinnedObject() };
                if (!CryptProtectData(ref input, tunnelName, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE, out output))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                pinned.Free();
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }
    }
}
