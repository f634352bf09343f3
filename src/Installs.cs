/*
 * Positional records holding the data about disks, Windows settings, game installs and their
 * client profiles, compared by value as records are.
 */
using System;
using System.Collections.Generic;

namespace ScDoctor;

internal sealed record DiskInfo(string Root, string Media, long TotalGb, long FreeGb, string FileSystem);

/// <summary>
/// Each flag is a nullable bool, so it can also hold no value, apart from true and false.
/// </summary>
internal sealed record WindowsSettings(
    bool? Hags,
    bool? MemoryIntegrity,
    bool? GameMode,
    string PowerPlan);

/// <summary>
/// The two trailing flags default to true when a caller leaves them out.
/// </summary>
internal sealed record GameInstall(
    string Path,
    string Channel,
    string Branch,
    string Version,
    string BuildDate,
    string P4Change,
    Dictionary<string, string> UserCfg,
    List<string> UserCfgRawLines,
    List<ClientProfile> Clients,
    LocalizationInfo? Localization,
    JunkInfo Junk,
    List<string> ForeignFiles,
    bool EacFolderPresent = true,
    bool EacSetupPresent = true);

internal sealed record ClientProfile(
    int Index,
    string Path,
    DateTime? KeybindsModified,
    Dictionary<string, string> Attributes);
