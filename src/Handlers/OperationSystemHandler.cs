/*
 * Returns a readable Windows name from WMI and falls back to Environment.OSVersion when the query
 * throws, returns nothing, or gives a null Caption.
 */
using System;
using System.Linq;
using System.Management;

namespace SelfUI.Handlers
{
    public static class OperationSystemHandler
    {
        // WMI'daki işletim sistemi adı (Caption); WMI yoksa OSVersion.
        public static string GetOperatingSystem()
        {
            try
            {
                // FirstOrDefault takes the first Win32_OperatingSystem instance; a null Caption
                // falls through to the ?? fallback.
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                    return searcher.Get().Cast<ManagementObject>().Select(o => o["Caption"]?.ToString()).FirstOrDefault() ?? Environment.OSVersion.ToString();
            }
            catch (Exception ex)
            {
                LogHandler.Log("GetOperatingSystem: " + ex.Message);
                return Environment.OSVersion.ToString();
            }
        }
    }
}
