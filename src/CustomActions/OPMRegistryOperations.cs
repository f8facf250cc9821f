using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace InstallerFunctions
{
    /// <summary>
    /// Reads registry values through advapi32 in an explicit 32-bit or 64-bit view, chosen by the
    /// flags below.
    /// </summary>
    class OPMRegistryOperations
    {
        /// <summary>
        /// The view flag is added to KEY_READ. The bits do not overlap, so 0x20019 + 0x0200 =
        /// 0x20219 means read access in the 32-bit view.
        /// </summary>
        int KEY_READ = 0x20019;
        int KEY_WOW64_32KEY = 0x0200;
        int KEY_WOW64_64KEY = 0x0100;

        //Open a handle to a registry key
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
            //__in          HKEY hKey,
            UIntPtr hKey,
            //__in          LPCTSTR lpSubKey,
            string subKey,
            //__reserved    DWORD ulOptions,
            int ulOptions,
            //__in          REGSAM samDesired,
            int samDesired,
            //__out         PHKEY phkResult
            out UIntPtr hkResult
            );

        //Get data from the key
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueEx_DllImport(
            //__in          HKEY hKey,
            UIntPtr hKey,
            //__in_opt      LPCTSTR lpValueName,
            string lpValueName,
            //__reserved    LPDWORD lpReserved,
            int lpReserved,
            //__out_opt     LPDWORD lpType,
            out uint lpType,
            //__out_opt     LPBYTE lpData,
            StringBuilder lpData,
            //__inout_opt   LPDWORD lpcbData
            ref int lpcbData
            );

        private static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private static UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
        private static UIntPtr HKEY_PERFORMANCE_DATA = new UIntPtr(0x80000004u);
        private static UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005u);
        private static UIntPtr HKEY_DYN_DATA = new UIntPtr(0x80000006u);

        UIntPtr hkResult;

        /// <summary>
        /// Return the handle of the named hive. If nothing is
        /// found then return HKEY_LOCAL_MACHINE.
        /// </summary>
        private UIntPtr RetRegHive(string strHive)
        {
            switch (strHive)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;

                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;

                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;

                case "HKEY_USERS":
                    return HKEY_USERS;

                case "HKEY_PERFORMANCE_DATA":
                    return HKEY_PERFORMANCE_DATA;

                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;

                case "HKEY_DYN_DATA":
                    return HKEY_DYN_DATA;

                default:
                    return HKEY_LOCAL_MACHINE;
            }
        }

        public bool RegExist(string strKey, int osBit)
        {
            // get the hive and the remaining key
            string[] strArr = strKey.Split('\\');
            // "HKEY_LOCAL_MACHINE\Software\Microsoft\Office\14.0\Outlook\InstallRoot\" gives hive
            // "HKEY_LOCAL_MACHINE" and subkey "Software\...\InstallRoot\". A key with no backslash
            // makes Remove throw.
            string otherKeys = strKey.Remove(0, strArr[0].Length + 1);
            int arch;
            if (osBit == 32)
            {
                arch = KEY_WOW64_32KEY;
            }
            else
                arch = KEY_WOW64_64KEY;
            if (RegOpenKeyEx(RetRegHive(strArr[0]), otherKeys, 0, KEY_READ + arch, out hkResult) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// Reads the registry and returns whatever value it finds.
        /// </summary>
        /// <param name="strKey">Sub Key</param>
        /// <param name="strData">Value that needs to be found</param>
        public string RegFind(string strKey, string strData, int osBit)
        {
            // get the hive and the remaining key
            string[] strArr = strKey.Split('\\');
            string otherKeys = strKey.Remove(0, strArr[0].Length + 1);
            int arch = (osBit == 32) ? KEY_WOW64_32KEY : KEY_WOW64_64KEY;
            if (RegOpenKeyEx(RetRegHive(strArr[0]), otherKeys, 0, KEY_READ + arch, out hkResult) == 0)
            {
                // The query uses the default ANSI character set, so the 100-character buffer is
                // offered as 100 bytes. Its status code is not read, and a missing value leaves
                // the buffer empty, so "" comes back.
                StringBuilder valueData = new StringBuilder(100);
                int totalSize = valueData.Capacity;
                uint type;
                RegQueryValueEx_DllImport(hkResult, strData, 0, out type, valueData, ref totalSize);
                return valueData.ToString();
            }
            // Null comes back only when the key itself cannot be opened. Callers test the result
            // with IsNullOrEmpty.
            return null;
        }
    }

}
