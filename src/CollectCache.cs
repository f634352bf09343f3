namespace ScDoctor;

/// <summary>Кеши шейдеров: игры (%LOCALAPPDATA%\Star Citizen) и видеодрайверов.</summary>
internal static class CollectCache
{
    public static string ShaderRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Star Citizen");

    /// <summary>
    /// Папки кеша названы по билду игры и кончаются на _&lt;хеш&gt;. Устаревшая — та, в имени которой нет
    /// ветки ни одной установленной игры; без найденной игры или с нечитаемым манифестом не устарело ничего.
    /// </summary>
    public static List<ShaderCache> Game(List<GameInstall> games)
    {
        var list = new List<ShaderCache>();
        if (!Directory.Exists(ShaderRoot)) return list;
        bool judge = games.Count > 0 && games.All(g => g.Branch != "?");

        List<string> dirs;
        try { dirs = Directory.EnumerateDirectories(ShaderRoot).ToList(); }
        catch (Exception e)
        {
            Log.Warn("кеш", "папка кеша шейдеров не прочитана: " + e.Message);
            return list;
        }
        foreach (var dir in dirs)
        {
            var name = Path.GetFileName(dir);
            bool link = Fs.IsLink(dir);
            bool crashes = name.Equals("crashes", StringComparison.OrdinalIgnoreCase);
            var cut = name.LastIndexOf('_');
            var (tag, hash) = crashes ? ("", "") : cut < 0 ? (name, "") : (name[..cut], name[(cut + 1)..]);
            var (bytes, files) = Fs.DirSize(dir);
            var pipeline = link ? default : Fs.FilesNoLinks(dir)
                .Where(f => Path.GetFileName(f).Contains("pipeline", StringComparison.OrdinalIgnoreCase))
                .Select(f => Fs.LastWrite(f) ?? default).DefaultIfEmpty().Max();
            list.Add(new ShaderCache(dir, crashes ? "crashes" : name, tag, hash, bytes, files, Fs.LastWrite(dir) ?? default,
                !crashes && judge && !games.Any(g => name.Contains(g.Branch, StringComparison.OrdinalIgnoreCase)),
                link, pipeline));
        }
        Log.Info("кеш", $"папок кеша шейдеров: {list.Count}, устаревших: {list.Count(c => c.Stale)}, " +
                        $"ссылок: {list.Count(c => c.IsLink)}");
        return list;
    }

    static readonly (string Vendor, string Path)[] VendorDirs =
    {
        ("NVIDIA", Path.Combine("NVIDIA", "DXCache")),
        ("NVIDIA", Path.Combine("NVIDIA", "GLCache")),
        ("AMD", Path.Combine("AMD", "DxCache")),
        ("AMD", Path.Combine("AMD", "DxcCache")),
        ("AMD", Path.Combine("AMD", "VkCache")),
    };

    public static List<VendorCache> Vendor()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var list = new List<VendorCache>();
        foreach (var (vendor, sub) in VendorDirs)
        {
            var path = Path.Combine(local, sub);
            if (!Directory.Exists(path)) continue;
            var (bytes, files) = Fs.DirSize(path);
            list.Add(new VendorCache(vendor, path, bytes, files, Fs.LastWrite(path)));
        }
        Log.Info("кеш", $"кешей видеодрайверов: {list.Count}");
        return list;
    }
}
