/*
 * Keeps departments, positions and accounts in one JSON file under the data root, guarded by a
 * single lock. Init must run first to set the path and load the file. Until then, or after a
 * failed backup of a corrupt file, Save does nothing. Each Add and Remove method changes its list
 * under the lock and then rewrites the whole file.
 */
using System.Text.Json;

namespace NORVALOR.Host.Services
{
    public static class HostDb
    {
        static string _dbPath = "";
        static readonly object Lock = new();
        static DbData _data = new();

        public static void Init(string dataRoot)
        {
            lock (Lock)
            {
                _dbPath = Path.Combine(dataRoot, "hostdb.json");
                try
                {
                    if (File.Exists(_dbPath))
                    {
                        var json = File.ReadAllText(_dbPath);
                        _data = JsonSerializer.Deserialize<DbData>(json) ?? new DbData();
                    }
                }
                catch
                {
                    _data = new DbData();
                    // An unreadable file is copied to .corrupt before empty data replaces it in
                    // memory. If even the copy fails, the path is cleared so later saves cannot
                    // overwrite the original file.
                    try { File.Copy(_dbPath, _dbPath + ".corrupt", true); } catch { _dbPath = ""; }
                }
            }
        }

        /// <summary>
        /// The lock guards only the read of the reference; callers receive the shared live object.
        /// </summary>
        public static DbData Data { get { lock (Lock) { return _data; } } }

        public static void Save()
        {
            lock (Lock)
            {
                try
                {
                    if (string.IsNullOrEmpty(_dbPath)) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
                    var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_dbPath, json);
                }
                catch { }
            }
        }

        public static void AddAccount(AccountEntry acc)
        {
            lock (Lock) { _data.Accounts.Add(acc); }
            // Save takes the lock again on its own, after this change's lock has been released.
            Save();
        }

        public static void RemoveAccount(AccountEntry acc)
        {
            // List.Remove drops only the first matching entry and does nothing when none matches;
            // the file is saved either way.
            lock (Lock) { _data.Accounts.Remove(acc); }
            Save();
        }

        public static void AddDepartment(string name)
        {
            // Names are deduplicated with default case-sensitive string equality, whereas accounts
            // are added without any duplicate check.
            lock (Lock) { if (!_data.Departments.Contains(name)) _data.Departments.Add(name); }
            Save();
        }

        public static void RemoveDepartment(string name)
        {
            lock (Lock) { _data.Departments.Remove(name); }
            Save();
        }

        public static void AddPosition(string name)
        {
            lock (Lock) { if (!_data.Positions.Contains(name)) _data.Positions.Add(name); }
            Save();
        }

        public static void RemovePosition(string name)
        {
            lock (Lock) { _data.Positions.Remove(name); }
            Save();
        }

        public class DbData
        {
            public List<string> Departments { get; set; } = new List<string>();
            public List<string> Positions { get; set; } = new List<string>();
            public List<AccountEntry> Accounts { get; set; } = new List<AccountEntry>();
        }
    }
}
