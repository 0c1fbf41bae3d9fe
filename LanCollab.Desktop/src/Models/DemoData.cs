/*
 * Holds static sample data for binding: files, people, departments, positions, vouchers, projects,
 * meetings, conversations and chat messages, each as one shared ObservableCollection built once by
 * static initializers. The first project points to the BrandRefreshStages, BrandRefreshMembers and
 * BrandRefreshFiles collections by reference, and Stages returns that same stage collection, so a
 * change made through one path shows through the others. Counts, progress, sizes and times are
 * literals or preformatted display strings, and nothing is computed from other entries.
 */
using System;
using System.Collections.ObjectModel;

namespace LanCollab.Desktop.Models;

/// <summary>
/// Static field initializers run in textual order when the class is first used. Projects can read
/// BrandRefreshStages, BrandRefreshMembers and BrandRefreshFiles only because they are declared
/// above it; moving Projects higher would leave those three references null.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// The property is expression-bodied, so it reads BrandRefreshStages on each access and does
    /// not depend on declaration order. It returns that same instance, not a copy.
    /// </summary>
    public static ObservableCollection<ProjectStage> Stages => BrandRefreshStages;

    /// <summary>
    /// Size is text such as "1.2 MB", or a dash for folders, and Modified is a formatted timestamp
    /// string. Sorting on either is therefore alphabetical, not by bytes or time, and folders are
    /// told apart by Kind.
    /// </summary>
    public static ObservableCollection<FileItem> Files { get; } = new()
    {
        new() { Name = "设计部", Kind = "文件夹", Size = "—", Modified = "2026-08-12 14:30", Owner = "系统", IconGlyph = "\uE8B7" },
        new() { Name = "开发部", Kind = "文件夹", Size = "—", Modified = "2026-08-12 14:31", Owner = "系统", IconGlyph = "\uE8B7" },
        new() { Name = "市场部", Kind = "文件夹", Size = "—", Modified = "2026-08-11 09:12", Owner = "系统", IconGlyph = "\uE8B7" },
        new() { Name = "2026年8月项目排期表.xlsx", Kind = "表格", Size = "1.2 MB", Modified = "2026-08-13 10:05", Owner = "王小明", IconGlyph = "\uE8A5" },
        new() { Name = "产品需求说明书 v2.docx", Kind = "文档", Size = "856 KB", Modified = "2026-08-12 18:42", Owner = "李华", IconGlyph = "\uE8A5" },
        new() { Name = "UI 界面设计稿.zip", Kind = "压缩包", Size = "48.6 MB", Modified = "2026-08-12 16:20", Owner = "陈静", IconGlyph = "\uE8B7" },
        new() { Name = "演示视频.mp4", Kind = "视频", Size = "215 MB", Modified = "2026-08-11 21:08", Owner = "张伟", IconGlyph = "\uE8B6" },
        new() { Name = "团队合影.jpg", Kind = "图片", Size = "3.4 MB", Modified = "2026-08-10 11:26", Owner = "刘芳", IconGlyph = "\uE91B" }
    };

    /// <summary>
    /// Avatar holds the first character of each Name, and Status and IsOnline are set in pairs by
    /// hand, so changing one without the other leaves them disagreeing. Department and Position
    /// hold names that appear in Departments and Positions, matched only as strings.
    /// </summary>
    public static ObservableCollection<PersonItem> People { get; } = new()
    {
        new() { Avatar = "王", Name = "王小明", Account = "wangxm", Department = "设计部", Position = "部门主管", Role = "管理员", Permissions = "管理", Status = "在线", IsOnline = true },
        new() { Avatar = "李", Name = "李华", Account = "lihua", Department = "开发部", Position = "普通成员", Role = "成员", Permissions = "编辑", Status = "在线", IsOnline = true },
        new() { Avatar = "陈", Name = "陈静", Account = "chenj", Department = "设计部", Position = "普通成员", Role = "成员", Permissions = "编辑", Status = "离线", IsOnline = false },
        new() { Avatar = "张", Name = "张伟", Account = "zhangw", Department = "市场部", Position = "普通成员", Role = "成员", Permissions = "编辑", Status = "在线", IsOnline = true },
        new() { Avatar = "刘", Name = "刘芳", Account = "liuf", Department = "人事部", Position = "管理员", Role = "管理员", Permissions = "管理", Status = "离线", IsOnline = false },
        new() { Avatar = "赵", Name = "赵强", Account = "zhaoq", Department = "开发部", Position = "普通成员", Role = "成员", Permissions = "只读", Status = "在线", IsOnline = true }
    };

    /// <summary>
    /// No person's Department uses the SortOrder 0 entry. The remaining entries follow SortOrder,
    /// not alphabetical order.
    /// </summary>
    public static ObservableCollection<DepartmentItem> Departments { get; } = new()
    {
        new() { Name = "全部成员", SortOrder = 0 },
        new() { Name = "开发部", SortOrder = 1 },
        new() { Name = "人事部", SortOrder = 2 },
        new() { Name = "设计部", SortOrder = 3 },
        new() { Name = "市场部", SortOrder = 4 }
    };

    /// <summary>
    /// Description is display text only, and nothing here links a position to the Permissions
    /// strings in People.
    /// </summary>
    public static ObservableCollection<PositionItem> Positions { get; } = new()
    {
        new() { Name = "普通成员", Description = "默认职位，拥有基础协作权限", SortOrder = 0 },
        new() { Name = "部门主管", Description = "负责本部门任务分配与审核", SortOrder = 1 },
        new() { Name = "项目经理", Description = "负责项目整体进度与协调", SortOrder = 2 },
        new() { Name = "管理员", Description = "拥有系统全部管理权限", SortOrder = 3 }
    };

    /// <summary>
    /// Optional fields vary between vouchers. Only the first sets Auditors and AuditLevel, the
    /// third has no Category, and only the two leave requests set DurationText. ActualAuditor
    /// appears only on entries past review, so code reading these must cope with unset properties.
    /// </summary>
    public static ObservableCollection<VoucherItem> Vouchers { get; } = new()
    {
        new()
        {
            // Amount is preformatted currency text, or a dash when no money is involved. History
            // keeps one event per line, separated by "\n". Auditors packs several names into one
            // string separated by ';', and ActualAuditor can differ from Auditor, as in the last
            // voucher.
            Title = "8月出差报销申请", Type = "报销申请", Applicant = "张伟", Date = "2026-08-13 09:21", State = "待审核", Amount = "¥1,286.00",
            Summary = "前往广州参加行业展会，往返高铁票、住宿及市内交通费用。",
            History = "张伟 提交申请 · 08-13 09:21", Auditor = "王小明",
            Auditors = "王小明;李华", AuditLevel = 1, Category = "TravelExpense"
        },
        new()
        {
            Title = "张三 请假（年假 2 天）", Type = "请假条", Applicant = "张三", Date = "2026-08-12 16:40", State = "待审核", Amount = "—",
            Summary = "因个人事务需请假 2 天（8月20日 - 8月21日），工作已交接给王强。",
            History = "张三 提交申请 · 08-12 16:40", Auditor = "王小明", Category = "Leave", DurationText = "8月20日 至 8月21日（共 2 天）"
        },
        new()
        {
            Title = "7月加班餐费补贴", Type = "报销申请", Applicant = "李华", Date = "2026-08-11 14:02", State = "已通过", Amount = "¥320.00",
            Summary = "7月项目冲刺期间加班餐费，共 16 天。",
            History = "李华 提交申请 · 08-11 14:02\n王小明 审核通过 · 08-11 16:30", Auditor = "王小明", ActualAuditor = "王小明"
        },
        new()
        {
            Title = "采购办公椅申请", Type = "采购申请", Applicant = "刘芳", Date = "2026-08-10 10:18", State = "已驳回", Amount = "¥4,800.00",
            Summary = "新入职 3 名员工需配置人体工学椅。",
            History = "刘芳 提交申请 · 08-10 10:18\n王小明 驳回 · 08-10 11:02（请补充供应商报价）", Auditor = "王小明", ActualAuditor = "王小明", Category = "Purchase"
        },
        new()
        {
            Title = "王小明 请假（调休 1 天）", Type = "请假条", Applicant = "王小明", Date = "2026-08-09 09:00", State = "已通过", Amount = "—",
            Summary = "8月15日调休 1 天。",
            History = "王小明 提交申请 · 08-09 09:00\n李华 审核通过 · 08-09 10:15", Auditor = "刘芳", ActualAuditor = "李华", Category = "Leave", DurationText = "8月15日（共 1 天）"
        }
    };

    /// <summary>
    /// Five stages hold 2, 3, 2, 1 and 0 tasks, 8 in all, which matches the first project's
    /// StageCount and TaskCount. Those counts are literals and do not change when tasks are added
    /// here.
    /// </summary>
    public static ObservableCollection<ProjectStage> BrandRefreshStages { get; } = new()
    {
        new()
        {
            // Tasks uses a collection initializer without new, which calls Add on the list the
            // stage already holds, so that property must be non-null after construction;
            // Attachments assigns a new collection instead. Folder paths nest: each stage folder
            // sits under the project's RootFolderPath, and each task folder under its stage
            // folder.
            Name = "设计方案", Accent = "#2F6BFF", FolderPath = "\\共享文件\\项目\\品牌焕新\\01_设计方案",
            Description = "完成首页改版与移动端视觉规范的方案设计", Tasks =
            {
                new()
                {
                    // IsCompleted is set on only two tasks, and the others keep the default. Each
                    // attachment's ServerPath is its task's FolderPath followed by the attachment
                    // Name.
                    Title = "首页改版设计方案", Owner = "陈静", OwnerAvatar = "陈", Due = "08-15", Priority = "高", Tag = "设计",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\01_设计方案\\首页改版设计方案",
                    Description = "输出新版首页的设计稿，包含 Banner、导航、功能区、底部信息区。",
                    IsCompleted = true,
                    Attachments = new ObservableCollection<ProjectAttachment>
                    {
                        new()
                        {
                            Name = "首页改版 v2.fig", Size = "18.6 MB", UploadedAt = "2026-08-14 17:20", Uploader = "陈静",
                            ServerPath = "\\共享文件\\项目\\品牌焕新\\01_设计方案\\首页改版设计方案\\首页改版 v2.fig"
                        }
                    }
                },
                new()
                {
                    Title = "移动端视觉规范", Owner = "王小明", OwnerAvatar = "王", Due = "08-18", Priority = "中", Tag = "设计",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\01_设计方案\\移动端视觉规范",
                    Description = "制定移动端全局字体、颜色、间距、组件规范。"
                }
            }
        },
        new()
        {
            Name = "主视觉", Accent = "#7C3AED", FolderPath = "\\共享文件\\项目\\品牌焕新\\02_主视觉",
            Description = "完成 Logo 定稿、主视觉设计与插画素材整理", Tasks =
            {
                new()
                {
                    // The folder segment drops the space that appears in Title, so folder paths
                    // cannot be rebuilt from titles and must be read from FolderPath.
                    Title = "Logo 与品牌色定稿", Owner = "王小明", OwnerAvatar = "王", Due = "08-14", Priority = "高", Tag = "品牌",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\02_主视觉\\Logo与品牌色定稿",
                    Description = "确认最终 Logo 形态、标准色、辅助色与应用规范。",
                    IsCompleted = true,
                    Attachments = new ObservableCollection<ProjectAttachment>
                    {
                        new()
                        {
                            Name = "Logo 提案.zip", Size = "34.2 MB", UploadedAt = "2026-08-13 11:08", Uploader = "陈静",
                            ServerPath = "\\共享文件\\项目\\品牌焕新\\02_主视觉\\Logo与品牌色定稿\\Logo 提案.zip"
                        }
                    }
                },
                new()
                {
                    Title = "营销页主视觉", Owner = "陈静", OwnerAvatar = "陈", Due = "08-19", Priority = "中", Tag = "设计",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\02_主视觉\\营销页主视觉",
                    Description = "设计秋季新品发布会营销页主视觉。"
                },
                new()
                {
                    Title = "插画素材库整理", Owner = "刘芳", OwnerAvatar = "刘", Due = "08-22", Priority = "低", Tag = "素材",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\02_主视觉\\插画素材库整理",
                    Description = "整理并输出项目所需插画素材，统一风格与尺寸。"
                }
            }
        },
        new()
        {
            Name = "延展", Accent = "#0D9488", FolderPath = "\\共享文件\\项目\\品牌焕新\\03_延展",
            Description = "完成海报模板与社交媒体配图的延展设计", Tasks =
            {
                new()
                {
                    Title = "海报模板延展", Owner = "陈静", OwnerAvatar = "陈", Due = "08-25", Priority = "中", Tag = "设计",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\03_延展\\海报模板延展",
                    Description = "基于主视觉延展 3 套海报模板。"
                },
                new()
                {
                    Title = "社交媒体配图", Owner = "张伟", OwnerAvatar = "张", Due = "08-27", Priority = "低", Tag = "运营",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\03_延展\\社交媒体配图",
                    Description = "输出微信公众号、微博、小红书等平台配图。"
                }
            }
        },
        new()
        {
            Name = "落地", Accent = "#DC2626", FolderPath = "\\共享文件\\项目\\品牌焕新\\04_落地",
            Description = "完成印刷物料对接与落地执行", Tasks =
            {
                new()
                {
                    Title = "印刷物料对接印刷厂", Owner = "张伟", OwnerAvatar = "张", Due = "08-29", Priority = "高", Tag = "采购",
                    FolderPath = "\\共享文件\\项目\\品牌焕新\\04_落地\\印刷物料对接印刷厂",
                    Description = "确认印刷尺寸、材质、工艺，并对接印刷厂下单。",
                    Attachments = new ObservableCollection<ProjectAttachment>
                    {
                        new()
                        {
                            // The same name, size and timestamp appear again in BrandRefreshFiles
                            // as a separate ProjectFile object. The two lists are not linked, so
                            // both must be edited together.
                            Name = "印刷物料报价单.xlsx", Size = "56 KB", UploadedAt = "2026-08-12 09:30", Uploader = "张伟",
                            ServerPath = "\\共享文件\\项目\\品牌焕新\\04_落地\\印刷物料对接印刷厂\\印刷物料报价单.xlsx"
                        }
                    }
                }
            }
        },
        new() { Name = "收尾", Accent = "#16A34A", FolderPath = "\\共享文件\\项目\\品牌焕新\\05_收尾", Description = "项目总结、文件归档与复盘" }
    };

    /// <summary>
    /// TaskCount equals the number of BrandRefreshStages tasks whose Owner matches Name. The second
    /// member owns three, one in each of the first three stages, and the last member owns none.
    /// These values are literals kept in step by hand.
    /// </summary>
    public static ObservableCollection<ProjectMember> BrandRefreshMembers { get; } = new()
    {
        new() { Name = "王小明", Role = "项目负责人", Department = "设计部", Avatar = "王", AvatarColor = "#2F6BFF", TaskCount = 2 },
        new() { Name = "陈静", Role = "设计师", Department = "设计部", Avatar = "陈", AvatarColor = "#0D9488", TaskCount = 3 },
        new() { Name = "张伟", Role = "采购/运营", Department = "市场部", Avatar = "张", AvatarColor = "#F59E0B", TaskCount = 2 },
        new() { Name = "刘芳", Role = "素材支持", Department = "人事部", Avatar = "刘", AvatarColor = "#7C3AED", TaskCount = 1 },
        new() { Name = "李华", Role = "开发对接", Department = "开发部", Avatar = "李", AvatarColor = "#16A34A", TaskCount = 0 }
    };

    /// <summary>
    /// Size and Updated are display strings, and entries that also exist as task attachments are
    /// separate objects, not shared ones.
    /// </summary>
    public static ObservableCollection<ProjectFile> BrandRefreshFiles { get; } = new()
    {
        new() { Name = "品牌焕新需求文档.pdf", Size = "2.3 MB", Updated = "2026-08-10 14:00", Owner = "王小明", IconGlyph = "\uE8A5" },
        new() { Name = "首页改版设计方案 v2.fig", Size = "18.6 MB", Updated = "2026-08-14 17:20", Owner = "陈静", IconGlyph = "\uE91B" },
        new() { Name = "Logo 提案.zip", Size = "34.2 MB", Updated = "2026-08-13 11:08", Owner = "陈静", IconGlyph = "\uE8B7" },
        new() { Name = "印刷物料报价单.xlsx", Size = "56 KB", Updated = "2026-08-12 09:30", Owner = "张伟", IconGlyph = "\uE8A5" },
        new() { Name = "项目进度跟踪表.xlsx", Size = "120 KB", Updated = "2026-08-13 10:05", Owner = "王小明", IconGlyph = "\uE8A5" }
    };

    /// <summary>
    /// Only the first project sets RootFolderPath, Stages, Members and Files; the others leave them
    /// at their defaults. Views that open those projects must therefore handle missing stage,
    /// member and file data.
    /// </summary>
    public static ObservableCollection<ProjectItem> Projects { get; } = new()
    {
        new()
        {
            // Progress is a literal. Here it agrees with Completed over TaskCount, 5 / 8 = 62.5
            // shown as 62, but nothing enforces this. MemberAvatars lists four of the five
            // BrandRefreshMembers avatar characters, set separately from Members.
            Name = "品牌焕新项目",
            Description = "企业品牌视觉升级与营销物料延展",
            TimeRange = "2026.08 - 2026.09",
            Period = "2026 Q3",
            StageCount = 5, TaskCount = 8, Completed = 5, InProgress = 2, NotStarted = 1, Progress = 62,
            AccentColor = "#2F6BFF", RootFolderPath = "\\共享文件\\项目\\品牌焕新",
            MemberAvatars = new() { "王", "陈", "张", "刘" },
            Stages = BrandRefreshStages,
            Members = BrandRefreshMembers,
            Files = BrandRefreshFiles
        },
        new()
        {
            Name = "移动端 App 重构",
            Description = "原生客户端架构升级与 UI 改版",
            TimeRange = "2026.08 - 2026.10",
            Period = "2026 Q3",
            StageCount = 4, TaskCount = 12, Completed = 3, InProgress = 4, NotStarted = 5, Progress = 35,
            AccentColor = "#7C3AED",
            MemberAvatars = new() { "李", "赵", "王" }
        },
        new()
        {
            Name = "Q3 市场活动策划",
            Description = "秋季新品发布会全案策划与执行",
            TimeRange = "2026.09 - 2026.09",
            Period = "2026 Q3",
            StageCount = 3, TaskCount = 6, Completed = 1, InProgress = 2, NotStarted = 3, Progress = 22,
            AccentColor = "#DC2626",
            MemberAvatars = new() { "张", "陈" }
        },
        new()
        {
            Name = "内部管理系统升级",
            Description = "OA 流程、权限与审批模块升级",
            TimeRange = "2026.07 - 2026.11",
            Period = "2026 Q3-Q4",
            StageCount = 6, TaskCount = 18, Completed = 8, InProgress = 5, NotStarted = 5, Progress = 48,
            AccentColor = "#0D9488",
            MemberAvatars = new() { "赵", "李", "王", "刘" }
        }
    };

    /// <summary>
    /// State and the relative wording in Time are fixed strings, and CreatedAt is the only real
    /// DateTime, so any ordering or filtering by time has to use CreatedAt.
    /// </summary>
    public static ObservableCollection<MeetingItem> Meetings { get; } = new()
    {
        new()
        {
            // Participants is a single string, either names joined with " / " or one group label,
            // not a list; Agenda is free text.
            Title = "项目周会", Host = "王小明", Time = "今天 14:00 - 15:00", State = "进行中",
            Participants = "王小明 / 李华 / 陈静 / 张伟", Agenda = "1. 本周进度同步 2. 设计稿评审 3. 下周排期", CreatedAt = new DateTime(2026, 8, 26, 10, 0, 0)
        },
        new()
        {
            Title = "UI 改版方案评审会", Host = "陈静", Time = "今天 16:30 - 17:30", State = "即将开始",
            Participants = "陈静 / 王小明 / 李华", Agenda = "评审新版首页设计方案，确认视觉方向", CreatedAt = new DateTime(2026, 8, 27, 9, 0, 0)
        },
        new()
        {
            Title = "季度目标对齐会", Host = "刘芳", Time = "明天 10:00 - 11:30", State = "即将开始",
            Participants = "全体成员", Agenda = "对齐 Q3 季度目标与部门拆解", CreatedAt = new DateTime(2026, 8, 28, 9, 0, 0)
        },
        new()
        {
            Title = "上周项目复盘", Host = "王小明", Time = "08-11 09:30 - 10:30", State = "已结束",
            Participants = "王小明 / 李华 / 陈静 / 张伟 / 刘芳", Agenda = "复盘上周项目进度与问题", CreatedAt = new DateTime(2026, 8, 10, 9, 0, 0)
        }
    };

    /// <summary>
    /// Unread holds digits as text for the first two entries and is blank for the rest, so any
    /// numeric use needs parsing.
    /// </summary>
    public static ObservableCollection<Conversation> Conversations { get; } = new()
    {
        new() { Name = "项目组-设计评审", LastMsg = "李华：收到，下午评审见", Time = "10:24", Unread = "3", AvatarColor = "#2F6BFF" },
        new() { Name = "王小明", LastMsg = "排期表已更新，麻烦确认", Time = "09:51", Unread = "1", AvatarColor = "#7C3AED" },
        new() { Name = "陈静", LastMsg = "好的，设计稿我晚点发你", Time = "昨天", Unread = "", AvatarColor = "#0D9488" },
        new() { Name = "全体成员", LastMsg = "张伟：会议纪要已同步到共享文件夹", Time = "昨天", Unread = "", AvatarColor = "#F59E0B" }
    };

    /// <summary>
    /// Only the third message sets IsMine, and its Sender and Avatar are both the first-person
    /// label. None sets ImageThumbBase64 or ImageBase64, so if those defaults are empty,
    /// ChatImageConverter finds no image text and returns UnsetValue.
    /// </summary>
    public static ObservableCollection<ChatMessage> ChatMessages { get; } = new()
    {
        new() { Sender = "王小明", Avatar = "王", Text = "大家早，今天下午 2 点项目周会，记得准时参加。", Time = "09:00", IsMine = false, AvatarColor = "#2F6BFF" },
        new() { Sender = "李华", Avatar = "李", Text = "收到，本周开发进度我下午会同步。", Time = "09:02", IsMine = false, AvatarColor = "#7C3AED" },
        new() { Sender = "我", Avatar = "我", Text = "好的，我会把新版 UI 设计稿提前发到共享文件夹。", Time = "09:03", IsMine = true, AvatarColor = "#2F6BFF" },
        new() { Sender = "陈静", Avatar = "陈", Text = "收到，下午评审见。", Time = "10:24", IsMine = false, AvatarColor = "#0D9488" }
    };
}
