using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helpers
{
    public static class LighthouseInformation
    {
        /// <summary>
        /// Gets whether the Lighthouse program is installed: its key under HKEY_LOCAL_MACHINE exists.
        /// </summary>
        public static bool Installed
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lighthouse"))
                {
                    return key != null;
                }
            }
        }
    }
}
