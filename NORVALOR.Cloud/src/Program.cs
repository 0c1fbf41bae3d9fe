/*
 * Starts the cloud collaboration server. It reads the data root, share root and port from
 * environment variables and creates both directories, then initializes the shared services and
 * starts AppServer on the share root. Main then waits until Ctrl+C or SIGTERM completes a task,
 * and process exit stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LanCollab.Desktop.Services;
using NORVALOR.Host.Server;
using NORVALOR.Host.Services;

// NORVALOR 公网服务端：核心协作引擎 + HTTP 服务
//
// 环境变量：
//   NORVALOR_DATA_ROOT   数据目录，默认 /srv/norvalor
//   NORVALOR_SHARE_ROOT  团队数据库目录，默认 {NORVALOR_DATA_ROOT}/share
//   NORVALOR_PORT        监听端口，默认 8085

class Program
{
    static async Task Main(string[] args)
    {
        var dataRoot = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT") ?? "/srv/norvalor";
        var shareRoot = Environment.GetEnvironmentVariable("NORVALOR_SHARE_ROOT")
                        ?? Path.Combine(dataRoot, "share");
        // If NORVALOR_PORT is unset or not a number, TryParse fails, so a value such as "abc"
        // falls back to 8085.
        var port = int.TryParse(Environment.GetEnvironmentVariable("NORVALOR_PORT"), out var envPort) ? envPort : 8085;
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(shareRoot);
        // 服务的所有文件（数据库、令牌、密钥、分享链接、头像、模板……）都放在数据目录下
        Environment.SetEnvironmentVariable("NORVALOR_DATA_ROOT", dataRoot);
        ConfigService.Current.DataRoot = dataRoot;
        Console.WriteLine($"[NORVALOR.Cloud] dataRoot={dataRoot} shareRoot={shareRoot} port={port}");

        // 核心协作引擎
        DatabaseService.Instance.Initialize();
        AppDataService.Instance.SkipSeedData = true; // 空库就启动空白引擎，别往云端库里塞演示数据
        AppDataService.Instance.Initialize();
        SettingsService.Instance.Load();
        HostDb.Init(dataRoot);

        var server = new AppServer();
        server.Log += msg => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {msg}");
        server.LoadAttendance(dataRoot);
        server.LoadBindings(dataRoot);
        // 云端出站队列
        server.ConfigureCloudOutbox(Path.Combine(dataRoot, "outbox.json"));
        // The share root is passed as the only directory in the list the server is started with.
        server.Start(new List<string> { shareRoot }, port);

        Console.WriteLine($"NORVALOR Cloud Service listening on 0.0.0.0:{port}");

        // 等待 Ctrl+C / SIGTERM，停止服务
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Setting e.Cancel stops Ctrl+C from killing the process at once, so Main can resume and
        // return. TrySetResult ignores a second signal.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; tcs.TrySetResult(true); };
        // Cancelling SIGTERM likewise defers termination to Main's return. The using keeps the
        // handler registered until then.
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; tcs.TrySetResult(true); });
        // Stop runs on ProcessExit, which fires once Main has returned after a signal.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Stop();
        await tcs.Task;
    }
}
