/*
 * Deploys the cloud service to a Linux server over SSH and SFTP on a background task. Progress
 * goes to a log callback and the outcome goes to a done callback. StartDeploy uses an interlocked
 * flag so only one deployment runs at a time, then hands off to Deploy. Deploy works in a fixed
 * order: it creates the directories, stops the old service, uploads the bundle and the optional
 * database, writes the systemd units, starts the services, opens the ports, waits for health and
 * reads the sync key back into the options object. Any remote command that fails throws through
 * Run, which ends the whole deployment as a failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace NORVALOR.Host.Services
{
    /// <summary>一键部署参数（云端页填写；SyncKey 由部署过程回填）。</summary>
    public class CloudDeployOptions
    {
        public string Host { get; set; } = "";
        public int SshPort { get; set; } = 22;
        public string SshUser { get; set; } = "";
        public string SshPassword { get; set; } = "";
        public bool UploadDb { get; set; }
        public string LocalBundleDir { get; set; } = "";
        public string LocalDbPath { get; set; } = "";
        public string FirewallProvider { get; set; } = "";
        public string FirewallSecretId { get; set; } = "";
        public string FirewallSecretKey { get; set; } = "";
        public string FirewallRegion { get; set; } = "";
        public string FirewallInstanceId { get; set; } = "";
        public bool EnableFrp { get; set; }
        public string FrpServerBinary { get; set; } = "";
        public int FrpServerPort { get; set; } = 7000;
        public int FrpRemotePort { get; set; } = 18080;
        public int HostHttpPort { get; set; } = 8080;
        public string FrpToken { get; set; } = "";
        /// <summary>部署完成后从云端 sync.key 读回的同步密钥。</summary>
        public string SyncKey { get; set; } = "";
    }

    /// <summary>
    /// 云端一键部署（SSH）：上传 NORVALOR.Cloud 的 linux-x64 发布包（可选上传本机业务库），
    /// 以 systemd 服务启动（NORVALOR_DATA_ROOT / NORVALOR_PORT），可选部署 frps，
    /// 经 CloudFirewallService 放行端口，探测健康接口后读回同步密钥并返回云端地址。
    /// </summary>
    public static class CloudDeployService
    {
        public const string RemoteAppDir = "/opt/norvalor";
        public const string RemoteDataRoot = "/srv/norvalor";
        public const int CloudPort = 8085;

        /// <summary>
        /// 1 while a deployment is in progress, 0 otherwise; only StartDeploy sets and clears it.
        /// </summary>
        private static int _running;
        public static bool Running => Volatile.Read(ref _running) == 1;

        /// <summary>发布包目录：{程序目录}\cloud\linux-x64（dotnet publish -r linux-x64 的输出）。</summary>
        public static string DefaultBundleDir()
            => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud", "linux-x64");

        public static void StartDeploy(CloudDeployOptions opts, Action<string> log, Action<bool, string, string> done)
        {
            // Exchange stores 1 and returns the previous value, so a call made during a running
            // deployment returns at once without ever invoking done.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            // log and done are called on a thread-pool thread, not the caller's, so callers that
            // touch UI state must marshal back themselves.
            _ = Task.Run(() =>
            {
                // Success and failure both pass through the finally, which resets the flag so a
                // later StartDeploy can run again.
                try
                {
                    var url = Deploy(opts, log);
                    done(true, "部署完成", url);
                }
                catch (Exception ex)
                {
                    log("部署失败: " + ex.Message);
                    done(false, ex.Message, "");
                }
                finally { Volatile.Write(ref _running, 0); }
            });
        }

        private static string Deploy(CloudDeployOptions o, Action<string> log)
        {
            // Both clients share this ConnectionInfo, so two separate sessions are opened to the
            // same host with the same password credentials.
            var conn = new ConnectionInfo(o.Host, o.SshPort, o.SshUser, new PasswordAuthenticationMethod(o.SshUser, o.SshPassword));
            using var ssh = new SshClient(conn);
            using var sftp = new SftpClient(conn);
            log($"连接 {o.Host}:{o.SshPort} …");
            ssh.Connect();
            sftp.Connect();

            Run(ssh, log, $"mkdir -p {RemoteAppDir} {RemoteDataRoot}/data {RemoteDataRoot}/share");
            // The service is stopped before the upload so its executable can be overwritten; "||
            // true" keeps a first install, where the unit does not exist yet, from failing Run.
            Run(ssh, log, "systemctl stop norvalor-cloud 2>/dev/null || true");
            log("上传云端服务发布包 …");
            UploadDir(sftp, o.LocalBundleDir, RemoteAppDir);
            Run(ssh, log, $"chmod +x {RemoteAppDir}/NORVALOR.Cloud");
            if (o.UploadDb)
            {
                log("上传本机业务数据库 …");
                using var db = File.OpenRead(o.LocalDbPath);
                // The overwrite flag replaces any database already at the remote path.
                sftp.UploadFile(db, $"{RemoteDataRoot}/data/lancollab.db", true);
            }

            // The unit passes the data root and port as environment variables; Restart=always has
            // systemd restart the process whenever it exits.
            WriteService(sftp, "norvalor-cloud",
                $"[Unit]\nDescription=NORVALOR Cloud\nAfter=network.target\n\n[Service]\n" +
                $"Environment=NORVALOR_DATA_ROOT={RemoteDataRoot}\nEnvironment=NORVALOR_PORT={CloudPort}\n" +
                $"WorkingDirectory={RemoteAppDir}\nExecStart={RemoteAppDir}/NORVALOR.Cloud\nRestart=always\n\n[Install]\nWantedBy=multi-user.target\n");
            // Collects every TCP port to open. The cloud port is always included; the frps bind
            // and remote ports are added when FRP is enabled, so the defaults give 8085, 7000 and
            // 18080.
            var ports = new System.Collections.Generic.List<int> { CloudPort };

            if (o.EnableFrp)
            {
                log("部署 FRP 服务端 …");
                Run(ssh, log, $"mkdir -p {RemoteAppDir}/frp");
                using (var bin = File.OpenRead(o.FrpServerBinary))
                    sftp.UploadFile(bin, $"{RemoteAppDir}/frp/frps", true);
                Run(ssh, log, $"chmod +x {RemoteAppDir}/frp/frps");
                // The frps config is built in memory, with the token inserted inside a quoted TOML
                // string.
                using (var toml = new MemoryStream(System.Text.Encoding.UTF8.GetBytes($"bindPort = {o.FrpServerPort}\nauth.token = \"{o.FrpToken}\"\n")))
                    sftp.UploadFile(toml, $"{RemoteAppDir}/frp/frps.toml", true);
                WriteService(sftp, "norvalor-frps",
                    $"[Unit]\nDescription=NORVALOR FRP\nAfter=network.target\n\n[Service]\n" +
                    $"ExecStart={RemoteAppDir}/frp/frps -c {RemoteAppDir}/frp/frps.toml\nRestart=always\n\n[Install]\nWantedBy=multi-user.target\n");
                ports.Add(o.FrpServerPort);
                ports.Add(o.FrpRemotePort);
            }

            // daemon-reload makes systemd read the unit files just written. The restart after
            // enable --now makes the newly uploaded binary run even if the service was already
            // active.
            Run(ssh, log, "systemctl daemon-reload && systemctl enable --now norvalor-cloud && systemctl restart norvalor-cloud");
            if (o.EnableFrp) Run(ssh, log, "systemctl enable --now norvalor-frps && systemctl restart norvalor-frps");

            // The else pairs with this if. With no provider, nothing is opened and the ports are
            // only logged, e.g. "8085/7000/18080".
            if (!string.IsNullOrEmpty(o.FirewallProvider))
                foreach (var p in ports)
                    CloudFirewallService.EnsurePortOpen(o.FirewallProvider, o.FirewallSecretId, o.FirewallSecretKey, o.FirewallRegion, o.FirewallInstanceId, p, "NORVALOR", log);
            else
                log("请在云平台安全组放行 TCP " + string.Join("/", ports));

            var url = $"http://{o.Host}:{CloudPort}";
            // A health timeout throws, and StartDeploy reports it through done(false, …).
            if (!WaitHealthy(url, log)) throw new InvalidOperationException("云端服务未能在预期时间内响应 " + url + "/api/health");
            // 同步密钥在首次同步请求时生成：先触发一次，再读回
            Run(ssh, log, $"curl -s -o /dev/null http://127.0.0.1:{CloudPort}/api/cloud/outbox || true");
            // RunCommand is used directly rather than Run, so a missing key file does not abort
            // the deployment. An empty trimmed result only produces a warning, and the URL is
            // still returned.
            o.SyncKey = ssh.RunCommand($"cat {RemoteDataRoot}/sync.key").Result.Trim();
            if (o.SyncKey.Length == 0) log("⚠ 未能读取云端同步密钥");
            return url;
        }

        /// <summary>
        /// Any nonzero exit status throws with the command text and its stderr, which aborts Deploy
        /// at that step.
        /// </summary>
        private static void Run(SshClient ssh, Action<string> log, string command)
        {
            var cmd = ssh.RunCommand(command);
            if (cmd.ExitStatus != 0) throw new InvalidOperationException($"{command} 失败: {cmd.Error}");
        }

        /// <summary>
        /// Writes the unit text straight into /etc/systemd/system, so the SSH user needs write
        /// permission on that directory.
        /// </summary>
        private static void WriteService(SftpClient sftp, string name, string unit)
        {
            using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unit));
            sftp.UploadFile(ms, $"/etc/systemd/system/{name}.service", true);
        }

        /// <summary>
        /// Mirrors the tree recursively. The remote directory is created only if missing, files are
        /// uploaded with overwrite, and remote paths are joined with '/' regardless of the local
        /// separator.
        /// </summary>
        private static void UploadDir(SftpClient sftp, string localDir, string remoteDir)
        {
            if (!sftp.Exists(remoteDir)) sftp.CreateDirectory(remoteDir);
            foreach (var f in Directory.GetFiles(localDir))
            {
                using var s = File.OpenRead(f);
                sftp.UploadFile(s, remoteDir + "/" + Path.GetFileName(f), true);
            }
            foreach (var d in Directory.GetDirectories(localDir))
                UploadDir(sftp, d, remoteDir + "/" + Path.GetFileName(d));
        }

        /// <summary>
        /// Makes up to 20 attempts, each with a 5 s request timeout followed by a 3 s sleep, so
        /// giving up takes about 60 s with fast failures and up to about 160 s with timeouts.
        /// Exceptions and non-success responses both count as a miss.
        /// </summary>
        private static bool WaitHealthy(string url, Action<string> log)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    if (http.GetAsync(url + "/api/health").GetAwaiter().GetResult().IsSuccessStatusCode) return true;
                }
                catch { }
                log("等待云端服务启动 …");
                Thread.Sleep(3000);
            }
            return false;
        }
    }
}
