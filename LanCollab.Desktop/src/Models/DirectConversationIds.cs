namespace LanCollab.Desktop.Models;

/// <summary>
/// 1v1 会话的内部 ID 规则：c + 较小成员号 + "~" + 较大成员号。
/// 例如 dept1:0001 与 dept1:0002 之间的会话 ID = cdept1:0001~dept1:0002。
/// </summary>
public static class DirectConversationIds
{
    public static string Make(string idA, string idB)
    {
        string a = idA ?? "";
        string b = idB ?? "";
        // Null, empty or identical ids give an empty string rather than an ID.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b)
            return "";
        // Ordinal ordering makes the ID independent of argument order: Make("b", "a") and
        // Make("a", "b") both give "ca~b".
        if (string.CompareOrdinal(a, b) > 0)
            (a, b) = (b, a);
        return "c" + a + "~" + b;
    }

    /// <summary>判断一个会话 ID 是不是 1v1 私聊（而非群聊）。</summary>
    public static bool IsDirect(string id)
    {
        // This checks the shape only, so any ID starting with 'c' that has a '~' after index 1
        // passes.
        return !string.IsNullOrEmpty(id) && id.Length > 3 && id[0] == 'c' && id.IndexOf('~') > 1;
    }

    /// <summary>把 1v1 会话 ID 拆回两位成员号。非 1v1 ID 返回 false。</summary>
    public static bool TrySplit(string id, out string idA, out string idB)
    {
        idA = "";
        idB = "";
        if (string.IsNullOrEmpty(id) || id.Length <= 3 || id[0] != 'c')
            return false;
        int idx = id.IndexOf('~');
        // Rejects a '~' at index 1 (empty first id) or as the last character (empty second id).
        // The split uses the first '~', so member ids must not contain '~'.
        if (idx <= 1 || idx >= id.Length - 1)
            return false;
        idA = id.Substring(1, idx - 1);
        idB = id.Substring(idx + 1);
        return idA.Length > 0 && idB.Length > 0;
    }
}
