/*
 * Positional records holding the results of one system scan: SystemProfile gathers OS, hardware,
 * display, disk, Windows settings, game, cache, log, event, launcher, network and process data,
 * and can carry an earlier Snapshot.
 */
namespace ScDoctor;

internal sealed record NetworkInfo(
    List<string> HostsBlocks,
    List<string> VpnAdapters,
    List<string> FirewallBlocks,
    bool ActiveIsWifi,
    string? Proxy);

internal sealed record SystemProfile(
    string ScannedAt,
    OsInfo Os,
    CpuInfo Cpu,
    MemoryInfo Memory,
    List<GpuInfo> Gpus,
    List<DisplayInfo> Displays,
    List<DiskInfo> Disks,
    WindowsSettings Windows,
    List<GameInstall> Games,
    List<ShaderCache> ShaderCaches,
    List<VendorCache> VendorCaches,
    GameLogInfo? Log,
    List<WindowsEvent> WindowsEvents,
    LauncherInfo? Launcher,
    NetworkInfo Network,
    List<string> RunningProcesses,
    Snapshot? Previous);

/// <summary>
/// Keeps only game and driver versions as string maps. SystemProfile.Previous may be null when no
/// Snapshot is given.
/// </summary>
internal sealed record Snapshot(
    string SavedAt,
    Dictionary<string, string> GameVersions,
    Dictionary<string, string> DriverVersions);

internal sealed record AutoAction(
    string Kind,
    Dictionary<string, string> Args,
    string Preview);
