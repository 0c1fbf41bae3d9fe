/*
 * Stores license timestamps as UTC round-trip ("o") strings and reads them back. HoursSinceUtc
 * turns a stored stamp into elapsed hours and treats an unusable or future stamp as infinitely
 * old. SiteCenter turns a given or configured site address into a base that has a scheme and no
 * trailing slash.
 */
using System;
using System.Globalization;

namespace NORVALOR.Shared
{
    /// <summary>
    /// 授权时间工具：统一以 UTC ISO-8601（"o"）字符串保存 LastVerifyUtc / BoundAt。
    /// </summary>
    public static class LicenseClock
    {
        public static string NowUtc() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        public static bool TryParseUtc(string? s, out DateTime utc)
        {
            // AssumeUniversal reads a stamp that has no offset as UTC, and AdjustToUniversal
            // converts a stamp that has one, so a +08:00 stamp is shifted back eight hours.
            var ok = DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
            if (ok) utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return ok;
        }

        /// <summary>距该时间已过去的小时数；空、无法解析或晚于现在（时钟回拨）时返回 +∞（视为已过期）。</summary>
        public static double HoursSinceUtc(string? s)
            => TryParseUtc(s, out var utc) && utc <= DateTime.UtcNow ? (DateTime.UtcNow - utc).TotalHours : double.PositiveInfinity;
    }

    /// <summary>
    /// 官网（授权中心）基址。未配置时为空：授权请求一律视为官网不可达。
    /// </summary>
    public static class SiteCenter
    {
        /// <summary>默认官网基址（由安装配置给出；本仓库不内置）。</summary>
        public static string BaseUrl { get; set; } = "";

        public static string NormalizeBase(string? url)
        {
            var s = string.IsNullOrWhiteSpace(url) ? BaseUrl : url.Trim();
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "https://" + s;
            return s.TrimEnd('/');
        }
    }
}
