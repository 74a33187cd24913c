// Stand-in for the host framework's registry access: hands on to Microsoft.Win32.RegistryKey, which
// is the Windows registry on Windows and Mono's own file-based registry elsewhere.
using System.Linq;
using Microsoft.Win32;

namespace BelreNia.DMCore.SystemInformation
{
    public static class RegistryEx
    {
        public static class HKLM
        {
            public static readonly RegistryBit X86 = new RegistryBit(RegistryHive.LocalMachine, RegistryView.Registry32);
            public static readonly RegistryBit X64 = new RegistryBit(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        public static class HCUR
        {
            public static readonly RegistryBit X86 = new RegistryBit(RegistryHive.CurrentUser, RegistryView.Registry32);
        }
    }

    public class RegistryBit
    {
        private readonly RegistryHive hive;
        private readonly RegistryView view;

        public RegistryBit(RegistryHive hive, RegistryView view)
        {
            this.hive = hive;
            this.view = view;
        }

        /// <summary>
        /// The subkey names of the key, or null when the key is missing.
        /// </summary>
        public string[] GetStr(string keyName, bool subKeyNames)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(keyName))
            {
                return key?.GetSubKeyNames();
            }
        }

        /// <summary>
        /// The values in the order asked, each as a string and null where the key lacks it, or null
        /// when the key is missing.
        /// </summary>
        public string[] GetStr(string keyName, string[] valueNames)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(keyName))
            {
                return key == null ? null : valueNames.Select(name => key.GetValue(name)?.ToString()).ToArray();
            }
        }

        public override string ToString()
        {
            return hive + " " + view;
        }
    }
}
