/*
 * Loads and saves the host configuration as indented JSON beside the executable and defines its
 * shape. Load returns a fresh object without touching Current, so callers assign the result
 * themselves. Load and Save both swallow errors, and Load falls back to defaults when it fails.
 * AppConfig carries sharing, port, data location and cloud settings, with ShareRoot exposing the
 * first of several share roots.
 */
using System.Text.Json;

namespace NORVALOR.Host.Services
{
    public static class ConfigService
    {
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host_config.json");

        public static AppConfig Current { get; set; } = new AppConfig();

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            }
            catch { }
            return new AppConfig();
        }

        public static void Save(AppConfig cfg)
        {
            try { File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
        }
    }

    public class AppConfig
    {
        public List<string> ShareRoots { get; set; } = new List<string>();
        public int Port { get; set; } = 8080;
        public string SharePassword { get; set; } = "";
        /// <summary>
        /// The Documents folder is resolved when each instance is constructed, so the default
        /// depends on the user running the process.
        /// </summary>
        public string DataRoot { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Data");

        public string CloudServer { get; set; } = "";
        public string CloudSyncKey { get; set; } = "";
        public string CloudAccount { get; set; } = "";
        public string CloudPassword { get; set; } = "";
        public string PublicHostUrl { get; set; } = "";
        public string CloudSshHost { get; set; } = "";
        public int CloudSshPort { get; set; } = 22;
        public string CloudSshUser { get; set; } = "";
        public string CloudFwProvider { get; set; } = "";
        public string CloudFwSecretId { get; set; } = "";
        public string CloudFwSecretKey { get; set; } = "";
        public string CloudFwRegion { get; set; } = "";
        public string CloudFwInstanceId { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string SiteBaseUrl { get; set; } = "";
        public int InstallHour { get; set; } = 3;

        public AppConfig()
        {
            // Runs for every new instance, including during deserialization before JSON values are
            // applied. A ShareRoots array in the file replaces this default list.
            var defaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Share");
            ShareRoots = new List<string> { defaultPath };
        }

        /// <summary>
        /// Being a public read/write property, ShareRoot is also written to the JSON alongside
        /// ShareRoots.
        /// </summary>
        public string ShareRoot
        {
            // An empty list reads as an empty string instead of throwing.
            get => ShareRoots.Count > 0 ? ShareRoots[0] : "";
            set
            {
                // Guards against ShareRoots having been set to null, for example by a null in the
                // JSON. The setter then adds or overwrites slot 0 and leaves the other roots
                // untouched.
                ShareRoots ??= new List<string>();
                if (ShareRoots.Count == 0) ShareRoots.Add(value);
                else ShareRoots[0] = value;
            }
        }

        public bool PasswordProtected { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoLaunch { get; set; }
        public bool CloudConnected { get; set; }
        public long TotalRunSeconds { get; set; }
    }
}
