/*
 * Appends timestamped lines to a per-day file under the user's application data folder, passing
 * every message through Privacy.Scrub and swallowing any I/O failure so logging never breaks the
 * caller. Info, Warn, Debug and Error all funnel into Write, which serializes appends through the
 * shared Gate lock. SessionHeader records the runtime environment, Rotate prunes old files and
 * trims an oversized current one, and Step times a delegate and logs how it ended. The trailing
 * records are plain data carriers for OS and hardware facts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ScDoctor;

/// <summary>
/// Пишет журнал: что делали, что пошло не так и сколько заняло.
/// </summary>
internal static class Log
{
    static readonly object Gate = new();

    // ── конфигурация ──

    // Папка журнала — %APPDATA%\ScDoctor\logs.
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor", "logs");

    static string? _file;

    /// <summary>
    /// The name is computed once and cached, so a process that runs past midnight keeps writing to
    /// the file dated by its first use.
    /// </summary>
    public static string FilePath
        => _file ??= Path.Combine(Dir, $"sc-doctor-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Пере-экспорт Privacy.Scrub для удобства вызова из модулей проверок.</summary>
    public static string  Scrub(string  text) => Privacy.Scrub(text);
    public static string  Scrub(string  text, Privacy.Identifiers known) => Privacy.Scrub(text, known);

    // ── запись ──

    public static void Write(LogLevel level, string area, string message)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The level is padded to five characters, so "INFO " and "ERROR" line up in the file.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{area}] {Scrub(message)}";
            // The lock covers only the append, so concurrent callers cannot interleave partial
            // lines.
            lock (Gate) File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
            // Журнал пишется максимально бережно: любая его ошибка — приложение должно продолжать работать.
            // Диагностика не валит диагностируемый ПК.
        }
    }

    public static void Info  (string area, string message) => Write(LogLevel.Info,  area, message);
    public static void Warn  (string area, string message) => Write(LogLevel.Warn,  area, message);
    public static void Debug (string area, string message) => Write(LogLevel.Debug, area, message);

    /// <summary>Ошибка со стеком. Стек тоже проходит через Scrub — в сообщениях исключений могут быть пути с именем пользователя.</summary>
    public static void Error(string area, string message, Exception? ex = null)
    {
        // Only the exception type and message go on this line; the stack trace follows as a
        // separate entry.
        Write(LogLevel.Error, area, message + (ex is null ? "" : $" | {ex.GetType().Name}: {ex.Message}"));
        // Each newline in the trace gains four spaces so continuation lines stay indented, and
        // Trim drops trailing whitespace before the prefix is added to the first line.
        if (ex?.StackTrace is { } st)
            Write(LogLevel.Error, area, "    " + Scrub(st).Replace("\n", "\n    ").Trim());
    }

    /// <summary>Заголовок сессии: что за ОС, какой запуск, какие настройки. Чтобы по логу восстановить, в какой среде упало.</summary>
    public static void SessionHeader(string mode)
    {
        Write(LogLevel.Info, "старт", new string('─', 60));
        Write(LogLevel.Info, "старт",
            $"SC Doctor {typeof(Log).Assembly.GetName().Version?.ToString(3)} · режим: {mode}");
        Write(LogLevel.Info, "старт",
            $"exe: {Scrub(Environment.ProcessPath ?? "?")}");
        Write(LogLevel.Info, "старт",
            $"ОС: {Environment.OSVersion} · .NET {Environment.Version} · {(Environment.Is64BitProcess ? "x64" : "x86")}");
        Write(LogLevel.Info, "старт",
            $"культура: {CultureName(System.Globalization.CultureInfo.CurrentCulture)} · " +
            $"UI: {CultureName(System.Globalization.CultureInfo.CurrentUICulture)}");
        Write(LogLevel.Info, "старт", $"права администратора: {IsAdmin()}");
    }

    /// <summary>
    /// The invariant culture has an empty Name, so it gets a readable label instead.
    /// </summary>
    static string CultureName(System.Globalization.CultureInfo c)
        => string.IsNullOrEmpty(c.Name) ? "инвариантная" : c.Name;

    internal static bool IsAdmin()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Any exception, including on platforms without Windows identities, is reported as
            // false rather than propagated.
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // ── обслуживание ──

    /// <summary>
    /// Ротация: держит последние keepFiles файлов журнала, текущий усекает, если он больше maxBytes.
    /// </summary>
    public static void Rotate(int keepFiles = 5, long maxBytes = 5 * 1024 * 1024)
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Files are ordered newest first by last write time, so Skip(keepFiles) removes the
            // oldest; with the default 5 and eight files present, three are deleted, and a failed
            // delete is ignored.
            var files = new DirectoryInfo(Dir).GetFiles("sc-doctor-*.log")
                .OrderByDescending(f => f.LastWriteTime).ToList();

            foreach (var f in files.Skip(keepFiles))
                try { f.Delete(); } catch { }

            // The current file is matched by full path against the cached FilePath.
            var current = files.FirstOrDefault(f => f.FullName == FilePath);
            if (current is not null && current.Length > maxBytes)
            {
                // Усекаем — сохраняем последние 2000 строк.
                var lines = File.ReadLines(FilePath).TakeLast(2000).ToList();
                // After the rewrite, the warning is appended to the trimmed file, so it appears as
                // its last line.
                File.WriteAllLines(FilePath, lines);
                Write(LogLevel.Warn, "журнал", "файл был усечён из-за размера");
            }
        }
        catch { }
    }

    // ── таймер: замер времени проверки ──

    public static T Step<T>(string area, string what, Func<T> action)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var r = action();
            // Elapsed time is read when the log line is built, so it includes the action's full
            // duration.
            Info(area, $"{what} — готово за {sw.ElapsedMilliseconds} мс");
            return r;
        }
        catch (Exception ex)
        {
            Error(area, $"{what} — ошибка через {sw.ElapsedMilliseconds} мс", ex);
            // The exception is rethrown unchanged after logging, so callers still see the original
            // stack.
            throw;
        }
    }
}

internal sealed record OsInfo(string Caption, string Version, bool IsAdmin);
internal sealed record CpuInfo(string Name, int LogicalCount, int? PhysicalCores);
internal sealed record MemoryInfo(long TotalMb, long AvailableMb, PagefileInfo Pagefile);
internal sealed record PagefileInfo(bool SystemManaged, bool Disabled, string Raw);
internal sealed record GpuInfo(string Name, string Vendor, string DriverVersion,
                               DateTime? DriverDate, long? VramMb)
{
    /// <summary>
    /// Whole days are truncated: a driver dated 10.7 days ago gives 10, and an unknown date gives
    /// null.
    /// </summary>
    public int? DriverAgeDays => DriverDate is { } d ? (int)(DateTime.Now - d).TotalDays : null;
}
internal sealed record DisplayInfo(string Name, int Width, int Height, int RefreshHz, bool Primary);
