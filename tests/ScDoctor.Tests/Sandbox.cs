/*
 * Helpers that point the program's home and config folders at a fresh temporary folder and build
 * fake installs, files and profiles. New runs once when the module loads, before any test touches
 * the program, and again at the start of each test to give it a clean home. Test parallelization
 * is off for the whole assembly because Home and the environment variables belong to the process
 * and are shared by every test.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScDoctor.Tests;

/// <summary>
/// Временный профиль вместо настоящего: HOME и папки XDG указывают во временную папку
/// ещё до первого обращения к программе, и каждый тест получает свою.
/// </summary>
internal static class Sandbox
{
    public const string Branch = "sc-alpha-4.0.2";
    /// <summary>
    /// The default Game.log: one line naming the chosen GPU with driver and API versions, then a
    /// device-lost error line.
    /// </summary>
    public const string DeviceLostLog =
        "<2026-12-10T10:00:00.000Z> Chosen Vulkan GPU Device (NVIDIA GeForce RTX 4070) Driver Version (566.36) Vulkan API (1.3.277)\n" +
        "<2026-12-10T10:05:00.000Z> [Error] <Vulkan> VK_ERROR_DEVICE_LOST\n";

    /// <summary>
    /// Set by New. It stays empty only until the module initializer has run.
    /// </summary>
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init() => New();

    public static string New()
    {
        Home = Directory.CreateTempSubdirectory("scdoctor-").FullName;
        Set("HOME", Home);
        Set("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Set("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // Cleared only in the .NET copy of the environment, unlike the variables written through
        // Set.
        Environment.SetEnvironmentVariable("SystemRoot", null);
        foreach (var d in new[] { ".config", ".local/share", "Desktop" })
            Directory.CreateDirectory(Path.Combine(Home, d));
        return Home;
    }

    // Замена shell32 читает окружение процесса через getenv, а не копию .NET: меняем оба.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Writes the variable to both the .NET copy and the libc environment. Passing 1 lets setenv
    /// replace an existing value.
    /// </summary>
    static void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    /// <summary>Установка игры с каналом LIVE; возвращает корень, который задают вручную.</summary>
    public static string Game(string log = DeviceLostLog, string version = "4.0.2.9428615", string userCfg = "")
    {
        // Overwrites every file on each call, so calling it again with another version changes the
        // same install in place. Returns the parent of the LIVE folder, which is the root a user
        // would enter by hand.
        var live = Path.Combine(Home, "Games", "StarCitizen", "LIVE");
        Directory.CreateDirectory(live);
        File.WriteAllText(Path.Combine(live, "Data.p4k"), "");
        File.WriteAllText(Path.Combine(live, "build_manifest.id"),
            $$$"""{"Data":{"Branch":"{{{Branch}}}","Version":"{{{version}}}","BuildDateStamp":"","RequestedP4ChangeNum":""}}""");
        File.WriteAllText(Path.Combine(live, "Game.log"), log);
        File.WriteAllText(Path.Combine(live, "user.cfg"), userCfg);
        return Path.GetDirectoryName(live)!;
    }

    public static string Live => Path.Combine(Home, "Games", "StarCitizen", "LIVE");

    /// <summary>
    /// The new empty folder stands for the program's folder, so the rule base comes from the
    /// sandbox rule cache if that is newer, otherwise from the embedded one.
    /// </summary>
    public static RulesData Rules() => RulesData.Load(Directory.CreateTempSubdirectory().FullName);

    public static string Write(string path, string text = "data", DateTime? time = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Sets the write time only when one is given; the log-backup test uses it to order files
        // by age.
        if (time is { } t) File.SetLastWriteTime(path, t);
        return path;
    }

    /// <summary>Профиль без единого факта: тест добавляет только те, что проверяет.</summary>
    public static SystemProfile Profile() => new("2026-12-11 10:00:00",
        new OsInfo("Windows 11", "10.0.22631", true), new CpuInfo("CPU", 16, 8),
        new MemoryInfo(65536, 40000, new PagefileInfo(true, false, @"?:\pagefile.sys")),
        new(), new(), new(), new WindowsSettings(null, null, null, "?"), new(), new(), new(), null, new(), null,
        new NetworkInfo(new(), new(), new(), false, null), new(), new Snapshot("", new(), new()));

    /// <summary>
    /// Version and branch match Game's defaults, and all junk counters start at zero.
    /// </summary>
    public static GameInstall Install(string path, params ClientProfile[] clients) =>
        new(path, "LIVE", Branch, "4.0.2.9428615", "", "", new(), new(), clients.ToList(), null,
            new JunkInfo(0, 0, 0, 0, 0, 0, 0), new());

    public static List<string> Ids(IEnumerable<Finding> findings) => findings.Select(f => f.Id).ToList();
}
