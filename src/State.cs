/*
 * Saves a small snapshot of game channel versions and GPU driver versions to the per-user
 * application data folder and reads it back on a later run. Both directions swallow failures: a
 * missing or malformed file loads as null, and a failed write is only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ScDoctor;

/// Состояние с прошлого запуска — для правил вида «после того как вы обновили ...».
internal static class State
{
    static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor");
    static string FilePath => Path.Combine(Dir, "state.json");

    /// <summary>
    /// Null covers both a first run and an unreadable or malformed file, so callers cannot tell
    /// these apart.
    /// </summary>
    public static Snapshot? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(FilePath));
        }
        catch { return null; }
    }

    public static void Save(SystemProfile p)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Grouping is case-insensitive, so two installs on channels "A" and "a" become one key
            // holding the version of whichever came first in the list; GPUs are collapsed by name
            // the same way.
            var snap = new Snapshot(
                p.ScannedAt,
                // Один и тот же канал может быть установлен дважды —
                // для сравнения между запусками достаточно одной записи.
                p.Games.GroupBy(g => g.Channel, StringComparer.OrdinalIgnoreCase)
                       .ToDictionary(g => g.Key, g => g.First().Version, StringComparer.OrdinalIgnoreCase),
                p.Gpus.GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First().DriverVersion, StringComparer.OrdinalIgnoreCase));
            // The whole file is rewritten on each save, so only the latest run is ever kept.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snap, new JsonSerializerOptions { WriteIndented = true }));
            Log.Debug("слепок", $"сохранён: каналов {snap.GameVersions.Count}, адаптеров {snap.DriverVersions.Count}");
        }
        catch (Exception e)
        {
            Log.Error("слепок", "не удалось сохранить состояние — триггеры «что изменилось» работать не будут", e);
        }
    }
}
