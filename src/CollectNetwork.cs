using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ScDoctor;

/// <summary>Сеть: hosts, VPN и туннели, правила брандмауэра, Wi-Fi и системный proxy.</summary>
internal static class CollectNetwork
{
    static readonly Regex RxGameHosts = new("robertsspaceindustries|cloudimperium", RegexOptions.IgnoreCase);
    static readonly Regex RxVpn = new(@"vpn|wireguard|wintun|\btap\b|tap-|\btun\d*\b|openvpn|nordlynx|zerotier|hamachi|tailscale|radmin",
        RegexOptions.IgnoreCase);

    public static NetworkInfo Read()
    {
        var up = Interfaces();
        var info = new NetworkInfo(HostsBlocks(), up.Where(IsVpn).Select(n => $"{n.Name} ({n.Description})").ToList(),
            FirewallBlocks(),
            up.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && HasGateway(n)),
            Proxy());
        Log.Info("сеть", $"hosts: {info.HostsBlocks.Count}, VPN: {info.VpnAdapters.Count}, " +
                         $"брандмауэр: {info.FirewallBlocks.Count}, Wi-Fi: {info.ActiveIsWifi}, proxy: {info.Proxy ?? "нет"}");
        return info;
    }

    static List<string> HostsBlocks()
    {
        var root = Environment.GetEnvironmentVariable("SystemRoot");
        if (string.IsNullOrEmpty(root)) return new List<string>();
        var hosts = Path.Combine(root, "System32", "drivers", "etc", "hosts");
        try
        {
            if (!File.Exists(hosts)) return new List<string>();
            return File.ReadAllLines(hosts).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#') && RxGameHosts.IsMatch(l)).ToList();
        }
        catch (Exception e)
        {
            Log.Warn("сеть", "hosts не прочитан: " + e.Message);
            return new List<string>();
        }
    }

    static List<NetworkInterface> Interfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up).ToList();
        }
        catch (Exception e)
        {
            Log.Warn("сеть", "сетевые адаптеры не прочитаны: " + e.Message);
            return new List<NetworkInterface>();
        }
    }

    static bool IsVpn(NetworkInterface n) =>
        n.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
        || RxVpn.IsMatch(n.Name + " " + n.Description);

    static bool HasGateway(NetworkInterface n)
    {
        try { return n.GetIPProperties().GatewayAddresses.Count > 0; }
        catch { return false; }
    }

    /// <summary>Включённые правила брандмауэра Windows с Action=Block для игры или лаунчера.</summary>
    static List<string> FirewallBlocks()
    {
        var list = new List<string>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
            foreach (var name in key?.GetValueNames() ?? Array.Empty<string>())
            {
                // Правило — строка вида v2.30|Action=Block|Active=TRUE|Dir=In|App=…|Name=…|
                var rule = (key!.GetValue(name) as string ?? "").Split('|')
                    .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
                var app = rule.GetValueOrDefault("App", "");
                if (!string.Equals(rule.GetValueOrDefault("Action"), "Block", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(rule.GetValueOrDefault("Active"), "TRUE", StringComparison.OrdinalIgnoreCase)
                    || !(app.EndsWith("StarCitizen.exe", StringComparison.OrdinalIgnoreCase)
                         || app.EndsWith("RSI Launcher.exe", StringComparison.OrdinalIgnoreCase))) continue;
                list.Add($"«{rule.GetValueOrDefault("Name", name)}»: {(rule.GetValueOrDefault("Dir") == "Out" ? "исходящие" : "входящие")} · {app}");
            }
        }
        catch (Exception e) { Log.Warn("сеть", "правила брандмауэра не прочитаны: " + e.Message); }
        return list;
    }

    /// <summary>Proxy, через который этот процесс пошёл бы на сайт RSI; null — напрямую.</summary>
    static string? Proxy()
    {
        try
        {
            var target = new Uri("https://robertsspaceindustries.com");
            var proxy = HttpClient.DefaultProxy;
            return proxy.IsBypassed(target) ? null : proxy.GetProxy(target)?.ToString();
        }
        catch { return null; }
    }
}
