/*
 * Turns one collected SystemProfile, plus the thresholds and signature tables in RulesData, into a
 * sorted list of Finding cards. Each card pairs an observed fact with a recommended action and,
 * usually, a Remedy. Evaluate is the only public entry: it calls every rule group in a fixed
 * sequence, and each group only appends to the shared list it receives, reading the profile
 * without changing it. One step in that sequence matters: CrashEvidence searches the list for
 * anti-cheat signature ids that Signatures adds, so Signatures has to run first. Once all groups
 * finish, the cards are ordered by Severity and then by reclaimable bytes, largest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ScDoctor;

/// <summary>
/// Правила и рекомендации. Каждое правило читает факты из SystemProfile и пороги из RulesData.
/// Совет обязан быть проверяемым шагом.
/// </summary>
static class Rules
{
    /// <summary>
    /// Builds the complete card set for one profile. Every helper below gets the same list and
    /// appends zero or more cards; none of them removes or edits a card added earlier. Ids are
    /// plain strings set at construction, so the same Id can occur several times. For example,
    /// there is one "cache.link" card per linked folder and one "settings.vram" card per client
    /// profile.
    /// </summary>
    public static List<Finding> Evaluate(SystemProfile p, RulesData r)
    {
        // Shared accumulator for every rule group. CrashEvidence also reads it back to avoid
        // repeating an anti-cheat card that a signature already produced.
        var f = new List<Finding>();
        // The final order comes mostly from the sort at the end. LINQ ordering is stable, though,
        // so call order still decides ties between cards with equal severity and equal reclaim
        // size.
        Caches(p, r, f);
        Junk(p, r, f);
        Triggers(p, f);
        Hardware(p, r, f);
        Windows(p, f);
        Settings(p, r, f);
        Localization(p, r, f);
        Environment(p, r, f);
        // Must stay ahead of CrashEvidence. Signature cards with ids such as "sig.eac-vulkan" are
        // added here, and CrashEvidence skips its own anti-cheat card when it finds one of them in
        // the list.
        Signatures(p, r, f);
        // Reads the list built so far. Calling it before Signatures would let a second anti-cheat
        // card through for the same failure.
        CrashEvidence(p, f);
        Launcher(p, r, f);
        Network(p, f);
        Eac(p, f);
        // The primary key is the Severity enum's declared numeric order. The secondary key puts
        // larger ReclaimBytes first. Example: two Advice cards freeing 2 GB and 600 MB appear in
        // that order, and an Advice card built with 0, like the vendor-cache card, comes after
        // both.
        return f.OrderBy(x => x.Severity).ThenByDescending(x => x.ReclaimBytes).ToList();
    }

    // ---------------------------------------------------------------- кеш и мусор
    static void Caches(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Stale caches are the folders the profile flags as Stale. They are reported together in
        // one card, with one delete step per folder in the automatic remedy.
        var stale = p.ShaderCaches.Where(c => c.Stale).ToList();
        // An empty stale set produces no card at all, not a card with a zero total.
        if (stale.Count > 0)
        {
            // Example: stale folders of 1.2 GB and 800 MB give a total of 2 GB. That total becomes
            // the ReclaimBytes used for sorting and also goes into the remedy's title.
            var total = stale.Sum(c => c.Bytes);
            // The detail lists each folder with its size and last write date in day.month.year
            // form. The manual steps name the same folders, so the automatic path and the manual
            // path cover one identical set.
            f.Add(new Finding("cache.stale", Severity.Advice, "Кеш",
                "Остались временные файлы графики от старых версий игры",
                string.Join("\n", stale.Select(c => $"  {c.FolderName} — {Fs.Human(c.Bytes)}, последнее обращение {c.LastWrite:dd.MM.yyyy}")) +
                "\n  Этих версий игры на компьютере больше нет, файлы не пригодятся.",
                "Их можно удалить: место освободится, игра ничего не заметит.",
                total,
                Fix.Auto($"Удалить {Fs.Human(total)}",
                    stale.Select(c => Fix.DeleteDir(c.Path, $"удалить {c.FolderName} ({Fs.Human(c.Bytes)})")).ToArray(),
                    new[] { "Закрой игру и лаунчер.", "Нажми Win+R, вставь %LOCALAPPDATA%\\Star Citizen и нажми Enter.",
                    "Удали папки: " + string.Join(", ", stale.Select(c => c.FolderName)) + ".",
                    "Папки текущей версии игры не трогай — они начинаются с номера установленной версии." },
                    RemedyRisk.NeedsGameClosed, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
        // Дубликаты на одну версию игры: несколько кешей шейдеров с одним BuildTag → оставляем тот,
        // куда пишет сейчас (свежий кеш конвейеров), остальные — удаляемый мусор.
        foreach (var dup in p.ShaderCaches.Where(c => !c.IsLink && !c.Stale && c.BuildTag.Length > 0)
                                          .GroupBy(c => c.BuildTag, StringComparer.OrdinalIgnoreCase)
                                          .Where(g => g.Count() > 1))
        {
            // Before grouping, linked folders, stale folders and empty BuildTag values are
            // filtered out, and tags are compared case-insensitively. Inside one group, the folder
            // with the latest PipelineWrite is treated as the one in use. Example: folders written
            // yesterday, last month and never (MinValue) sort in that order, so yesterday's folder
            // is kept and the other two become candidates for deletion.
            var items = dup.OrderByDescending(c => c.PipelineWrite).ToList();
            // items[0] is the live folder. Because the group has at least two members, old always
            // holds at least one entry.
            var live = items[0];
            var old = items.Skip(1).ToList();
            // If even the newest folder has MinValue, no folder in the group has ever written its
            // pipeline cache. There is then no basis for choosing one to keep, so the whole group
            // is skipped.
            if (live.PipelineWrite == DateTime.MinValue) continue;  // текущий не определён — не рискуем
            long oldBytes = old.Sum(c => c.Bytes);
            // 512L << 20 is 536,870,912 bytes. Example: two old folders of 300,000,000 bytes each
            // total 600,000,000 and pass the bar; a single leftover of that size does not, and the
            // group gets no card.
            if (oldBytes < 512L << 20) continue;
            // dup.Count() includes the live folder, so a group of three shows 3 in the title while
            // the remedy deletes only two. The live folder is marked in the listing by reference
            // equality with items[0].
            f.Add(new Finding("cache.dupe", Severity.Advice, "Кеш",
                $"На одну версию игры заведено несколько кешей шейдеров ({dup.Count()})",
                string.Join("\n", items.Select(c => $"  {c.FolderName} — {Fs.Human(c.Bytes)}, кеш конвейеров записан {(c.PipelineWrite == DateTime.MinValue ? "ни разу" : c.PipelineWrite.ToString("dd.MM.yyyy HH:mm"))}{(c == live ? "  ← этим игра пользуется сейчас" : "")}")) +
                "\n  Такое бывает после смены версии видеодрайвера или видеокарты: игра заводит новый кеш, а прежний бросает.",
                $"Кеши, кроме текущего, можно удалить и освободить {Fs.Human(oldBytes)}. Если ошибётся — игра пересоберёт шейдеры сама, но первые полчаса будет подёргиваться.",
                oldBytes,
                Fix.Auto($"Удалить старые кеши ({Fs.Human(oldBytes)})",
                    old.Select(c => Fix.DeleteDir(c.Path, $"удалить {c.FolderName} ({Fs.Human(c.Bytes)})")).ToArray(),
                    new[] { "Закрой игру и лаунчер.", "Нажми Win+R, вставь %LOCALAPPDATA%\\Star Citizen и нажми Enter.",
                    $"Оставь папку {live.FolderName} — игра пишет именно в неё.",
                    "Удали остальные: " + string.Join(", ", old.Select(c => c.FolderName)) + "." },
                    RemedyRisk.NeedsGameClosed, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
        // The crash-report folder is found by an exact, case-sensitive name match among the shader
        // cache entries. Only the first match is used.
        var crash = p.ShaderCaches.FirstOrDefault(c => c.FolderName == "crashes");
        // The threshold is 100L << 20, which is 104,857,600 bytes. A folder at or below that size
        // is not reported, even if it exists.
        if (crash is not null && crash.Bytes > 100L << 20)
        {
            // Reclaim equals the folder's full size because the remedy deletes the whole folder
            // rather than trimming it.
            f.Add(new Finding("cache.crashes", Severity.Advice, "Кеш",
                "Накопились отчёты о вылетах игры",
                $"  {Fs.Short(crash.Path)}\n  {crash.Files} файлов, последний {crash.LastWrite:dd.MM.yyyy}",
                "Нужны только если отправляешь баг-репорт разработчикам. Иначе можно удалить.",
                crash.Bytes,
                Fix.Auto($"Удалить {Fs.Human(crash.Bytes)}",
                    new[] { Fix.DeleteDir(crash.Path, "удалить папку с отчётами о вылетах") },
                    new[] { "Закрой игру.", "Нажми Win+R, вставь %LOCALAPPDATA%\\Star Citizen и нажми Enter.",
                    "Удали папку crashes целиком — она создастся заново при следующем вылете." },
                    RemedyRisk.NeedsGameClosed, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
        // Every linked cache gets its own Warning card whatever its other flags are, and this
        // card's remedy has manual steps only. The link target is resolved twice: once for the
        // detail text and once for the first manual step. The vendor-cache loop that follows uses
        // a 200L << 20 bar (209,715,200 bytes), Info severity and an explicit reclaim of 0. Its
        // cards therefore sort after same-severity cards that free space.
        foreach (var c in p.ShaderCaches.Where(c => c.IsLink))
            f.Add(new Finding("cache.link", Severity.Warning, "Кеш",
                $"Кеш вынесен ссылкой: {c.FolderName}",
                $"  {Fs.Short(c.Path)} → {Fs.LinkTarget(c.Path) ?? "цель не определена"}\n" +
                "  Это junction/симлинк: рекурсивное удаление по нему затрагивает целевой диск.",
                "Чистить только содержимое цели, саму ссылку не трогать.",
                Remedy: Fix.Manual("Открой цель ссылки: " + (Fs.LinkTarget(c.Path) ?? "путь не определён"),
                    "Удаляй файлы внутри целевой папки, а не саму папку-ссылку.",
                    "Если не помнишь, зачем делал ссылку — оставь как есть, это не проблема, а особенность.")));
        // Крупный кеш драйвера — штатная, но заметная часть расхода.
        foreach (var v in p.VendorCaches.Where(v => v.Bytes > 200L << 20))
            f.Add(new Finding("cache.vendor", Severity.Info, "Кеш",
                "Временные файлы видеодрайвера " + v.Vendor + ": " + Fs.Human(v.Bytes),
                $"  {Fs.Short(v.Path)}\n  {v.Files} файлов, обновлялся {v.LastWrite:dd.MM.yyyy}",
                "Это нормально. Чистить стоит после обновления драйвера, если появились подтормаживания.", 0,
                Fix.Auto($"Очистить кеш {v.Vendor}",
                    new[] { Fix.DeleteDir(v.Path, "очистить " + Fs.Short(v.Path)) },
                    new[] { "Закрой игру.", $"Нажми Win+R, вставь {Fs.Short(v.Path)} и нажми Enter.",
                    "Удали содержимое папки — драйвер соберёт кеш заново.",
                    v.Vendor == "AMD"
                        ? "Либо в AMD Adrenalin: Игры → Графика → Дополнительно → Сбросить кеш шейдеров."
                        : "Первые несколько минут игры возможны подтормаживания — это пересборка.",
                    "Часть файлов может не удалиться: их держит открытыми сам видеодрайвер. Это нормально — перезагрузи компьютер и повтори, если хочешь очистить полностью." },
                    RemedyRisk.NeedsGameClosed, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
    }

    // ---------------------------------------------------------------- мусор
    static void Junk(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Junk checks run once per installed channel and use three independent thresholds, so one
        // channel can produce zero to three cards.
        foreach (var g in p.Games)
        {
            // All three counters come from the profile's per-game Junk record. Nothing here scans
            // the disk.
            var j = g.Junk;
            // The byte threshold comes from RulesData and the comparison is strict, so a folder
            // exactly at JunkWarnBytes is not reported. The reclaim figure is the whole folder
            // size even though the remedy keeps the five newest files, so it is an upper bound.
            if (j.LogBackupsBytes > r.JunkWarnBytes)
                f.Add(new Finding("junk.logbackups", Severity.Advice, "Мусор",
                    $"[{g.Channel}] Накопились старые журналы игры",
                    $"  {Path.Combine(g.Path, "logbackups")} — {j.LogBackupsFiles} файлов, {Fs.Human(j.LogBackupsBytes)}\n" +
                    "  Игра складывает сюда каждый предыдущий Game.log и не удаляет их никогда.",
                    "Пригождаются только при разборе вылета. Несколько последних оставить, остальные удалить.",
                    j.LogBackupsBytes,
                    Fix.Auto("Оставить 5 последних",
                        new[] { Fix.KeepNewest(Path.Combine(g.Path, "logbackups"), "*.*", 5, "оставить 5 свежих журналов") },
                        new[] { $"Открой папку {Path.Combine(g.Path, "logbackups")}", "Отсортируй по дате изменения.",
                        "Оставь несколько самых свежих, остальные удали." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            // The count bar of more than 20 is fixed here rather than read from RulesData. This
            // card passes no reclaim amount, so only severity and call order place it.
            if (j.LevelStatsFiles > 20)
                f.Add(new Finding("junk.levelstats", Severity.Info, "Мусор",
                    $"[{g.Channel}] Служебные файлы статистики: {j.LevelStatsFiles} штук",
                    $"  Файлы level_stats_*.csv лежат прямо в папке игры: {g.Path}",
                    "На игру никак не влияют, можно удалить.",
                    Remedy: Fix.Auto("Удалить все",
                        new[] { Fix.DeleteMask(g.Path, "level_stats_*.csv", "удалить файлы статистики") },
                        new[] { $"Открой папку игры: {g.Path}", "Отсортируй по имени и выдели файлы, начинающиеся с level_stats_",
                        "Удали их. Ничего кроме них не трогай." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            // More than five backups raise the card, and the remedy keeps two. With exactly six
            // backups, four would go. The manual steps tell the user to leave user.cfg itself
            // alone.
            if (j.UserCfgBackups > 5)
                f.Add(new Finding("junk.usercfgbkp", Severity.Info, "Мусор",
                    $"[{g.Channel}] Лишние копии файла настроек: {j.UserCfgBackups} штук",
                    "  Файлы user.cfg-*.bkp создают лаунчер и сторонние установщики, а убирать за собой никто не убирает.",
                    "Достаточно двух последних.",
                    Remedy: Fix.Auto("Оставить 2 последние",
                        new[] { Fix.KeepNewest(g.Path, "user.cfg-*.bkp", 2, "оставить 2 свежие копии настроек") },
                        new[] { $"Открой папку игры: {g.Path}", "Найди файлы, начинающиеся с user.cfg- и заканчивающиеся на .bkp",
                        "Оставь две самые свежие по дате, остальные удали.", "Сам файл user.cfg (без даты в имени) не трогай — это твои настройки." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
    }

    // ---------------------------------------------------------------- триггеры
    static void Triggers(SystemProfile p, List<Finding> f)
    {
        // Previous is the snapshot from an earlier run. Without it there is nothing to compare
        // against, so a single Info card is added instead.
        if (p.Previous is null)
        {
            // Has no Remedy, so the card is purely informational.
            f.Add(new Finding("trigger.first-run", Severity.Info, "Триггеры",
                "Первый запуск — слепок системы сохранён",
                "  Сравнивать пока не с чем: версии игры и драйверов записаны в state.json.",
                "Запусти ещё раз после следующего патча или обновления драйвера."));
            // The early return keeps both comparison loops from dereferencing a null Previous.
            return;
        }
        // Each channel is compared against its own stored version.
        foreach (var g in p.Games)
        {
            // A card appears only when the channel was recorded before and its version string
            // differs. A channel that is new since the last snapshot is silently skipped. Example:
            // stored "1" and current "2" raise the card, while a channel missing from GameVersions
            // raises none.
            if (p.Previous.GameVersions.TryGetValue(g.Channel, out var was) && was != g.Version)
                f.Add(new Finding("trigger.build", Severity.Warning, "Триггеры",
                    $"[{g.Channel}] Игра обновилась: {was} → {g.Version}",
                    "  Временные файлы графики, собранные для прошлой версии, игрой уже не используются.\n" +
                    "  Именно после патчей чаще всего появляются битые текстуры и вылеты на загрузке.",
                    "Почистить старые файлы графики и дать игре собрать их заново.",
                    Remedy: Fix.Manual("Закрой игру и лаунчер.",
                        "Нажми Win+R, вставь %LOCALAPPDATA%\\Star Citizen и нажми Enter.",
                        "Удали папки, в названии которых стоит номер прошлой версии игры.",
                        "Запусти игру и дождись главного меню — первые минуты возможны подтормаживания, это нормально.")));
        }
        // Driver versions are compared per GPU, keyed by the GPU's Name.
        foreach (var gpu in p.Gpus)
        {
            // A replaced or renamed GPU has no stored entry and produces no card. The automatic
            // remedy deletes only vendor caches whose Vendor string equals this GPU's, so its step
            // array is empty when none was collected.
            if (p.Previous.DriverVersions.TryGetValue(gpu.Name, out var was) && was != gpu.DriverVersion)
                f.Add(new Finding("trigger.driver", Severity.Warning, "Триггеры",
                    "Обновился драйвер видеокарты: " + gpu.Name,
                    $"  Было {was}, стало {gpu.DriverVersion}.\n" +
                    "  Временные файлы графики, собранные на прошлом драйвере, — самая частая причина\n" +
                    "  подтормаживаний и артефактов сразу после обновления.",
                    "Почистить временные файлы графики: и игры, и самого драйвера.",
                    Remedy: Fix.Auto("Очистить кеш драйвера",
                        p.VendorCaches.Where(v => v.Vendor == gpu.Vendor)
                                      .Select(v => Fix.DeleteDir(v.Path, "очистить " + Fs.Short(v.Path))).ToArray(),
                        new[] { "Закрой игру и лаунчер.",
                        "Часть файлов держит сам видеодрайвер и любые запущенные приложения, которые рисуют через видеокарту (браузер, мессенджеры). Полностью папка очищается только после перезагрузки.",
                        gpu.Vendor == "AMD"
                            ? "AMD Adrenalin → Игры → Графика → Дополнительно → Сбросить кеш шейдеров."
                            : "Нажми Win+R, вставь %LOCALAPPDATA%\\NVIDIA и удали содержимое папок DXCache и GLCache.",
                        "Дополнительно удали папки текущей версии игры в %LOCALAPPDATA%\\Star Citizen.",
                        "Запусти игру и дождись меню — идёт пересборка, первые минуты возможны подтормаживания." },
                        RemedyRisk.NeedsGameClosed, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
    }

    // ---------------------------------------------------------------- железо
    static void Hardware(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Встроенная графика у гибридного ноутбука — и ни одна чистка кеша здесь не поможет.
        string? chosen = p.Log?.ChosenGpu;
        // Everything in this block needs the log to name the adapter it picked. Without ChosenGpu,
        // neither the integrated card nor the hybrid card is produced.
        if (chosen is not null)
        {
            // Kind is looked up by exact name match. If the chosen name is absent from Adapters,
            // kind becomes an empty string, the integrated test fails, and control falls to the
            // hybrid test.
            var kind = p.Log.Adapters.FirstOrDefault(a => a.Name == chosen)?.Kind ?? "";
            // The match is case-insensitive and accepts any kind text containing "Integrated".
            // Together with the disabled-pagefile card, this is one of the two Critical hardware
            // cards. When it fires, the hybrid Info card is not added for the same log.
            if (kind.Contains("Integrated", StringComparison.OrdinalIgnoreCase))
                f.Add(new Finding("gpu.integrated", Severity.Critical, "Железо",
                    "Игра запускалась на встроенной графике",
                    $"  Game.log: выбран «{chosen}» [{kind}]\n" +
                    $"  Доступные адаптеры: {string.Join(", ", p.Log.Adapters.Select(a => a.Name + " [" + a.Kind + "]"))}",
                    "Назначить игре мощную видеокарту. Чистка временных файлов здесь не поможет — дело не в них.",
                    Remedy: Fix.Auto("Открыть настройки графики Windows",
                        new[] { Fix.OpenUri("ms-settings:display-advancedgraphics", "открыть параметры графики") },
                        new[] { "Параметры Windows → Система → Дисплей → Графика.",
                        "Найди в списке StarCitizen.exe (или добавь его кнопкой «Обзор» из папки игры, подпапка Bin64).",
                        "Нажми «Параметры» и выбери «Высокая производительность».",
                        "Проверь также в панели драйвера: NVIDIA — «Управление параметрами 3D», AMD — профиль игры в Adrenalin.",
                        "Запусти игру и проверь результат — программа покажет, какая карта использовалась." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            else if (p.Log.Adapters.Count > 1)
                f.Add(new Finding("gpu.hybrid", Severity.Info, "Железо",
                    $"Гибридная графика: адаптеров {p.Log.Adapters.Count}",
                    $"  Выбран «{chosen}». Прочие: {string.Join(", ", p.Log.Adapters.Where(a => a.Name != chosen).Select(a => a.Name))}\n" +
                    "  Каждый адаптер заводит собственный шейдерный кеш — отсюда дублирующиеся папки в %LOCALAPPDATA%.",
                    "Учитывать при чистке: чистить кеши обоих вендоров."));
        }

        // Возраст драйвера графики.
        foreach (var gpu in p.Gpus.Where(g => g.Vendor != "другой"))
        {
            // DriverAgeDays is nullable, and the pattern skips GPUs whose age is unknown. Months
            // are whole-day division by 30, so 400 days shows as 13. The page to open and the
            // first manual step are chosen by Vendor, with a third branch for every remaining
            // vendor. Vendor "другой" was already excluded by the loop filter.
            if (gpu.DriverAgeDays is int age && age > r.DriverAgeWarnDays)
                f.Add(new Finding("gpu.driver-old", Severity.Advice, "Железо",
                    $"Драйвер {gpu.Vendor} старше {age / 30} мес.",
                    $"  {gpu.Name}: версия {gpu.DriverVersion} от {gpu.DriverDate:dd.MM.yyyy}",
                    "Star Citizen активно использует Vulkan — свежий драйвер часто закрывает артефакты и вылеты.",
                    Remedy: Fix.Auto("Открыть страницу драйверов",
                        new[] { Fix.OpenUri(gpu.Vendor == "NVIDIA" ? "https://www.nvidia.com/download/index.aspx"
                            : gpu.Vendor == "AMD" ? "https://www.amd.com/en/support/download/drivers.html"
                            : "https://www.intel.com/content/www/us/en/download-center/home.html", "открыть сайт производителя") },
                        new[] { gpu.Vendor == "NVIDIA"
                            ? "Открой приложение NVIDIA App (или GeForce Experience) → Драйверы → Проверить обновления."
                            : gpu.Vendor == "AMD" ? "Открой AMD Adrenalin → Главная → Проверить обновления."
                            : "Открой Intel Driver & Support Assistant и проверь обновления.",
                        "Ставь обычный драйвер, чистая установка не обязательна.",
                        "После обновления обязательно почисти временные файлы графики — программа напомнит об этом сама." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }

        // Память: явный дефицит оперативной памяти.
        long totalGb = p.Memory.TotalMb / 1024;
        // totalGb is TotalMb integer-divided by 1024. For example, 16000 MB becomes 15 and would
        // warn against a minimum of 16. Any TotalMb below 1024, including 0, yields 0 and is
        // skipped by the first condition.
        if (totalGb > 0 && totalGb < r.RamMinGb)
            f.Add(new Finding("ram.low", Severity.Warning, "Железо",
                $"Оперативной памяти {totalGb} ГБ при рекомендуемых {r.RamMinGb}",
                $"  Установлено {p.Memory.TotalMb} МБ, свободно {p.Memory.AvailableMb} МБ.\n" +
                "  На этом объёме компиляция шейдеров и стриминг ассетов упираются в память, и это выглядит как «битый кеш».",
                "Держать файл подкачки под управлением системы и не чистить временные файлы по кругу — причина не в них.",
                Remedy: Fix.Manual("Нажми Win+R, введи sysdm.cpl и нажми Enter.",
                    "Вкладка «Дополнительно» → раздел «Быстродействие» → кнопка «Параметры».",
                    "Вкладка «Дополнительно» → «Виртуальная память» → «Изменить».",
                    "Поставь галочку «Автоматически выбирать объём файла подкачки» и перезагрузись.",
                    "В самой игре снизь качество текстур на один шаг — это заметно уменьшает потребление памяти.")));

        // Disabled is read straight from the profile. The card is Critical and carries manual
        // steps only.
        if (p.Memory.Pagefile.Disabled)
            f.Add(new Finding("pagefile.off", Severity.Critical, "Железо",
                "Файл подкачки отключён",
                "  В реестре PagingFiles пуст.\n  SC штатно использует подкачку даже на 64 ГБ — при отключённой вылеты неизбежны.",
                "Включить файл подкачки и отдать его размер системе.",
                Remedy: Fix.Manual("Нажми Win+R, введи sysdm.cpl и нажми Enter.",
                    "Вкладка «Дополнительно» → «Быстродействие» → «Параметры».",
                    "Вкладка «Дополнительно» → «Виртуальная память» → «Изменить».",
                    "Включи «Автоматически выбирать объём файла подкачки», нажми ОК и перезагрузись.")));

        // Свободное место и тип диска: на диске игры и на диске с кешем шейдеров.
        string? gameRoot = p.Games.Count > 0 ? Path.GetPathRoot(p.Games[0].Path) : null;
        // The shader cache drive comes from CollectCache.ShaderRoot rather than from the profile.
        // Only the first game's path decides the game drive, so other channels on other drives are
        // not checked here.
        string? shaderRoot = Path.GetPathRoot(CollectCache.ShaderRoot);
        // Null roots are dropped. Distinct collapses the case where the game and the shader cache
        // share a drive, so that drive is checked once. It can still get both free-space cards,
        // because both equality tests below are true.
        foreach (var root in new[] { gameRoot, shaderRoot }.Where(x => x is not null).Distinct())
        {
            // Disk lookup ignores case.
            var d = p.Disks.FirstOrDefault(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
            // A root with no matching disk record is skipped without a card.
            if (d is null) continue;
            // When the shared drive is a hard disk, the text says it holds the game, because the
            // gameRoot test is checked first.
            if (d.Media == "HDD")
                f.Add(new Finding("disk.hdd", Severity.Warning, "Железо",
                    "Диск " + d.Root + " — жёсткий диск",
                    "  На нём лежит " + (root == gameRoot ? "игра" : "кеш шейдеров") +
                    ". Пересборка шейдеров на HDD — это десятки минут заиканий вместо нескольких.",
                    "Чистить временные файлы только когда есть время на пересборку; по возможности перенести игру на SSD.",
                    Remedy: Fix.Manual("Не чисти временные файлы графики перед тем, как сесть играть — пересборка займёт заметное время.",
                        "Если есть SSD со свободным местом, перенеси игру туда: лаунчер → Settings → изменить папку установки, затем переустановить.",
                        "Перенос даёт больше, чем любые настройки графики: на жёстком диске Star Citizen подгружает мир рывками.")));
            // The file-system check applies only to the game drive. Any value other than NTFS,
            // compared case-insensitively, raises the card.
            if (root == gameRoot && !string.Equals(d.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
                f.Add(new Finding("disk.filesystem", Severity.Warning, "Железо",
                    $"Диск игры {d.Root} отформатирован в {d.FileSystem}",
                    "  RSI Launcher и Star Citizen рассчитаны на NTFS. На exFAT/FAT32 часто срывается проверка, обновление или установка.",
                    "Перенести игру на NTFS-диск; не форматируй текущий диск, пока не скопируешь важные файлы.",
                    Remedy: Fix.Manual("Открой Проводник → «Этот компьютер» и найди диск с пометкой NTFS в его свойствах.",
                        "В RSI Launcher открой Settings → Games и выбери библиотеку на этом диске.",
                        "Перенеси или установи Star Citizen на NTFS. Форматирование диска ради игры не требуется и может стереть данные.")));
            // The game drive uses FreeSpaceGameGb and the cache drive uses FreeSpaceSystemGb. Both
            // comparisons are strict, so a drive exactly at its limit passes.
            if (root == gameRoot && d.FreeGb < r.FreeSpaceGameGb)
                f.Add(new Finding("disk.free-game", Severity.Warning, "Железо",
                    $"На диске игры свободно {d.FreeGb} ГБ",
                    $"  {d.Root} — {d.FreeGb} из {d.TotalGb} ГБ.\n  Патчи SC требуют десятки гигабайт временного места, установка падает на середине.",
                    $"Освободить хотя бы {r.FreeSpaceGameGb} ГБ до следующего патча.",
                    Remedy: Fix.Auto("Открыть очистку диска Windows",
                        new[] { Fix.OpenUri("ms-settings:storagesense", "открыть «Память устройства»") },
                        new[] { "Параметры Windows → Система → Память → «Временные файлы».",
                        "Начни с рекомендаций программы выше — старые файлы графики и журналы дают несколько гигабайт.",
                        "Патч Star Citizen скачивается целиком, а потом распаковывается: место нужно с запасом." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            // The size shown is the sum over every shader cache entry, links and stale folders
            // included.
            if (root == shaderRoot && d.FreeGb < r.FreeSpaceSystemGb)
                f.Add(new Finding("disk.free-system", Severity.Warning, "Железо",
                    $"На системном диске свободно {d.FreeGb} ГБ",
                    $"  Кеш шейдеров ({Fs.Human(p.ShaderCaches.Sum(c => c.Bytes))}) живёт именно здесь.",
                    "Освободить место на системном диске.",
                    Remedy: Fix.Auto("Открыть очистку диска Windows",
                        new[] { Fix.OpenUri("ms-settings:storagesense", "открыть «Память устройства»") },
                        new[] { "Параметры Windows → Система → Память → «Временные файлы».",
                        "Сначала примени рекомендации выше: старые файлы графики лежат именно на системном диске.",
                        "Если места мало постоянно — временные файлы графики можно перенести на другой диск, но это делается вручную и осознанно." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
    }

    // ---------------------------------------------------------------- Windows
    static void Windows(SystemProfile p, List<Finding> f)
    {
        // MemoryIntegrity is a nullable bool. Comparing with true means a null (unknown) state
        // produces no card. The Hags == false test below works the same way.
        if (p.Windows.MemoryIntegrity == true)
            f.Add(new Finding("win.vbs", Severity.Advice, "Windows",
                "Включена целостность памяти (VBS)",
                "  HypervisorEnforcedCodeIntegrity = 1.\n  Виртуализация ядра стабильно стоит нескольких процентов кадров в тяжёлых играх.",
                "Выключить, если важнее кадры. Это осознанный размен безопасности на производительность.",
                Remedy: Fix.Auto("Открыть настройку",
                    new[] { Fix.OpenUri("windowsdefender://coreisolation", "открыть «Изоляция ядра»") },
                    new[] { "Безопасность Windows → Безопасность устройства → Изоляция ядра.",
                    "Выключи «Целостность памяти» и перезагрузи компьютер.",
                    "Если после этого захочешь вернуть — включается там же.", "Не выключай, если компьютером пользуется кто-то ещё или на нём есть рабочие данные." },
                    RemedyRisk.ChangesSettings, "Включается обратно в том же разделе.")));

        // The power plan is matched by exact equality with this display-name string. Any other
        // name produces no card.
        if (p.Windows.PowerPlan == "Экономия энергии")
            f.Add(new Finding("win.power", Severity.Warning, "Windows",
                "Активна схема электропитания «Экономия энергии»",
                "  Частоты CPU режутся принудительно — в SC это прямые просадки кадров.",
                "Переключиться на сбалансированную или высокую производительность.",
                Remedy: Fix.Auto("Открыть настройки питания",
                    new[] { Fix.OpenUri("ms-settings:powersleep", "открыть параметры питания") },
                    new[] { "Параметры Windows → Система → Питание → «Режим питания».",
                    "Выбери «Максимальная производительность» или хотя бы «Сбалансированный».",
                    "На ноутбуке проверь, что при игре подключено зарядное устройство." },
                    RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));

        // Only an explicit false raises the card. It is Info, and its remedy is marked
        // ChangesSettings because the user is asked to toggle the setting and compare.
        if (p.Windows.Hags == false)
            f.Add(new Finding("win.hags", Severity.Info, "Windows",
                "Аппаратное планирование GPU выключено",
                "  HwSchMode ≠ 2. В SC влияние неоднозначное: у части конфигураций даёт плавность, у части — микрофризы.",
                "Пробовать точечно и сравнивать, а не включать «на всякий случай».",
                Remedy: Fix.Auto("Открыть настройки графики",
                    new[] { Fix.OpenUri("ms-settings:display-advancedgraphics", "открыть параметры графики") },
                    new[] { "Параметры Windows → Система → Дисплей → Графика → «Изменить стандартные параметры графики».",
                    "Переключи «Планирование графического процессора с аппаратным ускорением» и перезагрузись.",
                    "Сыграй пару сессий и сравни ощущения. Стало хуже — верни обратно, это нормальный исход." },
                    RemedyRisk.ChangesSettings, "Переключается обратно там же, требуется перезагрузка.")));
    }

    // ---------------------------------------------------------------- настройки игры
    static void Settings(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Settings are checked per client profile inside each channel, because each client carries
        // its own attribute set.
        foreach (var g in p.Games)
        {
            // The per-channel checks further down (graphics-API fallback, user.cfg renderer, lint)
            // run once per channel, after this inner loop.
            foreach (var c in g.Clients)
            {
                // Clients with no parsed attributes are skipped entirely, including the resolution
                // and upscaling checks.
                if (c.Attributes.Count == 0) continue;
                // The client index appears in the prefix only when a channel has more than one
                // client, for example "[channel/client 1] " versus "[channel] ".
                var where = g.Clients.Count > 1 ? $"[{g.Channel}/client {c.Index}] " : $"[{g.Channel}] ";
                // GetValueOrDefault returns null for a missing key, so only the exact string "1"
                // counts; "1.0" does not.
                if (c.Attributes.GetValueOrDefault("AutoDetect") == "1")
                    f.Add(new Finding("settings.autodetect", Severity.Advice, "Настройки",
                        where + "Включён автоподбор настроек графики",
                        "  AutoDetect = 1 — после патчей игра пересматривает пресет сама и молча сбрасывает ручные значения.",
                        "Если настраивал графику вручную — выключить, иначе каждый патч будет откатывать настройки.",
                        Remedy: Fix.Manual("Запусти игру, открой Настройки → Графика.",
                            "Найди «Автоопределение настроек» (Auto Detect) и выключи.",
                            "Выставь качество вручную и выйди из игры штатно, через меню — иначе настройки не сохранятся.",
                            "Если не настраиваешь графику руками — оставь как есть, пункт тебе не мешает.")));

                // Качество текстур при малой памяти — частая причина «битых текстур».
                long? vram = p.Log?.Adapters.FirstOrDefault(a => a.Name == p.Log.ChosenGpu)?.VramMb
                          ?? p.Gpus.Where(x => x.VramMb is not null).Select(x => x.VramMb).DefaultIfEmpty().Max();
                // VRAM, computed just above, comes from the adapter the log chose, if it reports
                // VramMb. Otherwise it is the largest VramMb among the detected GPUs. It stays
                // null when no GPU reports a value.
                int tex = Num(c.Attributes, "SysSpec_TextureQuality");
                // The card needs a known positive VRAM below VramLowMb and a texture quality of 4
                // or higher. Example: with a threshold of 8192, 6144 MB at quality 4 fires, while
                // quality 3 does not.
                if (vram is { } gv && gv > 0 && gv < r.VramLowMb && tex >= 4)
                    f.Add(new Finding("settings.vram", Severity.Warning, "Настройки",
                        where + $"Качество текстур {tex} при {gv} МБ видеопамяти",
                        $"  SysSpec_TextureQuality = {tex}, SysSpec_TextureDetail = {Num(c.Attributes, "SysSpec_TextureDetail")}.\n" +
                        "  При нехватке видеопамяти получаются подгрузки и «мыло», которые обычно списывают на битый кеш.",
                        "Снизить качество текстур на один-два шага и сравнить.",
                        Remedy: Fix.Manual("Игра → Настройки → Графика → «Качество текстур».",
                            "Снизь на один шаг и сыграй сессию: пропали ли подгрузки и «мыло».",
                            "Заодно включи повышение разрешения (DLSS/FSR/TSR) в режиме «Качество» — оно тоже разгружает видеопамять.",
                            "Не помогло — верни обратно: гадать вслепую хуже, чем оставить как было.")));

                // Разрешение игры против родного режима монитора.
                int w = Num(c.Attributes, "Width"), h = Num(c.Attributes, "Height");
                // Only the display flagged Primary is compared. With no primary display, the check
                // is skipped.
                var disp = p.Displays.FirstOrDefault(d => d.Primary);
                // A difference in either dimension raises the card, so 2560×1440 on a 3840×2160
                // monitor is reported.
                if (w > 0 && h > 0 && disp is not null && (w != disp.Width || h != disp.Height))
                    f.Add(new Finding("settings.resolution", Severity.Info, "Настройки",
                        where + $"Разрешение игры {w}×{h} ≠ режим монитора {disp.Width}×{disp.Height}",
                        $"  Монитор: {disp.Name}, {disp.Width}×{disp.Height} @ {disp.RefreshHz} Гц.",
                        "Норма, если так задумано ради кадров. Иначе — выставить родное разрешение экрана.",
                        Remedy: Fix.Manual("Игра → Настройки → Графика → «Разрешение».",
                            $"Выстави {disp.Width}×{disp.Height} — родное разрешение твоего монитора.",
                            "Если кадров не хватает, не снижай разрешение, а включи DLSS/FSR/TSR: картинка будет заметно чётче.")));

                // На высоком разрешении без апскейлера кадров мало — чистка кеша здесь не поможет.
                int up = Num(c.Attributes, "Upscaling");
                // Only the width is tested against 3840, so any mode at least that wide counts. An
                // Upscaling value that reads as 0 is required.
                if (w >= 3840 && up == 0)
                    f.Add(new Finding("settings.upscaling", Severity.Advice, "Настройки",
                        where + "4K без апскейлера",
                        $"  Разрешение {w}×{h}, Upscaling = 0.",
                        "Включить DLSS/FSR/TSR в режиме «Качество» — обычно заметная прибавка кадров без потери картинки.",
                        Remedy: Fix.Manual("Игра → Настройки → Графика → раздел повышения разрешения (Upscaling).",
                            "Владельцам NVIDIA — DLSS, AMD — FSR, в остальных случаях TSR.",
                            "Режим выбери «Качество» (Quality): в 4K разница с нативом почти не видна.",
                            "Сравни кадры до и после — программа показывает индекс производительности игры из её собственного журнала.")));
            }
            // Runs once per channel after all its clients, so one channel yields at most one
            // fallback card. The helper checks for itself that the log belongs to this install.
            VulkanFallback(p, g, f);

            // r.GraphicsRenderer живёт в user.cfg и перебивает графические настройки игры.
            if (g.UserCfg.TryGetValue("r.GraphicsRenderer", out var renderer))
            {
                // dx decides both the severity and the wording. A DirectX value is presented as a
                // temporary emergency state (Info); any other value is presented as a forgotten
                // override (Warning).
                bool dx = IsDirectX(renderer);
                // The cached value is extra context only. A null result just drops that line from
                // the detail.
                var cacheVal = ReadCacheRenderer(g);
                // Both variants use the same RemoveRenderer step, so the button removes the line
                // whatever value it holds.
                f.Add(new Finding("usercfg.renderer",
                    dx ? Severity.Info : Severity.Warning, "Настройки",
                    dx ? $"[{g.Channel}] В user.cfg временно включён DirectX"
                       : $"[{g.Channel}] В user.cfg зафиксирован рендерер: r.GraphicsRenderer = {renderer}",
                    $"  Файл: {Path.Combine(g.Path, "user.cfg")}\n" +
                    (cacheVal is null ? "" : $"  В кеше билда GraphicsSettings.json: GraphicsRenderer = {cacheVal}\n") +
                    (dx ? "  Это аварийный режим: игра запустится через DirectX, пока строка остаётся в файле."
                       : "  Строку обычно добавляют временно — для принудительной пересборки шейдеров — и забывают убрать."),
                    dx ? "Если игра стала стабильной — оставь так. Захочешь снова попробовать Vulkan — верни выбор игре кнопкой ниже."
                       : "Если пересборка уже сделана — убрать строку и вернуть выбор игре.",
                    Remedy: Fix.Auto(dx ? "Вернуть выбор игре" : "Убрать переключение рендерера",
                        new[] { Fix.RemoveRenderer(g.Path, "убрать r.GraphicsRenderer из user.cfg") },
                        new[] { "Полностью закрой Star Citizen и RSI Launcher.",
                        $"Открой файл user.cfg в папке {g.Path} обычным Блокнотом.",
                        "Найди строку r.GraphicsRenderer и удали её целиком.",
                        "Остальные строки не трогай — там может быть язык интерфейса и другие твои настройки.",
                        "Сохрани файл и запусти игру." },
                        RemedyRisk.NeedsGameClosed, "Перед изменением SC Doctor сохранит прежний user.cfg — его можно сразу вернуть.")));
            }

            // user.cfg: явно вредные строки с известной судьбой.
            foreach (var lint in r.UserCfgLint)
            {
                // Lint entries come from RulesData.UserCfgLint. An entry is skipped when its key
                // is absent from this channel's user.cfg or its verdict is "ok". Key matching
                // follows the UserCfg dictionary's own comparer.
                if (!g.UserCfg.ContainsKey(lint.Key) || lint.Verdict == "ok") continue;
                // Verdict "risky" maps to Warning; any other non-"ok" verdict becomes Info with a
                // "no effect" recommendation. The automatic step only opens the folder, and
                // removing the line is left to the manual steps.
                f.Add(new Finding("usercfg.lint", lint.Verdict == "risky" ? Severity.Warning : Severity.Info, "Настройки",
                    $"[{g.Channel}] user.cfg: {lint.Key} = {g.UserCfg[lint.Key]}",
                    "  " + lint.Note,
                    lint.Verdict == "risky" ? "Убрать строку." : "Строку можно удалить — эффекта нет.",
                    Remedy: Fix.Auto("Открыть папку с файлом",
                        new[] { Fix.OpenFolder(g.Path) },
                        new[] { $"Открой user.cfg в папке {g.Path} Блокнотом.", $"Удали строку, начинающуюся с {lint.Key}",
                        "Сохрани файл. Остальные строки не трогай.",
                        "Такие строки обычно попадают в файл из советов в интернете — большинство из них давно не работает." },
                        RemedyRisk.ChangesSettings, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            }
        }
    }

    /// <summary>Рендерер из кеша графических настроек текущего билда.</summary>
    static string? ReadCacheRenderer(GameInstall g)
    {
        // The whole read sits inside one try. Any failure collapses to null, which the caller
        // treats as nothing to show. Failures include a missing root, an unreadable file,
        // malformed JSON, or an absent property, since GetProperty throws KeyNotFoundException.
        try
        {
            // Picks the first subdirectory whose name contains the install's Branch, ignoring
            // case. If several folders match, the one the enumeration returns first is used.
            var dir = Directory.EnumerateDirectories(CollectCache.ShaderRoot)
                               .FirstOrDefault(d => Path.GetFileName(d).Contains(g.Branch, StringComparison.OrdinalIgnoreCase));
            // No matching build folder means no cached setting to report.
            if (dir is null) return null;
            var file = Path.Combine(dir, "GraphicsSettings", "GraphicsSettings.json");
            // An existing build folder without the settings file is also a quiet null.
            if (!File.Exists(file)) return null;
            // The using declaration disposes the JsonDocument when the method returns, after the
            // raw text has been copied out.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            // GetRawText returns the token exactly as written. A number comes back as 0 or 1, and
            // a string keeps its quotes, for example "\"abc\"".
            return doc.RootElement.GetProperty("GraphicsSettings").GetProperty("GraphicsRenderer").GetRawText();
        }
        catch { return null; }
    }

    /// <summary>
    /// True only when the trimmed value parses as the number zero under the invariant culture: "0",
    /// " 0 " and "0.0" qualify, while "1" and "dx" do not. VulkanFallback writes "0", which this
    /// test then recognizes.
    /// </summary>
    static bool IsDirectX(string value) =>
        double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number == 0;

    /// <summary>
    /// Links a log to an install by comparing the log's directory with the game path. Both are
    /// normalised with GetFullPath, trailing backslashes are trimmed, and case is ignored. Example:
    /// "D:\Games\LIVE\" matches a log at "d:\games\live\Game.log". Any path exception yields false,
    /// so the fallback card is simply not shown.
    /// </summary>
    static bool IsLogForGame(GameLogInfo log, GameInstall game)
    {
        try
        {
            // GetDirectoryName returns null for a root or empty path, and the null test below
            // turns that into false.
            var dir = Path.GetDirectoryName(log.Path);
            return dir is not null && Path.GetFullPath(dir).TrimEnd('\\').Equals(Path.GetFullPath(game.Path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Offers a one-run switch to DirectX when the latest log belongs to this install, reports a
    /// VulkanApi value, and matched "sig.device-lost". The "0" passed to SetRenderer is a value
    /// IsDirectX accepts, so once user.cfg holds it, the guard below suppresses this card.
    /// </summary>
    static void VulkanFallback(SystemProfile p, GameInstall game, List<Finding> f)
    {
        // Uses only the single latest log in the profile, so at most one channel can qualify per
        // run.
        var log = p.Log;
        // Three guards: a log exists, it reports VulkanApi, and it was written in this install's
        // folder. A log from another channel must not prompt a change to this channel's user.cfg.
        if (log is null || log.VulkanApi is null || !IsLogForGame(log, game)) return;
        // The device-lost signature id must be a key in the log's matched set. Its match count
        // does not matter.
        if (!log.MatchedSignatures.ContainsKey("sig.device-lost")) return;
        // If the renderer is already DirectX, the suggested step has been taken and repeating it
        // would add nothing.
        if (game.UserCfg.TryGetValue("r.GraphicsRenderer", out var current) && IsDirectX(current)) return;
        // The detail falls back to a placeholder when ChosenGpu is null. The remedy's last
        // argument notes that the previous user.cfg is kept before switching.
        f.Add(new Finding("vulkan.fallback", Severity.Warning, "Графика",
            $"[{game.Channel}] Последний запуск сорвался на Vulkan/GPU",
            $"  Game.log от {log.Modified:dd.MM.yyyy HH:mm}\n" +
            $"  Vulkan API: {log.VulkanApi}\n" +
            $"  Видеокарта: {log.ChosenGpu ?? "не определена"}\n" +
            "  В журнале есть признак потери графического устройства (VK_ERROR_DEVICE_LOST или аналог).",
            "Попробовать один запуск через DirectX. Это диагностика: если вылет исчез — причина связана с Vulkan, драйвером или оверлеем.",
            Remedy: Fix.Auto("Запустить через DirectX",
                new[] { Fix.SetRenderer(game.Path, "0", "сохранить user.cfg и включить DirectX на следующий запуск") },
                new[] { "Полностью закрой Star Citizen и RSI Launcher.",
                $"Открой user.cfg в папке {game.Path} (если файла нет — создай его в этой папке).",
                "Вставь отдельной строкой: r.GraphicsRenderer = 0",
                "Сохрани файл и запусти игру. Если она стала стабильной — оставь DirectX на время.",
                "Чтобы снова попробовать Vulkan, удали только эту строку или нажми в SC Doctor «Вернуть выбор игре»." },
                RemedyRisk.NeedsGameClosed,
                "Перед переключением SC Doctor сохранит прежний user.cfg. Вернуть его можно сразу после действия или через «Резервные копии».")));
    }

    /// <summary>
    /// Reads an attribute as an int. It parses with NumberStyles.Any under the invariant culture,
    /// then truncates toward zero, so "3.9" gives 3 and "-1.5" gives -1. A missing key or
    /// unparseable text gives 0.
    /// </summary>
    static int Num(Dictionary<string, string> a, string key)
        => a.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? (int)x : 0;

    // ---------------------------------------------------------------- локализация
    static void Localization(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Localization is checked per channel.
        foreach (var g in p.Games)
        {
            // The backup card further down estimates reclaim as the total backup bytes minus an
            // average-size share for the copies kept. With 10 backups totalling 100 MB and
            // LocBackupsKeep 3, that is 100 − 10×3 = 70 MB. Math.Max guards the division, and
            // integer division rounds the average down.
            var loc = g.Localization;
            // A null Localization skips the channel. The two branches that follow are exclusive: a
            // missing global.ini is Critical, while a present one gives an Info card only when its
            // modification time is known.
            if (loc is null) continue;

            // g_language = коды, которых в папке перевода нет, — классическая причина «перевод
            // слетел после патча» и непонятных ошибок запуска.
            if (!loc.GlobalIniPresent)
                f.Add(new Finding("loc.missing", Severity.Critical, "Локализация",
                    $"[{g.Channel}] Язык {loc.Language} задан, но файла перевода нет",
                    $"  user.cfg: g_language = {loc.Language}\n" +
                    $"  Ожидается: data\\Localization\\{loc.Language}\\global.ini — отсутствует.\n" +
                    "  Так бывает после проверки файлов лаунчером или крупного патча.",
                    "Переустановить перевод тем же установщиком, которым ставил.",
                    Remedy: Fix.Auto("Открыть папку перевода",
                        new[] { Fix.OpenFolder(Path.Combine(g.Path, "data", "Localization")) },
                        new[] { "Запусти установщик перевода, которым пользовался, и поставь его заново.",
                        "Если установщика нет — скачай перевод там же, где брал в первый раз.",
                        $"Файл должен лежать здесь: data\\Localization\\{loc.Language}\\global.ini",
                        "Проверять это стоит после каждого патча: игра перезаписывает эту папку.",
                        "Не хочешь возиться — открой user.cfg и удали строку g_language, игра вернётся к английскому." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
            else if (loc.GlobalIniModified is { } modified && p.Games.Count > 0)
                f.Add(new Finding("loc.ok", Severity.Info, "Локализация",
                    $"[{g.Channel}] Перевод на месте: {loc.Language}",
                    $"  global.ini — {Fs.Human(loc.GlobalIniBytes)}, обновлён {modified:dd.MM.yyyy}" +
                    (loc.ScPortalRuMarker ? "\n  Установлен русификатор SC Portal RU." : loc.ThirdPartyMarker ? "\n  Рядом есть файл состояния установщика перевода." : ""),
                    "Проверять после каждого патча: игра перезаписывает эту папку."));

            // Бэкапы global.ini от каждого апдейта перевода — стабильно десятки мегабайт без пользы.
            if (loc.BackupCount > r.LocBackupsKeep)
                f.Add(new Finding("loc.backups", Severity.Advice, "Локализация",
                    $"[{g.Channel}] Лишние копии файла перевода: {loc.BackupCount} штук",
                    $"  data\\Localization\\{loc.Language}\\global.backup-*.ini\n" +
                    "  Их плодят установщики переводов при каждом обновлении.",
                    $"Оставить {r.LocBackupsKeep} последние.",
                    loc.BackupBytes - loc.BackupBytes / Math.Max(loc.BackupCount, 1) * r.LocBackupsKeep,
                    Fix.Auto($"Оставить {r.LocBackupsKeep} последние",
                        new[] { Fix.KeepNewest(Path.Combine(g.Path, "data", "Localization", loc.Language),
                            "global.backup*.ini", r.LocBackupsKeep, "оставить свежие копии перевода") },
                        new[] { $"Открой папку data\\Localization\\{loc.Language} внутри папки игры.",
                        "Найди файлы, начинающиеся с global.backup",
                        $"Оставь {r.LocBackupsKeep} самые свежие по дате, остальные удали.",
                        "Файл global.ini без слова backup не трогай — это и есть сам перевод." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }
    }

    // ---------------------------------------------------------------- сигнатуры известных ошибок
    static void Signatures(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Game-log and launcher-log signatures go through the same emitter, each with its own
        // definition table. A null log or launcher passes null, and that side emits nothing.
        EmitSignatures(f, r, r.LogSignatures, p.Log?.MatchedSignatures, "журнале игры");
        // Launcher signature ids use a separate table, which is why their ids, such as
        // "lsig.eac-vulkan", differ from the game ones.
        EmitSignatures(f, r, r.LauncherSignatures, p.Launcher?.MatchedSignatures, "журнале лаунчера");
    }

    /// <summary>
    /// Uses Windows event records, already sorted by Kind, as supporting evidence around the last
    /// session. It also reads the findings list, so it depends on Signatures having run.
    /// </summary>
    static void CrashEvidence(SystemProfile p, List<Finding> f)
    {
        // Only events whose Kind is exactly "gpu" feed the reset card.
        var gpu = p.WindowsEvents.Where(e => e.Kind == "gpu").ToList();
        if (gpu.Count > 0)
        {
            // The == true comparison turns a missing log into false.
            bool sameLog = p.Log?.MatchedSignatures.ContainsKey("sig.device-lost") == true;
            // A driver reset together with the device-lost signature in the game log raises the
            // card to Warning; the reset alone stays at Advice. At most three events are listed,
            // and the total event count is not shown.
            f.Add(new Finding("windows.gpu-reset", sameLog ? Severity.Warning : Severity.Advice, "Графика",
                "Windows зафиксировала сброс графического драйвера рядом с последней сессией",
                string.Join("\n", gpu.Take(3).Select(e => $"  {e.Time:dd.MM HH:mm:ss} · {e.Provider} / {e.EventId}: {e.Summary}")) +
                "\n  Совпадение по времени — сильная улика для драйвера, разгона или температуры, но не повод удалять файлы игры.",
                "Сначала проверь стабильность GPU и драйвер, затем повтори сессию без оверлеев.",
                Remedy: Fix.Manual("Верни штатные частоты GPU и памяти, если включал разгон через Afterburner, BIOS или утилиту производителя.",
                    "Проверь температуру видеокарты во время игры; перегрев и нестабильный undervolt дают именно такие сбросы.",
                    "Обнови драйвер видеокарты, перезагрузи ПК и повтори запуск без OBS/оверлеев.",
                    "Если событие повторится — собери файл для поддержки: Doctor приложит эту запись Windows рядом с Game.log.")));
        }

        // Only events whose Kind is exactly "eac" feed this card. TranslationEacCompatibility
        // counts the same events as anti-cheat evidence.
        var eac = p.WindowsEvents.Where(e => e.Kind == "eac").ToList();
        // Skips this card when a signature card for the same failure is already in the list,
        // checking both the game id and the launcher id, so the user sees one anti-cheat card
        // rather than two. At most two events are listed.
        if (eac.Count > 0 && !f.Any(x => x.Id is "sig.eac-vulkan" or "lsig.eac-vulkan"))
            f.Add(new Finding("windows.eac", Severity.Warning, "Античит",
                "Windows записала сбой Easy Anti-Cheat рядом с последним запуском",
                string.Join("\n", eac.Take(2).Select(e => $"  {e.Time:dd.MM HH:mm:ss} · {e.Provider} / {e.EventId}: {e.Summary}")),
                "Закрой лаунчер, запусти Verify и проверь, повторится ли ошибка без сторонних программ.",
                Remedy: Fix.Manual("Полностью закрой RSI Launcher через значок у часов → «Выход».",
                    "RSI Launcher → Settings → Verify и дождись окончания проверки.",
                    "На одну проверку закрой моды, оверлеи и программы, которые вмешиваются в игру.",
                    "Повторяется — собери файл для поддержки, не удаляя Game.log и EAC наугад.")));
    }

    /// <summary>
    /// Emits one card for each definition whose Id appears in the matched dictionary. It walks the
    /// definitions rather than the matches, so card order follows the rules table, and a matched id
    /// without a definition is ignored.
    /// </summary>
    static void EmitSignatures(List<Finding> f, RulesData r,
        List<RulesData.Signature> defs, Dictionary<string, int>? matched, string where)
    {
        // Null or empty matches mean no log or no hits, and the loop is skipped.
        if (matched is null || matched.Count == 0) return;
        foreach (var s in defs)
        {
            // n is the match count stored for that id and is quoted in the detail.
            if (!matched.TryGetValue(s.Id, out int n)) continue;
            // The severity text is lower-cased under the invariant culture before mapping, so
            // "Critical" and "CRITICAL" both map. Any unrecognised text becomes Info.
            var sev = s.Severity.ToLowerInvariant() switch
            {
                "critical" => Severity.Critical, "warning" => Severity.Warning, "advice" => Severity.Advice, _ => Severity.Info,
            };
            // Remedy choice, in priority order. The id "sig.err-19k" always gets an automatic DNS
            // flush alongside the definition's manual steps. Otherwise, a definition without
            // OpenUri gets manual steps only. Failing both, the remedy is an automatic step that
            // opens the URI.
            var remedy = s.Id == "sig.err-19k"
                ? Fix.Auto("Сбросить DNS", new[] { Fix.FlushDns() }, s.Manual.ToArray(), RemedyRisk.Safe,
                    "Настройки сети не меняются: Windows просто забудет старые DNS-записи и получит их заново.")
                : s.OpenUri is null ? Fix.Manual(s.Manual.ToArray())
                : Fix.Auto("Открыть инструкцию", new[] { Fix.OpenUri(s.OpenUri, "открыть страницу с решением") }, s.Manual.ToArray(), RemedyRisk.Safe, null);
            // The card Id is the signature's own Id, which is what CrashEvidence searches for. The
            // detail quotes RulesData.Version so each card can be tied to the rules revision that
            // produced it.
            f.Add(new Finding(s.Id, sev, "Известная проблема", s.Title,
                $"  Найдено в {where}: {n} совпадений\n  {s.Explain}\n" +
                $"  Запись из базы решений версии {r.Version}.",
                s.Action, Remedy: remedy));
        }
    }

    // ---------------------------------------------------------------- лаунчер
    static void Launcher(SystemProfile p, RulesData r, List<Finding> f)
    {
        // All launcher cards read this single launcher record.
        var ln = p.Launcher;
        // A profile without launcher data produces no launcher cards.
        if (ln is null) return;

        // Raises the card from two running instances upward.
        if (ln.RunningInstances > 1)
            f.Add(new Finding("launcher.multiple", Severity.Warning, "Лаунчер",
                $"Одновременно запущено копий RSI Launcher: {ln.RunningInstances}",
                "  Кнопка X обычно сворачивает лаунчер в трей, а не закрывает его. Несколько копий мешают обновлению и входу.",
                "Оставь одну копию лаунчера и запусти её заново.",
                Remedy: Fix.Manual("У часов Windows нажми стрелку «^» и найди значки RSI.",
                    "На лишних значках: правая кнопка → «Выход». Оставь все процессы RSI Launcher закрытыми.",
                    "Запусти один RSI Launcher заново.",
                    "Чтобы кнопка X закрывала его полностью: RSI Launcher → Settings → включи Enable close-to-quit.")));
        // Outdated is taken as given from the profile. The two version strings are only quoted in
        // the title.
        if (ln.Outdated)
            f.Add(new Finding("launcher.outdated", Severity.Warning, "Лаунчер",
                "Лаунчер RSI устарел: " + ln.CurrentVersion + " при доступной " + ln.LatestVersion,
                "  Из журнала лаунчера: " + ln.LogPath + "\n  Старый лаунчер — частая причина ошибок 30007 и проблем со входом.",
                "Обновить лаунчер: обычно достаточно его перезапустить, иначе скачать с сайта RSI.",
                Remedy: Fix.Auto("Открыть страницу загрузки",
                    new[] { Fix.OpenUri("https://robertsspaceindustries.com/download", "страница загрузки RSI Launcher") },
                    new[] { "Полностью закрой лаунчер (значок в трее → выход) и запусти снова — он обновится сам.",
                    "Если не обновился — скачай установщик с robertsspaceindustries.com/download и поставь поверх.",
                    "Игру перекачивать не придётся: лаунчер подхватит установленную." },
                    RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        // The generic error card appears only when no known signature matched the launcher log, so
        // it never repeats a signature card. At most four lines are quoted.
        if (ln.RecentErrors.Count > 0 && ln.MatchedSignatures.Count == 0)
            f.Add(new Finding("launcher.errors", Severity.Info, "Лаунчер",
                $"В журнале лаунчера есть ошибки: {ln.RecentErrors.Count}",
                string.Join("\n", ln.RecentErrors.Take(4).Select(e => "  " + e)) +
                "\n  Известных признаков среди них нет — возможно, разовый сбой.",
                "Если установка или запуск не работают — собери файл для поддержки, эти строки попадут в него."));
    }

    // ---------------------------------------------------------------- сеть
    static void Network(SystemProfile p, List<Finding> f)
    {
        // All network cards read this single network record.
        var net = p.Network;
        // A profile without network data produces no network cards.
        if (net is null) return;
        // Computed once, this gates the VPN and proxy cards. A VPN adapter or proxy by itself
        // produces no card.
        bool hasConnectError = HasConnectionProblem(p);

        // hosts entries are Critical whether or not any error signature matched. Up to four lines
        // are quoted.
        if (net.HostsBlocks.Count > 0)
            f.Add(new Finding("net.hosts", Severity.Critical, "Сеть",
                "Файл hosts вмешивается в адреса серверов игры",
                string.Join("\n", net.HostsBlocks.Take(4).Select(h => "  " + h)) +
                "\n  Такие записи оставляют «оптимизаторы» и старые блокировщики — лаунчер не может достучаться до RSI.",
                "Убрать эти строки из hosts.",
                Remedy: Fix.Manual("Нажми Win+R и вставь: notepad C:\\Windows\\System32\\drivers\\etc\\hosts",
                    "Блокнот нужно запустить от имени администратора, иначе файл не сохранится.",
                    "Удали строки, где упоминается robertsspaceindustries или cloudimperium.",
                    "Сохрани файл и перезапусти лаунчер.")));

        // Every firewall block is listed, with no cap, and the card is also Critical.
        if (net.FirewallBlocks.Count > 0)
            f.Add(new Finding("net.firewall", Severity.Critical, "Сеть",
                "Брандмауэр блокирует игру или лаунчер",
                string.Join("\n", net.FirewallBlocks.Select(b => "  " + b)) +
                "\n  Такие правила молча добавляют антивирусы и «менеджеры файрвола».",
                "Удалить блокирующие правила для StarCitizen.exe и RSI Launcher.exe.",
                Remedy: Fix.Auto("Открыть настройки брандмауэра",
                    new[] { Fix.OpenUri("ms-settings:windowsdefender-firewall", "открыть параметры брандмауэра") },
                    new[] { "Безопасность Windows → Брандмауэр и защита сети → Разрешить работу с приложением.",
                    "Найди StarCitizen.exe и RSI Launcher.exe — у них должны стоять галочки для частной сети.",
                    "Если ставил сторонний файрвол — проверь блокировки и там.",
                    "Порты игры, если спросят: TCP 8000–8020, UDP 64090–64110." },
                    RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));

        // VPN adapters need both presence and a connection problem. The title gives the adapter
        // count, and the detail gives at most three names.
        if (net.VpnAdapters.Count > 0 && hasConnectError)
            f.Add(new Finding("net.vpn", Severity.Warning, "Сеть",
                $"Во время ошибки активен VPN или туннель: {net.VpnAdapters.Count}",
                string.Join("\n", net.VpnAdapters.Take(3).Select(v => "  " + v)) +
                "\n  Это не приговор VPN: его нужно только исключить одним повторным входом без туннеля.",
                "Полностью выйди из VPN, закрой лаунчер и попробуй войти ещё раз.",
                Remedy: Fix.Manual("Выйди из VPN-программы через значок у часов: правая кнопка → «Выход», а не просто «Отключиться».",
                    "Полностью закрой RSI Launcher и запусти его снова.",
                    "Проверь вход. Стало работать — настрой исключение Star Citizen в VPN или не запускай VPN во время игры.",
                    "Не помогло — включи VPN обратно: это не доказанный виновник.")));
        // Any non-null Proxy together with a connection problem raises the card. The proxy value
        // is shown as collected.
        if (net.Proxy is not null && hasConnectError)
            f.Add(new Finding("net.proxy", Severity.Warning, "Сеть",
                "Во время ошибки включён системный proxy",
                $"  Обнаружено: {net.Proxy}.\n  Proxy может перехватывать вход и загрузку обновлений, даже если VPN выключен.",
                "На одну проверку отключи proxy, перезапусти лаунчер и сравни результат.",
                Remedy: Fix.Manual("Параметры Windows → Сеть и Интернет → Proxy.",
                    "Временно выключи «Использовать прокси-сервер» и/или сценарий автоматической настройки, если он включён.",
                    "Полностью перезапусти RSI Launcher и проверь вход.",
                    "Если не помогло — включи proxy обратно: корпоративная сеть может требовать его для работы.")));

        // Wi-Fi alone is not reported; the game log must also contain the disconnects signature.
        // The == true comparison turns a missing log into false.
        if (net.ActiveIsWifi && p.Log?.MatchedSignatures.ContainsKey("sig.net-disconnects") == true)
            f.Add(new Finding("net.wifi", Severity.Advice, "Сеть",
                "Обрывы соединения + Wi-Fi как основное подключение",
                "  В журнале игры есть повторяющиеся обрывы, а компьютер подключён по Wi-Fi.\n" +
                "  Даже 1% потерь пакетов в SC даёт рывки, «резину» и выбросы из игры.",
                "Подключить компьютер кабелем — это лечит больше сетевых бед, чем любые настройки.",
                Remedy: Fix.Manual("Если есть возможность — подключи компьютер к роутеру кабелем (Cat5e/Cat6).",
                    "Нет возможности — хотя бы проверь, что роутер не за двумя стенами, и выключи на время игры торренты и облачные синхронизации.",
                    "После смены подключения посмотри, ушли ли обрывы: программа считает их по журналу игры.")));
    }

    /// <summary>
    /// Any of four game-log ids, or the launcher id "lsig.no-connect", counts as a connection
    /// problem. &amp;&amp; binds tighter than ||, so each dictionary is checked for null before its
    /// keys are searched.
    /// </summary>
    static bool HasConnectionProblem(SystemProfile p)
    {
        var game = p.Log?.MatchedSignatures;
        var launcher = p.Launcher?.MatchedSignatures;
        // Matching uses the dictionary keys only, so a single match of any listed id is enough.
        return game is not null && game.Keys.Any(id =>
                   id is "sig.err-30007" or "sig.err-auth" or "sig.err-19k" or "sig.net-disconnects")
               || launcher is not null && launcher.Keys.Any(id => id is "lsig.no-connect");
    }

    // ---------------------------------------------------------------- античит
    static void Eac(SystemProfile p, List<Finding> f)
    {
        // Checks the anti-cheat files per channel.
        foreach (var g in p.Games)
        {
            // Either a missing folder or a missing setup file raises the card. When both are
            // absent, the title reports the missing folder.
            if (!g.EacFolderPresent || !g.EacSetupPresent)
                f.Add(new Finding("eac.broken", Severity.Warning, "Античит",
                    (g.EacFolderPresent ? $"[{g.Channel}] В папке античита нет установщика EasyAntiCheat_EOS_Setup.exe"
                                        : $"[{g.Channel}] Папка античита EasyAntiCheat отсутствует"),
                    $"  Ожидается: {Path.Combine(g.Path, "EasyAntiCheat")}\n  Без целого EAC игра не запустится или выбросит с ошибкой ещё до меню.",
                    "Восстановить через проверку файлов в лаунчере, затем при необходимости переустановить EAC вручную.",
                    Remedy: Fix.Auto("Открыть папку игры",
                        new[] { Fix.OpenFolder(g.Path) },
                        new[] { "Сначала штатно: RSI Launcher → Settings → Verify — он докачает недостающие файлы.",
                        "Если ошибка «Easy Anti-Cheat не установлен» осталась — открой папку EasyAntiCheat внутри папки игры.",
                        "Запусти командную строку от имени администратора и выполни там: EasyAntiCheat_EOS_Setup.exe install",
                        "Полностью закрой и снова запусти лаунчер." },
                        RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину.")));
        }

        // Runs after the per-channel anti-cheat cards and reads its evidence from the profile
        // rather than from the list, so it does not depend on Signatures having run.
        TranslationEacCompatibility(p, f);
    }

    // Карточка лишь сообщает о паре «EAC-сбой + установленный перевод» и объясняет один
    // контрольный запуск; сама программа перевод не отключает.
    static void TranslationEacCompatibility(SystemProfile p, List<Finding> f)
    {
        // Anti-cheat trouble counts if any of three sources shows it: the game-log signature, the
        // launcher signature, or a Windows event of Kind "eac". The == true comparisons turn a
        // missing log or launcher into false.
        bool eac = (p.Log?.MatchedSignatures.ContainsKey("sig.eac-vulkan") == true)
            || (p.Launcher?.MatchedSignatures.ContainsKey("lsig.eac-vulkan") == true)
            || p.WindowsEvents.Any(e => e.Kind == "eac");
        // Without that evidence, no channel gets a translation card, whatever its localization
        // state.
        if (!eac) return;

        // The evidence is global, so every qualifying channel gets its own card from the same
        // evidence.
        foreach (var g in p.Games)
        {
            var loc = g.Localization;
            // Only installs whose translation file is present are considered.
            if (loc is null || !loc.GlobalIniPresent) continue;
            // ScPortalRuMarker is read as set by the profile. When it is true, it takes precedence
            // over the language test.
            bool supportedRussian = loc.ScPortalRuMarker;
            // The language code is compared in full, ignoring case, against the one value
            // "korean_(south_korea)".
            bool korean = loc.Language.Equals("korean_(south_korea)", StringComparison.OrdinalIgnoreCase);
            // Any other translation is skipped.
            if (!supportedRussian && !korean) continue;

            // When both the marker and the language match, the marker wording and remedy are used.
            var provider = supportedRussian ? "русский перевод SC Portal RU" : "сторонний перевод";
            // Only the second step differs by source. With the marker, the user is sent to that
            // installer's removal option; otherwise to whichever installer was used, with a
            // warning not to delete global.ini by hand.
            var steps = new List<string>
            {
                "Полностью закрой Star Citizen и RSI Launcher через значок у часов → «Выход».",
                supportedRussian
                    ? "Запусти установщик SC Portal RU и нажми «Удалить русификатор». Он отключит только перевод и сохранит его резервные копии."
                    : "Временно отключи перевод тем установщиком, которым его ставил. Не удаляй global.ini руками: можно потерять исходный файл.",
                "В RSI Launcher открой Settings → Verify и дождись окончания проверки файлов.",
                "Запусти игру один раз на английском. Если EAC-ошибка исчезла — пришли архив SC Doctor: проверим совместимость перевода с этим патчем.",
                "Если ошибка осталась и без перевода — верни перевод штатным установщиком: он не был причиной, дальше выполняй карточку EAC/Vulkan.",
            };
            // Only the marker case gets an automatic step, which opens the translation page. Both
            // cases carry the same step list.
            Remedy remedy = supportedRussian
                ? Fix.Auto("Открыть страницу русификатора",
                    new[] { Fix.OpenUri("https://sc-portalru.com/tools/sc-localization", "открыть страницу русификатора") },
                    steps.ToArray(), RemedyRisk.Safe, null)
                : Fix.Manual(steps.ToArray());
            // Advice level, one card per qualifying channel, all sharing the Id
            // "loc.eac-isolation".
            f.Add(new Finding("loc.eac-isolation", Severity.Advice, "Античит",
                $"[{g.Channel}] EAC-ошибка при установленном переводе",
                $"  Найден {provider}: data\\Localization\\{loc.Language}\\global.ini\n" +
                "  EAC-ошибка есть в последней сессии. Это не доказывает, что виноват перевод — нужен один обратимый контрольный запуск.",
                "На одну проверку отключить перевод штатным установщиком, выполнить Verify и сравнить запуск.",
                Remedy: remedy));
        }
    }

    // ---------------------------------------------------------------- окружение
    static void Environment(SystemProfile p, RulesData r, List<Finding> f)
    {
        // Слои Vulkan из журнала игры; оценка каждого слоя берётся из базы правил.
        if (p.Log is not null) foreach (var layer in p.Log.VulkanLayers)
        {
            // Only layers listed in RulesData.VulkanLayers are reported; unknown layers and those
            // marked "ignore" are skipped. Severity text here is matched exactly, without the
            // lower-casing EmitSignatures applies.
            if (!r.VulkanLayers.TryGetValue(layer, out var info) || info.Severity == "ignore") continue;
            // "critical" and "warning" map directly; any other value becomes Info.
            var sev = info.Severity switch { "critical" => Severity.Critical, "warning" => Severity.Warning, _ => Severity.Info };
            // Remedy choice: if the rules entry has its own manual steps, they are used, with an
            // open-page step when OpenUri is set. Without them, an Info layer gets generic steps
            // about closing or removing the owning product, and a higher-severity layer gets steps
            // about layer environment variables.
            f.Add(new Finding("env.layer", sev, "Окружение",
                sev == Severity.Info ? info.Product + " умеет встраиваться в игры" : "Установлен отладочный модуль Vulkan: " + info.Product,
                $"  Техническое имя: {layer}\n  {info.Note}\n" +
                "  Наличие модуля в системе ещё не значит, что он активен в игре.",
                sev == Severity.Info ? "Делать ничего не нужно. Вспомни про это, только если появятся артефакты или странные вылеты."
                : "Проверить, не включён ли модуль принудительно — в инструкции написано, как.",
                Remedy: info.Manual.Count > 0
                    ? (info.OpenUri is null ? Fix.Manual(info.Manual.ToArray())
                       : Fix.Auto("Открыть нужный раздел", new[] { Fix.OpenUri(info.OpenUri, "открыть страницу") }, info.Manual.ToArray(),
                           RemedyRisk.Safe, "Перед удалением делается резервная копия, а сами файлы уходят в корзину."))
                    : (sev == Severity.Info
                       ? Fix.Manual($"Этот модуль принадлежит программе «{info.Product}». Пока она закрыта, в игре он обычно не работает — делать ничего не нужно.",
                           $"Если появились артефакты или странные вылеты: полностью закрой «{info.Product}» — включая значок у часов (правая кнопка → выход) — и сыграй без неё. Проблема ушла — виновник найден.",
                           $"Программой не пользуешься — удали её: «Параметры» → «Приложения» → найди «{info.Product}» → Удалить.")
                       : Fix.Manual("Нажми Win+R, введи sysdm.cpl → «Дополнительно» → «Переменные среды».",
                           "Проверь переменные VK_INSTANCE_LAYERS и VK_LOADER_LAYERS_ENABLE — если они есть, удали их и перезагрузись.",
                           "Если их нет — модуль просто установлен, но выключен, и на игру не влияет.",
                           "Такие модули ставит Vulkan SDK — если ты не пишешь программы под Vulkan, удали его: «Параметры» → «Приложения» → «Vulkan SDK»."))));
        }

        // Runs after the per-layer cards and reuses the same layer list, but adds a card only when
        // there is GPU-reset evidence.
        OverlayIsolation(p, f);

        // Индекс производительности из самого журнала игры.
        if (p.Log is { PerfIndexCpu: { } cpu, PerfIndexGpu: { } gpu })
            f.Add(new Finding("env.perfindex", Severity.Info, "Окружение",
                $"Индекс производительности игры: CPU {cpu:N0}, GPU {gpu:N0}",
                $"  Из Game.log от {p.Log.Modified:dd.MM.yyyy HH:mm}. Это собственная оценка движка, полезна как точка отсчёта до и после изменений.",
                "Сравнивать после смены настроек или драйвера."));

        // Топ сигнатур ошибок — контекст, но в отчёт уходит только 3 самых частых.
        if (p.Log is not null)
        {
            // Takes the three most frequent error signatures. OrderByDescending is stable, so ties
            // keep the dictionary's enumeration order. The title still reports the total count
            // across all signatures and the number of distinct ones.
            var top = p.Log.ErrorSignatures.OrderByDescending(kv => kv.Value).Take(3).ToList();
            // A log with no error signatures gives no card.
            if (top.Count > 0)
                f.Add(new Finding("env.logerrors", Severity.Info, "Окружение",
                    $"В логе {p.Log.ErrorSignatures.Values.Sum()} ошибок, различных сигнатур {p.Log.ErrorSignatures.Count}",
                    string.Join("\n", top.Select(kv => $"  ×{kv.Value}  {kv.Key}")) +
                    "\n  Большая часть ошибок в Game.log — штатный шум движка и к падениям отношения не имеет.",
                    "Смотреть только на сигнатуры из базы известных проблем."));
        }

        // Any detected game or launcher process raises a Warning.
        if (p.RunningProcesses.Count > 0)
            f.Add(new Finding("env.running", Severity.Warning, "Окружение",
                "Игра или лаунчер сейчас запущены",
                "  Обнаружено: " + string.Join(", ", p.RunningProcesses) +
                "\n  Пока они работают, часть файлов занята, а настройки перезаписываются при выходе из игры.",
                "Закрой их перед тем, как что-то чистить или менять.",
                Remedy: Fix.Manual("Выйди из игры через её меню, а не закрывай окно принудительно — иначе настройки не сохранятся.",
                    "Закрой лаунчер RSI полностью: значок в трее → правая кнопка → выход.",
                    "Если что-то осталось висеть — Ctrl+Shift+Esc и заверши процессы StarCitizen.exe и RSI Launcher.exe.",
                    "После этого нажми «Проверить снова».")));

        // Each channel with more than one client appears as "channel=count" in one shared card.
        var multi = p.Games.Where(g => g.Clients.Count > 1).ToList();
        if (multi.Count > 0)
            f.Add(new Finding("env.clients", Severity.Info, "Окружение",
                "Профилей клиента больше одного: " + string.Join(", ", multi.Select(g => $"{g.Channel}={g.Clients.Count}")),
                "  Настройки и бинды хранятся отдельно для каждого user\\client\\N.",
                "Учитывать: правка одного профиля не влияет на другой."));

        // One card per channel with foreign files. The detail shows the first ten names, with an
        // ellipsis when there are more.
        foreach (var g in p.Games.Where(g => g.ForeignFiles.Count > 0))
            f.Add(new Finding("env.foreign", Severity.Info, "Окружение",
                $"[{g.Channel}] Посторонние файлы в корне канала: {g.ForeignFiles.Count}",
                "  " + string.Join(", ", g.ForeignFiles.Take(10)) + (g.ForeignFiles.Count > 10 ? " …" : "") +
                "\n  Это чужие утилиты и скрипты, а не файлы игры.",
                "Внесены в список неприкосновенных — чистка их не тронет."));
    }

    // Проверочный запуск без программ, встраивающихся в Vulkan. Показывается только рядом со сбросом
    // GPU/драйвера; какая именно программа виновата, Doctor не решает.
    static void OverlayIsolation(SystemProfile p, List<Finding> f)
    {
        // Returns unless there is a log and some sign of GPU loss: the device-lost signature in
        // that log, or a Windows event of Kind "gpu". This is the same evidence pair CrashEvidence
        // uses for its reset card.
        if (p.Log is null || (!p.Log.MatchedSignatures.ContainsKey("sig.device-lost")
            && !p.WindowsEvents.Any(e => e.Kind == "gpu"))) return;
        // A fixed table of three layer names, each with the product to close and its step text.
        // Only entries whose layer appears in the log's layer list, compared case-insensitively,
        // pass the filter, and they keep table order.
        var candidates = new (string Layer, string Product, string Step)[]
        {
            ("VK_LAYER_OBS_HOOK", "OBS Studio", "OBS Studio: у часов найди значок OBS → правая кнопка → «Выход»."),
            ("VK_LAYER_VALVE_steam_overlay", "Steam", "Steam: у часов найди значок Steam → правая кнопка → «Выход». Закрыть только окно Steam недостаточно."),
            ("VK_LAYER_EOS_Overlay", "Epic Games Launcher", "Epic Games Launcher: у часов найди значок Epic → правая кнопка → «Выход».")
        }.Where(x => p.Log.VulkanLayers.Any(layer => layer.Equals(x.Layer, StringComparison.OrdinalIgnoreCase))).ToList();
        // With no listed overlay registered in the log, there is nothing to isolate and no card.
        if (candidates.Count == 0) return;
        // Step list: close the game and launcher, one close step per detected product, then the
        // test run and the two outcome branches. Example: two detected products give 1 + 2 + 3 = 6
        // steps.
        var steps = new List<string> { "Полностью закрой Star Citizen и RSI Launcher." };
        steps.AddRange(candidates.Select(x => x.Step));
        steps.Add("Запусти RSI Launcher и сделай один тестовый запуск игры без этих программ.");
        steps.Add("Вылет исчез — включай программы по одной. Та, после которой ошибка вернётся, и есть кандидат для настройки или удаления.");
        steps.Add("Вылет остался — верни программы как было: их наличие не доказано причиной.");
        // Advice level with manual steps only. The detected product names are joined into the
        // detail text.
        f.Add(new Finding("env.overlay-test", Severity.Advice, "Окружение",
            "Проверочный запуск без программ, которые могут встраиваться в Vulkan",
            $"  В последнем Game.log зарегистрированы: {string.Join(", ", candidates.Select(x => x.Product))}.\n" +
            "  Они могут быть выключены и не являются доказанной причиной. Карточка показана только потому, что рядом есть сброс GPU/драйвера.",
            "На один запуск полностью закрыть эти программы и сравнить результат.",
            Remedy: Fix.Manual(steps.ToArray())));
    }
}
