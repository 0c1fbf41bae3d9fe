/*
 * Declares the records behind project details (attachments, members and files), plus two enums.
 * One enum maps approval categories to dropdown indices; the other tracks download progress. The
 * three classes give each new instance its own GUID string as Id, and all their other strings
 * start empty.
 */
using System;

namespace LanCollab.Desktop.Models
{
    /// <summary>任务附件（ProjectAttachments 表，TaskId 关联任务）。</summary>
    public class ProjectAttachment
    {
        /// <summary>
        /// A fresh GUID is created per instance, so objects built in code get distinct ids. A
        /// deserializer that sets Id overwrites it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Size { get; set; } = "";
        public string UploadedAt { get; set; } = "";
        public string Uploader { get; set; } = "";
        public string ServerPath { get; set; } = "";
    }

    /// <summary>项目成员（ProjectMembers 表，ProjectId 关联项目）。</summary>
    public class ProjectMember
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
        public string Avatar { get; set; } = "";
        public string AvatarColor { get; set; } = "";
        public string Department { get; set; } = "";
        public int TaskCount { get; set; }
    }

    /// <summary>项目文件（ProjectFiles 表，ProjectId 关联项目）。</summary>
    public class ProjectFile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Size { get; set; } = "";
        public string Updated { get; set; } = "";
        public string Owner { get; set; } = "";
        public string IconGlyph { get; set; } = "";
    }

    /// <summary>审批单类别；顺序与 MaterialDialog 的类别下拉框一致（按索引转换）。</summary>
    public enum VoucherCategory
    {
        General,
        Expense,
        TravelExpense,
        Loan,
        Payment,
        Purchase,
        Leave,
        BusinessTrip,
        Overtime,
        OffTime,
        Makeup,
        /// <summary>
        /// The aliases add no new values: Trip is 7, Over is 8 and AttendanceMakeup is 10. Index
        /// conversion therefore still spans 0 to 10, and ToString on such a value may return either
        /// of the two names.
        /// </summary>
        Trip = BusinessTrip,
        Over = Overtime,
        AttendanceMakeup = Makeup
    }

    /// <summary>下载任务状态。</summary>
    public enum DownloadState
    {
        Downloading,
        Completed,
        Failed,
        Canceled
    }
}
