/*
 * Packs a zip for support with a readme, the program's recent logs, its app-data files, the
 * profile as JSON, a Markdown report, tails of the game log and its backups, the launcher log tail
 * and nearby Windows events. Every text except the readme passes through Log.Scrub before it is
 * written. The reading helpers catch and log their own errors, so one unreadable file only leaves
 * its entry out instead of aborting the archive. Files are opened with FileShare.ReadWrite so logs
 * still held open by the game or launcher can be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace ScDoctor;

/// Сбор пакета для поддержки: отчёт, слепок и самые свежие журналы.
internal static class Support
{
    static string AppDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor");

    /// Возвращает путь к созданному архиву. Куда класть — решает вызывающий код:
    /// по умолчанию это рабочий стол, но для тестов и автоматизации нужен
    /// произвольный каталог, иначе каждый прогон мусорит в пользовательском столе.
    public static string Build(SystemProfile profile, List<Finding>? findings,
                               string? targetDir = null)
    {
        Log.Info("поддержка", "собираю архив для отправки");
        // The name carries a local timestamp down to the second, for example
        // sc-doctor-support-2000-01-02-030405.zip.
        var path = Path.Combine(targetDir ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                $"sc-doctor-support-{DateTime.Now:yyyy-MM-dd-HHmmss}.zip");
        // The archive is finished only when this using disposes it at method end, so the returned
        // path is complete only once Build returns.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);

        AddText(zip, "ЧИТАТЬ.txt", Readme());

        // Журнал самой программы
        if (Directory.Exists(Log.Dir))
            foreach (var f in new DirectoryInfo(Log.Dir).GetFiles("sc-doctor-*.log")
                            .OrderByDescending(f => f.LastWriteTime).Take(3))
                AddFileScrubbed(zip, "logs/" + f.Name, f.FullName);

        // Скрытые ошибки и состояние между запусками
        foreach (var f in new[] { "error.log", "state.json", "settings.json" })
        {
            var p = Path.Combine(AppDir, f);
            if (File.Exists(p)) AddFileScrubbed(zip, f, p);
        }

        // Снимок системы — так поддержка и эта программа видят одни и те же факты.
        if (profile != null)
        {
            var json = JsonSerializer.Serialize(profile,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            AddText(zip, "profile.json", Log.Scrub(json));
        }

        // The report needs both inputs, so with null findings the archive still gets profile.json
        // but no report.md.
        if (profile != null && findings != null)
            AddText(zip, "report.md", Log.Scrub(Report.Markdown(profile, findings)));

        // Журналы игры: они самые ценные — показывают, что происходило в сессии.
        var log = profile?.Log?.Path;
        // When the scan parsed no log, the Game.log of the first found install is used instead,
        // and the property pattern binds g only to a non-null install.
        if (log == null && profile?.Games.FirstOrDefault() is { } g)
            log = Path.Combine(g.Path, "Game.log");
        if (log != null)
        {
            // AddGameLogTail returns quietly for a missing file, so the fallback path needs no
            // existence check here.
            AddGameLogTail(zip, "Game.log.tail.txt", log);
            // Берём только три самых свежих бэкапа,
            // иначе в архив полезут сотни мегабайт.
            var backups = Path.Combine(Path.GetDirectoryName(log)!, "logbackups");
            // This catch covers listing the backups folder, while read errors of single backups
            // are handled inside AddGameLogTail.
            try
            {
                if (Directory.Exists(backups))
                    foreach (var f in new DirectoryInfo(backups).GetFiles("*.*")
                                    .OrderByDescending(f => f.LastWriteTime).Take(3))
                        AddGameLogTail(zip, "logbackups/" + f.Name + ".tail.txt", f.FullName);
            }
            catch (Exception e) { Log.Error("поддержка", "не удалось добавить logbackups", e); }
        }

        // Журнал лаунчера — со своими ошибками репликации
        var lp = profile?.Launcher?.LogPath;
        // Launcher logs keep 2200 lines and are scrubbed without the per-file identifiers used for
        // game logs.
        if (lp != null && File.Exists(lp))
            AddTailScrubbed(zip, "RSI-Launcher.log.tail.txt", lp, 2200);

        // События Windows — самая быстрая подсказка, когда игра слетает не из
        // журнала игры: неожиданное завершение, ошибки драйвера, решения Защитника.
        if (profile?.WindowsEvents.Count > 0)
            AddText(zip, "windows-events.txt", Log.Scrub(string.Join("\n",
                profile.WindowsEvents.Select(e =>
                    $"{e.Time:yyyy-MM-dd HH:mm:ss} [{e.Kind}] {e.LogName} {e.Provider}/{e.EventId}: {e.Summary}"))));

        Log.Info("поддержка", "архив готов: " + path);
        // The path is returned even when some entries were skipped because their files could not
        // be read.
        return path;
    }

    /// <summary>
    /// The readme is written unscrubbed, and its list describes possible contents, since entries
    /// whose sources are missing are simply absent.
    /// </summary>
    static string Readme() => """
        Файл для поддержки SC Doctor
        ─────────────────────────────

        Что внутри:
          logs/            журнал работы программы за последние дни
          error.log        необработанные ошибки, если они были
          profile.json     что программа увидела на компьютере
          report.md        итоговый отчёт с рекомендациями
          state.json       версии игры и драйверов с прошлого запуска
          settings.json    настройки программы (путь к игре, если задан вручную)
          Game.log.tail    последние строки журнала той сессии, которую разобрал Doctor
          logbackups/      хвосты трёх предыдущих игровых журналов, если они есть
          RSI-Launcher…    хвост журнала лаунчера
          windows-events   релевантные события Windows возле последней сессии

        Что вырезано перед упаковкой (заменено на метки):
          %USER%     имя пользователя Windows в путях
          %HANDLE%   игровой ник (он же логин RSI)
          %ACCOUNT%  номер учётной записи
          %GEID%     идентификатор персонажа
          %SESSION%  идентификаторы игровых сессий
          %IP%       адреса в сети, кроме служебных

        Чего внутри нет вообще:
          паролей (игра их в журналы не пишет),
          содержимого файлов игры, скриншотов и переписки.

        Если увидите в архиве что-то личное, чего быть не должно —
        сообщите, это ошибка очистки и её нужно исправить.

        Куда отправлять: приложите этот архив к сообщению о проблеме
        и коротко опишите, что пошло не так.
        """;

    static void AddGameLogTail(ZipArchive zip, string name, string path)
    {
        // A missing file produces no entry and no error log.
        if (!File.Exists(path)) return;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var text = sr.ReadToEnd();
            // В архив идёт только хвост журнала (целиком он весит мегабайты), а
            // идентификаторы собираются по всему тексту, чтобы вырезать их и из хвоста.
            var ids = Privacy.Identifiers.From(text);
            var tail = string.Join("\n", text.Split('\n').TakeLast(3000));
            AddText(zip, name, Log.Scrub(tail, ids));
        }
        catch (Exception e) { Log.Error("поддержка", "не удалось прочитать " + Path.GetFileName(path), e); }
    }

    static void AddTailScrubbed(ZipArchive zip, string name, string path, int lines)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            // The whole file is read before the last lines are cut, so cost grows with file size
            // and not with the lines argument.
            var tail = string.Join("\n", sr.ReadToEnd().Split('\n').TakeLast(lines));
            AddText(zip, name, Log.Scrub(tail));
        }
        catch (Exception e) { Log.Error("поддержка", "не удалось прочитать " + Path.GetFileName(path), e); }
    }

    /// <summary>
    /// Text is encoded as UTF-8 without a byte order mark, and the stream must be disposed before
    /// the next CreateEntry because an archive in Create mode allows only one open entry at a time.
    /// </summary>
    static void AddText(ZipArchive zip, string name, string content)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        var bytes = Encoding.UTF8.GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
    }

    static void AddFileScrubbed(ZipArchive zip, string name, string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            // Reading happens while the arguments are evaluated, before CreateEntry, so a read
            // failure leaves no empty entry behind and is logged under the entry name.
            AddText(zip, name, Log.Scrub(sr.ReadToEnd()));
        }
        catch (Exception e) { Log.Error("поддержка", "не удалось добавить " + name, e); }
    }
}
