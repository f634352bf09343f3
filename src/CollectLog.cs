/*
 * Parses Game.log in a channel folder into a GameLogInfo. It collects CPU, memory, display mode,
 * graphics adapters and the chosen device, API layers, performance indices, counts of [Error] tags
 * and counts for rule signatures. The file is read with shared access so a running game can keep
 * writing it. A missing or unreadable log gives null. Each single-value field takes the first
 * match and stays null when the log lacks it.
 */
using System.Text.RegularExpressions;

namespace ScDoctor;

/// <summary>Разбор Game.log.</summary>
internal static class CollectLog
{
    private static readonly Regex RxCpu = new(@"Host CPU:\s*(?<v>.+)$", RegexOptions.Multiline);
    private static readonly Regex RxLogical = new(@"Logical CPU Count:\s*(?<v>\d+)");
    private static readonly Regex RxMem = new(@"(?<total>\d+)MB physical memory installed");
    private static readonly Regex RxDisplay = new(@"Current display mode is\s*(?<v>[\dx]+)");
    private static readonly Regex RxChosen = new(@"Chosen Vulkan GPU Device \((?<gpu>.+?)\) Driver Version \((?<drv>[^)]+)\) Vulkan API \((?<api>[^)]+)\)");
    private static readonly Regex RxDevice = new(@"VulkanMetric - Device \((?<name>.+?)\) \[GPU \((?<kind>[^)]+)\)\]");
    private static readonly Regex RxLayer = new(@"Available Vulkan Layer - Layer:\s*(?<name>VK_LAYER_\S+)");
    private static readonly Regex RxPerf = new(@"Performance Index:\s*(?<cpu>[\d.]+) \(CPU\),\s*(?<gpu>[\d.]+) \(GPU\)");
    private static readonly Regex RxVram = new(@"GPU: DedicatedVidMemMB = (?<v>\d+)");
    private static readonly Regex RxError = new(@"\[Error\]\s*<(?<sig>[^>]+)>");

    public static GameLogInfo? Read(GameInstall game, RulesData? rules = null)
    {
        var p = Path.Combine(game.Path, "Game.log");
        if (!File.Exists(p)) return null;

        string text;
        try
        {
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            text = sr.ReadToEnd();
        }
        catch { return null; }

        // Адаптеры из отчёта Vulkan. Если его нет — список пуст.
        var adapters = new List<LogAdapter>();
        foreach (Match d in RxDevice.Matches(text))
        {
            // The driver version for each adapter is searched in the 400 characters starting at
            // its device line, or fewer near the end of the text. If no driver version is found
            // there, "?" is used.
            var after = text.Substring(d.Index, Math.Min(text.Length, d.Index + 400) - d.Index);
            var drv = Regex.Match(after, @"Driver\s+(?<d>[\d.]+)");
            adapters.Add(new LogAdapter(
                d.Groups["name"].Value,
                d.Groups["kind"].Value,
                drv.Success ? drv.Groups["d"].Value : "?",
                null));
        }

        // Layer names are deduplicated and sorted, so the order does not follow the log.
        var layers = RxLayer.Matches(text).Select(m => m.Groups["name"].Value).Distinct().OrderBy(s => s).ToList();

        var errors = new Dictionary<string, int>();
        foreach (Match m in RxError.Matches(text))
        {
            var key = m.Groups["sig"].Value;
            // Errors are counted per text inside the angle brackets. Two lines "[Error] <Net>"
            // give the entry Net → 2.
            errors[key] = errors.GetValueOrDefault(key) + 1;
        }

        // Подписи из правил — регулярные выражения без учёта регистра, с ограничением по времени.
        var extra = new Dictionary<string, int>();
        // When rules is null, no extra signatures are checked.
        foreach (var sig in rules?.LogSignatures ?? new List<RulesData.Signature>())
        {
            if (string.IsNullOrWhiteSpace(sig.Match) || string.IsNullOrWhiteSpace(sig.Id)) continue;
            try
            {
                int n = Regex.Matches(text, sig.Match, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)).Count;
                if (n >= Math.Max(sig.MinCount, 1)) extra[sig.Id] = n;
            }
            catch (RegexMatchTimeoutException) { Log.Warn("признаки", $"выражение записи {sig.Id} работает слишком долго — пропущено"); }
            catch (Exception e) { Log.Error("признаки", $"выражение записи {sig.Id} не разобрано", e); }
        }

        // VRAM приписывается выбранному адаптеру по имени устройства.
        var chosen = RxChosen.Match(text);
        var vram = RxVram.Match(text);
        // VRAM is attached only when the log has a chosen-device line, a VRAM line and an adapter
        // whose name equals the chosen name exactly, with case counting.
        if (vram.Success && adapters.Count > 0 && chosen.Success)
        {
            var idx = adapters.FindIndex(a => a.Name == chosen.Groups["gpu"].Value);
            if (idx >= 0) adapters[idx] = adapters[idx] with { VramMb = long.Parse(vram.Groups["v"].Value) };
        }

        return new GameLogInfo(
            p,
            File.GetLastWriteTime(p),
            RxCpu.Match(text) is { Success: true } c ? c.Groups["v"].Value.Trim() : null,
            int.TryParse(RxLogical.Match(text).Groups["v"].Value, out var lc) ? lc : null,
            long.TryParse(RxMem.Match(text).Groups["total"].Value, out var mm) ? mm : null,
            RxDisplay.Match(text).Groups["v"].Value.Trim() is { Length: > 0 } dm ? dm : null,
            adapters,
            chosen.Success ? chosen.Groups["gpu"].Value : null,
            chosen.Success ? chosen.Groups["drv"].Value : null,
            chosen.Success ? chosen.Groups["api"].Value : null,
            layers,
            RxPerf.Match(text).Success ? double.Parse(RxPerf.Match(text).Groups["cpu"].Value, System.Globalization.CultureInfo.InvariantCulture) : null,
            RxPerf.Match(text).Success ? double.Parse(RxPerf.Match(text).Groups["gpu"].Value, System.Globalization.CultureInfo.InvariantCulture) : null,
            errors,
            extra);
    }
}
