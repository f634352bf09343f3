/*
 * Reads the launcher's log from the roaming application-data folder and condenses it into a
 * LauncherInfo. The record holds the last reported current and latest version, up to eight recent
 * distinct error messages, and match counts for signatures from the rules. The running-process
 * count is taken first, so a missing log still yields a record when the launcher is running. Any
 * other failure while reading or parsing is logged and returns null.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ScDoctor;

/// <summary>Лаунчер SC — по его журналу.</summary>
internal static class CollectLauncher
{
    private static string LogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rsilauncher", "logs", "log.log");

    /// <summary>
    /// This captures two dotted version numbers from "Update for version X … latest version: Y" on
    /// a single line. The middle part cannot cross a quote or a line break.
    /// </summary>
    private static readonly Regex RxVersion = new(@"Update for version (?<cur>\d+(?:\.\d+)+)[^""\r\n]*?latest version:\s*(?<latest>\d+(?:\.\d+)+)", RegexOptions.Compiled);
    /// <summary>
    /// This matches an "[main][error]" or "[renderer][error]" key followed by a quoted message of
    /// 5–300 characters, with backslash escapes allowed. The escapes are undone later.
    /// </summary>
    private static readonly Regex RxError = new("\"\\[(?:main|renderer)\\]\\[error\\]\\s*\"\\s*:\\s*\"(?<msg>(?:[^\"\\\\]|\\\\.){5,300})", RegexOptions.Compiled);

    public static LauncherInfo? Read(RulesData rules)
    {
        var path = LogPath;
        int live = RunningInstances();

        try
        {
            if (!File.Exists(path)) { Log.Info("лаунчер", "журнал RSI Launcher не найден — пропускаю"); return live > 0 ? new LauncherInfo(path, DateTime.MinValue, null, null, new List<string>(), new Dictionary<string, int>(), live) : null; }

            string text;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Only the last 1 MiB is read; for a 3 MiB log, reading starts at 2 MiB. The first
                // line read may therefore be partial.
                if (fs.Length > 1024 * 1024) fs.Seek(-1024 * 1024, SeekOrigin.End);
                using var sr = new StreamReader(fs);
                text = sr.ReadToEnd();
            }

            string? cur = null, latest = null;
            // When several version lines appear, the last one wins.
            foreach (Match m in RxVersion.Matches(text)) { cur = m.Groups["cur"].Value; latest = m.Groups["latest"].Value; }

            var errors = new List<string>();
            var seen = new HashSet<string>();
            // Errors are walked newest first. Messages that share their first 60 characters count
            // once. Each kept message is cut to 180 characters plus "…", and at most 8 are kept.
            foreach (Match m in RxError.Matches(text).Reverse())
            {
                var msg = Regex.Unescape(m.Groups["msg"].Value).Trim();
                var key = msg.Length > 60 ? msg[..60] : msg;
                if (!seen.Add(key)) continue;
                errors.Add(msg.Length > 180 ? msg[..180] + "…" : msg);
                if (errors.Count >= 8) break;
            }

            var marks = new Dictionary<string, int>();
            foreach (var sig in rules.LauncherSignatures)
            {
                if (string.IsNullOrWhiteSpace(sig.Match) || string.IsNullOrWhiteSpace(sig.Id)) continue;
                try
                {
                    int n = Regex.Matches(text, sig.Match, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)).Count;
                    // A MinCount of zero or below is treated as 1. A pattern that times out or
                    // fails to parse is logged and skipped without stopping the others.
                    if (n >= Math.Max(sig.MinCount, 1)) marks[sig.Id] = n;
                }
                catch (RegexMatchTimeoutException) { Log.Warn("лаунчер", $"выражение записи {sig.Id} работает слишком долго — пропущено"); }
                catch (Exception e) { Log.Error("лаунчер", $"выражение записи {sig.Id} не разобрано", e); }
            }

            Log.Info("лаунчер", $"версия {cur ?? "?"} (на сервере {latest ?? "?"}), " +
                                $"ошибок в журнале: {errors.Count}, признаков: {marks.Count}");
            return new LauncherInfo(path, File.GetLastWriteTime(path), cur, latest, errors, marks, live);
        }
        catch (Exception e)
        {
            Log.Error("лаунчер", "журнал RSI Launcher не разобран", e);
            return null;
        }
    }

    private static int RunningInstances()
    {
        try
        {
            var procs = Process.GetProcessesByName("RSI Launcher");
            // The count is read before the finally block disposes every process handle.
            try { return procs.Length; }
            finally { foreach (var p in procs) p.Dispose(); }
        }
        catch { return 0; }
    }
}
