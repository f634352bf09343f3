/*
 * Feeds hand-built SystemProfile values to Rules.Evaluate with the default rule base and checks
 * which finding ids come out. Each test starts from Sandbox.Profile, which carries no facts, and
 * adds only the ones it checks through a with-expression. That way each finding can be traced to
 * the facts that produced it.
 */
using Xunit;

namespace ScDoctor.Tests;

/// <summary>Правила, которые читают только сведения Windows: профиль собирается с этими сведениями.</summary>
public class RulesTests
{
    /// <summary>
    /// Runs the rules against the sandbox rule base and keeps only the finding ids.
    /// </summary>
    static List<string> Evaluate(SystemProfile p) => Sandbox.Ids(Rules.Evaluate(p, Sandbox.Rules()));

    /// <summary>
    /// Builds a GameLogInfo with the chosen adapter name, the listed adapters and fixed driver and
    /// API versions, counting each given signature once.
    /// </summary>
    static GameLogInfo Log(string chosen, List<LogAdapter> adapters, params string[] signatures) =>
        new(Path.Combine(Sandbox.Home, "Game.log"), DateTime.Now, null, null, null, null, adapters, chosen, "566.36", "1.3.277",
            new(), null, null, new(), signatures.ToDictionary(s => s, _ => 1));

    [Fact]
    public void Hardware_facts_raise_gpu_driver_pagefile_and_disk_findings()
    {
        Sandbox.New();
        // The install sits on the root of the drive that holds the sandbox home, so the single
        // disk entry below describes the drive it is on.
        var game = Sandbox.Install(Path.Combine(Path.GetPathRoot(Sandbox.Home)!, "Games", "LIVE"));
        var p = Sandbox.Profile() with
        {
            Log = Log("Intel UHD", new() { new("Intel UHD", "Integrated", "1", null), new("RTX 4070", "Discrete", "1", null) }),
            Gpus = new()
            {
                new("RTX 4070", "NVIDIA", "31.0.15.5222", DateTime.Now.AddDays(-400), 12288),
                new("Virtual", "другой", "1.0", DateTime.Now.AddDays(-900), null),
            },
            Memory = new MemoryInfo(65536, 40000, new PagefileInfo(false, true, "")),
            Disks = new() { new(Path.GetPathRoot(game.Path)!, "HDD", 1000, 500, "exFAT") },
            Games = new() { game },
        };

        var ids = Evaluate(p);

        foreach (var id in new[] { "gpu.integrated", "pagefile.off", "disk.hdd", "disk.filesystem" })
            Assert.Contains(id, ids);
        Assert.Single(ids, "gpu.driver-old");
        Assert.DoesNotContain("disk.free-game", ids);
    }

    [Fact]
    public void Windows_settings_raise_findings_only_when_known()
    {
        Sandbox.New();
        // All three Windows settings have concrete values here. The profile's default nulls and
        // "?" count as unknown and must raise no win.* finding.
        var known = Sandbox.Profile() with { Windows = new WindowsSettings(false, true, true, "Экономия энергии") };
        // The first set is the superset, so all three ids must appear among the findings.
        Assert.Subset(Evaluate(known).ToHashSet(), new HashSet<string> { "win.vbs", "win.power", "win.hags" });
        Assert.DoesNotContain(Evaluate(Sandbox.Profile()), id => id.StartsWith("win."));
    }

    [Fact]
    public void Firewall_is_always_reported_vpn_and_proxy_only_with_a_connection_error()
    {
        Sandbox.New();
        // One VPN-like adapter, one firewall rule and a proxy URL are given together.
        var net = new NetworkInfo(new(), new() { "wg0 (WireGuard Tunnel)" }, new() { "«Block SC»: исходящие · StarCitizen.exe" }, false,
            "http://proxy.local:3128/");
        var quiet = Sandbox.Profile() with { Network = net };
        // Without launcher errors, only the firewall finding appears among the net.* ids.
        Assert.Equal(new[] { "net.firewall" }, Evaluate(quiet).Where(id => id.StartsWith("net.")));

        // A launcher log that counts three lsig.no-connect hits adds the VPN and proxy findings,
        // in this order after the firewall one.
        var failing = quiet with
        {
            Launcher = new LauncherInfo("log.log", DateTime.Now, null, null, new(), new() { ["lsig.no-connect"] = 3 }),
        };
        Assert.Equal(new[] { "net.firewall", "net.vpn", "net.proxy" }, Evaluate(failing).Where(id => id.StartsWith("net.")));
    }

    [Fact]
    public void Gpu_reset_and_eac_events_are_reported()
    {
        Sandbox.New();
        var p = Sandbox.Profile() with
        {
            Log = Log("RTX 4070", new(), "sig.device-lost"),
            WindowsEvents = new()
            {
                new("gpu", DateTime.Now, "System", 4101, "Display", "Видеодрайвер перестал отвечать"),
                new("eac", DateTime.Now, "Application", 1, "EasyAntiCheat", "Ошибка античита"),
            },
        };

        var findings = Rules.Evaluate(p, Sandbox.Rules());

        Assert.Equal(Severity.Warning, findings.Single(f => f.Id == "windows.gpu-reset").Severity);
        Assert.Contains("windows.eac", Sandbox.Ids(findings));
    }

    [Fact]
    public void Resolution_vram_and_upscaling_are_judged_against_display_and_gpu()
    {
        Sandbox.New();
        // The game renders at 3840×2160 on a 2560×1440 display, with upscaling off and texture
        // quality 4 on a card with 6144 MB. These facts should raise the resolution, VRAM and
        // upscaling findings.
        var client = new ClientProfile(0, "", null, new()
        {
            ["Width"] = "3840", ["Height"] = "2160", ["Upscaling"] = "0", ["SysSpec_TextureQuality"] = "4",
        });
        var p = Sandbox.Profile() with
        {
            Games = new() { Sandbox.Install(Sandbox.Home, client) },
            Displays = new() { new("Монитор", 2560, 1440, 144, true) },
            Gpus = new() { new("RTX 3060", "NVIDIA", "1", DateTime.Now, 6144) },
        };

        var ids = Evaluate(p);

        Assert.Subset(ids.ToHashSet(), new HashSet<string> { "settings.resolution", "settings.vram", "settings.upscaling" });
    }
}
