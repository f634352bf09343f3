using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ScDoctor;

/// <summary>
/// Исполняет решение. Каждая операция проверяет, что путь
/// лежит в разрешённой зоне, и идёт только через корзину.
/// </summary>
internal static class Fixer
{
    // файлы, которые ни при каких действиях не трогаем
    private static readonly string[] NeverTouch =
        { "Data.p4k", "Bin64", "EasyAntiCheat", "build_manifest.id", "client.crt",
          "user.cfg", "global.ini", "actionmaps.xml", "attributes.xml",
          "StarCitizen_Launcher.exe", "loginData.json", "launcherData.json" };

    /// <summary>Разрешённые корни для операций — только кеши и папки логов.</summary>
    private static List<string> AllowedRoots(SystemProfile p)
    {
        // Rebuilt on every Allowed call, so it always reflects the profile as it is at that
        // moment.
        var roots = new List<string>
        {
            CollectCache.ShaderRoot
        };
        roots.AddRange(p.VendorCaches.Select(v => v.Path));
        foreach (var g in p.Games)
        {
            roots.Add(Path.Combine(g.Path, "logbackups"));
            roots.Add(Path.Combine(g.Path, "crashes"));
            roots.Add(Path.Combine(g.Path, "debuglogs"));
            if (g.Localization is { } l)
                roots.Add(Path.Combine(g.Path, "data", "Localization", l.Language));
            // Because the install folder itself is a root, every path under it passes the root
            // check. Only the IsProtected name list keeps game files out of reach.
            roots.Add(g.Path); // старые логи лежат прямо в папке LIVE
        }
        return roots;
    }

    private static bool IsProtected(string path)
    {
        // Only the last path segment is compared. A trailing backslash is trimmed first, so
        // "…\LIVE\Bin64\" yields "Bin64" rather than an empty name.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        // The "user" folder name is blocked in addition to the NeverTouch list.
        return NeverTouch.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            || string.Equals(name, "user", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Inside(string path, string root)
    {
        try
        {
            // A separator is appended to both sides so that a sibling with a longer name does not
            // match. "C:\A\LIVE2\" does not start with "C:\A\LIVE\", while the root itself does.
            var a = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var b = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths. Such a path is treated as outside every root.
            return false;
        }
    }

    /// <summary>
    /// Protected names are rejected before any root is tried, so being inside a root never
    /// overrides the name list.
    /// </summary>
    private static bool Allowed(string path, SystemProfile p) =>
        !IsProtected(path)
        && AllowedRoots(p).Any(r => Inside(path, r)
            || string.Equals(Path.GetFullPath(path).TrimEnd('\\'),
                             Path.GetFullPath(r).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Выполняет действие. При <paramref name="dryRun"/> ничего не трогает,
    /// только честно называет, что было бы сделано.
    /// </summary>
    public static FixResult Execute(AutoAction a, SystemProfile p, bool dryRun, BackupSession? backup = null)
    {
        try
        {
            Log.Info("решение", $"{(dryRun ? "предпросмотр" : "выполняю")}: {a.Kind} · {a.Preview}" +
                          (backup == null ? "" : " · с резервной копией"));
            // A missing argument throws from Arg, and a non-numeric "keep" throws from int.Parse.
            // Both are turned into a failed result by the catch below.
            return a.Kind switch
            {
                "delete-dir" => DeleteDir(Arg(a, "path"), p, dryRun, backup),
                "delete-mask" => DeleteMask(Arg(a, "dir"), Arg(a, "mask"), p, dryRun, backup),
                "keep-newest" => KeepNewest(Arg(a, "dir"), Arg(a, "mask"), int.Parse(Arg(a, "keep")), p, dryRun, backup),
                "open-folder" => dryRun ? new FixResult(true, "будет открыта папка", 0, null) : OpenFolder(Arg(a, "path")),
                "open-uri" => dryRun ? new FixResult(true, "будет открыта ссылка", 0, null) : OpenUri(Arg(a, "uri")),
                "flush-dns" => FlushDns(dryRun),
                "set-renderer" => SetRenderer(Arg(a, "game-path"), Arg(a, "renderer"), p, dryRun, backup),
                "remove-renderer" => RemoveRenderer(Arg(a, "game-path"), p, dryRun, backup),
                _ => new FixResult(false, "неизвестное действие «" + a.Kind + "»", 0, null)
            };
        }
        catch (Exception e)
        {
            Log.Error("решение", "действие " + a.Kind + " не выполнено", e);
            // Exceptions never leave Execute: the caller always receives a FixResult with the
            // message.
            return new FixResult(false, e.Message, 0, null);
        }
    }

    private static string Arg(AutoAction a, string key) =>
        a.Args.TryGetValue(key, out var v) ? v
        : throw new ArgumentException($"в действии {a.Kind} нет параметра «{key}»");

    /// <summary>Действие меняет файлы и потому просит резервную копию.</summary>
    public static bool NeedsBackup(AutoAction a) =>
        a.Kind is "delete-dir" or "delete-mask" or "keep-newest" or "set-renderer" or "remove-renderer";

    /// <summary>Файлы перезаписываются поверх: история корзины их не вернёт, нужна копия.</summary>
    public static bool OverwritesFiles(AutoAction a) =>
        a.Kind is "set-renderer" or "remove-renderer";

    /// <summary>
    /// Requires an exact match with a detected install root. A subfolder or a parent folder is
    /// rejected.
    /// </summary>
    private static bool IsKnownGameRoot(string gamePath, SystemProfile p)
    {
        try
        {
            var requested = Path.GetFullPath(gamePath).TrimEnd('\\');
            return p.Games.Any(g => string.Equals(
                requested,
                Path.GetFullPath(g.Path).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes a process name without ".exe". Any error while querying processes is reported as "not
    /// running".
    /// </summary>
    internal static bool IsProcessRunning(string name)
    {
        try
        {
            using var process = Process.GetProcessesByName(name).FirstOrDefault();
            return process is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches "r.GraphicsRenderer", "r.GraphicsRenderer = 1" and "r.GraphicsRenderer\t1",
    /// case-insensitively and after leading spaces. It does not match "r.GraphicsRendererX".
    /// </summary>
    private static bool IsRendererLine(string line)
    {
        var trimmed = line.TrimStart();
        if (!trimmed.StartsWith("r.GraphicsRenderer", StringComparison.OrdinalIgnoreCase))
            return false;

        return trimmed.Length == "r.GraphicsRenderer".Length
            || char.IsWhiteSpace(trimmed["r.GraphicsRenderer".Length])
            || trimmed["r.GraphicsRenderer".Length] == '=';
    }

    private static FixResult SetRenderer(string gamePath, string renderer, SystemProfile p, bool dryRun, BackupSession? backup)
        => UpdateRenderer(gamePath, renderer, p, dryRun, backup);

    private static FixResult RemoveRenderer(string gamePath, SystemProfile p, bool dryRun, BackupSession? backup)
        => UpdateRenderer(gamePath, renderer: null, p, dryRun, backup);

    /// <summary>
    /// The guards run before anything is read or written. They check the renderer value, the known
    /// root, running processes, a link in place of user.cfg, and the presence of a backup.
    /// </summary>
    private static FixResult UpdateRenderer(string gamePath, string? renderer,
        SystemProfile p, bool dryRun, BackupSession? backup)
    {
        // Only "0" (set) or null (remove) is accepted. Any other renderer value is refused.
        if (renderer != null && renderer != "0")
            return new FixResult(false, "разрешён только безопасный откат на DirectX", 0, null);
        if (!IsKnownGameRoot(gamePath, p))
            return new FixResult(false, "папка игры не совпадает с найденной установкой", 0, null);
        if (IsProcessRunning("StarCitizen") || IsProcessRunning("RSI Launcher"))
            return new FixResult(false, "сначала закрой Star Citizen и RSI Launcher", 0, null);

        var cfg = Path.Combine(gamePath, "user.cfg");
        if (File.Exists(cfg) && Fs.IsLink(cfg))
            return new FixResult(false, "user.cfg является ссылкой — менять его автоматически нельзя", 0, null);
        // The backup is required only for a real run, so a preview can be built without a session.
        if (!dryRun && backup == null)
            return new FixResult(false, "не создана резервная копия user.cfg", 0, null);

        var lines = File.Exists(cfg)
            ? File.ReadAllLines(cfg).ToList()
            : new List<string>();
        var hadRenderer = lines.Any(IsRendererLine);
        // The value after the first '=' must start with "0". "r.GraphicsRenderer = 0" counts.
        // "r.GraphicsRenderer 0" has no '=', so it does not count and will be rewritten.
        var hadDirectX = lines.Any(line => IsRendererLine(line)
            && line.Contains('=')
            && line[(line.IndexOf('=') + 1)..].Trim().StartsWith("0", StringComparison.Ordinal));

        // These no-op cases return success before any backup is taken or the file is touched.
        if (renderer == "0" && hadDirectX)
            return new FixResult(true, "DirectX уже выбран для следующего запуска", 0, null);
        if (renderer == null && !hadRenderer)
            return new FixResult(true, "игра уже сама выбирает рендерер", 0, null);

        if (dryRun)
        {
            return new FixResult(true,
                renderer == "0"
                    ? "будет создана копия user.cfg и включён DirectX на следующий запуск"
                    : "будет создана копия user.cfg и убрано принудительное переключение рендерера",
                0, null);
        }

        // A missing user.cfg has nothing to back up and is created from scratch below.
        if (File.Exists(cfg))
        {
            var before = backup!.Count;
            backup.Add(cfg);
            // If Add did not grow the session, the copy was not saved. The method stops here, and
            // the file stays unchanged.
            if (backup.Count == before)
                return new FixResult(false, "не удалось сохранить копию user.cfg — настройка не изменена", 0, null);
        }

        // Removes every renderer line, duplicates included, so exactly one line (or none) remains.
        // The new line goes at the end.
        lines.RemoveAll(IsRendererLine);
        if (renderer == "0")
            lines.Add("r.GraphicsRenderer = 0");

        // The file is written beside the original and then moved over it, so a failed write never
        // leaves a half-written user.cfg. UTF8Encoding(false) writes no BOM.
        var temp = cfg + ".sc-doctor.tmp";
        try
        {
            File.WriteAllLines(temp, lines, new System.Text.UTF8Encoding(false));
            File.Move(temp, cfg, true);
            return new FixResult(true,
                renderer == "0"
                    ? "готово: на следующем запуске Star Citizen будет использовать DirectX"
                    : "готово: на следующем запуске игра снова выберет рендерер сама",
                0, null);
        }
        finally
        {
            // Removes a leftover temp file if the write or move failed. Errors here are swallowed
            // so they do not replace the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// A folder that is already gone counts as success. Links are refused before the root check, so
    /// a junction is never followed.
    /// </summary>
    private static FixResult DeleteDir(string path, SystemProfile p, bool dryRun, BackupSession? backup)
    {
        if (!Directory.Exists(path)) return new FixResult(true, "уже удалено", 0, null);
        if (Fs.IsLink(path)) return new FixResult(false, "это ссылка на другой диск — удалять по ней нельзя", 0, null);
        if (!Allowed(path, p)) return new FixResult(false, "путь вне разрешённых: " + path, 0, null);

        var (size, count) = Fs.DirSize(path);
        if (dryRun)
            return new FixResult(true, $"будет удалено {count} файлов ({Fs.Human(size)})", size, null);

        // The file list is taken before anything is recycled and skips linked subfolders. The busy
        // and free split below relies on it.
        var all = Fs.FilesNoLinks(path);
        // Корзина даёт удалить только то, что не занято, — см. IsFree ниже.
        var result = backup == null
            ? Recycle(new[] { path })
            : RecycleResult.Failed; // с резервной копией идём по отдельным файлам
        if (result == RecycleResult.Ok)
            return new FixResult(true, "удалено " + Fs.Human(size), size, null);
        if (result == RecycleResult.Cancelled)
            return new FixResult(false, "удаление отменено — ничего не тронуто", 0, null);

        // Первый прогон удаляет файлы, до которых можно дотянуться: остальные
        // держит драйвер, и тогда корзина на пустой папке тоже отказывает.
        // По итогу честно назовём, что не вышло сейчас и само уйдёт при перезагрузке.
        var freeFiles = all.Where(IsFree).ToList();
        var busy = all.Count - freeFiles.Count;
        Log.Info("решение", $"свободных файлов {freeFiles.Count}, занято {busy}");

        if (freeFiles.Count == 0)
            return new FixResult(false,
                busy == 0 ? "удалять нечего"
                          : $"свободных файлов нет: все {busy} держит видеодрайвер или другая " +
                            "программа, рисующая через видеокарту. Повторные попытки не помогут — " +
                            "они уйдут после перезагрузки компьютера",
                0, null);

        // Files are copied before they are recycled; only free files are included, because busy
        // ones would not be deleted anyway.
        if (backup != null)
            backup.AddRange(freeFiles);

        if (Recycle(freeFiles) == RecycleResult.Cancelled)
            return new FixResult(false, "удаление отменено — часть файлов могла остаться", 0, null);

        var (rest, restCount) = Fs.DirSize(path);
        // Freed space is measured as a difference. For example, 500 MB before and 120 MB left
        // gives 380 MB. Files written meanwhile skew both numbers.
        long freed = size - rest;
        int removed = count - restCount;

        // Пустую папку из-под них дочищаем отдельно: если внутри уже ничего нет,
        // её удерживать нечего, и корзина обычно её забирает.
        if (restCount == 0 && Directory.Exists(path))
            Recycle(new[] { path });

        // Честный итог. Если ни один файл так и не ушёл — не называем это успехом.
        if (removed <= 0)
            return new FixResult(false,
                "удалить не удалось: файлы освободились и снова заняты. Закрой программы, " +
                "рисующие через видеокарту, или перезагрузи компьютер", 0, null);
        // Success with a note when some files remain, failure when none were removed.
        if (restCount == 0)
            return new FixResult(true, $"удалено {removed} файлов ({Fs.Human(freed)})", freed, null);

        // Сюда попадаем уже когда что-то ушло: первый прогон освободил свободные
        // файлы, оставшиеся — те же, что держат видеодрайвер. Идти на второй раунд
        // бессмысленно: они откроются только после перезагрузки, и это прямо сказано.
        var note = $"осталось {restCount} файлов ({Fs.Human(rest)}) — их держит " +
                   "видеодрайвер. Повторные попытки не помогут, они уйдут после перезагрузки " +
                   "компьютера";
        return new FixResult(true,
            $"удалено {removed} файлов ({Fs.Human(freed)})", freed, note);
    }

    /// <summary>
    /// Only the top folder is searched: GetFiles with a mask does not recurse. Protected names are
    /// dropped from the list.
    /// </summary>
    private static FixResult DeleteMask(string dir, string mask, SystemProfile p, bool dryRun, BackupSession? backup)
    {
        if (!Directory.Exists(dir)) return new FixResult(true, "папки нет", 0, null);
        if (!Allowed(dir, p)) return new FixResult(false, "путь вне разрешённых: " + dir, 0, null);

        var files = Directory.GetFiles(dir, mask).Where(f => !IsProtected(f)).ToList();
        long size = files.Sum(f => new FileInfo(f).Length);
        if (files.Count == 0) return new FixResult(true, "нечего удалять", 0, null);
        if (dryRun) return new FixResult(true, $"будет удалено {files.Count} файлов ({Fs.Human(size)})", size, null);

        backup?.AddRange(files);
        return Recycle(files) switch
        {
            RecycleResult.Ok => new FixResult(true, $"удалено {files.Count} файлов ({Fs.Human(size)})", size, null),
            RecycleResult.Cancelled => new FixResult(false, "удаление отменено", 0, null),
            _ => new FixResult(false, "не удалось удалить — возможно, файлы заняты", 0, null)
        };
    }

    private static FixResult KeepNewest(string dir, string mask, int keep, SystemProfile p, bool dryRun, BackupSession? backup)
    {
        if (!Directory.Exists(dir)) return new FixResult(true, "папки нет", 0, null);
        if (!Allowed(dir, p)) return new FixResult(false, "путь вне разрешённых: " + dir, 0, null);

        // Files are sorted newest first and the first "keep" are skipped. A negative keep becomes
        // 0, so every match is removed. With 7 files and keep 3, the 4 oldest go. Protected files
        // are dropped after the skip.
        var excess = new DirectoryInfo(dir).GetFiles(mask)
            .OrderByDescending(f => f.LastWriteTime)
            .Skip(Math.Max(keep, 0))
            .Where(f => !IsProtected(f.FullName))
            .ToList();
        if (excess.Count == 0) return new FixResult(true, "лишнего нет", 0, null);

        long size = excess.Sum(f => f.Length);
        if (dryRun)
            return new FixResult(true, $"будет удалено {excess.Count} файлов ({Fs.Human(size)}), останется {keep}", size, null);

        backup?.AddRange(excess.Select(f => f.FullName));
        return Recycle(excess.Select(f => f.FullName)) switch
        {
            RecycleResult.Ok => new FixResult(true, $"удалено {excess.Count} файлов ({Fs.Human(size)}), оставлено {keep}", size, null),
            RecycleResult.Cancelled => new FixResult(false, "удаление отменено", 0, null),
            _ => new FixResult(false, "не удалось удалить — возможно, файлы заняты", 0, null)
        };
    }

    private static FixResult OpenFolder(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
            return new FixResult(false, "путь не найден", 0, null);
        // The path is quoted so that spaces do not split it into several arguments for explorer.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        return new FixResult(true, "папка открыта", 0, null);
    }

    private static FixResult OpenUri(string uri)
    {
        // открываем только настройки Windows, Защитник и https-ссылки
        bool ok = uri.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)
               || uri.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase)
               || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!ok) return new FixResult(false, "недопустимая ссылка", 0, null);
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        return new FixResult(true, "открыто", 0, null);
    }

    private static FixResult FlushDns(bool dryRun)
    {
        if (dryRun)
            return new FixResult(true, "будет сброшен только локальный DNS-кеш Windows", 0, null);

        try
        {
            // The full path from the system directory is used instead of a PATH lookup.
            // UseShellExecute false is required for CreateNoWindow to take effect.
            var info = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "ipconfig.exe"),
                "/flushdns")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(info);
            if (process is null)
                return new FixResult(false, "не удалось запустить сброс DNS", 0, null);

            // After 10000 ms the method gives up. Disposing the Process object does not stop
            // ipconfig.
            if (!process.WaitForExit(10000))
                return new FixResult(false, "сброс DNS не завершился за 10 секунд", 0, null);

            // A non-zero exit code is reported as a permission problem.
            return process.ExitCode == 0
                ? new FixResult(true, "локальный DNS-кеш сброшен", 0, null)
                : new FixResult(false, "Windows не смогла сбросить DNS-кеш — попробуй запустить SC Doctor от имени администратора", 0, null);
        }
        catch (Exception e)
        {
            Log.Error("сеть", "сброс DNS не выполнен", e);
            return new FixResult(false, "не удалось сбросить DNS-кеш: " + e.Message, 0, null);
        }
    }

    /// <summary>
    /// Пробует открыть файл с монопольным доступом. Занятый видеодрайвером или
    /// игрой файл отказывает — и корзина на нём тоже отказывает.
    /// Проверка отсекает такие заранее.
    /// </summary>
    private static bool IsFree(string file)
    {
        try
        {
            // FileShare.None fails if any other handle is open. Every exception counts as busy,
            // including access denied and a missing file.
            using var _ = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (Exception) { return false; }
    }

    private enum RecycleResult { Ok, Cancelled, Failed }

    // ---- корзина, без Microsoft.VisualBasic ----
    private const uint FO_DELETE = 0x0003;
    /// <summary>
    /// FOF_ALLOWUNDO sends items to the recycle bin. SILENT hides progress and NOERRORUI hides
    /// error dialogs. Confirmation prompts stay, which is how a user cancellation arises.
    /// </summary>
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Field order and types must match SHFILEOPSTRUCTW, because the struct is passed by reference
    /// to shell32. pTo is unused for deletion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        /// <summary>
        /// Win32 BOOL is four bytes, hence the explicit Bool marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    /// <summary>Код, который shell32 отдаёт, когда пользователь отменяет операцию.</summary>
    private const int ERROR_CANCELLED = 0x4C7;

    private static RecycleResult Recycle(IEnumerable<string> paths)
    {
        var list = paths.ToList();
        // An empty list returns Ok without calling shell32, since pFrom would contain only
        // terminators.
        if (list.Count == 0) return RecycleResult.Ok;

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', list) + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_SILENT)
        };
        int rc = SHFileOperation(ref op);
        // A zero return with fAnyOperationsAborted set is treated as a cancellation, not success.
        if (rc == 0 && !op.fAnyOperationsAborted) return RecycleResult.Ok;
        if (rc == ERROR_CANCELLED || op.fAnyOperationsAborted)
        {
            Log.Info("решение", "удаление отменено пользователем");
            return RecycleResult.Cancelled;
        }

        // The code names are used only in the log. Every code that reaches this point returns
        // Failed.
        var name = rc switch
        {
            124 => "неверный путь (часто — файлы удерживаются другим процессом)",
            32  => "файл занят другим процессом",
            117 => "операция отменена пользователем",
            120 => "отказано в доступе",
            80  => "файл уже существует",
            _   => "см. коды SHFileOperation"
        };
        Log.Warn("решение", $"shell32 вернул код {rc} (0x{rc:X2}) — {name}; объектов: {list.Count}");
        return RecycleResult.Failed;
    }

    /// <summary>
    /// Почему именно это действие сейчас нельзя выполнить — или null, если можно.
    /// Предпросмотр и выполнение ходят одним путём.
    /// </summary>
    public static string? Blocker(Remedy r, SystemProfile p)
    {
        // Processes are joined with " и ": ["A", "B"] gives "Сначала закрой A и B". When both
        // risks are possible, the running game is reported first.
        if (r.Risk == RemedyRisk.NeedsGameClosed && p.RunningProcesses.Count > 0)
            return "Сначала закрой " + string.Join(" и ", p.RunningProcesses);
        if (r.Risk == RemedyRisk.NeedsAdmin && !p.Os.IsAdmin)
            return "Нужен запуск от имени администратора";
        return null;
    }
}
