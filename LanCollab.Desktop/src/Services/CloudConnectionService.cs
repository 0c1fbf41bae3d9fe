/*
 * Reports cloud-server settings for display only. The address is read from
 * SettingsService.Instance on every access, IsConnected is fixed at false, and Connect returns a
 * notice string without opening any connection.
 */
using System.Text.Json;

namespace LanCollab.Desktop.Services;

/// <summary>「系统设置 → 云端设置」—— 只用于记录/展示服务端地址（仅设置地址，不做实际连接）</summary>
public class CloudConnectionService
{
    /// <summary>
    /// Single shared instance; the private constructor blocks other instances, and the class keeps
    /// no state of its own.
    /// </summary>
    public static CloudConnectionService Instance { get; } = new();
    private CloudConnectionService() { }

    /// <summary>当前配置的服务器地址</summary>
    public string ServerAddress => SettingsService.Instance.CloudServerAddress;

    /// <summary>是否已配置服务器地址</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerAddress);

    /// <summary>连接能力待后续版本开放 → 始终报告未连接</summary>
    public bool IsConnected => false;

    /// <summary>界面展示用的状态文案</summary>
    public string StatusText => IsConfigured
        ? $"已保存地址 {ServerAddress} · 连接功能待后续版本开放"
        : "未配置服务器地址 · 功能待开放";

    /// <summary>连接能力待后续版本开放（占位，供外部调用时给出提示）</summary>
    public string Connect() => "云端连接功能将在后续版本开放，当前仅保存服务器地址。";
}
