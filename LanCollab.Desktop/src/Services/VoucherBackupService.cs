/*
 * Writes voucher items to a JSON file wrapped with identifying metadata, and reads such files
 * back. Parse accepts either that wrapper, recognised by Format, or a bare JSON array, and drops
 * null items and items without an Id. Failures come back as false or null with a message in error
 * rather than as exceptions.
 */
using System.IO;
using System.Text.Json;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 审核单备份：将所有 VoucherItem 导出为 JSON，或从 JSON 文件解析并返回。
/// </summary>
public static class VoucherBackupService
{
    /// <summary>
    /// Shared by Export and Parse; with no naming policy, properties are written under their C#
    /// names and matched case-sensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>备份文件包装类，包含元数据和审核单列表。</summary>
    public sealed class BackupFile
    {
        public string App { get; set; } = "NORVALOR";
        public string Format { get; set; } = "vouchers-export";
        public int Version { get; set; } = 1;
        /// <summary>
        /// Set by Export to the number of items written; Parse does not check it.
        /// </summary>
        public int Count { get; set; }
        public string ExportedAt { get; set; } = "";
        public List<VoucherItem> Items { get; set; } = new();
    }

    /// <summary>将审核单导出到指定 JSON 文件。失败返回 false 并经 error 输出原因。</summary>
    public static bool Export(IEnumerable<VoucherItem> items, string filePath, out string error)
    {
        error = "";
        try
        {
            // Null items are left out, so Count matches the written list.
            var list = items.Where(v => v != null).ToList();
            var file = new BackupFile
            {
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Count = list.Count,
                Items = list
            };
            var json = JsonSerializer.Serialize(file, JsonOptions);
            // UTF-8 without a byte-order mark.
            File.WriteAllText(filePath, json, new System.Text.UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>从 JSON 文件解析审核单列表。兼容两种格式：
    /// 1) 备份包装对象（<c>{ Format: "vouchers-export", Items: [...] }</c>）
    /// 2) 裸 JSON 数组（<c>[...]</c>）。</summary>
    public static List<VoucherItem>? Parse(string filePath, out string error)
    {
        error = "";
        string json;
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (Exception ex)
        {
            error = "无法读取文件：" + ex.Message;
            return null;
        }

        List<VoucherItem>? list = null;
        try
        {
            var file = JsonSerializer.Deserialize<BackupFile>(json, JsonOptions);
            // A wrapper with any other Format leaves list null and moves on to the array attempt;
            // a top-level array makes this deserialize throw instead.
            if (file is { Format: "vouchers-export", Items: not null })
                list = file.Items.Where(v => v != null && !string.IsNullOrEmpty(v.Id)).ToList();
        }
        catch (JsonException) { /* 不是备份格式，继续尝试数组格式 */ }

        // A valid file whose items all lack an Id gives an empty list, not null.
        if (list == null)
        {
            try
            {
                var arr = JsonSerializer.Deserialize<List<VoucherItem>>(json, JsonOptions);
                if (arr != null)
                    list = arr.Where(v => v != null && !string.IsNullOrEmpty(v.Id)).ToList();
            }
            catch (JsonException) { /* 格式不匹配 */ }
        }

        if (list == null)
        {
            error = "文件内容不是有效的 NORVALOR 审核单导出数据。";
            return null;
        }

        return list;
    }
}
