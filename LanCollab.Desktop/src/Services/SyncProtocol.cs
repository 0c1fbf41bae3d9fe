/*
 * Defines the plain data shapes exchanged with a remote host for sign-in, table sync, share
 * settings and file actions, plus the fixed list of sync table names and a record for a server
 * found on the network. None of the types has behaviour; each is a bag of settable properties.
 * Strings default to empty and lists and dictionaries to new empty instances, so a newly
 * constructed object never holds null in those members. The one exception is the nullable
 * DiskConfigs list on the share settings payload.
 */
using System;
using System.Collections.Generic;

namespace LanCollab.Desktop.Services;

public class RemoteAuthRequest
{
    public string Action { get; set; } = "";
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// Carries both the signed-in identity and the starting data sets. Ok and Error are separate
/// fields, so callers must check Ok rather than relying on Error being empty.
/// </summary>
public class RemoteAuthResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public List<RemotePersonDto> People { get; set; } = new();
    public List<RemoteDepartmentDto> Departments { get; set; } = new();
    public List<string> SharedDisks { get; set; } = new();
    public string Token { get; set; } = "";
    public string ShareSigSecret { get; set; } = "";
    public List<NORVALOR.Shared.SharedDiskConfig> DiskConfigs { get; set; } = new();
}

public class RemotePersonDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Account { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string Department { get; set; } = "";
    public string Position { get; set; } = "";
    public string Role { get; set; } = "";
    public string Permissions { get; set; } = "";
    public string Status { get; set; } = "";
}

public class RemoteDepartmentDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

/// <summary>
/// Action and Op are free-form strings, not enums. A value that does not match what the receiving
/// side expects is only detectable at run time.
/// </summary>
public class RemoteSyncRequest
{
    public string Action { get; set; } = "";
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// Keyed by string with a long counter per key. Starts empty, so a request built without
    /// filling it carries no versions at all.
    /// </summary>
    public Dictionary<string, long> LastVersions { get; set; } = new();
    public string Table { get; set; } = "";
    public string Op { get; set; } = "";
    public string Data { get; set; } = "";
}

/// <summary>
/// Tables maps each key to a single string rather than typed rows. Consumers must parse the string
/// content themselves.
/// </summary>
public class RemoteSyncResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public Dictionary<string, long> Versions { get; set; } = new();
    public Dictionary<string, string> Tables { get; set; } = new();
    public long NewVersion { get; set; }
}

public class RemoteShareSettingsPayload
{
    public List<string> SharedDisks { get; set; } = new();
    /// <summary>
    /// Unlike DiskConfigs on the response types, this list is nullable and has no initializer. Code
    /// reading it must check for null before use.
    /// </summary>
    public List<NORVALOR.Shared.SharedDiskConfig>? DiskConfigs { get; set; }
    public string ChatStorePath { get; set; } = "";
    public string ApprovalStorePath { get; set; } = "";
    public string OtherDataPath { get; set; } = "";
}

public class RemoteShareSettingsResponse
{
    public bool Ok { get; set; }
    public bool PathOk { get; set; }
    public string Error { get; set; } = "";
    public List<string> SharedDisks { get; set; } = new();
    public List<NORVALOR.Shared.SharedDiskConfig> DiskConfigs { get; set; } = new();
    public string ChatStorePath { get; set; } = "";
    public string ApprovalStorePath { get; set; } = "";
    public string OtherDataPath { get; set; } = "";
    public List<string> HostPaths { get; set; } = new();
}

public class RemoteFileActionPayload
{
    public string Type { get; set; } = "";
    public string DiskRoot { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Name { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string DataBase64 { get; set; } = "";
}

public class RemoteFileActionResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string Result { get; set; } = "";
    public string DataBase64 { get; set; } = "";
    public List<RemoteFileItemDto> Items { get; set; } = new();
    public List<RemoteFolderNodeDto> Nodes { get; set; } = new();
}

/// <summary>
/// Size and Modified are strings, not numbers or dates. Sorting or comparing them numerically
/// requires parsing first.
/// </summary>
public class RemoteFileItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Size { get; set; } = "";
    public string Modified { get; set; } = "";
    public string Owner { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string IconGlyph { get; set; } = "";
    public bool IsFolder { get; set; }
}

/// <summary>
/// Recursive tree node: each Children entry is another node of the same type. A whole folder
/// hierarchy can therefore be carried in one object graph.
/// </summary>
public class RemoteFolderNodeDto
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string IconGlyph { get; set; } = "";
    public List<RemoteFolderNodeDto> Children { get; set; } = new();
    public bool IsExpanded { get; set; }
    public bool IsPlaceholder { get; set; }
}

/// <summary>
/// Table name constants shared by sender and receiver so both spell them identically.
/// </summary>
public static class SyncTables
{
    public const string Files = "Files";
    public const string People = "People";
    public const string Departments = "Departments";
    public const string Positions = "Positions";
    public const string Vouchers = "Vouchers";
    public const string Meetings = "Meetings";
    public const string Projects = "Projects";

    /// <summary>
    /// Holds the seven constants above in declaration order. A new table constant does not appear
    /// here unless it is also added to this array.
    /// </summary>
    public static readonly string[] All = { Files, People, Departments, Positions, Vouchers, Meetings, Projects };
}

public class DiscoveredServer
{
    public string IP { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// Stamped with local time when the object is constructed, unless a value is assigned
    /// afterwards.
    /// </summary>
    public DateTime FoundAt { get; set; } = DateTime.Now;
}
