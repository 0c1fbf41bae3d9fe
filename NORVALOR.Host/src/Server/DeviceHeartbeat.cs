/*
 * Holds a device's latest heartbeat: device, user, version and IP strings, empty by default, and
 * the time it was last seen.
 */
using System;
using System.Text.Json;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Models;

namespace NORVALOR.Host.Server;

/// <summary>记录一台设备的最近一次心跳（用于主机"在线设备"诊断）</summary>
public class DeviceHeartbeat
{
    public string Device { get; set; } = "";
    public string User { get; set; } = "";
    public string Version { get; set; } = "";
    public string Ip { get; set; } = "";
    public DateTime LastSeen { get; set; }
}
