/*
 * Runs one full diagnostic pass and returns the collected system profile together with the
 * findings the rules produce from it. It finds the game installs first, then parses the log of the
 * install whose Game.log was written most recently. Next it reads Windows events around that log's
 * modification time, then gathers the OS, hardware, cache, launcher, network and process facts
 * plus the snapshot from the previous run. Order matters: the log needs the installs, the event
 * read needs the log's timestamp, and the rules run only on the finished profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScDoctor;

internal static class Scan
{
    /// <summary>
    /// A null gamePath lets CollectGame.FindAll search on its own, while a non-null value is passed
    /// through and echoed in the log.
    /// </summary>
    public static (SystemProfile Profile, List<Finding> Findings) Run(
        RulesData rules, string? gamePath = null)
    {
        const string src = "скан";
        Log.Info(src, $"начинаю проверку · база правил: {rules.Version} · " +
            $"путь к игре задан вручную: {(gamePath == null ? "нет" : gamePath)}");

        var games = Log.Step(src, "поиск установок игры", () => CollectGame.FindAll(gamePath));
        Log.Info(src, games.Count == 0 ? "установок игры не найдено"
            : "найдено: " + string.Join(", ", games.Select(g => $"{g.Channel} {g.Version} ({g.Path})")));

        // Разбираем лог той установки, в которой Game.log менялся последним:
        // при одновременной установке на обоих каналах именно его и запускали.
        GameLogInfo? gameLog = games.Count > 0
            ? Log.Step(src, "разбор Game.log", () => CollectLog.Read(PickLatest(games), rules))
            : null;

        // События Windows нужны только вокруг последней сессии — журнал за всё
        // время проверять незачем и трудно отличить их от посторонних событий.
        var events = Log.Step(src, "события Windows возле сессии",
            () => CollectEvents.Read(gameLog?.Modified));

        // Arguments are positional, so their order must match the SystemProfile constructor; the
        // scan time is local time stored as text, and State.Load supplies the previous run's
        // snapshot.
        var profile = new SystemProfile(
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Log.Step(src, "сведения об ОС", CollectSystem.Os),
            Log.Step(src, "процессор", CollectSystem.Cpu),
            Log.Step(src, "память", CollectSystem.Memory),
            Log.Step(src, "видеоадаптеры", CollectSystem.Gpus),
            Log.Step(src, "мониторы", Native.GetDisplays),
            Log.Step(src, "диски", CollectSystem.Disks),
            Log.Step(src, "настройки Windows", CollectSystem.Windows),
            games,
            Log.Step(src, "кеши шейдеров игры", () => CollectCache.Game(games)),
            Log.Step(src, "кеши видеодрайверов", CollectCache.Vendor),
            gameLog,
            events,
            Log.Step(src, "журнал RSI Launcher", () => CollectLauncher.Read(rules)),
            Log.Step(src, "сеть (hosts, VPN, брандмауэр)", CollectNetwork.Read),
            Log.Step(src, "запущенные процессы",
                () => CollectSystem.RunningProcesses(rules.WatchProcesses)),
            State.Load());

        // Rules see the complete profile including the old snapshot, which is what lets them
        // compare this run with the last one.
        var findings = Log.Step(src, "применение правил", () => Rules.Evaluate(profile, rules));
        // Only critical and warning findings are broken out, and any other severity appears only
        // in the total.
        Log.Info(src, $"проверка завершена · находок: {findings.Count} " +
            $"(важных {findings.Count(f => f.Severity == Severity.Critical)}, " +
            $"предупреждений {findings.Count(f => f.Severity == Severity.Warning)})");
        return (profile, findings);
    }

    /// <summary>
    /// Orders installs by the last write of their Game.log, so with logs written at 10:00 and 12:00
    /// the 12:00 install wins; installs without a log sort last as DateTime.MinValue, and the
    /// caller guarantees a non-empty list.
    /// </summary>
    static GameInstall PickLatest(List<GameInstall> games) =>
        games.OrderByDescending(g => Fs.LastWrite(Path.Combine(g.Path, "Game.log")) ?? DateTime.MinValue).First();
}
