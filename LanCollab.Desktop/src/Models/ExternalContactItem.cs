/*
 * An external contact record whose hidden-account list is stored as JSON array text in
 * HiddenAccounts. HiddenList parses that text on each read, SetHidden writes it back deduplicated,
 * and IsVisibleTo checks an account against it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models;

/// <summary>
/// 「外部联系人」：客户 / 供应商 / 合作伙伴等，可对指定账号隐藏（HiddenAccounts）。
/// </summary>
public class ExternalContactItem
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Company { get; set; } = "";
    public string Tag { get; set; } = "客户";
    public string Remark { get; set; } = "";
    public string Owner { get; set; } = "";
    /// <summary>被隐藏的账号（JSON 数组）。</summary>
    public string HiddenAccounts { get; set; } = "[]";

    [JsonIgnore]
    public List<string> HiddenList
    {
        get
        {
            // Blank text reads as an empty array, and malformed JSON or a null result also gives
            // an empty list, so the contact is then hidden from no one. Each read builds a new
            // list, so editing it does not change HiddenAccounts.
            try { return JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(HiddenAccounts) ? "[]" : HiddenAccounts) ?? new(); }
            catch { return new(); }
        }
    }

    public void SetHidden(IEnumerable<string> accounts)
        => HiddenAccounts = JsonSerializer.Serialize(accounts.Distinct().ToList());

    public bool IsVisibleTo(string account)
    {
        // A blank account is always treated as visible.
        if (string.IsNullOrWhiteSpace(account)) return true;
        // The match ignores case, so hiding "Bob" also hides it from "bob".
        return !HiddenList.Contains(account, System.StringComparer.OrdinalIgnoreCase);
    }
}
