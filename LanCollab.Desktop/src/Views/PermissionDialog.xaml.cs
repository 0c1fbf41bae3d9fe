/*
 * A modal WPF dialog for editing a PermissionSet, with one checkbox per flag. The constructor
 * copies the initial set, or PermissionSet.All() when none is given, into the boxes through Apply.
 * The user toggles boxes directly or through the select-all and clear buttons. OK, or Enter, reads
 * the boxes back through Collect into Result and closes with DialogResult true; Cancel or Escape
 * closes with false and does not touch Result. Apply, Collect and AllBoxes each list the same 29
 * flags, so a new permission has to be added to all three and to the XAML.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Views
{
    public partial class PermissionDialog : DialogWindowBase
    {
        /// <summary>
        /// Result starts as a full set, not as the set passed in, so a caller that reads it after a
        /// cancelled dialog gets every permission granted.
        /// </summary>
        public PermissionSet Result { get; private set; } = PermissionSet.All();

        /// <summary>
        /// Passing null opens the dialog with every box checked.
        /// </summary>
        public PermissionDialog(PermissionSet? initial = null)
        {
            // InitializeComponent creates the checkbox fields, so it must run before Apply, or
            // Apply would dereference null controls.
            InitializeComponent();
            Apply(initial ?? PermissionSet.All());
            // Enter acts as OK and Escape as Cancel; setting DialogResult closes the window, which
            // WPF allows only when it was opened with ShowDialog.
            KeyDown += (_, e) =>
            {
                // Ok_Click ignores both of its arguments, so a fresh RoutedEventArgs is enough
                // here.
                if (e.Key == Key.Enter)      Ok_Click(this, new System.Windows.RoutedEventArgs());
                else if (e.Key == Key.Escape) DialogResult = false;
            };
        }

        /// <summary>
        /// Copies each flag straight to its matching box, with no checks between related flags; for
        /// example, OwnFilesOnly and CanEditFiles are set independently of each other.
        /// </summary>
        private void Apply(PermissionSet set)
        {
            PermApplyVouchers.IsChecked = set.CanApplyVouchers;
            PermViewOwnVouchers.IsChecked = set.CanViewOwnVouchers;
            PermManageTemplates.IsChecked = set.CanManageTemplates;
            PermApproveVouchers.IsChecked = set.CanApproveVouchers;
            PermViewAttendance.IsChecked = set.CanViewAttendance;
            PermViewOwnAttendance.IsChecked = set.CanViewOwnAttendance;
            PermViewOvertime.IsChecked = set.CanViewOvertime;
            PermViewOwnOvertime.IsChecked = set.CanViewOwnOvertime;
            PermManageAttendance.IsChecked = set.CanManageAttendance;
            PermManagePeople.IsChecked = set.CanManagePeople;
            PermCreateDepartments.IsChecked = set.CanCreateDepartments;
            PermEditPeople.IsChecked = set.CanEditPeople;
            PermManageExternalGroups.IsChecked = set.CanManageExternalGroups;
            PermCreateProjects.IsChecked = set.CanCreateProjects;
            PermDefineProjectPaths.IsChecked = set.CanDefineProjectPaths;
            PermDeleteProjects.IsChecked = set.CanDeleteProjects;
            PermManageProjectMembers.IsChecked = set.CanManageProjectMembers;
            PermManageProjectFiles.IsChecked = set.CanManageProjectFiles;
            PermCreateMeetings.IsChecked = set.CanCreateMeetings;
            PermJoinMeetings.IsChecked = set.CanJoinMeetings;
            PermBrowseFiles.IsChecked = set.CanBrowseFiles;
            PermManageFolders.IsChecked = set.CanManageFolders;
            PermEditFiles.IsChecked = set.CanEditFiles;
            PermManageRecycle.IsChecked = set.CanManageRecycle;
            PermOwnFilesOnly.IsChecked = set.OwnFilesOnly;
            PermUseCollabTools.IsChecked = set.CanUseCollabTools;
            PermManageSharedDisks.IsChecked = set.CanManageSharedDisks;
            PermChangeHostSettings.IsChecked = set.CanChangeHostSettings;
            PermManageGlobalSettings.IsChecked = set.CanManageGlobalSettings;
        }

        /// <summary>
        /// IsChecked is a bool?, so comparing it with true turns both unchecked (false) and
        /// indeterminate (null) into false. Each call builds a new PermissionSet, so Result is
        /// never the same instance as the initial set.
        /// </summary>
        private PermissionSet Collect() => new PermissionSet
        {
            CanApplyVouchers = PermApplyVouchers.IsChecked == true,
            CanViewOwnVouchers = PermViewOwnVouchers.IsChecked == true,
            CanManageTemplates = PermManageTemplates.IsChecked == true,
            CanApproveVouchers = PermApproveVouchers.IsChecked == true,
            CanViewAttendance = PermViewAttendance.IsChecked == true,
            CanViewOwnAttendance = PermViewOwnAttendance.IsChecked == true,
            CanViewOvertime = PermViewOvertime.IsChecked == true,
            CanViewOwnOvertime = PermViewOwnOvertime.IsChecked == true,
            CanManageAttendance = PermManageAttendance.IsChecked == true,
            CanManagePeople = PermManagePeople.IsChecked == true,
            CanCreateDepartments = PermCreateDepartments.IsChecked == true,
            CanEditPeople = PermEditPeople.IsChecked == true,
            CanManageExternalGroups = PermManageExternalGroups.IsChecked == true,
            CanCreateProjects = PermCreateProjects.IsChecked == true,
            CanDefineProjectPaths = PermDefineProjectPaths.IsChecked == true,
            CanDeleteProjects = PermDeleteProjects.IsChecked == true,
            CanManageProjectMembers = PermManageProjectMembers.IsChecked == true,
            CanManageProjectFiles = PermManageProjectFiles.IsChecked == true,
            CanCreateMeetings = PermCreateMeetings.IsChecked == true,
            CanJoinMeetings = PermJoinMeetings.IsChecked == true,
            CanBrowseFiles = PermBrowseFiles.IsChecked == true,
            CanManageFolders = PermManageFolders.IsChecked == true,
            CanEditFiles = PermEditFiles.IsChecked == true,
            CanManageRecycle = PermManageRecycle.IsChecked == true,
            OwnFilesOnly = PermOwnFilesOnly.IsChecked == true,
            CanUseCollabTools = PermUseCollabTools.IsChecked == true,
            CanManageSharedDisks = PermManageSharedDisks.IsChecked == true,
            CanChangeHostSettings = PermChangeHostSettings.IsChecked == true,
            CanManageGlobalSettings = PermManageGlobalSettings.IsChecked == true
        };

        /// <summary>
        /// Checks every box listed by AllBoxes, including OwnFilesOnly, because that flag sits in
        /// the same list as the others.
        /// </summary>
        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var b in AllBoxes()) b.IsChecked = true;
        }

        /// <summary>
        /// Unchecks every box listed by AllBoxes; Result is not changed until OK is pressed.
        /// </summary>
        private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var b in AllBoxes()) b.IsChecked = false;
        }

        /// <summary>
        /// Yields the boxes lazily, in the same order as Apply. A box left out of this list would
        /// be skipped by select-all and clear but would still be read by Collect.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Windows.Controls.CheckBox> AllBoxes()
        {
            yield return PermApplyVouchers;
            yield return PermViewOwnVouchers;
            yield return PermManageTemplates;
            yield return PermApproveVouchers;
            yield return PermViewAttendance;
            yield return PermViewOwnAttendance;
            yield return PermViewOvertime;
            yield return PermViewOwnOvertime;
            yield return PermManageAttendance;
            yield return PermManagePeople;
            yield return PermCreateDepartments;
            yield return PermEditPeople;
            yield return PermManageExternalGroups;
            yield return PermCreateProjects;
            yield return PermDefineProjectPaths;
            yield return PermDeleteProjects;
            yield return PermManageProjectMembers;
            yield return PermManageProjectFiles;
            yield return PermCreateMeetings;
            yield return PermJoinMeetings;
            yield return PermBrowseFiles;
            yield return PermManageFolders;
            yield return PermEditFiles;
            yield return PermManageRecycle;
            yield return PermOwnFilesOnly;
            yield return PermUseCollabTools;
            yield return PermManageSharedDisks;
            yield return PermChangeHostSettings;
            yield return PermManageGlobalSettings;
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Result is set before DialogResult because setting DialogResult closes the window,
            // and the caller reads Result once ShowDialog returns.
            Result = Collect();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Leaves Result at whatever value it already holds.
            DialogResult = false;
        }
    }
}
