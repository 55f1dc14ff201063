/*
 * Reads HKEY_LOCAL_MACHINE through advapi32 P/Invoke, which lets the caller name the 64-bit or
 * 32-bit registry view explicitly. FindKey tests whether a key exists in either view, and
 * GetKeyValue reads a value from the 64-bit view. Each method closes the handle it opened in a
 * finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MobileSmartsShop15.InstallWizard
{
    public class RegistryAccessEx
    {
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        // KEY_QUERY_VALUE | KEY_WOW64_64KEY
        private const int QUERY_VALUE_64 = 0x0101;
        // KEY_READ | KEY_WOW64_64KEY
        private const int READ_64 = 0x20119;
        // KEY_READ | KEY_WOW64_32KEY
        private const int READ_32 = 0x20219;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        public static extern int RegOpenKeyEx_DllImport(UIntPtr hKey, string subKey, uint options, int sam, out IntPtr phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        private static extern int RegQueryValueEx_DllImport(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        public static extern int RegCloseKey_DllImport(IntPtr hKey);

        /// <summary>
        /// Queries twice. The first call, with size 0, only learns the needed byte count; the
        /// capacity is raised to that count when it is larger, and the second call reads the data.
        /// Capacity counts chars, which are two bytes each, so the buffer ends up at least as large
        /// as required.
        /// </summary>
        public string GetKeyValue(string strSubKey, string strKey)
        {
            IntPtr key;
            uint type;
            uint size = 0;
            var buffer = new StringBuilder(1024);

            RegOpenKeyEx_DllImport(HKEY_LOCAL_MACHINE, strSubKey, 0, QUERY_VALUE_64, out key);
            try
            {
                RegQueryValueEx_DllImport(key, strKey, 0, out type, buffer, ref size);
                if (size > buffer.Capacity)
                    buffer.Capacity = (int)size;
                RegQueryValueEx_DllImport(key, strKey, 0, out type, buffer, ref size);
                return buffer.ToString();
            }
            finally
            {
                if (key != IntPtr.Zero)
                    RegCloseKey_DllImport(key);
            }
        }

        /// <summary>
        /// A return of 0 means the open succeeded. The 64-bit view is tried first, then the 32-bit
        /// view, and finally closes whichever handle a successful open produced.
        /// </summary>
        public bool FindKey(string strKey)
        {
            IntPtr key = IntPtr.Zero;
            try
            {
                if (RegOpenKeyEx_DllImport(HKEY_LOCAL_MACHINE, strKey, 0, READ_64, out key) == 0)
                    return true;

                if (RegOpenKeyEx_DllImport(HKEY_LOCAL_MACHINE, strKey, 0, READ_32, out key) == 0)
                    return true;

                return false;
            }
            finally
            {
                if (key != IntPtr.Zero)
                    RegCloseKey_DllImport(key);
            }
        }
    }
}
