using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class HpsaUtils
    {
        /// <summary>
        /// Gets whether the Hpsa program is installed: its key under HKEY_LOCAL_MACHINE exists.
        /// </summary>
        public static bool HpsaInstalled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Hpsa"))
                {
                    return key != null;
                }
            }
        }
    }
}
