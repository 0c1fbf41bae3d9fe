/*
 * Keeps a folder-per-voucher copy of approval records under a user-set store path, and merges that
 * store back into the in-app voucher list. Saving writes the voucher's folder with a data.json and
 * a files subfolder holding copies of its attachments. The saved attachment fields are rewritten
 * to point at those copies. Loading reads each subfolder's data.json. The sync step compares those
 * records with AppDataService's vouchers, updating or inserting them and saving only when
 * something changed. The store path is re-read on each use, so clearing it makes every operation a
 * quiet no-op.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 审批凭证本地存储管理。
/// 每条审批独立一个子文件夹，包含 data.json 和一份文件副本。
/// 未配置时静默返回空，对用户透明。
/// </summary>
public class ApprovalStoreService
{
    /// <summary>
    /// The one shared instance; with the private constructor below, all callers go through it.
    /// </summary>
    public static ApprovalStoreService Instance { get; } = new();

    /// <summary>
    /// Indented output keeps data.json readable by hand; the same options are reused when reading
    /// it back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private ApprovalStoreService() { }

    // 存储路径实时读（用户在设置页改保存后无需重启）
    private static string StorePath => SettingsService.Instance.ApprovalStorePath;

    /// <summary>
    /// A null, empty or whitespace path counts as unconfigured, which makes SaveVoucher return
    /// false and LoadAll return null.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(StorePath);

    // ============================================================
    //  外存 CRUD
    // ============================================================

    /// <summary>保存/更新一条审批到外存：元数据 + 附件文件副本</summary>
    public bool SaveVoucher(VoucherItem voucher)
    {
        // A voucher without an Id is refused because the Id names its folder.
        if (!IsConfigured || voucher == null || string.IsNullOrEmpty(voucher.Id)) return false;
        try
        {
            // Characters not allowed in file names become underscores, so an Id like "A/B" is
            // stored in folder "A_B".
            var itemDir = Path.Combine(StorePath, Sanitize(voucher.Id));
            Directory.CreateDirectory(itemDir);

            // 把附件文件复制到这条专属目录里（文件名去重加后缀）
            var destFiles = Path.Combine(itemDir, "files");
            Directory.CreateDirectory(destFiles);
            var copiedAtt = new List<string>();
            var copiedOther = new List<string>();
            // Attachment fields hold semicolon-separated paths. Existing files are copied in, a
            // path that no longer exists is kept as written, and a file whose copy fails is
            // dropped from the saved list.
            foreach (var att in SplitPaths(voucher.Attachment))
            {
                if (string.IsNullOrWhiteSpace(att)) continue;
                if (File.Exists(att))
                {
                    var copied = CopyFileUnique(att, destFiles);
                    if (copied != null) copiedAtt.Add(copied);
                }
                else copiedAtt.Add(att);          // 文件不存在，原样保留
            }
            // Other attachments follow the same rules and share the files folder, so name clashes
            // across both lists get numbered suffixes.
            foreach (var att in SplitPaths(voucher.OtherAttachment))
            {
                if (string.IsNullOrWhiteSpace(att)) continue;
                if (File.Exists(att))
                {
                    var copied = CopyFileUnique(att, destFiles);
                    if (copied != null) copiedOther.Add(copied);
                }
                else copiedOther.Add(att);
            }

            // 写 data.json —— 附件改成存储目录内副本的路径
            var rec = CloneVoucher(voucher);
            // rec is a separate VoucherItem, so rewriting its paths here leaves the caller's
            // voucher fields as they were.
            rec.Attachment = string.Join(";", copiedAtt);
            rec.OtherAttachment = string.Join(";", copiedOther);
            var json = JsonSerializer.Serialize(rec, JsonOptions);
            // UTF8Encoding(false) writes no byte-order mark. Any exception anywhere in the save,
            // including this write, turns into false.
            File.WriteAllText(Path.Combine(itemDir, "data.json"), json,
                new System.Text.UTF8Encoding(false));

            return true;
        }
        catch { return false; }
    }

    /// <summary>更新（同 SaveVoucher，覆盖式保存）</summary>
    public bool UpdateVoucher(VoucherItem voucher) => SaveVoucher(voucher);

    /// <summary>从外存读全部审批（按文件夹遍历 data.json）</summary>
    public List<VoucherItem>? LoadAll()
    {
        // Null means not configured or the store could not be listed; an empty list means the
        // configured folder does not exist yet.
        if (!IsConfigured) return null;
        try
        {
            if (!Directory.Exists(StorePath)) return new();
            var list = new List<VoucherItem>();
            foreach (var dir in Directory.GetDirectories(StorePath))
            {
                var json = Path.Combine(dir, "data.json");
                // Folders without data.json are skipped. Records that fail to parse or have no Id
                // are skipped one by one, so one bad folder does not hide the rest.
                if (!File.Exists(json)) continue;
                try
                {
                    var v = JsonSerializer.Deserialize<VoucherItem>(File.ReadAllText(json), JsonOptions);
                    if (v != null && !string.IsNullOrEmpty(v.Id)) list.Add(v);
                }
                catch { /* 单条损坏跳过，不影响整体 */ }
            }
            return list;
        }
        catch { return null; }
    }

    /// <summary>把外存审批合并到本地，本地有变化时返回 true</summary>
    public bool SyncToLocal()
    {
        // A null load leaves local data untouched and reports no change.
        var list = LoadAll();
        if (list == null) return false;

        var db = AppDataService.Instance;
        // Ids match case-insensitively, so "ab12" in the store updates a local "AB12".
        var dict = new Dictionary<string, VoucherItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in db.Vouchers)
            if (!string.IsNullOrEmpty(v.Id)) dict[v.Id] = v;

        bool changed = false;
        foreach (var rem in list)
        {
            if (dict.TryGetValue(rem.Id, out var loc))
            {
                // Only these four fields decide whether a stored record differs. When any of them
                // differs, CopyFrom overwrites the local item from the stored one.
                if (loc.State != rem.State || loc.History != rem.History || loc.Title != rem.Title
                    || loc.Attachment != rem.Attachment)
                {
                    loc.CopyFrom(rem);
                    changed = true;
                }
            }
            else
            {
                // New records go to the front of the list and into the lookup, so a later stored
                // record with the same Id is treated as an update.
                db.Vouchers.Insert(0, rem);
                dict[rem.Id] = rem;
                changed = true;
            }
        }
        // Local vouchers are persisted once per sync, and only when something changed.
        if (changed) db.SaveVouchers();
        return changed;
    }

    // ============================================================
    //  工具
    // ============================================================

    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        return new string(chars);
    }

    private static string[] SplitPaths(string? joined)
    {
        if (string.IsNullOrWhiteSpace(joined)) return Array.Empty<string>();
        // Empty pieces and surrounding spaces are dropped: " a.pdf ; ;b.doc" gives two paths.
        return joined.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>复制文件；同名已存在且大小一致则复用；返回复制后的完整路径</summary>
    private static string? CopyFileUnique(string src, string destDir)
    {
        try
        {
            var fileName = Path.GetFileName(src);
            // A source path with no file-name part gets a random 32-hex-character name with a .dat
            // extension.
            if (string.IsNullOrEmpty(fileName)) fileName = Guid.NewGuid().ToString("N") + ".dat";
            var dest = Path.Combine(destDir, fileName);
            // A same-named file of equal size is taken as the earlier copy and reused, so
            // re-saving a voucher does not duplicate its files.
            if (File.Exists(dest) && SameSize(src, dest)) return dest;
            var i = 1;
            var alt = dest;
            // Suffixes are always built from the first target name. If a.pdf and a_1.pdf exist,
            // the copy becomes a_2.pdf; a name without an extension gets a_1, a_2 and so on.
            while (File.Exists(alt))
            {
                var ext = Path.GetExtension(dest);
                var stem = dest[..^ext.Length];
                alt = $"{stem}_{i++}{ext}";
            }
            File.Copy(src, alt, false);
            return alt;
        }
        catch { return null; }
    }

    private static bool SameSize(string a, string b)
    {
        // An error reading either file counts as a size mismatch, which makes the caller copy
        // under a new name.
        try { return new FileInfo(a).Length == new FileInfo(b).Length; }
        catch { return false; }
    }

    private static VoucherItem CloneVoucher(VoucherItem src)
    {
        var copy = new VoucherItem();
        copy.CopyFrom(src);
        return copy;
    }
}
