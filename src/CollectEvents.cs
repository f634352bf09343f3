using System.Diagnostics.Eventing.Reader;

namespace ScDoctor;

/// <summary>
/// События Windows возле последней сессии: сбросы видеодрайвера («gpu»), ошибки Easy Anti-Cheat («eac»)
/// и падения StarCitizen.exe («crash»). Журнал событий есть только в Windows.
/// </summary>
internal static class CollectEvents
{
    static readonly string[] GpuProviders = { "nvlddmkm", "amdkmdag", "amdwddmg" };

    public static List<WindowsEvent> Read(DateTime? around)
    {
        var list = new List<WindowsEvent>();
        if (around is not { } t || !OperatingSystem.IsWindows()) return list;

        // Время Game.log — конец сессии: смотрим три часа до него и полчаса после.
        var from = t.AddHours(-3).ToUniversalTime().ToString("o");
        var to = t.AddMinutes(30).ToUniversalTime().ToString("o");
        var xpath = $"*[System[TimeCreated[@SystemTime>='{from}' and @SystemTime<='{to}']]]";
        foreach (var logName in new[] { "System", "Application" })
        {
            try
            {
                using var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, xpath));
                for (var e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                    using (e)
                    {
                        var provider = e.ProviderName ?? "";
                        var text = Describe(e);
                        var kind =
                            provider == "Display" && e.Id == 4101
                            || GpuProviders.Contains(provider, StringComparer.OrdinalIgnoreCase) ? "gpu"
                            : provider.Contains("EasyAntiCheat", StringComparison.OrdinalIgnoreCase) && e.Level <= 2 ? "eac"
                            : provider is "Application Error" or "Windows Error Reporting"
                              && text.Contains("StarCitizen.exe", StringComparison.OrdinalIgnoreCase) ? "crash"
                            : null;
                        if (kind != null)
                            list.Add(new WindowsEvent(kind, e.TimeCreated ?? t, logName, e.Id, provider, text));
                    }
            }
            catch (Exception ex) { Log.Warn("события", $"журнал {logName} не прочитан: {ex.Message}"); }
        }
        Log.Info("события", $"событий возле сессии: {list.Count}");
        return list;
    }

    static string Describe(EventRecord e)
    {
        string? text = null;
        try { text = e.FormatDescription(); } catch { }
        text ??= string.Join(" ", e.Properties.Select(p => p.Value));
        var line = text.Split('\n')[0].Trim();
        return line.Length > 200 ? line[..200] + "…" : line;
    }
}
