/*
 * Reports whether the customDns app setting equals "true", ignoring case. It also keeps two
 * temp-folder marker files that record when hysteria last stopped and whether that stop was clean.
 * Times are written in the round-trip "o" format with the invariant culture, so they parse back
 * exactly. Clearing deletes both files, and a missing file is not an error.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace Shadowsocks.Util
{
    public static class DnsHelper
    {
        private static readonly string LastStopPath = Path.Combine(Path.GetTempPath(), "pridenor_hy2_last_stop.txt");
        private static readonly string CleanStopPath = Path.Combine(Path.GetTempPath(), "pridenor_hy2_clean_stop.txt");

        public static bool IsCustomDnsActive()
        {
            return string.Equals(ConfigurationManager.AppSettings["customDns"], "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void ClearHysteria2StopMarkers()
        {
            File.Delete(LastStopPath);
            File.Delete(CleanStopPath);
        }

        public static void SetHysteria2LastStopUtc(DateTime utc)
        {
            File.WriteAllText(LastStopPath, utc.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void SetHysteria2CleanStop()
        {
            File.WriteAllText(CleanStopPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
