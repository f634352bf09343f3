/*
 * Runs the console tool: it loads settings, checks for a rules update, loads the rules, scans the
 * game folder and saves the resulting profile. In "support" mode it builds an archive and exits.
 * Otherwise it prints a Markdown report and loops, asking for a finding number. A chosen automatic
 * remedy is first previewed as a dry run, then executed after confirmation, with one backup
 * session shared by the actions that need it. Unhandled exceptions go to error.log under the
 * application data folder and to the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ScDoctor;

/// <summary>
/// Запуск: без аргументов — проверка, отчёт и применение решений по номеру находки;
/// «support [ПАПКА]» — проверка и архив для поддержки (по умолчанию на рабочий стол).
/// </summary>
internal static class Program
{
    static string AppDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor");

    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // The crash handler is registered first, so failures during the update check or the scan
        // still reach error.log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crashed(e.ExceptionObject as Exception);

        var support = args.FirstOrDefault() == "support";
        Log.Rotate();
        Log.SessionHeader(support ? "архив для поддержки" : "проверка");

        var settings = Settings.Load();
        // Main is synchronous, so the check is blocked on. Its status is only logged, and rules
        // are loaded from the program folder whatever it returns.
        var status = RulesUpdate.CheckAsync(TimeSpan.FromDays(1), TimeSpan.FromSeconds(5), settings.RulesUrl)
            .GetAwaiter().GetResult();
        Log.Info("база", "проверка обновления: " + status);
        var rules = RulesData.Load(AppContext.BaseDirectory);

        var (profile, findings) = Scan.Run(rules, settings.GamePath);
        State.Save(profile);

        if (support)
        {
            Console.WriteLine("Архив для поддержки: " + Support.Build(profile, findings, args.ElementAtOrDefault(1)));
            return 0;
        }

        Console.WriteLine(Report.Markdown(profile, findings));
        while (true)
        {
            Console.Write("Номер находки, которую исправить (пустая строка — выход): ");
            var line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return 0;
            // Numbers are 1-based: with 3 findings, "0" and "4" are rejected and "2" selects
            // findings[1].
            if (!int.TryParse(line.Trim(), out var n) || n < 1 || n > findings.Count)
            {
                Console.WriteLine($"Находки с номером «{line.Trim()}» нет.");
                continue;
            }
            // The pattern also rejects a null Remedy.
            if (findings[n - 1].Remedy is not { HasAuto: true } remedy)
            {
                Console.WriteLine("У этой находки нет автоматического решения — шаги вручную есть в отчёте.");
                continue;
            }
            // A non-null blocker message stops this remedy before any preview runs.
            if (Fixer.Blocker(remedy, profile) is { } blocker)
            {
                Console.WriteLine(blocker);
                continue;
            }

            Console.WriteLine(remedy.AutoTitle + ":");
            foreach (var a in remedy.Auto)
                Console.WriteLine($"  {a.Preview}: {Fixer.Execute(a, profile, dryRun: true).Message}");
            Console.Write("Выполнить? (д/н): ");
            var answer = Console.ReadLine();
            // End of input exits instead of looping forever.
            if (answer == null) return 0;
            // Any answer starting with "д", in either case, counts as yes.
            if (!answer.Trim().StartsWith("д", StringComparison.OrdinalIgnoreCase)) continue;

            // Одна резервная копия на решение — для действий, которые меняют файлы.
            var backup = remedy.Auto.Any(Fixer.NeedsBackup) ? new BackupSession() : null;
            foreach (var a in remedy.Auto)
            {
                // backup is null when no action needs one, and actions that don't need it get null
                // too.
                var r = Fixer.Execute(a, profile, false, Fixer.NeedsBackup(a) ? backup : null);
                Console.WriteLine($"  {(r.Ok ? "готово" : "не вышло")}: {r.Message}" + (r.Note is null ? "" : $" ({r.Note})"));
            }
        }
    }

    static void Crashed(Exception? e)
    {
        try
        {
            Directory.CreateDirectory(AppDir);
            File.AppendAllText(Path.Combine(AppDir, "error.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }
        // Runs even if writing error.log failed, since the empty catch swallows that.
        Log.Error("сбой", "необработанная ошибка", e);
    }
}
