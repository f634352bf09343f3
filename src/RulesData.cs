/*
 * Loads the checkup's rule base from JSON, choosing between a rules.json beside the executable, a
 * downloaded cache file at RulesUpdate.CachePath, and a copy embedded in the assembly. A local
 * file wins outright. Otherwise the cache is used when CompareVersions finds it at least as new as
 * the embedded copy, and the embedded copy is the next fallback. Each missing, empty or unparsable
 * source is logged and skipped. When nothing loads, an instance carrying the property defaults
 * below is returned.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ScDoctor;

/// <summary>
/// База знаний, на которой стоит чек-ап. Слой Vulkan, ключи user.cfg, сигнатуры ошибок
/// RSI-лаунчера и список процессов, которые подозреваем, — всё в rules.json. Новый оверлей
/// или новый слой Vulkan = правка базы, а не пересборка.
///   • rules.json рядом с программой — локальная правка, берётся первой;
///   • скачанная база в кэше — если она не старее встроенной;
///   • встроенный ресурс — запасной, база зашита в сборку.
/// </summary>
internal sealed class RulesData
{
    /// <summary>
    /// Case-insensitive matching lets lowercase or camelCase JSON keys bind to these PascalCase
    /// properties; both the file and the resource parsing share it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Версия базы.</summary>
    public string Version { get; set; } = "built-in";
    public Dictionary<string, LayerInfo> VulkanLayers { get; set; } = new();
    public List<CfgLint> UserCfgLint { get; set; } = new();
    public List<Signature> LogSignatures { get; set; } = new();
    public List<Signature> LauncherSignatures { get; set; } = new();
    /// <summary>
    /// This default list only survives when the JSON omits the key; a list present in the JSON
    /// replaces it rather than being merged.
    /// </summary>
    public List<string> WatchProcesses { get; set; } = new() { "StarCitizen", "RSI Launcher" };
    /// <summary>Возраст драйверов, с которого предупреждаем.</summary>
    public int DriverAgeWarnDays { get; set; } = 150;
    /// <summary>ОЗУ, ниже — предупреждение.</summary>
    public int RamMinGb { get; set; } = 32;
    public int FreeSpaceGameGb { get; set; } = 100;
    public int FreeSpaceSystemGb { get; set; } = 20;
    /// <summary>VRAM, ниже — предупреждение.</summary>
    public int VramLowMb { get; set; } = 8500;
    /// <summary>
    /// 500L &lt;&lt; 20 is 500 × 1,048,576 = 524,288,000 bytes (500 MiB); the L suffix keeps the
    /// shift in long arithmetic.
    /// </summary>
    public long JunkWarnBytes { get; set; } = 500L << 20;
    public int LocBackupsKeep { get; set; } = 2;

    public static RulesData Load(string exeDir)
    {
        var beside = Path.Combine(exeDir, "rules.json");
        var local = TryLoadFile(beside);
        if (local != null)
        {
            Log.Info("правила", $"файл рядом с программой: {beside} (версия {local.Version})");
            return local;
        }
        var cachePath = RulesUpdate.CachePath;
        var cached = TryLoadFile(cachePath);
        // The embedded copy is parsed even when the cache loaded, because the cache is only
        // accepted after comparing versions with it.
        var bundled = LoadEmbedded();

        // The cache wins on an equal or newer version, or when the embedded copy failed; e.g.
        // cache "1.10" vs built-in "1.9" gives parts [1,10] vs [1,9], so the result is 1 and the
        // cache is taken.
        if (cached != null &&
            (bundled == null || CompareVersions(cached.Version, bundled.Version) >= 0))
        {
            Log.Info("правила", $"скачанная с сервера база: {cachePath} (версия {cached.Version})");
            return cached;
        }
        if (cached != null && bundled != null)
        {
            Log.Warn("правила",
                $"кэш {cached.Version} старее встроенной базы {bundled.Version} — беру встроенную");
        }
        if (bundled != null)
        {
            Log.Info("правила", $"встроенная база, версия {bundled.Version}");
            return bundled;
        }
        if (cached != null)
        {
            Log.Warn("правила", "встроенная база недоступна — беру скачанный кэш");
            return cached;
        }
        // Reached only when every source is missing or failed; the defaults let the checkup still
        // run.
        return new RulesData();
    }

    /// <summary>Версия базы, которую принесла сама программа.</summary>
    public static string? BuiltInVersion() => LoadEmbedded()?.Version;

    /// <summary>Сравнение версий базы: числовые части по порядку, иначе как текст.</summary>
    public static int CompareVersions(string? left, string? right)
    {
        // Equal strings, ignoring case, return 0 at once; this includes both being null.
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return 0;
        var a = VersionParts(left);
        var b = VersionParts(right);
        // A numeric comparison happens only when both sides contain digits, and missing trailing
        // parts count as zero, so "1.2" equals "1.2.0". A digitless value such as "built-in" falls
        // through to an ordinal case-insensitive text comparison, where null acts as empty.
        if (a.Count > 0 && b.Count > 0)
        {
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                var x = i < a.Count ? a[i] : 0;
                var y = i < b.Count ? b[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }
        return StringComparer.OrdinalIgnoreCase.Compare(left ?? "", right ?? "");
    }

    /// <summary>
    /// Takes every digit run regardless of separators, so "v2-rc3" yields [2,3]; a run too long for
    /// long becomes 0.
    /// </summary>
    private static List<long> VersionParts(string? value) =>
        System.Text.RegularExpressions.Regex.Matches(value ?? "", @"\d+")
            .Select(m => long.TryParse(m.Value, out var n) ? n : 0).ToList();

    /// <summary>
    /// Returns null for a missing file, a literal JSON null, or any read or parse error, so Load
    /// moves on to the next source.
    /// </summary>
    private static RulesData? TryLoadFile(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<RulesData>(File.ReadAllText(path), JsonOpts);
            if (parsed != null) return parsed;
            Log.Warn("правила", path + " пуст — беру следующий источник");
        }
        catch (Exception ex)
        {
            // Откат на следующий источник не молчаливый: оператор должен понять, что правку не взяли.
            Log.Error("правила", path + " не разобран, беру следующий источник", ex);
        }
        return null;
    }

    private static RulesData? LoadEmbedded()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name ends in rules.json, whatever namespace
            // prefix it carries.
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("rules.json", StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                Log.Warn("правила", "встроенный ресурс rules.json не найден");
                return null;
            }
            using var stream = asm.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream!);
            var parsed = JsonSerializer.Deserialize<RulesData>(reader.ReadToEnd(), JsonOpts);
            if (parsed == null) Log.Warn("правила", "встроенная база пуста");
            return parsed;
        }
        catch (Exception ex)
        {
            Log.Error("правила", "встроенная база не разобрана", ex);
            return null;
        }
    }

    /// <summary>
    /// One entry of LogSignatures or LauncherSignatures; Severity defaults to warning and MinCount
    /// to 1 when the JSON omits them.
    /// </summary>
    public sealed class Signature
    {
        public string Id { get; set; } = "";
        public string Match { get; set; } = "";
        public string Severity { get; set; } = "warning"; // critical | warning | advice | info
        public string Title { get; set; } = "";
        public string Explain { get; set; } = "";
        public string Action { get; set; } = "";
        public List<string> Manual { get; set; } = new();
        public string? OpenUri { get; set; }
        public int MinCount { get; set; } = 1;
    }

    /// <summary>
    /// Value type of the VulkanLayers map; unlike Signature, its Severity defaults to info.
    /// </summary>
    public sealed class LayerInfo
    {
        public string Product { get; set; } = "";
        public string Severity { get; set; } = "info";
        public string Note { get; set; } = "";
        /// <summary>Шаги чистки вручную.</summary>
        public List<string> Manual { get; set; } = new();
        public string? OpenUri { get; set; }
    }

    /// <summary>
    /// One UserCfgLint entry, pairing a user.cfg key with a verdict text and a note.
    /// </summary>
    public sealed class CfgLint
    {
        public string Key { get; set; } = "";
        public string Verdict { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
