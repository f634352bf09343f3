using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ScDoctor;

/// Тихое обновление базы правил с сети.
///
/// Правила — самая частая причина, по которой диагностика из сообщества
/// отдаёт выводы, написанные для патча полугодовой давности. Не чаще заданного
/// интервала спрашиваем сервер, нет ли свежей базы, и, если есть, кладём её рядом с
/// встроенной. Встроенная копия остаётся: без сети и после сбоя записи
/// программа работает ровно как раньше.
internal static class RulesUpdate
{
    /// Где лежит актуальный файл.
    public const string DefaultUrl = "https://updates.example/downloads/sc-doctor/rules.json";

    /// <summary>
    /// Same AppData folder as State and Support, so the cache, stamp, state.json and settings.json
    /// sit together.
    /// </summary>
    static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor");

    public static string CachePath => Path.Combine(Dir, "rules.cached.json");
    /// <summary>
    /// Holds the UTC time of the last server response in round-trip "O" format.
    /// </summary>
    static string StampPath => Path.Combine(Dir, "rules.stamp");

    /// Пробует обновить базу. Никогда не бросает: сеть может выключить что угодно.
    /// Возвращает не просто «ok», а причину — её пишет вызывающий код, и без неё
    /// пропущенное обновление (сервер недоступен, интервал не прошёл) неотличимо от
    /// обновления, которое отработало.
    public static async Task<RulesUpdateStatus> CheckAsync(
        TimeSpan minInterval, TimeSpan timeout, string? url = null)
    {
        url ??= DefaultUrl;
        try
        {
            // Проверяем не чаще minInterval. Штамп пишем сразу после ответа сервера,
            // до разбора содержимого.
            if (File.Exists(StampPath)
                && DateTime.TryParse(File.ReadAllText(StampPath),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
                && DateTime.UtcNow - last < minInterval)
            {
                Log.Debug("база", $"проверка обновления пропущена, прошлая была {last:yyyy-MM-dd HH:mm} UTC");
                return RulesUpdateStatus.Skipped;
            }

            Log.Info("база", "проверяю обновление: " + url);
            using var http = new HttpClient { Timeout = timeout };
            // Без User-Agent часть ботозащит режет запрос, хотя GET безобидный.
            http.DefaultRequestHeaders.Add("User-Agent", "SC-Doctor");
            var body = await http.GetStringAsync(url);
            // The folder may not exist yet on first run, and the stamp write needs it.
            Directory.CreateDirectory(Dir);
            // The stamp is written before parsing, so a bad server body still waits a full
            // interval before the next request.
            File.WriteAllText(StampPath, DateTime.UtcNow.ToString("O"));

            var data = JsonSerializer.Deserialize<RulesData>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A server file that lacks "version" keeps the default "built-in" value, so that value
            // is rejected like an empty one.
            if (data == null || string.IsNullOrWhiteSpace(data.Version) || data.Version == new RulesData().Version)
            {
                Log.Warn("база", "с сервера пришёл файл без версии — игнорирую");
                return RulesUpdateStatus.Failed;
            }

            // Обновление приходит только вперёд — и сравнение идёт против того, что
            // программа реально применит, а не только против кеша.
            var cached = File.Exists(CachePath) ? VersionOf(CachePath) : null;
            var builtIn = RulesData.BuiltInVersion();
            var effective = cached;
            // The effective version is the newer of cache and embedded. When there is no cache,
            // any embedded version with text compares above null and wins.
            if (RulesData.CompareVersions(builtIn, effective) > 0) effective = builtIn;

            var cmp = RulesData.CompareVersions(data.Version, effective);
            if (cmp < 0)
            {
                Log.Warn("база", $"сервер отдал {data.Version}, но локальная база {effective} новее — отклоняю понижение");
                return RulesUpdateStatus.ServerOlder;
            }
            if (cmp == 0)
            {
                Log.Info("база", "на сервере та же версия " + data.Version);
                return RulesUpdateStatus.UpToDate;
            }

            // The body is stored exactly as received. Load later parses it with RulesData.
            File.WriteAllText(CachePath, body);
            Log.Info("база", $"обновлена: {effective ?? "встроенная"} → {data.Version}");
            return RulesUpdateStatus.Updated;
        }
        catch (Exception e)
        {
            Log.Warn("база", "обновление не выполнено: " + e.GetType().Name + ": " + e.Message);
            return RulesUpdateStatus.Failed;
        }
    }

    static string? VersionOf(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The lookup is case-sensitive: only a "version" key counts. Any read or parse failure
            // gives null.
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }
}
