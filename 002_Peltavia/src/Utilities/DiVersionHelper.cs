/*
 * Reads the OS version string from WMI and falls back to the runtime's own version information
 * when the query fails or gives no non-empty Version.
 */
using System;
using System.Management;

namespace Peltavia.Utilities
{
    /// <summary>
    /// OS バージョンの取得。
    /// </summary>
    public static class DiVersionHelper
    {
        /// <summary>
        /// Win32_OperatingSystem の Version（例: "10.0.19045"）。取得できない場合は Environment.OSVersion。
        /// </summary>
        public static string GetNumericOSVersionViaWMI()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                {
                    // The first result with a non-empty Version is returned; any WMI exception is
                    // swallowed, so the fallback below runs instead.
                    foreach (var os in results)
                    {
                        var version = os["Version"] as string;
                        if (!string.IsNullOrEmpty(version))
                        {
                            return version;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Version.ToString here gives four parts (major.minor.build.revision), unlike the
            // three-part WMI example above, so callers should not rely on the number of parts.
            return Environment.OSVersion.Version.ToString();
        }
    }
}
