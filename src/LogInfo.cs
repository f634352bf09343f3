/*
 * Immutable records that carry diagnostic data from game logs, Windows event entries and the
 * launcher log. Nullable members hold values that may be missing.
 */
using System;
using System.Collections.Generic;

namespace ScDoctor;

internal sealed record LogAdapter(string Name, string Kind, string Driver, long? VramMb);

internal sealed record GameLogInfo(
    string Path, DateTime Modified,
    string? HostCpu, int? LogicalCpu, long? PhysicalMemMb,
    string? DisplayMode,
    List<LogAdapter> Adapters,
    string? ChosenGpu, string? ChosenDriver, string? VulkanApi,
    List<string> VulkanLayers,
    double? PerfIndexCpu, double? PerfIndexGpu,
    Dictionary<string, int> ErrorSignatures,
    Dictionary<string, int> MatchedSignatures);

internal sealed record WindowsEvent(
    string Kind, DateTime Time, string? LogName, int EventId, string Provider, string Summary);

internal sealed record LauncherInfo(
    string LogPath, DateTime Modified,
    string? CurrentVersion, string? LatestVersion,
    List<string> RecentErrors,
    Dictionary<string, int> MatchedSignatures,
    int RunningInstances = 0)
{
    /// <summary>
    /// True only when both versions parse and the latest is strictly higher. Null or unparsable
    /// text gives false. Parts compare as numbers, so "3.10" beats "3.2", while a lone "3" fails to
    /// parse.
    /// </summary>
    public bool Outdated =>
        Version.TryParse(CurrentVersion, out var c)
        && Version.TryParse(LatestVersion, out var l)
        && l > c;
}
