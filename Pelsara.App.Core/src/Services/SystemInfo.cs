/*
 * Holds a snapshot of host facts (OS, CPU, memory, installed apps, Hyper-V and virtualization
 * state, connectivity, pending restart, runtime and shell paths) as one immutable value that
 * System.Text.Json writes and reads under fixed snake_case keys. The record only carries the data;
 * nothing here gathers or checks it.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelsara.App.Services
{
    /// <summary>
    /// The property: target puts each JsonPropertyName on the generated property, so renaming a
    /// parameter changes the C# name but keeps the JSON key; record equality compares the array
    /// fields by reference, not by contents.
    /// </summary>
    public record SystemInfo(
        [property: JsonPropertyName("os_version")]
        string OsVersion,
        [property: JsonPropertyName("is_windows_home")]
        bool IsWindowsHome,
        [property: JsonPropertyName("processor_type")]
        string ProcessorType,
        [property: JsonPropertyName("cpu_count")]
        int CpuCount,
        [property: JsonPropertyName("memory")] 
        long Memory,
        [property: JsonPropertyName("installed_apps")]
        string[] InstalledApps,
        [property: JsonPropertyName("virtualization_enabled")]
        bool VirtualizationEnabled,
        [property: JsonPropertyName("hyperv_installed")]
        bool HyperVInstalled,
        [property: JsonPropertyName("hyperv_powershell_installed")]
        bool HyperVPowerShellInstalled,
        [property: JsonPropertyName("has_internet")]
        bool HasInternet,
        [property: JsonPropertyName("has_pending_restart")]
        bool HasPendingRestart,
        [property: JsonPropertyName("networks_v4")]
        string[] NetworksV4,
        [property: JsonPropertyName("vc_runtime_version")]
        Version? VcRuntimeVersion,
        [property: JsonPropertyName("pelsara_zero_running")]
        bool PelsaraZeroRunning,
        [property: JsonPropertyName("powershell7_path")]
        string? PowerShell7Path,
        [property: JsonPropertyName("windows_terminal_path")]
        string? WindowsTerminalPath,
        [property: JsonPropertyName("app_version")]
        string AppVersion,
        [property: JsonPropertyName("windows_version")]
        string WindowsVersion
        );
}
