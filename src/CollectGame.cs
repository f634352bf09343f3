/*
 * Finds game installations on fixed drives, or under one forced folder, and builds a GameInstall
 * record for each folder that holds Data.p4k. FindAll gathers candidate roots from a few fixed
 * subpaths on each drive plus a depth-limited name scan. It removes duplicate roots ignoring case,
 * then tests each root itself and each of its immediate subfolders as a channel. Read builds one
 * channel from helpers that each parse one file or folder. Most helpers catch their own errors and
 * return empty or placeholder values; anything that escapes makes Read return null, and that
 * channel is left out. All folder listings go through SafeDirs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScDoctor;

/// <summary>Находит и читает установки Star Citizen: все каналы каждой установки.</summary>
internal static class CollectGame
{
    /// <summary>
    /// Channel folder names in this list are reported in upper case, so "ptu" becomes "PTU". Any
    /// other folder name keeps its own spelling.
    /// </summary>
    private static readonly string[] KnownChannels =
        ["LIVE", "PTU", "EPTU", "HOTFIX", "TECH-PREVIEW"];

    /// <summary>
    /// If forcedPath names an existing folder, it is the only root and no drive is scanned. If
    /// forcedPath is blank or missing, the full drive search runs instead, with no error reported.
    /// </summary>
    public static List<GameInstall> FindAll(string? forcedPath)
    {
        var roots = new List<string>();

        if (!string.IsNullOrWhiteSpace(forcedPath) && Directory.Exists(forcedPath))
        {
            roots.Add(forcedPath);
        }
        else
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only fixed, ready drives are searched, so removable, network and empty optical
                // drives are skipped.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var letter = drive.RootDirectory.FullName;

                // Стандартное место — без обхода всего диска.
                foreach (var sub in new[]
                {
                    @"Program Files\Roberts Space Industries\StarCitizen",
                    @"Roberts Space Industries\StarCitizen",
                    @"Games\Roberts Space Industries\StarCitizen",
                    @"StarCitizen",
                })
                {
                    // A folder found here can be found again by ShallowScan below. The Distinct
                    // call at the merge step removes such repeats.
                    var p = Path.Combine(letter, sub);
                    if (Directory.Exists(p)) roots.Add(p);
                }

                // Нестандартные пути — поиск вглубь ограниченный.
                roots.AddRange(ShallowScan(letter, 3));
            }
        }

        var list = new List<GameInstall>();
        // Windows paths ignore case, so "C:\StarCitizen" and "c:\starcitizen" count as one root.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Канал бывает в самом корне установки. Проверяем и папку установки, и её каналы.
            if (File.Exists(Path.Combine(root, "Data.p4k")))
            {
                var here = Read(root);
                // The same folder can be reached both as a root and as a subfolder of another
                // root. This path check keeps a single record per folder.
                if (here is not null && !list.Any(i => string.Equals(i.Path, root, StringComparison.OrdinalIgnoreCase))) list.Add(here);
            }

            // Only immediate subfolders are tested as channels; deeper folders are not searched.
            foreach (var chan in SafeDirs(root))
            {
                if (!File.Exists(Path.Combine(chan, "Data.p4k"))) continue;
                if (list.Any(i => string.Equals(i.Path, chan, StringComparison.OrdinalIgnoreCase))) continue;
                var g = Read(chan);
                if (g is not null) list.Add(g);
            }
        }

        return list;
    }

    /// <summary>Неглубокий обход дисков в поисках папки установки Star Citizen.</summary>
    private static List<string> ShallowScan(string root, int depth)
    {
        var res = new List<string>();
        // Folder names are lower-cased before lookup, so every entry here must be written in lower
        // case to match.
        var skip = new[] { "windows", "$recycle.bin", "system volume information", "programdata", "appdata", "node_modules", "onedrive" };

        void Walk(string dir, int left)
        {
            // The walk lists children even at left 0 and stops at -1. Walk(root, 3) therefore
            // checks names up to four levels below the drive root; for example,
            // D:\a\b\c\StarCitizen is found.
            if (left < 0) return;
            foreach (var d in SafeDirs(dir))
            {
                var name = Path.GetFileName(d);
                if (skip.Contains(name.ToLowerInvariant())) continue;
                // The walk still descends into a folder after it matches, so a nested folder with
                // the same name is reported too.
                if (name.Equals("StarCitizen", StringComparison.OrdinalIgnoreCase)) res.Add(d);
                Walk(d, left - 1);
            }
        }

        Walk(root, depth);
        return res;
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        // ToList runs the enumeration inside the try, so access errors that occur while listing
        // are caught here. An unreadable folder yields an empty list. Entries for which Fs.IsLink
        // is true are dropped.
        try { return Directory.EnumerateDirectories(dir).Where(d => !Fs.IsLink(d)).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static GameInstall? Read(string channelPath)
    {
        try
        {
            Log.Debug("игра", $"разбираю канал: {channelPath}");
            var channel = Path.GetFileName(channelPath).ToUpperInvariant();
            if (!KnownChannels.Contains(channel)) channel = Path.GetFileName(channelPath);

            // Each helper receives the path it expects and supplies default values when that file
            // or folder is missing.
            var (branch, version, buildDate, changeNum) = ReadManifest(Path.Combine(channelPath, "build_manifest.id"));
            var (cfg, raw) = ReadUserCfg(Path.Combine(channelPath, "user.cfg"));
            var clients = ReadClients(channelPath);
            // The language comes from g_language in user.cfg. If the key is absent, null is passed
            // and no localization info is recorded.
            var loc = ReadLocalization(channelPath, cfg.GetValueOrDefault("g_language"));
            var junk = ReadJunk(channelPath);
            var foreign = ForeignFiles(channelPath);

            var eacDir = Path.Combine(channelPath, "EasyAntiCheat");
            bool eacPresent = Directory.Exists(eacDir);
            // Setup is reported as present only when the anti-cheat folder itself exists.
            bool eacSetup = eacPresent && File.Exists(Path.Combine(eacDir, "EasyAntiCheat_EOS_Setup.exe"));

            return new GameInstall(channelPath, channel, branch, version, buildDate, changeNum,
                cfg, raw, clients, loc, junk, foreign, eacPresent, eacSetup);
        }
        catch { return null; }
    }

    /// <summary>
    /// The manifest must be a JSON object with a "Data" object. A missing file, broken JSON, a
    /// missing Data object or a non-string value returns ("?", "?", "?", ""). A property that is
    /// merely absent becomes "".
    /// </summary>
    private static (string Branch, string Version, string BuildDate, string ChangeNum) ReadManifest(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var data = doc.RootElement.GetProperty("Data");
            string Value(string name) => data.TryGetProperty(name, out var v) ? (v.GetString() ?? "") : "";
            return (Value("Branch"), Value("Version"), Value("BuildDateStamp"), Value("RequestedP4ChangeNum"));
        }
        catch { return ("?", "?", "?", ""); }
    }

    /// <summary>
    /// Raw keeps every line as written, including comments and blank lines. Values holds trimmed
    /// key=value pairs with keys compared ignoring case. A later duplicate key overwrites an
    /// earlier one. For example, "r_DisplayInfo = 1" gives key "r_DisplayInfo" with value "1".
    /// Lines with no '=' or starting with '=' are ignored. A read error leaves whatever was
    /// collected before it.
    /// </summary>
    private static (Dictionary<string, string> Values, List<string> Raw) ReadUserCfg(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var raw = new List<string>();
        try
        {
            if (!File.Exists(path)) return (values, raw);
            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                raw.Add(line);
                // Lines starting with "--", ";" or "//" are treated as comments.
                if (t.Length == 0 || t.StartsWith("--") || t.StartsWith(";") || t.StartsWith("//")) continue;
                var eq = t.IndexOf('=');
                if (eq > 0) values[t[..eq].Trim()] = t[(eq + 1)..].Trim();
            }
        }
        catch { }
        return (values, raw);
    }

    private static List<ClientProfile> ReadClients(string channelPath)
    {
        var list = new List<ClientProfile>();
        var clientRoot = Path.Combine(channelPath, "user", "client");
        if (!Directory.Exists(clientRoot)) return list;

        foreach (var dir in SafeDirs(clientRoot))
        {
            // Only numerically named profile folders such as "0" or "1" are read. Sorting by the
            // parsed number places "10" after "2".
            if (!int.TryParse(Path.GetFileName(dir), out var idx)) continue;
            var actionMaps = Path.Combine(dir, "Profiles", "default", "actionmaps.xml");
            var attributes = ReadAttributes(Path.Combine(dir, "Profiles", "default", "attributes.xml"));
            // The actionmaps timestamp is null when that file does not exist.
            list.Add(new ClientProfile(idx, dir,
                File.Exists(actionMaps) ? File.GetLastWriteTime(actionMaps) : null, attributes));
        }

        return list.OrderBy(c => c.Index).ToList();
    }

    private static Dictionary<string, string> ReadAttributes(string path)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return dict;
            var text = File.ReadAllText(path);
            // This picks up only name="…" value="…" pairs in that order, separated by whitespace.
            // Values are kept as written, without XML unescaping. A repeated name keeps the last
            // value.
            foreach (Match m in Regex.Matches(text, @"name=""([^""]+)""\s+value=""([^""]*)"""))
                dict[m.Groups[1].Value] = m.Groups[2].Value;
        }
        catch { }
        return dict;
    }

    private static LocalizationInfo? ReadLocalization(string channelPath, string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return null;
        // The checked file is data\Localization\<language>\global.ini under the channel folder.
        var dir = Path.Combine(channelPath, "data", "Localization", language);
        var file = Path.Combine(dir, "global.ini");

        bool exists = File.Exists(file);
        long size = 0;
        DateTime? mtime = null;
        if (exists)
        {
            var fi = new FileInfo(file);
            size = fi.Length;
            mtime = fi.LastWriteTime;
        }

        int backupCount = 0;
        long backupBytes = 0;
        bool hasJson = false, hasPortal = false;
        try
        {
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    var name = Path.GetFileName(f);
                    // Every file whose name starts with global.backup counts as a backup, and
                    // their sizes are added up. One JSON file can set both hasJson and hasPortal.
                    if (name.StartsWith("global.backup", StringComparison.OrdinalIgnoreCase))
                    {
                        backupCount++;
                        backupBytes += new FileInfo(f).Length;
                    }
                    if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) hasJson = true;
                    if (name.Equals("sc-portal-rus.json", StringComparison.OrdinalIgnoreCase)) hasPortal = true;
                }
            }
        }
        catch { }

        return new LocalizationInfo(language, exists, size, mtime, backupCount, backupBytes, hasJson, hasPortal);
    }

    private static JunkInfo ReadJunk(string channelPath)
    {
        var (blSize, blCount) = Fs.DirSize(Path.Combine(channelPath, "logbackups"));
        var (crSize, crCount) = Fs.DirSize(Path.Combine(channelPath, "crashes"));
        // The screenshot file count is discarded; only the total size is kept.
        var (scSize, _) = Fs.DirSize(Path.Combine(channelPath, "screenshots"));
        // Pattern counts look only at the channel root, not its subfolders.
        int csv = Count(channelPath, "level_stats_*.csv");
        int bkp = Count(channelPath, "user.cfg-*.bkp");
        return new JunkInfo(blSize, blCount, crSize, crCount, csv, bkp, scSize);
    }

    private static int Count(string dir, string pattern)
    {
        // A missing or unreadable folder counts as zero.
        try { return Directory.GetFiles(dir, pattern).Length; } catch { return 0; }
    }

    /// <summary>Всё, что не каноничный состав каталога.</summary>
    private static List<string> ForeignFiles(string channelPath)
    {
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Data.p4k", "build_manifest.id", "client.crt", "Game.log", "user.cfg",
            "launcherData.json", "loginData.json", "StarCitizen_Launcher.exe", "EasyAntiCheat",
        };
        var list = new List<string>();
        try
        {
            // Only files are listed, so subfolders never appear in the result.
            foreach (var f in Directory.EnumerateFiles(channelPath))
            {
                var name = Path.GetFileName(f);
                if (known.Contains(name)) continue;
                // Log variants such as Game-backup.log are skipped. Files starting with
                // level_stats_ or user.cfg- are skipped as well, since ReadJunk already covers
                // those families.
                if (name.StartsWith("Game", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.StartsWith("level_stats_", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.StartsWith("user.cfg-", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(name);
            }
        }
        catch { }
        return list;
    }
}
