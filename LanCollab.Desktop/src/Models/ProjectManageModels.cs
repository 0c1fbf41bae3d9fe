/*
 * Defines the project, stage and task view models used for data binding and JSON storage. A stage
 * watches its task collection and each task's IsCompleted, and re-raises its own count and
 * progress properties when they change. A project's totals are plain stored numbers that change
 * only when RecalculateStats is called. Task fields such as Title are auto-properties that raise
 * nothing themselves. The reflection helpers therefore call the private OnPropertyChanged of a
 * stage or task to broadcast a batch of names at once, for example after state has been replaced
 * wholesale.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models
{
    /// <summary>
    /// 通过反射补发 PropertyChanged 通知：
    /// <para>聚合字段：ProjectStage.{Count,CompletedCount,Progress,IsEmpty} 这几个派生属性统一补发一次。</para>
    /// <para>任务条目：ProjectTask.{Title,Department,Owner,Due,Priority,Tag,FolderPath,IsCompleted,IsOverdue} 统一广播一次。</para>
    /// </summary>
    public static class ProjectInpcExtensions
    {
        /// <summary>
        /// Looked up once when the class is first used. If the private method cannot be found, the
        /// throw surfaces as a type initialization failure on the first call to either extension.
        /// </summary>
        private static readonly MethodInfo _onPropChanged = typeof(ProjectStage)
            .GetMethod("OnPropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("找不到 ProjectStage.OnPropertyChanged");

        private static readonly MethodInfo _onTaskPropChanged = typeof(ProjectTask)
            .GetMethod("OnPropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("找不到 ProjectTask.OnPropertyChanged");

        public static void RaiseAllAggregateChanged(this ProjectStage stage)
        {
            // Raises the four derived aggregates in one go; Name, Accent and Tasks are not
            // included.
            foreach (var n in new[] { nameof(stage.Count), nameof(stage.CompletedCount), nameof(stage.Progress), nameof(stage.IsEmpty) })
                _onPropChanged.Invoke(stage, new object[] { n });
        }

        /// <summary>全量广播一次任务内所有绑定相关属性（序列化状态 + ObservableCollection 替换场景）。</summary>
        public static void NotifyAllChanged(this ProjectTask task)
        {
            // Includes Due and IsCompleted, whose setters already notify, alongside
            // auto-properties that never do. OwnerAvatar, Description and Attachments are not
            // broadcast.
            foreach (var n in new[] { nameof(task.Title), nameof(task.Department), nameof(task.Owner), nameof(task.Due),
                                      nameof(task.Priority), nameof(task.Tag), nameof(task.FolderPath),
                                      nameof(task.IsCompleted), nameof(task.IsOverdue) })
                _onTaskPropChanged.Invoke(task, new object[] { n });
        }
    }

    public class ProjectTask : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private string _due = "";
        public string Due
        {
            get => _due;
            // Notifies on every assignment, even when the value is unchanged. It also raises
            // IsOverdue because that value is derived from Due.
            set
            {
                _due = value;
                OnPropertyChanged(nameof(Due));
                OnPropertyChanged(nameof(IsOverdue));
            }
        }

        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                // Same pattern as Due: completing a task clears IsOverdue, so both names are
                // raised.
                _isCompleted = value;
                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(IsOverdue));
            }
        }

        [JsonIgnore]
        public bool IsOverdue
        {
            get
            {
                if (IsCompleted) return false;
                if (string.IsNullOrWhiteSpace(Due)) return false;

                // Formats without a year are parsed into the current year, so a Due written as
                // MM-dd is compared against that day of this year.
                var formats = new[] { "yyyy-MM-dd", "MM-dd", "yyyy/MM/dd", "MM/dd" };
                if (DateTime.TryParseExact(Due.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
                    return dt.Date < DateTime.Now.Date;
                return false;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; } = "";
        public string Department { get; set; } = "";
        public string Owner { get; set; } = "";
        public string OwnerAvatar { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Tag { get; set; } = ""; // 标签
        public string Description { get; set; } = "";
        public string FolderPath { get; set; } = ""; // 任务相关文件夹路径
        /// <summary>
        /// Attachments is serialized with the task, unlike AvailablePeople below, which is get-only
        /// and ignored by JSON.
        /// </summary>
        public ObservableCollection<ProjectAttachment> Attachments { get; set; } = new();

        [JsonIgnore]
        public ObservableCollection<PersonItem> AvailablePeople { get; } = new();
    }

    public class ProjectStage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = Guid.NewGuid().ToString();
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        private string _accent = "#2F6BFF";
        public string Accent
        {
            get => _accent;
            set
            {
                if (_accent == value) return;
                _accent = value;
                OnPropertyChanged(nameof(Accent));
            }
        }
        public string FolderPath { get; set; } = "";
        public string Description { get; set; } = ""; // 阶段备注
        private ObservableCollection<ProjectTask> _tasks = new();
        public ObservableCollection<ProjectTask> Tasks
        {
            get => _tasks;
            set
            {
                // Reassigning the same instance does nothing. Otherwise, handlers are removed from
                // the old collection and its tasks, so the stage stops reacting to tasks it no
                // longer holds.
                if (ReferenceEquals(_tasks, value)) return;
                _tasks.CollectionChanged -= Tasks_CollectionChanged;
                foreach (var task in _tasks)
                    task.PropertyChanged -= TaskPropertyChanged;
                _tasks = value;
                _tasks.CollectionChanged += Tasks_CollectionChanged;
                // Called with null arguments because the handler ignores them. The call refreshes
                // all four aggregates and subscribes every task already in the new collection.
                Tasks_CollectionChanged(null, null);
                OnPropertyChanged(nameof(Tasks));
            }
        }

        /// <summary>
        /// Count, CompletedCount, Progress and IsEmpty are computed on each read. Only the
        /// notifications raised below tell bindings to read them again.
        /// </summary>
        public int Count => Tasks.Count;
        public int CompletedCount => Tasks.Count(t => t.IsCompleted);

        /// <summary>
        /// Rounds the completed share to a whole percent with Math.Round's default midpoint-to-even
        /// rule. For example, 3 of 7 gives 42.86 and then 43, while 1 of 8 gives 12.5 and then 12.
        /// An empty stage reports 0 instead of dividing by zero.
        /// </summary>
        public int Progress => Tasks.Count == 0
            ? 0
            : (int)Math.Round((double)Tasks.Count(t => t.IsCompleted) / Tasks.Count * 100);

        public bool IsEmpty => Tasks.Count == 0;

        public ProjectStage()
        {
            // Hooks the initial empty collection; a later assignment to Tasks, such as during JSON
            // deserialization, rewires handlers through the setter.
            Tasks.CollectionChanged += Tasks_CollectionChanged;
        }

        private void Tasks_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs? e)
        {
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(CompletedCount));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(IsEmpty));
            foreach (var task in Tasks)
            {
                // This runs on every collection change and for every current task, not only newly
                // added ones. Removing before adding keeps each task at exactly one subscription.
                task.PropertyChanged -= TaskPropertyChanged;
                task.PropertyChanged += TaskPropertyChanged;
            }
        }

        private void TaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only completion affects the aggregates here; Count and IsEmpty depend on membership
            // alone and are refreshed by the collection event.
            if (e.PropertyName == nameof(ProjectTask.IsCompleted))
            {
                OnPropertyChanged(nameof(CompletedCount));
                OnPropertyChanged(nameof(Progress));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ProjectItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string TimeRange { get; set; } = "";
        public string Period { get; set; } = "";
        public ObservableCollection<string> MemberAvatars { get; set; } = new();
        public string AccentColor { get; set; } = "#2F6BFF";
        public string RootFolderPath { get; set; } = "";

        /// <summary>
        /// Plain backing numbers that change only through the setters below, which notify on every
        /// assignment. They keep their old values until RecalculateStats runs.
        /// </summary>
        private int _stageCount;
        private int _taskCount;
        private int _completed;
        private int _inProgress;
        private int _notStarted;
        private int _progress;

        public int StageCount
        {
            get => _stageCount;
            set { _stageCount = value; OnPropertyChanged(nameof(StageCount)); }
        }
        public int TaskCount
        {
            get => _taskCount;
            set { _taskCount = value; OnPropertyChanged(nameof(TaskCount)); }
        }
        public int Completed
        {
            get => _completed;
            set { _completed = value; OnPropertyChanged(nameof(Completed)); }
        }
        public int InProgress
        {
            get => _inProgress;
            set { _inProgress = value; OnPropertyChanged(nameof(InProgress)); }
        }
        public int NotStarted
        {
            get => _notStarted;
            set { _notStarted = value; OnPropertyChanged(nameof(NotStarted)); }
        }
        public int Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        public ObservableCollection<ProjectStage> Stages { get; set; } = new();
        public ObservableCollection<ProjectMember> Members { get; set; } = new();
        public ObservableCollection<ProjectFile> Files { get; set; } = new();

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RecalculateStats()
        {
            StageCount = Stages.Count;
            // Flattens every stage's tasks once, so all counts come from the same snapshot. For
            // example, stages with 3 and 5 tasks, 4 of them completed, give TaskCount 8, Completed
            // 4, NotStarted 4 and Progress 50.
            var allTasks = Stages.SelectMany(s => s.Tasks).ToList();
            TaskCount = allTasks.Count;
            Completed = allTasks.Count(t => t.IsCompleted);
            // Every unfinished task counts as not started and InProgress is set to 0, so Completed
            // plus NotStarted equals TaskCount.
            NotStarted = allTasks.Count(t => !t.IsCompleted);
            InProgress = 0;
            // Uses the same rounding as ProjectStage.Progress, and 0 when there are no tasks.
            Progress = TaskCount == 0 ? 0 : (int)Math.Round((double)Completed / TaskCount * 100);
        }
    }
}
