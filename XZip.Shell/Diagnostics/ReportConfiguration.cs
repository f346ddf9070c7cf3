/*
 * Looks up the report product key on every read. A non-blank environment variable wins; otherwise
 * a string value under a local-machine registry key is used. Either value is trimmed, and the
 * result is null when neither is set.
 */
using Microsoft.Win32;

namespace XZip.Shell.Diagnostics;

/// <summary>보고서 제품 키 조회. 공개 저장소에 포함하지 않는 키는 관리자가 PC별로 설정한다.</summary>
internal static class ReportConfiguration
{
    internal static string? ProductKey
    {
        get
        {
            var environmentKey = Environment.GetEnvironmentVariable("ZALNOREL_REPORT_PRODUCT_KEY");
            if (!string.IsNullOrWhiteSpace(environmentKey))
            {
                return environmentKey.Trim();
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"Software\ZalnoRel\XZip");
            // A missing key or a non-string value such as a DWORD yields null.
            return key?.GetValue("ReportProductKey") is string registryKey && !string.IsNullOrWhiteSpace(registryKey)
                ? registryKey.Trim()
                : null;
        }
    }
}
