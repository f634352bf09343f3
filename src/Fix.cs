using System.Collections.Generic;
using System.Linq;

namespace ScDoctor;

/// <summary>
/// Решения для правил. Действия собираются ровно с теми видами и параметрами,
/// которые читает Fixer.Execute.
/// </summary>
internal static class Fix
{
    /// <summary>
    /// The arrays are copied into new lists, so later changes to the caller's arrays do not reach
    /// the remedy.
    /// </summary>
    public static Remedy Auto(string title, AutoAction[] auto, string[] manual, RemedyRisk risk, string? undo)
        => new(title, auto.ToList(), manual.ToList(), risk, undo);

    /// <summary>Только шаги вручную, автоматической части нет.</summary>
    public static Remedy Manual(params string[] steps) => new(null, new List<AutoAction>(), steps.ToList());

    public static AutoAction DeleteDir(string path, string preview) => Action("delete-dir", preview, ("path", path));

    public static AutoAction DeleteMask(string dir, string mask, string preview)
        => Action("delete-mask", preview, ("dir", dir), ("mask", mask));

    public static AutoAction KeepNewest(string dir, string mask, int keep, string preview)
        => Action("keep-newest", preview, ("dir", dir), ("mask", mask), ("keep", keep.ToString()));

    public static AutoAction OpenUri(string uri, string preview) => Action("open-uri", preview, ("uri", uri));

    public static AutoAction OpenFolder(string path) => Action("open-folder", "открыть папку " + Fs.Short(path), ("path", path));

    public static AutoAction FlushDns() => Action("flush-dns", "сбросить DNS-кеш Windows");

    public static AutoAction SetRenderer(string gamePath, string renderer, string preview)
        => Action("set-renderer", preview, ("game-path", gamePath), ("renderer", renderer));

    public static AutoAction RemoveRenderer(string gamePath, string preview)
        => Action("remove-renderer", preview, ("game-path", gamePath));

    /// <summary>
    /// Keys must match the names Fixer.Arg asks for with this kind. ToDictionary throws if the same
    /// key is passed twice.
    /// </summary>
    static AutoAction Action(string kind, string preview, params (string Key, string Value)[] args)
        => new(kind, args.ToDictionary(a => a.Key, a => a.Value), preview);
}
