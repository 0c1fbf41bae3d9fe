/*
 * Keeps one in-memory, sorted collection of bill templates that mirrors the *.json files in the
 * Materials directory, exposed through a single shared instance whose constructor loads it.
 * LoadTemplates seeds the directory with one built-in template per category only when the
 * directory is missing, then rebuilds the collection from disk. SaveTemplate writes one file per
 * template Id, and DeleteTemplate removes both the file and the matching collection entries.
 * Preset derives each built-in template's field flags and labels from its category.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 单据模板库：每个模板一个 {Id}.json，放在 Materials 目录（与主机 GET /api/templates 读取的目录规则相同：
/// 设了 NORVALOR_DATA_ROOT 时为其下 Materials，否则为 %LOCALAPPDATA%\LanCollab\Materials）。
/// 目录第一次建立时写入各类型的内置模板。
/// </summary>
public class MaterialTemplateService
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and creating it reads the
    /// directory at once.
    /// </summary>
    public static MaterialTemplateService Instance { get; } = new();

    /// <summary>
    /// SaveTemplate does not add to this collection; a saved or changed file shows up only after
    /// LoadTemplates runs again.
    /// </summary>
    public ObservableCollection<MaterialTemplate> Templates { get; } = new();

    private MaterialTemplateService() { LoadTemplates(); }

    public static string TemplatesDir()
    {
        // A blank or whitespace-only value counts as unset and falls back to the per-user path.
        var env = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(env)) return Path.Combine(env, "Materials");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanCollab", "Materials");
    }

    /// <summary>从目录重新读取模板（按类型、名称排序）；读不了的文件跳过。</summary>
    public void LoadTemplates()
    {
        var dir = TemplatesDir();
        // Seeding depends only on the directory being absent, so deleting every template leaves an
        // empty library rather than restoring the built-ins.
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
            foreach (var t in CreateBuiltInTemplates()) SaveTemplate(t);
        }
        var list = new List<MaterialTemplate>();
        foreach (var f in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                // A file that cannot be read or parsed throws and is skipped; a file holding the
                // JSON literal null yields null and is skipped too.
                var t = JsonSerializer.Deserialize<MaterialTemplate>(File.ReadAllText(f));
                if (t != null) list.Add(t);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }
        // The collection is cleared only after every file has been read, so a bad file never
        // leaves it half-built.
        Templates.Clear();
        // Sorts by the category's enum order first, then by name under the current culture's
        // rules.
        foreach (var t in list.OrderBy(t => t.Category).ThenBy(t => t.Name, StringComparer.CurrentCulture))
            Templates.Add(t);
    }

    public void SaveTemplate(MaterialTemplate t)
    {
        var dir = TemplatesDir();
        Directory.CreateDirectory(dir);
        // The file name comes from Id, so saving a template whose Id already exists overwrites
        // that file; indented output keeps the files readable.
        File.WriteAllText(Path.Combine(dir, t.Id + ".json"), JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void DeleteTemplate(MaterialTemplate t)
    {
        var path = Path.Combine(TemplatesDir(), t.Id + ".json");
        if (File.Exists(path)) File.Delete(path);
        // ToList snapshots the matches before removal, because removing while enumerating the
        // collection would throw; every entry with that Id is removed, not only the instance
        // passed in.
        foreach (var x in Templates.Where(x => x.Id == t.Id).ToList()) Templates.Remove(x);
    }

    /// <summary>默认模板：费用报销单。</summary>
    public MaterialTemplate CreateDefaultTemplate() => Preset(VoucherCategory.Expense);

    /// <summary>每种单据类型一个内置模板。</summary>
    public IEnumerable<MaterialTemplate> CreateBuiltInTemplates()
        => Enum.GetValues<VoucherCategory>().Distinct().Select(Preset).ToList();

    private static MaterialTemplate Preset(VoucherCategory c)
    {
        var name = VoucherText.CategoryName(c) + "单";
        // Amount-based categories get the amount and image fields plus an amount label, General
        // also asks for images, and Makeup turns on both makeup fields; other categories get an
        // empty amount label.
        var t = new MaterialTemplate
        {
            Name = name,
            Title = name,
            Category = c,
            NeedAmount = VoucherText.IsAmountBased(c),
            NeedImages = VoucherText.IsAmountBased(c) || c == VoucherCategory.General,
            NeedMakeupType = c == VoucherCategory.Makeup,
            NeedMakeupTime = c == VoucherCategory.Makeup,
            ReasonLabel = VoucherText.ReasonLabel(c),
            AmountLabel = VoucherText.IsAmountBased(c) ? VoucherText.AmountLabel(c) : "",
        };
        // Category-specific extra fields; a category with no case keeps only the flags set above.
        // For example, TravelExpense adds invoice number, start and end dates and destination.
        switch (c)
        {
            case VoucherCategory.Expense:
                t.NeedInvoiceNo = true;
                break;
            case VoucherCategory.TravelExpense:
                t.NeedInvoiceNo = t.NeedStartDate = t.NeedEndDate = t.NeedDestination = true;
                break;
            case VoucherCategory.Loan:
            case VoucherCategory.Payment:
                t.NeedPayee = t.NeedAccount = t.NeedBank = true;
                break;
            case VoucherCategory.Purchase:
                t.NeedDepartment = true;
                break;
            case VoucherCategory.Leave:
                t.NeedLeaveType = t.NeedStartDate = t.NeedEndDate = true;
                break;
            case VoucherCategory.BusinessTrip:
                t.NeedStartDate = t.NeedEndDate = t.NeedDestination = t.NeedTransport = true;
                break;
            case VoucherCategory.Overtime:
                t.NeedOvertimeType = t.NeedOvertimeHours = t.NeedStartDate = t.NeedEndDate = true;
                break;
            case VoucherCategory.OffTime:
                t.NeedOffTime = t.NeedStartDate = true;
                break;
            case VoucherCategory.Makeup:
                t.NeedStartDate = true;
                break;
        }
        return t;
    }
}
