/*
 * Builds reminder texts for voucher submission, approval and meeting creation, and posts each one
 * into a per-account system conversation held by AppDataService. Every public notice path ends in
 * PostSystemNotice, which adds the chat message, then creates or updates the matching conversation
 * entry and saves the conversations. Recipients are found by mapping display names to accounts
 * through AccountOfName, so a name that matches no person is silently skipped. Voucher reviewers
 * come from AuditorAccountsOf, which falls back to administrators or people with approval
 * permission when no named auditor resolves.
 */
using System.Text;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace NORVALOR.Host.Server;

/// <summary>系统消息 / 提交与审批提醒。</summary>
public static class NoticeService
{
    /// <summary>
    /// Blank or whitespace text posts nothing. Otherwise the message gets a "sys"-prefixed
    /// 32-hex-digit id and a local timestamp, and the conversation is created with Unread "1" or
    /// updated. SaveConversations runs on every post.
    /// </summary>
    public static void PostSystemNotice(AppDataService app, string text, string? targetAccount = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var convId = SystemConversationIdFor(targetAccount);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var msg = new ChatMessage
        {
            Id = "sys" + Guid.NewGuid().ToString("N"),
            ConversationId = convId,
            Sender = "系统消息",
            Text = text,
            Time = stamp,
            IsMine = false,
            AvatarColor = "#FF9F0A",
            AvatarText = "系"
        };
        app.AddChatMessage(msg, convId);

        var sc = app.Conversations.FirstOrDefault(x => x.Id == convId);
        if (sc == null)
        {
            app.Conversations.Add(new Conversation
            {
                Id = convId,
                Name = "系统消息",
                LastMsg = text,
                Time = stamp,
                Unread = "1",
                AvatarColor = "#FF9F0A"
            });
        }
        else
        {
            sc.Name = "系统消息";
            sc.LastMsg = text;
            sc.Time = stamp;
            // An unread count that does not parse counts as 0, so "3" becomes "4" and "" becomes
            // "1".
            var unread = int.TryParse(sc.Unread, out var u) ? u : 0;
            sc.Unread = (unread + 1).ToString();
            if (string.IsNullOrWhiteSpace(sc.AvatarColor))
                sc.AvatarColor = "#FF9F0A";
        }
        app.SaveConversations();
    }

    /// <summary>
    /// Each account gets its own system conversation; for example " alice " gives "system_alice",
    /// while null or blank gives the shared "system" id.
    /// </summary>
    public static string SystemConversationIdFor(string? account)
    {
        if (!string.IsNullOrWhiteSpace(account))
            return "system_" + account.Trim();
        return "system";
    }

    /// <summary>
    /// Each resolved auditor except the applicant gets a reminder to review. The applicant, if
    /// their name resolves to an account, gets a confirmation instead, so an applicant who is also
    /// an auditor receives only that one message.
    /// </summary>
    public static void PostSubmitNotices(AppDataService app, VoucherItem v)
    {
        var title = v.Title ?? "";
        var applicant = v.Applicant ?? "";
        var applicantAcc = AccountOfName(app, applicant);

        var auditors = AuditorAccountsOf(app, v);
        var notified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var acc in auditors)
        {
            // 排除申请人自己
            if (!string.IsNullOrWhiteSpace(applicantAcc) && string.Equals(acc, applicantAcc, StringComparison.OrdinalIgnoreCase))
                continue;
            PostSystemNotice(app, $"【审批提醒】{applicant} 提交了申请《{title}》，等待您审核", acc);
            notified.Add(acc);
        }

        if (!string.IsNullOrWhiteSpace(applicantAcc) && !notified.Contains(applicantAcc))
        {
            PostSystemNotice(app, $"【审批提醒】您已提交申请《{title}》，等待审核", applicantAcc);
        }
    }

    /// <summary>
    /// A null voucher or blank state posts nothing. The approved and rejected states get tailored
    /// wording for the applicant and the auditor. Any other state sends one generic status line to
    /// both. Each side is notified only when its name maps to an account.
    /// </summary>
    public static void PostApprovalNotices(AppDataService app, VoucherItem? v, string state, string? auditorName)
    {
        if (v == null || string.IsNullOrWhiteSpace(state))
            return;

        var title = v.Title ?? "";
        var applicant = v.Applicant ?? "";
        var applicantAcc = AccountOfName(app, applicant);
        var auditor = !string.IsNullOrWhiteSpace(auditorName) ? auditorName.Trim() : "";
        var auditorAcc = AccountOfName(app, auditor);

        if (state == "已通过")
        {
            if (!string.IsNullOrWhiteSpace(applicantAcc))
                PostSystemNotice(app, $"【审批提醒】您提交的申请《{title}》已通过审核", applicantAcc);
            if (!string.IsNullOrWhiteSpace(auditorAcc))
                PostSystemNotice(app, $"【审批提醒】您已通过 {applicant} 的申请《{title}》", auditorAcc);
        }
        else if (state == "已驳回")
        {
            if (!string.IsNullOrWhiteSpace(applicantAcc))
                PostSystemNotice(app, $"【审批提醒】您提交的申请《{title}》已被驳回", applicantAcc);
            if (!string.IsNullOrWhiteSpace(auditorAcc))
                PostSystemNotice(app, $"【审批提醒】您已驳回 {applicant} 的申请《{title}》", auditorAcc);
        }
        else
        {
            var line = $"【审批提醒】申请《{title}》状态更新为「{state}」";
            if (!string.IsNullOrWhiteSpace(applicantAcc))
                PostSystemNotice(app, line, applicantAcc);
            if (!string.IsNullOrWhiteSpace(auditorAcc))
                PostSystemNotice(app, line, auditorAcc);
        }
    }

    /// <summary>会议创建成功：通知发起人与参会人（「系统消息」会话）。</summary>
    public static void PostMeetingCreatedNotices(AppDataService app, MeetingItem? m)
    {
        if (m == null || string.IsNullOrWhiteSpace(m.Title))
            return;

        var titleStr = m.Title.Trim();
        var hostName = (m.Host ?? "").Trim();
        var hostAcc = (m.HostAccount ?? "").Trim();
        var partAccounts = SplitMeetingParticipants(m.Participants)
            .Select(name => AccountOfName(app, name))
            .Where(acc => !string.IsNullOrWhiteSpace(acc))
            .Where(acc => !string.Equals(acc, hostAcc, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var timeLine = string.IsNullOrWhiteSpace(m.Time) ? "" : "时间：" + m.Time.Trim();
        var peopleLine = (m.Participants ?? "").Trim();
        // The participant line is dropped when empty or when it contains the "none yet"
        // placeholder text.
        peopleLine = peopleLine.Length == 0 || peopleLine.Contains("暂无") ? "" : "参会人：" + peopleLine;
        var agendaLine = (m.Agenda ?? "").Trim();
        agendaLine = agendaLine.Length == 0 ? "" : "议程：" + agendaLine;

        string Block(string first)
        {
            var sb = new StringBuilder(first);
            if (timeLine.Length > 0) sb.Append('\n').Append(timeLine);
            if (peopleLine.Length > 0) sb.Append('\n').Append(peopleLine);
            if (agendaLine.Length > 0) sb.Append('\n').Append(agendaLine);
            return sb.ToString();
        }

        // The host is notified only via HostAccount; the host's display name is used only in the
        // participants' wording.
        if (!string.IsNullOrWhiteSpace(hostAcc))
        {
            PostSystemNotice(app, Block("【会议提醒】您发起的会议《" + titleStr + "》"), hostAcc);
        }

        foreach (var part in partAccounts)
        {
            PostSystemNotice(app, Block($"【会议提醒】{hostName} 发起了会议《{titleStr}》"), part);
        }
    }

    /// <summary>
    /// Accepts commas, slashes and semicolons in both half- and full-width forms, plus the Chinese
    /// enumeration comma, as separators, and cuts any parenthesized suffix. For example
    /// "张三（市场部）、Bob(IT)" yields 张三 and Bob.
    /// </summary>
    static IEnumerable<string> SplitMeetingParticipants(string? participants)
    {
        if (string.IsNullOrWhiteSpace(participants))
            yield break;
        var normalized = participants
            .Replace('、', ',')
            .Replace('，', ',')
            .Replace('/', ',')
            .Replace('／', ',')
            .Replace(';', ',')
            .Replace('；', ',');
        foreach (var raw in normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var name = raw.Trim();
            var parenIdx = name.IndexOf('（');
            // Only a parenthesis after the first character cuts the name, so an entry starting
            // with one is kept whole.
            if (parenIdx > 0)
                name = name.Substring(0, parenIdx);
            parenIdx = name.IndexOf('(');
            if (parenIdx > 0)
                name = name.Substring(0, parenIdx);
            name = name.Trim();
            if (name.Length > 0)
                yield return name;
        }
    }

    /// <summary>
    /// Compares trimmed names case-insensitively and takes the first match, so with duplicate names
    /// the first person's account wins. It returns "" when nothing matches or the match has a null
    /// Account.
    /// </summary>
    public static string AccountOfName(AppDataService app, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "";
        var n = name.Trim();
        return app.People.FirstOrDefault(x =>
            !string.IsNullOrWhiteSpace(x.Name) && string.Equals(x.Name.Trim(), n, StringComparison.OrdinalIgnoreCase))?.Account ?? "";
    }

    /// <summary>
    /// Semicolon-separated Auditors take precedence; Auditor is used only when Auditors yields no
    /// names. Names that resolve to no account are dropped, and the rest are deduplicated
    /// case-insensitively.
    /// </summary>
    public static List<string> AuditorAccountsOf(AppDataService app, VoucherItem v)
    {
        var names = new List<string>();
        if (!string.IsNullOrWhiteSpace(v.Auditors))
            names.AddRange(v.Auditors.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (names.Count == 0 && !string.IsNullOrWhiteSpace(v.Auditor))
            names.AddRange(v.Auditor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        var accounts = names.Select(n => AccountOfName(app, n)).Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (accounts.Count > 0)
            return accounts;

        // 回退：管理员 / 拥有审批权限的人员
        try
        {
            // Used only when no named auditor resolved. Any exception during this query gives an
            // empty list, so no reviewer is notified.
            return app.People
                .Where(p => p.Role == "管理员" || p.PermissionsDetail.CanApproveVouchers)
                .Select(p => p.Account)
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }
}
