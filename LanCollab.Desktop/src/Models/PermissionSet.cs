/*
 * Holds a user's permission flags grouped by area and converts them to and from their stored text
 * form. FromPermissions reads either JSON or an older one-word grade. Blank input and parsed JSON
 * go through ApplyLegacyDefaults, while other text goes to FromLegacy. All and DefaultMember are
 * presets, IsFull tests every Can* flag, and SummaryText condenses the flags into a list of areas.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LanCollab.Desktop.Models
{
    public class PermissionSet
    {
        // 单据模板
        public bool CanManageTemplates { get; set; }
        public bool CanApproveVouchers { get; set; }
        public bool CanApplyVouchers { get; set; }

        // 行政
        public bool CanViewAttendance { get; set; }
        public bool CanViewOwnAttendance { get; set; }
        public bool CanViewOvertime { get; set; }
        public bool CanViewOwnOvertime { get; set; }
        public bool CanManageAttendance { get; set; }
        public bool CanManagePeople { get; set; }
        public bool CanCreateDepartments { get; set; }
        public bool CanEditPeople { get; set; }
        public bool CanManageExternalGroups { get; set; }

        // 项目
        public bool CanCreateProjects { get; set; }
        public bool CanDefineProjectPaths { get; set; }
        public bool CanDeleteProjects { get; set; }
        public bool CanManageProjectMembers { get; set; }
        public bool CanManageProjectFiles { get; set; }

        // 会议
        public bool CanCreateMeetings { get; set; }
        public bool CanJoinMeetings { get; set; }

        // 文件
        public bool CanBrowseFiles { get; set; }
        public bool CanManageFolders { get; set; }
        public bool CanEditFiles { get; set; }
        public bool CanManageRecycle { get; set; }
        public bool CanViewOwnVouchers { get; set; }
        /// <summary>
        /// OwnFilesOnly is outside IsFull and SummaryText, and none of the presets set it.
        /// </summary>
        public bool OwnFilesOnly { get; set; }

        // 协同
        public bool CanUseCollabTools { get; set; }

        // 系统设置
        public bool CanManageSharedDisks { get; set; }
        public bool CanChangeHostSettings { get; set; }
        public bool CanManageGlobalSettings { get; set; }

        public string SummaryText
        {
            get
            {
                // A full set returns the admin label at once. Otherwise each area is named once if
                // any of its flags is on. Example: DefaultMember gives "申请、行政、会议、文件、协同权限", and a
                // set with every flag off gives "无权限（只读）".
                if (IsFull) return "全部权限（管理）";
                var parts = new List<string>();
                if (CanApplyVouchers || CanViewOwnVouchers) parts.Add("申请");
                if (CanManageTemplates || CanApproveVouchers) parts.Add("审核");
                if (CanViewAttendance || CanViewOvertime || CanManageAttendance || CanViewOwnAttendance || CanViewOwnOvertime) parts.Add("行政");
                if (CanManagePeople || CanCreateDepartments || CanEditPeople) parts.Add("人员部门");
                if (CanManageExternalGroups) parts.Add("外部联系人分组");
                if (CanCreateProjects || CanDefineProjectPaths || CanDeleteProjects || CanManageProjectMembers || CanManageProjectFiles) parts.Add("项目");
                if (CanCreateMeetings || CanJoinMeetings) parts.Add("会议");
                if (CanBrowseFiles || CanManageFolders || CanEditFiles || CanManageRecycle) parts.Add("文件");
                if (CanUseCollabTools) parts.Add("协同");
                if (CanManageSharedDisks || CanChangeHostSettings || CanManageGlobalSettings) parts.Add("系统设置");
                return parts.Count > 0 ? string.Join("、", parts) + "权限" : "无权限（只读）";
            }
        }

        /// <summary>
        /// Requires all 28 Can* flags. All sets exactly these, so All().IsFull is true; a new Can*
        /// flag must be added both here and in All to keep that.
        /// </summary>
        public bool IsFull =>
            CanManageTemplates && CanApproveVouchers && CanApplyVouchers &&
            CanManagePeople && CanCreateDepartments && CanEditPeople && CanManageExternalGroups &&
            CanCreateProjects && CanDefineProjectPaths && CanDeleteProjects &&
            CanCreateMeetings && CanManageFolders && CanEditFiles && CanManageProjectMembers && CanManageProjectFiles && CanManageRecycle &&
            CanViewAttendance && CanViewOvertime && CanManageAttendance && CanViewOwnVouchers && CanViewOwnAttendance && CanViewOwnOvertime && CanBrowseFiles && CanJoinMeetings &&
            CanUseCollabTools && CanManageSharedDisks && CanChangeHostSettings && CanManageGlobalSettings;

        /// <summary>
        /// System.Text.Json with default options also writes the get-only SummaryText and IsFull,
        /// and skips them on read because they have no setter. FromPermissions reads with the same
        /// defaults, so this output parses back.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        public static PermissionSet FromPermissions(string raw)
        {
            // Blank input gives an empty set plus the six personal flags from ApplyLegacyDefaults.
            if (string.IsNullOrWhiteSpace(raw)) return new PermissionSet().ApplyLegacyDefaults();
            var s = raw.Trim();
            if (s.StartsWith("{"))
            {
                try
                {
                    var p = JsonSerializer.Deserialize<PermissionSet>(s);
                    if (p != null) return p.ApplyLegacyDefaults();
                }
                catch { }
            }
            // Text that is not JSON, fails to parse, or parses to null ends up here. Anything
            // other than the two legacy words, malformed JSON included, yields a set with every
            // flag off and no personal defaults.
            return FromLegacy(s);
        }

        /// <summary>
        /// The six personal flags are switched on only when all nine checked flags are off;
        /// CanApplyVouchers is not among the six. A set saved with those nine off reloads with the
        /// six turned on. The method changes this instance and returns it for chaining.
        /// </summary>
        public PermissionSet ApplyLegacyDefaults()
        {
            // 如果个人权限与系统设置权限全部未设置（旧格式），给它默认的个人权限
            if (!CanViewOwnVouchers && !CanViewOwnAttendance && !CanViewOwnOvertime && !CanBrowseFiles && !CanJoinMeetings && !CanUseCollabTools && !CanManageSharedDisks && !CanChangeHostSettings && !CanManageGlobalSettings)
            {
                CanViewOwnVouchers = true;
                CanViewOwnAttendance = true;
                CanViewOwnOvertime = true;
                CanBrowseFiles = true;
                CanJoinMeetings = true;
                CanUseCollabTools = true;
            }
            return this;
        }

        /// <summary>
        /// Matches the whole trimmed string exactly. The result is not passed through
        /// ApplyLegacyDefaults, so "编辑" carries only the flags set below.
        /// </summary>
        public static PermissionSet FromLegacy(string legacy)
        {
            var set = new PermissionSet();
            switch (legacy)
            {
                case "管理": return All();
                case "编辑":
                    set.CanApplyVouchers = true; set.CanManagePeople = true; set.CanEditPeople = true;
                    set.CanCreateProjects = true; set.CanDefineProjectPaths = true;
                    set.CanCreateMeetings = true; set.CanEditFiles = true; set.CanManageFolders = false;
                    return set;
                default: return set;
            }
        }

        public static PermissionSet All() => new PermissionSet
        {
            CanManageTemplates = true, CanApproveVouchers = true, CanApplyVouchers = true, CanViewOwnVouchers = true,
            CanViewAttendance = true, CanViewOwnAttendance = true, CanViewOvertime = true, CanViewOwnOvertime = true, CanManageAttendance = true,
            CanManagePeople = true, CanCreateDepartments = true, CanEditPeople = true, CanManageExternalGroups = true,
            CanCreateProjects = true, CanDefineProjectPaths = true, CanDeleteProjects = true,
            CanCreateMeetings = true, CanJoinMeetings = true, CanBrowseFiles = true, CanManageFolders = true, CanEditFiles = true, CanManageProjectMembers = true, CanManageProjectFiles = true, CanManageRecycle = true,
            CanUseCollabTools = true, CanManageSharedDisks = true, CanChangeHostSettings = true, CanManageGlobalSettings = true
        };

        /// <summary>
        /// The same six personal flags as ApplyLegacyDefaults, plus CanApplyVouchers.
        /// </summary>
        public static PermissionSet DefaultMember() => new PermissionSet
        {
            CanApplyVouchers = true, CanViewOwnVouchers = true,
            CanViewOwnAttendance = true, CanViewOwnOvertime = true, CanBrowseFiles = true, CanJoinMeetings = true, CanUseCollabTools = true
        };
    }
}
