/*
 * Lists, browses, creates, uploads, downloads, renames, deletes, restores and shares files across
 * several configured disk roots, choosing on every call between direct file-system access and
 * requests to a host API. The choice is IsRemoteMode, true whenever a server address is set;
 * remote calls turn an absolute path back into a disk and relative path with SplitRemotePath, then
 * into an API path that starts with the disk's list index when more than one disk is configured.
 * Disk passwords cached after verification are put on the API client just before each remote call,
 * and are dropped when an error message mentions the access password. Local deletes move entries
 * into a .recycle folder under SharedRoot, and the recycle listing, restore and empty operations
 * work on that folder. Share links are either short codes issued by the server or long URLs signed
 * with HMAC-SHA256, both prefixed with an origin chosen by ShareOrigin or ShareOriginAsync.
 */
using LanCollab.Desktop.Models;
using NORVALOR.Shared;
using NORVALOR.Shared.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace LanCollab.Desktop.Services
{
    // 局域网文件共享（多磁盘）
    //  - 非 RemoteMode：直接访问本机/UNC 下配置的多个共享磁盘根目录
    //  - RemoteMode：通过 NorvalorApiClient.Files 访问主机上的虚拟文件系统，多盘映射为固定下标
    //              （0、1、2…）对应磁盘列表顺序
    public class FileShareService
  {
    /// <summary>
    /// Process-wide instance, and the only one the static settings handler refreshes when the disk
    /// list changes.
    /// </summary>
    public static FileShareService Instance { get; } = new FileShareService();

    /// <summary>
    /// Serializes the loaded-flag check and list replacement in PreloadRemoteSharedDisks with the
    /// reset in RefreshRemoteSharedDisks.
    /// </summary>
    private readonly object _remoteLock = new();
    /// <summary>
    /// Full paths of the configured disks, in settings order; a disk's position here is the index
    /// ToRemotePath sends to the host, so the order must match the host's.
    /// </summary>
    private List<string> _remoteSharedDisks = new();

    /// <summary>
    /// Runs once for the type, before Instance is first used, so the subscription exists before any
    /// caller can read the disk list.
    /// </summary>
    static FileShareService()
    {
      // 磁盘列表变更时清缓存并重新加载
      SettingsService.Instance.PropertyChanged += OnSettingsPropertyChanged;
    }

    /// <summary>
    /// Only a change to SharedDisks rebuilds the cache; a change to ServerAddress alone flips
    /// IsRemoteMode without reloading it.
    /// </summary>
    private static void OnSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // A settings change reaches Instance only, not other instances made through the public
      // constructor.
      if (e.PropertyName == nameof(SettingsService.SharedDisks))
        Instance.RefreshRemoteSharedDisks();
    }

    /// <summary>
    /// Leaves all state at the field initializers; the remote disk list stays empty until
    /// PreloadRemoteSharedDisks runs.
    /// </summary>
    public FileShareService()
    {
    }

    #region RemoteMode 判定

    /// <summary>
    /// Read again on each access, so every operation below picks its branch from the current
    /// settings at the moment it is called.
    /// </summary>
    public bool IsRemoteMode => !string.IsNullOrWhiteSpace(SettingsService.Instance.ServerAddress);

    // 查询某磁盘是否设了访问密码
    public bool DiskHasPassword(string diskRoot) => SettingsService.Instance.DiskHasPassword(diskRoot);

    // 校验某磁盘的访问密码
    public bool VerifyDiskPassword(string diskRoot, string password) =>
      SettingsService.Instance.VerifyDiskPassword(diskRoot, password);

    /// <summary>
    /// Keys go through SafeKey, so "D:\Share\" and "d:\share" share one entry; the case-insensitive
    /// comparer adds a second layer on top of the lowercasing.
    /// </summary>
    private readonly Dictionary<string, string> _diskPasswords = new(StringComparer.OrdinalIgnoreCase);

    // 是否已为某磁盘缓存（验证成功过的）访问密码
    public bool HasCachedDiskPassword(string diskRoot) => _diskPasswords.ContainsKey(SafeKey(diskRoot));

    /// <summary>
    /// Stores the value without checking it; HasCachedDiskPassword reports true afterwards whether
    /// or not the password is right.
    /// </summary>
    public void SetCachedDiskPassword(string diskRoot, string password) => _diskPasswords[SafeKey(diskRoot)] = password;
    public void ClearCachedDiskPassword(string diskRoot) => _diskPasswords.Remove(SafeKey(diskRoot));

    // 把某磁盘的访问密码设到 API 客户端（一次只带一盘）。仅远端模式、且该盘有缓存密码时生效；
    // 调用方在操作前调用，让后续 Files 请求自动带上该盘密码。
    public void ApplySharedPassword(string diskRoot)
    {
      var files = NorvalorApiClient.Instance.Files;
      // In every other case the password is reset to null, so a password set for one disk is not
      // sent along with requests for another disk.
      if (IsRemoteMode && !string.IsNullOrWhiteSpace(diskRoot)
        && _diskPasswords.TryGetValue(SafeKey(diskRoot), out var pwd))
        files.SharedPassword = pwd;
      else
        files.SharedPassword = null;
    }

    /// <summary>
    /// Normalizes a disk path into a dictionary key, e.g. "D:\Share\" becomes "d:\share"; when
    /// GetFullPath throws (null or an invalid path) it falls back to the trimmed, lowercased raw
    /// text, with null becoming "".
    /// </summary>
    private static string SafeKey(string p)
    {
      try { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant(); } catch { return (p ?? "").Trim().ToLowerInvariant(); }
    }

    private bool _remoteDisksLoaded;

    // 确保已加载共享磁盘列表（磁盘变更后可 Refresh 重建）
    public void PreloadRemoteSharedDisks()
    {
      // The cache is only used in remote mode; local mode reads the settings directly every time.
      if (!IsRemoteMode) return;
      lock (_remoteLock)
      {
        // Checked again under the lock so that two callers racing past the mode check load the
        // list only once.
        if (_remoteDisksLoaded) return;
        // Blank entries are dropped before GetFullPath; if GetFullPath throws for an entry, the
        // exception escapes, the flag stays false and the next call tries again.
        _remoteSharedDisks = SettingsService.Instance.SharedDisks
          .Where(d => !string.IsNullOrWhiteSpace(d))
          .Select(System.IO.Path.GetFullPath)
          .ToList();
        _remoteDisksLoaded = true;
      }
    }

    // 磁盘列表变更后清空缓存并重新加载
    public void RefreshRemoteSharedDisks()
    {
      // Clearing the old list in place also empties any read-only view that SharedDisks returned
      // earlier, because Preload then assigns a new list instead of refilling the old one.
      lock (_remoteLock)
      {
        _remoteDisksLoaded = false;
        _remoteSharedDisks.Clear();
      }
      // Called outside the lock because Preload takes the lock itself; in local mode it returns at
      // once and only the flag reset remains.
      PreloadRemoteSharedDisks();
    }

    public string SharedRoot
    {
      get
      {
        // Does not call Preload, so this is "" until some other member has loaded the cache.
        if (IsRemoteMode) return _remoteSharedDisks.FirstOrDefault() ?? "";
        return SettingsService.Instance.SharedRoot;
      }
    }

    public IReadOnlyList<string> SharedDisks
    {
      get
      {
        if (IsRemoteMode)
        {
          // Loads lazily on first read in remote mode; the returned view wraps the cached list
          // instance itself.
          PreloadRemoteSharedDisks();
          return _remoteSharedDisks.AsReadOnly();
        }
        return SettingsService.Instance.SharedDisks;
      }
    }

    /// <summary>
    /// Only the local branches use this; for example a SharedRoot of D:\Share gives
    /// D:\Share\.recycle.
    /// </summary>
    public string RecycleRoot => System.IO.Path.Combine(SharedRoot, ".recycle");
    /// <summary>
    /// In remote mode this reads the cache without loading it, so it is false until the disks have
    /// been loaded.
    /// </summary>
    public bool IsReady => IsRemoteMode ? _remoteSharedDisks.Any() : Directory.Exists(SharedRoot);

    public void EnsureRoot()
    {
      // Remote disks live on the host, so nothing is created here.
      if (IsRemoteMode) return;
      if (!Directory.Exists(SharedRoot)) Directory.CreateDirectory(SharedRoot);
    }

    #endregion

    // 主机端：每个磁盘仅建根目录
    public void EnsureAllRoots()
    {
      // Only the host creates roots; in remote mode there is nothing local to create.
      if (IsRemoteMode) return;
      foreach (var root in SharedDisks)
      {
        if (string.IsNullOrWhiteSpace(root)) continue;
        // Failures are ignored per root, so one unreachable or invalid root does not stop the
        // others from being created.
        try
        {
          var full = System.IO.Path.GetFullPath(root);
          if (!Directory.Exists(full)) Directory.CreateDirectory(full);
        }
        catch { }
      }
    }

    #region 回收站查询

    public ObservableCollection<RecycleItem> GetRecycleItems()
    {
      if (IsRemoteMode) return GetRemoteRecycleItems();
      return GetLocalRecycleItems();
    }

    private ObservableCollection<RecycleItem> GetLocalRecycleItems()
    {
      var list = new ObservableCollection<RecycleItem>();
      // A missing recycle folder means nothing has been deleted yet, so this yields an empty list.
      if (!Directory.Exists(RecycleRoot)) return list;

      // Entries are sorted by full path in descending string order, not by deletion time.
      foreach (var p in Directory.EnumerateFileSystemEntries(RecycleRoot)
                        .OrderByDescending(x => x))
      {
        var name = System.IO.Path.GetFileName(p);
        bool isDir = Directory.Exists(p);
        // Also made for directories because LastWriteTime works on a FileInfo for a folder; Length
        // does not, which is why it is read only in the file branch.
        var fi = new FileInfo(p);
        long size = 0;
        if (isDir)
        {
          // A folder's size is the sum of all files beneath it; any access error while enumerating
          // leaves it at 0.
          try { size = Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
          catch { }
        }
        else size = fi.Length;

        // The Id is a new GUID on each listing, so items cannot be matched across reloads by Id;
        // OriginalPath equals TrashPath because the original location is not recorded anywhere.
        list.Add(new RecycleItem
        {
          Id = Guid.NewGuid().ToString("N"),
          Name = name,
          TrashPath = p,
          OriginalPath = p,
          Size = FormatSize(size),
          DeletedAt = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
          IsFolder = isDir
        });
      }
      return list;
    }

    /// <summary>
    /// Runs the async call on the thread pool and blocks until it finishes, so its continuations do
    /// not need the calling thread's synchronization context; GetAwaiter().GetResult() rethrows the
    /// original exception rather than an AggregateException, which keeps the message readable for
    /// RemoteFileCall's filter.
    /// </summary>
    private static T RemoteCall<T>(Func<System.Threading.Tasks.Task<T>> action)
        => System.Threading.Tasks.Task.Run(action).GetAwaiter().GetResult();

    // 带密码处理的远端调用：先带上该磁盘的访问密码；若返回「访问密码 ... 」则清掉错误的缓存。
    private T RemoteFileCall<T>(string diskRoot, Func<System.Threading.Tasks.Task<T>> action)
    {
      ApplySharedPassword(diskRoot);
      // The filter runs before the stack unwinds; a matching error clears the cached password and
      // is then rethrown unchanged to the caller.
      try { return RemoteCall(action); }
      catch (Exception ex) when (ex.Message?.Contains("访问密码", StringComparison.Ordinal) == true) { ClearCachedDiskPassword(diskRoot); throw; }
    }

    private ObservableCollection<RecycleItem> GetRemoteRecycleItems()
    {
      // Every configured disk is queried in turn, and their recycle items are merged into one
      // list.
      PreloadRemoteSharedDisks();
      var list = new ObservableCollection<RecycleItem>();
      foreach (var disk in _remoteSharedDisks)
      {
        // A disk that fails, for example with a wrong or missing password, is skipped, so the list
        // still shows the other disks' items.
        try
        {
          // With two disks the second one's recycle folder becomes "1/.recycle"; with a single
          // disk it is just ".recycle".
          var recyclePath = ToRemotePath(disk, ".recycle");
          foreach (var dto in RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.ListRecycleAsync(recyclePath)))
            list.Add(MapDtoToRecycleItem(disk, dto));
        }
        catch { }
      }
      return list;
    }

    #endregion

    #region 还原/清空

    public string RestoreFromRecycle(RecycleItem item)
    {
      if (IsRemoteMode) return RestoreRemoteRecycleItem(item);
      return RestoreLocalRecycleItem(item);
    }

    private string RestoreLocalRecycleItem(RecycleItem item)
    {
      // Returns a message string instead of throwing, in the same way as the other failure paths
      // of both restore methods.
      if (string.IsNullOrEmpty(item.TrashPath) || (!File.Exists(item.TrashPath) && !Directory.Exists(item.TrashPath)))
        return "回收站中已不存在该文件";

      // TrashPath 形如 <Root>\.recycle\名称
      // 取相对回收站的路径，拼回根目录还原
      var rootFull = System.IO.Path.GetFullPath(SharedRoot);
      // E.g. RecycleRoot D:\Share\.recycle and TrashPath D:\Share\.recycle\a.docx give rel
      // "a.docx" and a restore path of D:\Share\a.docx; entries are stored flat, so they return to
      // the root's top level, and a timestamp-renamed entry returns under that new name.
      var rel = System.IO.Path.GetRelativePath(System.IO.Path.GetFullPath(RecycleRoot), item.TrashPath);
      var restorePath = System.IO.Path.Combine(rootFull, rel);

      try
      {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(restorePath)!);
        // Both moves throw when the destination already exists, and that error comes back as the
        // restore-failed message.
        if (Directory.Exists(item.TrashPath)) Directory.Move(item.TrashPath, restorePath);
        else File.Move(item.TrashPath, restorePath);
        return restorePath;
      }
      catch (Exception ex) { return "恢复失败：" + ex.Message; }
    }

    private string RestoreRemoteRecycleItem(RecycleItem item)
    {
      if (string.IsNullOrWhiteSpace(item.TrashPath)) return "回收站条目路径为空";
      // 磁盘根由 TrashPath 推断
      var (disk, _, _) = SplitRemotePath(item.TrashPath);
      ApplySharedPassword(disk);
      // TrashPath is already an API path built by MapDtoToRecycleItem, disk index included, so it
      // is sent unchanged.
      var (ok, err) = RemoteCall(() => NorvalorApiClient.Instance.Files.RestoreRecycleAsync(item.TrashPath));
      // Unlike RemoteFileCall, this restore returns a tuple instead of throwing, so the password
      // check is done here by hand.
      if (!ok && err?.Contains("访问密码", StringComparison.Ordinal) == true) ClearCachedDiskPassword(disk);
      // On success the remote restore returns the literal "ok", while the local restore returns
      // the restored path.
      // Failures carry the 恢复失败 prefix that RecycleDialog tests for, as the local restore's do.
      return ok ? "ok" : "恢复失败：" + err;
    }

    public void EmptyRecycle()
    {
      if (IsRemoteMode)
      {
        PreloadRemoteSharedDisks();
        // Each disk gets its own password before its request; the first failure throws, and disks
        // later in the list are then left as they are.
        foreach (var disk in _remoteSharedDisks)
        {
          ApplySharedPassword(disk);
          var (ok, err) = RemoteCall(() => NorvalorApiClient.Instance.Files.EmptyRecycleAsync(ToRemotePath(disk, ".recycle")));
          if (!ok && err?.Contains("访问密码", StringComparison.Ordinal) == true) ClearCachedDiskPassword(disk);
          if (!ok) throw new IOException(err);
        }
        return;
      }

      if (!Directory.Exists(RecycleRoot)) return;
      // Deleting and recreating the folder removes every recycled entry at once and leaves an
      // empty recycle folder in place.
      Directory.Delete(RecycleRoot, recursive: true);
      Directory.CreateDirectory(RecycleRoot);
    }

    #endregion

    #region 路径工具

    public string Resolve(string relativePath) => Resolve(SharedRoot, relativePath);

    /// <summary>
    /// Maps a path relative to a disk root onto the disk and clamps it inside that root: with root
    /// D:\Share, "a/b" gives D:\Share\a\b, while "..\..\x" or an absolute path resolves outside the
    /// root and returns D:\Share itself.
    /// </summary>
    public string Resolve(string diskRoot, string relativePath)
    {
      var root = System.IO.Path.GetFullPath(diskRoot);
      // An empty relative path means the root itself.
      if (string.IsNullOrEmpty(relativePath)) return root;
      var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath.Replace('/', '\\')));
      // Requiring the root to be followed by "\" stops D:\Share from matching a sibling folder
      // such as D:\Shared.
      if (!full.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
          && !full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        return root;
      return full;
    }

    // 从绝对路径推导磁盘 + 相对路径（RemoteMode 下用于文件操作）
    public bool TrySplitRemotePath(string absolutePath, out string diskRoot, out string relativePath)
    {
      diskRoot = "";
      relativePath = "";
      if (string.IsNullOrWhiteSpace(absolutePath)) return false;
      var abs = absolutePath.Replace('/', '\\').TrimEnd('\\');
      // In remote mode this reads the cached list without loading it first; diskRoot is returned
      // exactly as configured, trailing separator and all.
      foreach (var root in (IsRemoteMode ? _remoteSharedDisks : SettingsService.Instance.SharedDisks).OrderByDescending(r => r.Length))
      {
        var r = root.TrimEnd('\\');
        if (abs.Equals(r, StringComparison.OrdinalIgnoreCase) || abs.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
        {
          diskRoot = root;
          // Skips the root and its separator; a path equal to the root gives an empty relative
          // path.
          relativePath = abs.Length > r.Length ? abs[(r.Length + 1)..] : "";
          return true;
        }
      }
      return false;
    }

    #endregion

    #region 列表数据（磁盘/回收站）

    public ObservableCollection<FileItem> GetEntries(string relativePath) => GetEntries(SharedRoot, relativePath);

    public ObservableCollection<FileItem> GetEntries(string diskRoot, string relativePath)
    {
      if (IsRemoteMode) return GetRemoteEntries(diskRoot, relativePath);
      return GetLocalEntries(diskRoot, relativePath);
    }

    private ObservableCollection<FileItem> GetLocalEntries(string diskRoot, string relativePath)
    {
      var list = new ObservableCollection<FileItem>();
      // Resolve clamps the directory, so a relative path that escapes the disk lists the root
      // instead.
      var dir = Resolve(diskRoot, relativePath);
      if (!Directory.Exists(dir)) return list;

      // Folders come first and files after them, each group sorted by full path.
      foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x))
      {
        var di = new DirectoryInfo(d);
        list.Add(new FileItem
        {
          Name = di.Name,
          Kind = "文件夹",
          Size = "",
          Modified = di.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
          Owner = "系统",
          IconGlyph = "\uE8B7",
          FullPath = di.FullName,
          IsFolder = true
        });
      }

      foreach (var f in Directory.GetFiles(dir).OrderBy(x => x))
      {
        var fi = new FileInfo(f);
        var ext = fi.Extension;
        list.Add(new FileItem
        {
          Name = fi.Name,
          Kind = GetKind(ext),
          Size = FormatSize(fi.Length),
          Modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
          Owner = "系统",
          IconGlyph = GetGlyph(ext),
          FullPath = fi.FullName,
          IsFolder = false,
          SizeBytes = fi.Length,
          // 图片：缩略图即自身路径
          ThumbnailPath = IsImageExt(ext) ? fi.FullName : ""
        });
      }
      return list;
    }

    private ObservableCollection<FileItem> GetRemoteEntries(string diskRoot, string relativePath)
    {
      PreloadRemoteSharedDisks();
      // An empty disk root falls back to the first configured disk.
      if (string.IsNullOrWhiteSpace(diskRoot)) diskRoot = GetDefaultRemoteDiskRoot();

      // Unlike the recycle listing, a failure here propagates to the caller.
      var dtos = RemoteFileCall(diskRoot, () => NorvalorApiClient.Instance.Files.ListFilesAsync(ToRemotePath(diskRoot, relativePath)));
      var list = new ObservableCollection<FileItem>();
      foreach (var dto in dtos)
      {
        // Built with "\" to match local relative paths; ToRemotePath turns it into "/" when the
        // path is used later.
        var childRel = string.IsNullOrWhiteSpace(relativePath) ? dto.Name : (relativePath + "\\" + dto.Name);
        list.Add(MapDtoToFileItem(diskRoot, childRel, dto));
      }
      return list;
    }

    #endregion

    #region 目录树

    public ObservableCollection<FolderNode> BuildTree(string relativePath) => BuildTree(SharedRoot, relativePath);

    public ObservableCollection<FolderNode> BuildTree(string diskRoot, string relativePath)
    {
      if (IsRemoteMode) return BuildRemoteTree(diskRoot, relativePath);
      return BuildLocalTree(diskRoot, relativePath);
    }

    private ObservableCollection<FolderNode> BuildLocalTree(string diskRoot, string relativePath)
    {
      var nodes = new ObservableCollection<FolderNode>();
      var dir = Resolve(diskRoot, relativePath);
      if (!Directory.Exists(dir)) return nodes;

      foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x))
      {
        var di = new DirectoryInfo(d);
        // Only the direct subfolders are loaded; each node fills its children later, when
        // expanded.
        nodes.Add(LoadLocalNode(diskRoot, di));
      }
      return nodes;
    }

    private FolderNode LoadLocalNode(string diskRoot, DirectoryInfo dir)
    {
      var node = new FolderNode
      {
        Name = dir.Name,
        FullPath = dir.FullName,
        DiskRoot = diskRoot,
        RelativePath = GetRelativePath(diskRoot, dir.FullName)
      };

      try
      {
        // The "Loading..." placeholder only marks a node that can be expanded; if enumeration
        // fails (e.g. access denied) the node gets no placeholder and shows as a leaf.
        if (Directory.EnumerateDirectories(dir.FullName).Any())
          node.Children.Add(new FolderNode { Name = "Loading..." });
      }
      catch { }

      return node;
    }

    private ObservableCollection<FolderNode> BuildRemoteTree(string diskRoot, string relativePath)
    {
      PreloadRemoteSharedDisks();
      if (string.IsNullOrWhiteSpace(diskRoot)) diskRoot = GetDefaultRemoteDiskRoot();

      var dtos = RemoteFileCall(diskRoot, () => NorvalorApiClient.Instance.Files.ListFilesAsync(ToRemotePath(diskRoot, relativePath)));
      var nodes = new ObservableCollection<FolderNode>();
      // Files are skipped because the tree shows folders only.
      foreach (var dto in dtos.Where(x => x.IsDir))
      {
        var childRel = string.IsNullOrWhiteSpace(relativePath) ? dto.Name : (relativePath + "\\" + dto.Name);
        var node = new FolderNode
        {
          Name = dto.Name,
          FullPath = CombineRemote(diskRoot, childRel),
          DiskRoot = diskRoot,
          RelativePath = childRel
        };
        // The host listing says nothing about grandchildren, so every remote folder gets a
        // placeholder whether or not it has subfolders.
        node.Children.Add(new FolderNode { Name = "Loading..." });
        nodes.Add(node);
      }
      return nodes;
    }

    /// <summary>
    /// Returns false on any enumeration error as well as for a folder with no subfolders.
    /// </summary>
    private static bool HasSubFolders(string path)
    {
      try
      {
        return Directory.EnumerateDirectories(path).Any();
      }
      catch { return false; }
    }

    private string GetRelativePath(string diskRoot, string fullPath)
    {
      var rel = System.IO.Path.GetRelativePath(System.IO.Path.GetFullPath(diskRoot), System.IO.Path.GetFullPath(fullPath));
      // GetRelativePath gives "." for the root itself, which is turned into an empty relative
      // path.
      return rel == "." ? "" : rel;
    }

    #endregion

    #region 操作

    public void CreateFolder(string relativePath, string name)
    {
      CreateFolder(SharedRoot, relativePath, name);
    }

    public void CreateFolder(string diskRoot, string relativePath, string name)
    {
      if (IsRemoteMode)
      {
        PreloadRemoteSharedDisks();
        if (string.IsNullOrWhiteSpace(diskRoot)) diskRoot = GetDefaultRemoteDiskRoot();
        var remoteRel = ToRemotePath(diskRoot, relativePath);
        // The host gets the parent's API path and the new folder name as separate arguments.
        var (ok, err) = RemoteFileCall(diskRoot, () => NorvalorApiClient.Instance.Files.MkdirAsync(remoteRel, name));
        if (!ok) throw new IOException(err);
        return;
      }

      var parent = Resolve(diskRoot, relativePath);
      // Directory.CreateDirectory does nothing when the folder already exists.
      Directory.CreateDirectory(System.IO.Path.Combine(parent, name));
    }

    // 递归创建相对路径下的所有目录。
    // Remote 模式逐级调用 Mkdir；Local 模式直接在磁盘根下建目录。
    public void CreateFolderTree(string diskRoot, string relativePath)
    {
      if (IsRemoteMode)
      {
        PreloadRemoteSharedDisks();
        if (string.IsNullOrWhiteSpace(diskRoot)) diskRoot = GetDefaultRemoteDiskRoot();
        // Slashes are normalized and trimmed, so "\a\b\" and "a/b" give the same steps, and a
        // blank path creates nothing.
        var path = (relativePath ?? "").Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(path)) return;
        var parts = path.Split('/');
        string current = "";
        foreach (var part in parts)
        {
          current = string.IsNullOrEmpty(current) ? part : current + "/" + part;
          // The lambda captures the shared variable current, which is safe here because
          // RemoteFileCall blocks until the call finishes, before the next iteration changes
          // current.
          var (ok, err) = RemoteFileCall(diskRoot, () => NorvalorApiClient.Instance.Files.MkdirAsync(ToRemotePath(diskRoot, ""), current));
          // The first failure throws, and the levels created before it stay in place.
          if (!ok) throw new IOException(err);
        }
        return;
      }
      var abs = Resolve(diskRoot, relativePath);
      if (!Directory.Exists(abs)) Directory.CreateDirectory(abs);
    }

    public void Upload(string relativePath, string[] files)
    {
      Upload(SharedRoot, relativePath, files);
    }

    public void Upload(string diskRoot, string relativePath, string[] files)
    {
      if (IsRemoteMode)
      {
        PreloadRemoteSharedDisks();
        if (string.IsNullOrWhiteSpace(diskRoot)) diskRoot = GetDefaultRemoteDiskRoot();
        var remoteRel = ToRemotePath(diskRoot, relativePath);
        foreach (var f in files)
        {
          // Source paths that do not exist are skipped silently, in both modes.
          if (!File.Exists(f)) continue;
          var (ok, err) = RemoteFileCall(diskRoot, () => NorvalorApiClient.Instance.Files.UploadAsync(remoteRel, f, null));
          // Files uploaded before a failure remain on the host.
          if (!ok) throw new IOException(err);
        }
        return;
      }

      var dir = Resolve(diskRoot, relativePath);
      foreach (var f in files)
      {
        if (!File.Exists(f)) continue;
        var name = System.IO.Path.GetFileName(f);
        var dst = System.IO.Path.Combine(dir, name);
        // 覆盖上传
        File.Copy(f, dst, overwrite: true);
      }
    }

    public void Download(FileItem item, string targetDir)
    {
      if (IsRemoteMode)
      {
        // FullPath is the pseudo-absolute path built by CombineRemote, which is how the disk can
        // be recovered here.
        var (disk, parentRel, leaf) = SplitRemotePath(item.FullPath);
        if (string.IsNullOrWhiteSpace(disk)) throw new IOException("无法识别文件所属磁盘");
        Directory.CreateDirectory(targetDir);
        var dst = System.IO.Path.Combine(targetDir, item.Name);
        // E.g. D:\Share\docs\a.pdf splits into D:\Share, "docs" and "a.pdf", which rejoin as
        // "docs\a.pdf"; with two disks and D:\Share first, the API path is "0/docs/a.pdf".
        var relPath = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));

        // The total starts at 0 because the size is not known until the progress reports arrive.
        var dm = DownloadManager.Instance.Begin(item.Name, 0);
        var prog = new Progress<(long read, long total)>(p => DownloadManager.Instance.Update(dm, p.read, p.total));
        var (ok, err) = RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.DownloadAsync(relPath, dst, prog));
        // The download entry is marked finished or failed before any exception, so the download
        // list reflects the result either way.
        if (ok) DownloadManager.Instance.Finish(dm); else DownloadManager.Instance.Fail(dm, err);
        if (!ok) throw new IOException(err);
        return;
      }

      // A missing source returns without creating a download entry.
      if (string.IsNullOrEmpty(item.FullPath) || !File.Exists(item.FullPath)) return;
      Directory.CreateDirectory(targetDir);
      var dstLocal = System.IO.Path.Combine(targetDir, item.Name);
      var localDownload = DownloadManager.Instance.Begin(item.Name, new FileInfo(item.FullPath).Length);
      // The copy overwrites any existing file of the same name in the target folder.
      try { File.Copy(item.FullPath, dstLocal, overwrite: true); DownloadManager.Instance.Finish(localDownload); }
      catch (Exception ex) { DownloadManager.Instance.Fail(localDownload, ex.Message); throw; }
    }

    // 文件夹下载（压缩为 zip）。onProgress 接收 0~1 的进度（可为 null）
    // Local 同步压缩；Remote 调 /api/files/zip 流式落盘
    public void DownloadFolder(FileItem item, string zipPath, Action<double>? onProgress = null)
    {
      var dm = DownloadManager.Instance.Begin(item.Name + ".zip", 0);
      // Maps a 0–1 fraction onto a 0–100 scale for the download list: 0.37 becomes Update(dm, 37,
      // 100).
      void Report(double p) { DownloadManager.Instance.Update(dm, (long)(p * 100), 100); onProgress?.Invoke(p); }
      try
      {
        if (IsRemoteMode)
        {
          var (disk, parentRel, leaf) = SplitRemotePath(item.FullPath);
          if (string.IsNullOrWhiteSpace(disk)) throw new IOException("无法识别文件夹所属磁盘");
          // Any existing zip is removed first, so the archive never mixes in old entries.
          if (File.Exists(zipPath)) File.Delete(zipPath);
          var relPath = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));
          var (ok, err) = RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.DownloadZipAsync(
            relPath, zipPath, new Progress<(long read, long total)>(p => Report(p.total == 0 ? 0 : (double)p.read / p.total))));
          if (!ok) throw new IOException(err);
          Report(1.0);
          DownloadManager.Instance.Finish(dm);
        }
        else
        {
          if (string.IsNullOrEmpty(item.FullPath) || !Directory.Exists(item.FullPath)) return;
          if (File.Exists(zipPath)) File.Delete(zipPath);
          // Only files are enumerated, so empty subfolders do not become entries of their own.
          var files = Directory.GetFiles(item.FullPath, "*", SearchOption.AllDirectories);
          var total = files.Length;
          // A folder with no files anywhere under it is zipped with its own name as the base
          // directory, so the archive is not left with no entries at all.
          if (total == 0) { ZipFile.CreateFromDirectory(item.FullPath, zipPath, CompressionLevel.Optimal, true); Report(1.0); DownloadManager.Instance.Finish(dm); return; }
          using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
          {
            // Trailing separators are trimmed so that Substring(parent.Length + 1) skips exactly
            // one separator: the file D:\Share\docs\x\a.txt under D:\Share\docs becomes the entry
            // "x\a.txt".
            var parent = item.FullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            for (var i = 0; i < total; i++)
            {
              var f = files[i];
              var entryName = f.Substring(parent.Length + 1);
              zip.CreateEntryFromFile(f, entryName, CompressionLevel.Optimal);
              // Progress counts files rather than bytes, so one large file moves the bar as much
              // as a small one.
              Report((double)(i + 1) / total);
            }
            DownloadManager.Instance.Finish(dm);
          }
        }
      }
      catch (Exception ex) { DownloadManager.Instance.Fail(dm, ex.Message); throw; }
    }

    public void Delete(FileItem item)
    {
      if (IsRemoteMode)
      {
        var (disk, parentRel, leaf) = SplitRemotePath(item.FullPath);
        // A path that matches no remote disk is ignored rather than reported.
        if (string.IsNullOrWhiteSpace(disk)) return;
        var relPath = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));
        var (ok, err) = RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.DeleteAsync(relPath));
        if (!ok) throw new IOException(err);
        return;
      }

      if (string.IsNullOrEmpty(item.FullPath)) return;
      // Local deletes go through DeletePath, which moves the entry into the recycle folder instead
      // of erasing it.
      DeletePath(item.FullPath);
    }

    public void DeletePath(string fullPath)
    {
      if (IsRemoteMode)
      {
        var (disk, parentRel, leaf) = SplitRemotePath(fullPath);
        if (string.IsNullOrWhiteSpace(disk)) return;
        var relPath = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));
        var (ok, err) = RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.DeleteAsync(relPath));
        if (!ok) throw new IOException(err);
        return;
      }

      if (string.IsNullOrEmpty(fullPath)) return;
      var isDir = Directory.Exists(fullPath);
      var isFile = File.Exists(fullPath);
      if (!isDir && !isFile) return;

      // Deleted entries are stored flat in the recycle folder, under their file name only.
      Directory.CreateDirectory(RecycleRoot);
      var name = System.IO.Path.GetFileName(fullPath);
      var baseName = name;
      // On a name collision a timestamp is inserted: "report.docx" becomes
      // "report_<yyyyMMddHHmmss>.docx"; another delete of the same name within the same second
      // hits an existing target, and the move throws.
      if (File.Exists(System.IO.Path.Combine(RecycleRoot, baseName)) ||
          Directory.Exists(System.IO.Path.Combine(RecycleRoot, baseName)))
      {
        baseName = $"{System.IO.Path.GetFileNameWithoutExtension(name)}_{DateTime.Now:yyyyMMddHHmmss}{System.IO.Path.GetExtension(name)}";
      }
      var dest = System.IO.Path.Combine(RecycleRoot, baseName);

      if (isDir)
      {
        // Directory.Move cannot move across volumes, so a folder on a different volume root from
        // the recycle folder is copied and then deleted instead.
        if (string.Equals(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(fullPath)),
              System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(dest)), StringComparison.OrdinalIgnoreCase))
          Directory.Move(fullPath, dest);
        else
          MoveDirectoryAcrossVolumes(fullPath, dest);
      }
      else File.Move(fullPath, dest);
    }

    /// <summary>
    /// Copies every file in the tree, recursing into subfolders, and deletes the source only after
    /// the whole tree has been copied; an exception partway leaves a partial copy and an intact
    /// source.
    /// </summary>
    private static void MoveDirectoryAcrossVolumes(string src, string dst)
    {
      Directory.CreateDirectory(dst);
      foreach (var f in Directory.GetFiles(src))
        File.Copy(f, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(f)));
      foreach (var d in Directory.GetDirectories(src))
        MoveDirectoryAcrossVolumes(d, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(d)));
      Directory.Delete(src, recursive: true);
    }

    public void Rename(FileItem item, string newName)
    {
      if (IsRemoteMode)
      {
        var (disk, parentRel, leaf) = SplitRemotePath(item.FullPath);
        if (string.IsNullOrWhiteSpace(disk)) return;
        var relPath = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));
        // The host gets the current API path and only the new leaf name.
        var (ok, err) = RemoteFileCall(disk, () => NorvalorApiClient.Instance.Files.RenameAsync(relPath, newName));
        if (!ok) throw new IOException(err);
        return;
      }

      if (string.IsNullOrEmpty(item.FullPath) || string.IsNullOrWhiteSpace(newName)) return;
      var parent = System.IO.Path.GetDirectoryName(item.FullPath);
      if (parent == null) return;
      // The new name replaces only the last segment; Move throws when the target already exists,
      // and nothing happens if the item is gone.
      var dest = System.IO.Path.Combine(parent, newName);

      if (Directory.Exists(item.FullPath)) Directory.Move(item.FullPath, dest);
      else if (File.Exists(item.FullPath)) File.Move(item.FullPath, dest);
    }

    public void OpenInExplorer(FileItem item)
    {
      if (IsRemoteMode)
      {
        // Remote entries have no local path to open, so a notice is shown instead.
        AppMessageBox.Show("用户端模式下请在主机电脑上打开远程文件。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return;
      }

      if (string.IsNullOrEmpty(item.FullPath)) return;
      if (Directory.Exists(item.FullPath))
      {
        // Folders are opened with the shell's default handler.
        Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true });
        return;
      }
      if (File.Exists(item.FullPath))
      {
        // For files, "/select," opens the containing folder in Explorer with the file selected.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.FullPath}\"") { UseShellExecute = true });
      }
    }

    #endregion

    #region RemoteMode 辅助

    // 默认磁盘（虚拟树中下标 0 对应配置顺序第 1 个）
    private string GetDefaultRemoteDiskRoot()
    {
      PreloadRemoteSharedDisks();
      // Empty string when no disks are configured, which callers then pass on as the disk root.
      return _remoteSharedDisks.FirstOrDefault() ?? "";
    }

    // 从绝对路径推断 (disk, parentRel, leaf)，按远端磁盘列表匹配
    private (string disk, string parentRel, string leaf) SplitRemotePath(string fullPath)
    {
      // Example: with disk D:\Share, "D:\Share\docs\a.pdf" gives ("D:\Share", "docs", "a.pdf");
      // the longest matching root wins, as in TrySplitRemotePath.
      PreloadRemoteSharedDisks();
      var abs = (fullPath ?? "").Replace('/', '\\');
      foreach (var root in _remoteSharedDisks.OrderByDescending(r => r.Length))
      {
        var r = root.TrimEnd('\\');
        if (abs.Equals(r, StringComparison.OrdinalIgnoreCase) || abs.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
        {
          // A path equal to the root gives an empty rel, for which parent and leaf both end up as
          // "".
          var rel = abs.Substring(r.Length).TrimStart('\\');
          var parent = System.IO.Path.GetDirectoryName(rel) ?? "";
          var leaf = System.IO.Path.GetFileName(rel);
          return (root, parent, leaf);
        }
      }
      // 找不到则返回空磁盘 + 仅叶子
      return ("", "", System.IO.Path.GetFileName(abs));
    }

    // 将“磁盘根 + 磁盘内相对路径”转换为 API 路径（多盘时带盘符下标）
    private string ToRemotePath(string diskRoot, string relativePath)
    {
      var rel = (relativePath ?? "").Replace('\\', '/').Trim('/');
      var list = SharedDisks;
      if (list.Count <= 1) return rel;

      var root = System.IO.Path.GetFullPath(diskRoot);
      // A disk root that matches no list entry falls back to index 0, the first disk.
      var idx = 0;
      for (var i = 0; i < list.Count; i++)
      {
        if (string.Equals(System.IO.Path.GetFullPath(list[i]), root, StringComparison.OrdinalIgnoreCase))
        {
          idx = i;
          break;
        }
      }
      return string.IsNullOrEmpty(rel) ? $"{idx}" : $"{idx}/{rel}";
    }

    private string ToRecycleVirtualPath(string diskRoot, string relInsideRecycle)
    {
      // Example: ("D:\B", "x.txt") with D:\B as the second of two disks gives "1/.recycle/x.txt";
      // an empty inside path leaves ".recycle/", which ToRemotePath trims to ".recycle".
      var full = $".recycle/{(relInsideRecycle ?? "").Trim('/')}";
      return ToRemotePath(diskRoot, full);
    }

    private static string CombineRemote(string diskRoot, string relativePath)
    {
      // Builds the pseudo-absolute path stored in FullPath for remote items; SplitRemotePath later
      // depends on it starting with a configured disk root followed by "\".
      var root = (diskRoot ?? "").TrimEnd('\\');
      if (!string.IsNullOrWhiteSpace(relativePath))
        return root + "\\" + relativePath;
      return root;
    }

    /// <summary>
    /// Remote items carry no ThumbnailPath; their Owner is the host label instead of the local one.
    /// </summary>
    private static FileItem MapDtoToFileItem(string diskRoot, string relativePath, FileItemDto dto)
    {
      var ext = System.IO.Path.GetExtension(dto.Name);
      return new FileItem
      {
        Id = Guid.NewGuid().ToString("N"),
        Name = dto.Name,
        Kind = dto.IsDir ? "文件夹" : GetKind(ext),
        Size = dto.IsDir ? "" : FormatSize(dto.Size),
        Modified = dto.Modified.ToString("yyyy-MM-dd HH:mm"),
        Owner = "主机",
        IconGlyph = dto.IsDir ? "\uE8B7" : GetGlyph(ext),
        FullPath = CombineRemote(diskRoot, relativePath),
        IsFolder = dto.IsDir,
        SizeBytes = dto.Size
      };
    }

    private RecycleItem MapDtoToRecycleItem(string diskRoot, FileItemDto dto)
    {
      // TrashPath becomes an API path, not a local path, which RestoreRemoteRecycleItem sends back
      // unchanged.
      var trashPath = ToRecycleVirtualPath(diskRoot, dto.RelPath);
      return new RecycleItem
      {
        Id = Guid.NewGuid().ToString("N"),
        Name = dto.Name,
        TrashPath = trashPath,
        OriginalPath = trashPath,
        Size = dto.IsDir ? "—" : FormatSize(dto.Size),
        DeletedAt = dto.Modified.ToString("yyyy-MM-dd HH:mm"),
        IsFolder = dto.IsDir
      };
    }

    #endregion

    #region 公共工具

    /// <summary>
    /// Uses 1024-based steps with at most one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB"; anything from 1 GiB up is shown in GB.
    /// </summary>
    public static string FormatSize(long bytes)
    {
      if (bytes < 1024) return $"{bytes} B";
      if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
      if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
      return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
    }

    // 是否图片扩展名
    public static bool IsImageExt(string ext) => ext.ToLowerInvariant() switch
    {
      ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".jpeg" or ".webp" or ".tiff" => true,
      _ => false
    };

    // 是否图片文件
    public static bool IsImageName(string name)
    {
      var ext = System.IO.Path.GetExtension(name ?? "");
      // A name with no extension is never treated as an image.
      return ext.Length > 0 && IsImageExt(ext);
    }

    // 是否 PDF 文件
    public static bool IsPdfName(string name)
      => string.Equals(System.IO.Path.GetExtension(name ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);

    // 是否视频文件
    public static bool IsVideoName(string name)
    {
      var ext = System.IO.Path.GetExtension(name ?? "").ToLowerInvariant();
      // The extension is lowercased first, so the test ignores case.
      return ext is ".mp4" or ".mpg" or ".mkv" or ".avi" or ".mov" or ".wmv" or ".flv" or ".3gp" or ".ogv" or ".m4v" or ".webm" or ".mpeg" or ".ts";
    }

    // ===== 预览 / 缩略图 本地缓存 =====

    // 预览缓存目录（%TEMP%\NORVALOR_Preview）
    public static string PreviewCacheDir
    {
      get
      {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NORVALOR_Preview");
        // The folder is created on each access; a failure is ignored and the path is still
        // returned.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
      }
    }

    /// <summary>
    /// The first 12 hex characters (48 bits) of the MD5 of the UTF-8 path, lowercased; it keeps
    /// same-named files from different folders apart in the flat cache folder.
    /// </summary>
    private static string CacheKey(string relPath)
    {
      var bytes = System.Text.Encoding.UTF8.GetBytes(relPath ?? "");
      var hash = System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes));
      return hash[..12].ToLowerInvariant(); // 去重，用 RelPath 的 md5 做前缀
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_', e.g. "a:b.png" becomes "a_b.png"; blank
    /// input becomes "file".
    /// </summary>
    private static string SanitizeName(string name)
    {
      if (string.IsNullOrWhiteSpace(name)) return "file";
      foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
      return string.IsNullOrWhiteSpace(name) ? "file" : name;
    }

    private readonly object _previewLock = new();
    /// <summary>
    /// Maps API paths to local cached copies for the life of this instance; it is guarded by
    /// _previewLock because the async methods may run on different threads.
    /// </summary>
    private readonly Dictionary<string, string> _previewSessionCache = new(StringComparer.OrdinalIgnoreCase);

    private (string disk, string rel) ResolveRemoteRel(FileItem item)
    {
      var (disk, parentRel, leaf) = SplitRemotePath(item.FullPath);
      if (string.IsNullOrWhiteSpace(disk)) throw new IOException("无法识别文件所属磁盘");
      // Produces the same API path as Download, so preview and download address a file in the same
      // way.
      var rel = ToRemotePath(disk, string.IsNullOrWhiteSpace(parentRel) ? leaf : (parentRel + "\\" + leaf));
      return (disk, rel);
    }

    // 确保文件具备本地可解码副本：Local=直接原地址，Remote=先 DownloadAsync 到缓存目录。
    // 供即时预览使用。返回可直接使用的本地绝对路径。
    public async System.Threading.Tasks.Task<string> EnsurePreviewFileAsync(FileItem item)
    {
      if (item is null) throw new ArgumentNullException(nameof(item));
      if (item.IsFolder) throw new IOException("文件夹不支持预览，请双击进入。");

      if (!IsRemoteMode)
      {
        // Local files are previewed in place, with no copy made.
        if (string.IsNullOrEmpty(item.FullPath) || !File.Exists(item.FullPath))
          throw new FileNotFoundException("文件不存在或已被移动/删除。", item.Name);
        return item.FullPath;
      }

      var (disk, relPath) = ResolveRemoteRel(item);
      // The cache name joins the path hash and the sanitized name, e.g. "<12 hex>_a.pdf", so the
      // name stays readable while the hash tells paths apart.
      var dst = System.IO.Path.Combine(PreviewCacheDir, CacheKey(relPath) + "_" + SanitizeName(item.Name));

      lock (_previewLock)
      {
        // A session entry is used only while its file still exists, so a cache file deleted from
        // the temp folder is fetched again.
        if (_previewSessionCache.TryGetValue(relPath, out var cachedPath) && File.Exists(cachedPath))
          return cachedPath!;
      }

      // A file already at dst, including one left by an earlier run, is reused without downloading
      // again.
      if (!File.Exists(dst))
      {
        ApplySharedPassword(disk);
        // Awaited directly instead of through RemoteFileCall, so the caller's thread is not
        // blocked.
        var (ok, err) = await NorvalorApiClient.Instance.Files.DownloadAsync(relPath, dst, null);
        if (!ok) throw new IOException(err ?? "下载失败");
      }

      lock (_previewLock) { _previewSessionCache[relPath] = dst; }
      return dst;
    }

    // 获取缩略图：图片返回本地路径（Local 原图 / Remote 下载到缓存），其他返回 null。
    public async System.Threading.Tasks.Task<string?> EnsureThumbAsync(FileItem item)
    {
      try
      {
        // Any exception below gives null, so a failed thumbnail falls back to the icon instead of
        // surfacing an error.
        if (item is null || item.IsFolder || !IsImageName(item.Name)) return null;
        // 大图不自动拉（>8MB 退化为图标，避免花流量）
        if (item.SizeBytes > 0 && item.SizeBytes > ThumbAutoMaxBytes) return null;

        // Size 0 (unknown) passes the limit check; locally the original image is used directly.
        if (!IsRemoteMode)
        {
          return File.Exists(item.FullPath) ? item.FullPath : null;
        }

        var (disk, rel) = ResolveRemoteRel(item);
        // The "t_" prefix keeps thumbnail copies apart from preview copies of the same file.
        var dst = System.IO.Path.Combine(PreviewCacheDir, "t_" + CacheKey(rel) + "_" + SanitizeName(item.Name));
        if (File.Exists(dst)) return dst;

        ApplySharedPassword(disk);
        var (ok, _) = await NorvalorApiClient.Instance.Files.DownloadAsync(rel, dst, null);
        return ok && File.Exists(dst) ? dst : null;
      }
      catch { return null; }
    }


    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes; a 9 MB image therefore gets no automatic thumbnail.
    /// </summary>
    private const long ThumbAutoMaxBytes = 8L * 1024 * 1024;

    #endregion

    #region 分享链接（全员可读 / 公司内部，可设过期）

    // 解析分享链接，返回磁盘内相对路径（供收件人导航）。支持 /api/files/download?path=…&v=… ，
    // 以及不含 http 的纯相对路径（如 "磁盘2/file.pdf"）。
    public static bool TryParseShareUrl(string input, out string relative)
    {
      relative = "";
      if (string.IsNullOrWhiteSpace(input)) return false;
      var s = input.Trim();
      if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
      {
        if (s.IndexOf("/api/files/", StringComparison.OrdinalIgnoreCase) < 0) return false;
        var qi = s.IndexOf("path=", StringComparison.OrdinalIgnoreCase);
        if (qi < 0) return false;
        var rest = s.Substring(qi + 5);
        var amp = rest.IndexOf('&');
        var enc = amp > 0 ? rest.Substring(0, amp) : rest;
        relative = Uri.UnescapeDataString(enc).Replace('\\', '/').Trim('/');
        return !string.IsNullOrEmpty(relative);
      }

      // 用户可能直接写 "磁盘2/x.pdf"
      var t = s.Replace('\\', '/').Trim('/');
      // Plain text counts as a path when it contains "/" or looks like a file name longer than
      // four characters with no spaces: "report.pdf" passes, "a.b" does not.
      if (t.Contains('/') || (t.Length > 4 && t.Contains('.') && !t.Contains(' ')))
      {
        relative = t;
        return true;
      }
      return false;
    }

    // 从短链（…/s/abc123）中解析 token。
    public static bool TryParseShortShareCode(string input, out string code)
    {
      code = "";
      if (string.IsNullOrWhiteSpace(input)) return false;
      var s = input.Trim();
      int i;
      if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
          s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
          s.StartsWith("norvalor://", StringComparison.OrdinalIgnoreCase))
      {
        // For http(s) and norvalor links, the first "/s/" anywhere in the text marks the code.
        i = s.IndexOf("/s/", StringComparison.Ordinal);
      }
      else if (s.StartsWith("/s/", StringComparison.Ordinal))
      {
        i = 0;
      }
      else
        return false;
      if (i < 0) return false;
      var rest = s[(i + 3)..];
      // The code ends at the first '?', '#' or '/', so query strings, fragments and trailing
      // segments are dropped.
      var end = rest.IndexOfAny(new[] { '?', '#', '/' });
      if (end >= 0) rest = rest[..end];
      rest = rest.Trim();
      // A code must be 6–32 characters of ASCII letters, digits, '-' or '_'.
      if (rest.Length < 6 || rest.Length > 32) return false;
      foreach (var ch in rest)
        if (!(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_')) return false;
      code = rest;
      return true;
    }

    // 从一段文本里抠出第一个可用的分享地址（支持短链 /s/… 和直链 /api/files/download?path=…）。
    public static string FindShareUrl(string text)
    {
      if (string.IsNullOrWhiteSpace(text)) return "";
      // Matches the shortest http(s) prefix that reaches either a "/s/" code of 6–32 characters or
      // a download/zip link with a path value; whitespace, quotes, angle brackets and the listed
      // full-width punctuation end the match, so a link followed by Chinese punctuation is cut
      // cleanly.
      var m = System.Text.RegularExpressions.Regex.Match(
          text,
          @"https?://[^\s""'<>，。；：！？、（）【】]*?(?:/s/[A-Za-z0-9_\-]{6,32}|/api/files/(?:download|zip)\?path=[^\s""'&<>，。；：！？、（）【】]+)",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      return m.Success ? m.Value : "";
    }

    /// <summary>
    /// Synchronous origin choice, used by GetShareUrl when no origin is passed in: a direct host
    /// connection uses the host's public URL when known, and cloud connections use the client's
    /// BaseUrl.
    /// </summary>
    private string ShareOrigin()
    {
      var api = NorvalorApiClient.Instance;
      if (!api.IsPrimaryCloudUrl && !api.IsCloudFallback)
      {
        var pub = api.HostPublicUrl;
        if (!string.IsNullOrWhiteSpace(pub))
        {
          DiagLog($"[ShareOrigin] 直连主机，命中公网分支 HostPublicUrl='{pub}'");
          return pub.TrimEnd('/');
        }
        DiagLog($"[ShareOrigin] 直连主机但 HostPublicUrl 为空 → 退回 BaseUrl={api.Files.BaseUrl}");
      }
      else
      {
        DiagLog($"[ShareOrigin] 云端模式(IsPrimaryCloudUrl={api.IsPrimaryCloudUrl}, IsCloudFallback={api.IsCloudFallback}) → 用 BaseUrl={api.Files.BaseUrl}");
      }
      return api.Files.BaseUrl;
    }

    // 公网短链必须带外网前缀；cloudinfo 若尚未写入则当场拉取，避免误用内网 BaseUrl。
    private async System.Threading.Tasks.Task<string> ShareOriginAsync()
    {
      var api = NorvalorApiClient.Instance;
      DiagLog($"[ShareOriginAsync] Primary='{api.PrimaryAddress}' IsPrimaryCloudUrl={api.IsPrimaryCloudUrl} IsCloudFallback={api.IsCloudFallback} FullBase='{api.Files.FullBase ?? "(null)"}' HostPublicUrl='{api.HostPublicUrl}'");
      if (!api.IsPrimaryCloudUrl && !api.IsCloudFallback)
      {
        var pub = api.HostPublicUrl;
        if (string.IsNullOrWhiteSpace(pub))
        {
          try
          {
            var hostBase = api.PrimaryAddress;
            // Without a primary address, the host and port of the file client stand in as the
            // address to query.
            if (string.IsNullOrWhiteSpace(hostBase) && api.Files.Port > 0)
              hostBase = $"{api.Files.Host}:{api.Files.Port}";
            // Any exception is logged and ignored, leaving the BaseUrl fallback below.
            var (ok, _, publicHostUrl) = await api.FetchCloudInfoAsync(hostBase);
            pub = publicHostUrl;
            DiagLog($"[ShareOriginAsync] 即时拉取 cloudinfo hostBase='{hostBase}' ok={ok} publicHostUrl='{pub}' 拉后HostPublicUrl='{api.HostPublicUrl}'");
          }
          catch (Exception ex) { DiagLog($"[ShareOriginAsync] 即时拉取主机公网地址异常：{ex.Message}"); }
        }
        if (!string.IsNullOrWhiteSpace(pub))
        {
          var origin = pub.TrimEnd('/');
          DiagLog($"[ShareOriginAsync] 确定公网前缀='{origin}'");
          return origin;
        }
        DiagLog($"[ShareOriginAsync] 公网仍为空 → 退回 BaseUrl={api.Files.BaseUrl}");
      }
      else
      {
        DiagLog($"[ShareOriginAsync] 云端模式 → 用 BaseUrl={api.Files.BaseUrl}");
      }
      return api.Files.BaseUrl;
    }

    /// <summary>
    /// Appends timestamped lines to share-diag.txt under the local application data folder; errors
    /// are swallowed so logging never breaks sharing.
    /// </summary>
    private static void DiagLog(string msg)
    {
      try
      {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanCollab", "logs");
        Directory.CreateDirectory(dir);
        File.AppendAllText(System.IO.Path.Combine(dir, "share-diag.txt"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
      }
      catch { }
    }

    // 拼带签名的公开分享链接。visibility=all|company；expireSeconds<=0 永久有效。
    public string GetShareUrl(FileItem item, string visibility = "all", int expireSeconds = 0, string? origin = null)
    {
      if (item == null || string.IsNullOrWhiteSpace(item.FullPath)) return "";
      // Picks the longest configured root that contains the item, as TrySplitRemotePath does; an
      // item outside every root yields "".
      var diskRoot = SharedDisks.Select(System.IO.Path.GetFullPath).OrderByDescending(r => r.Length)
          .FirstOrDefault(r => item.FullPath.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || item.FullPath.Equals(r.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
      if (diskRoot == null) return "";
      var rel = System.IO.Path.GetRelativePath(diskRoot, item.FullPath).Replace('\\', '/');
      // Any visibility other than "company" is treated as "all".
      var v = visibility == "company" ? "company" : "all";
      var endpoint = item.IsFolder ? "zip" : "download";
      var hostPath = ToRemotePath(diskRoot, rel);
      // exp is an absolute Unix time in seconds, e.g. now plus 3600 for one hour; 0 means the link
      // never expires.
      var exp = expireSeconds <= 0 ? 0L : DateTimeOffset.UtcNow.AddSeconds(expireSeconds).ToUnixTimeSeconds();
      var sig = ComputeShareSig(hostPath, v, exp);
      // Example with one disk: D:\Share\docs\a.pdf gives
      // ".../api/files/download?path=docs%2Fa.pdf&v=all&exp=0&sig=<hex>"; folders use the zip
      // endpoint instead.
      return $"{origin ?? ShareOrigin()}/api/files/{endpoint}?path={Uri.EscapeDataString(hostPath)}&v={v}&exp={exp}&sig={sig}";
    }

    // 生成分享链接。优先走短链（/s/），前缀取外网地址；短链创建失败时回退到长链。
    // item：要分享的文件或文件夹
    // visibility：可见性，all=所有用户，company=公司内部
    // expireSeconds：过期秒数，0=永久
    public async System.Threading.Tasks.Task<string> GetShareUrlAsync(FileItem item, string visibility = "all", int expireSeconds = 0)
    {
      if (item == null || string.IsNullOrWhiteSpace(item.FullPath)) return "";
      var diskRoot = SharedDisks.Select(System.IO.Path.GetFullPath).OrderByDescending(r => r.Length)
          .FirstOrDefault(r => item.FullPath.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || item.FullPath.Equals(r.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
      if (diskRoot == null) return "";
      var rel = System.IO.Path.GetRelativePath(diskRoot, item.FullPath).Replace('\\', '/');
      var hostPath = ToRemotePath(diskRoot, rel);
      var v = visibility == "company" ? "company" : "all";

      var api = NorvalorApiClient.Instance;
      // The origin is resolved once and used by both the short link and the long-link fallback.
      var origin = await ShareOriginAsync();

      // 优先短链
      try
      {
        // The shortener gets the relative expiry in seconds, while the long link works out an
        // absolute time itself.
        var code = await api.Files.ShortenShareAsync(hostPath, v, expireSeconds);
        if (!string.IsNullOrEmpty(code))
        {
          var shortUrl = origin + "/s/" + code;
          DiagLog($"[GetShareUrlAsync] 短链成功 origin='{origin}' → {shortUrl}");
          return shortUrl;
        }
      }
      catch (Exception ex) { DiagLog($"[GetShareUrlAsync] ShortenShareAsync 异常：{ex.Message}"); }

      // 兜底：长链
      var longUrl = GetShareUrl(item, v, expireSeconds, origin);
      DiagLog($"[GetShareUrlAsync] 走长链兜底 → {longUrl}");
      return longUrl;
    }

    // 与服务端一致的分享签名 HMAC（密钥取 ShareSigSecret）
    public static string ComputeShareSig(string path, string v, long exp)
    {
      var key = NorvalorApiClient.Instance.ShareSigSecret;
      if (string.IsNullOrWhiteSpace(key)) key = "YOUR_SHARE_SIG_SECRET";
      using var h = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key));
      var data = System.Text.Encoding.UTF8.GetBytes($"{v}|{exp}|{path}");
      return System.Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Maps an extension to a display category regardless of case; unlisted extensions get the
    /// generic file label.
    /// </summary>
    private static string GetKind(string ext) => ext.ToLowerInvariant() switch
    {
      ".doc" or ".txt" or ".pdf" or ".docx" or ".md" => "文档",
      ".xls" or ".csv" or ".xlsx" => "表格",
      ".ppt" or ".pptx" => "演示",
      ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "图片",
      ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "视频",
      ".mp3" or ".aac" or ".wav" or ".flac" => "音频",
      ".tar" or ".zip" or ".rar" or ".7z" or ".gz" => "压缩包",
      ".msi" or ".exe" => "程序",
      _ => "文件"
    };

    /// <summary>
    /// Picks an icon-font glyph by extension regardless of case; unlisted extensions get the
    /// default glyph at the end.
    /// </summary>
    private static string GetGlyph(string ext) => ext.ToLowerInvariant() switch
    {
      // Fluent 系主题图标
      // Office 系
      ".doc" or ".docx" => "\uE8C3",
      ".xls" or ".xlsx" or ".csv" or ".xlsm" => "\uE8C4",
      ".ppt" or ".pptx" => "\uE8C5",
      ".pdf" => "\uE8C2",

      // 纯文本 / 代码
      ".txt" or ".md" or ".log" or ".ini" or ".cfg" or ".conf" => "\uE8C1",
      ".cs" or ".js" or ".ts" or ".py" or ".java" or ".cpp" or ".c" or ".h" or ".hpp"
        or ".json" or ".xml" or ".html" or ".css" or ".sql" or ".sh" or ".bat"
        or ".yml" or ".yaml" or ".vue" or ".go" or ".rs" or ".php" => "\uE8CB",

      // 图片
      ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".svg" or ".ico" or ".tiff" => "\uE91B",

      // 音 / 视频
      ".mp4" or ".avi" or ".mkv" or ".mov" or ".wmv" or ".flv" or ".webm" or ".3gp" => "\uE8CA",
      ".mp3" or ".wav" or ".flac" or ".aac" or ".ogg" or ".m4a" or ".wma" or ".mid" => "\uE8C9",

      // 压缩包
      ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" => "\uE8C8",
      ".iso" or ".img" => "\uE8CC",

      // 可执行
      ".exe" or ".msi" => "\uE7FC",

      _ => "\uE8A5"
    };
    #endregion
  }
}
