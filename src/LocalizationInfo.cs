using System;

namespace ScDoctor;

/// <summary>
/// Локализация / перевод игры: текущий язык, наличие/размер/дата <c>global.ini</c>,
/// счётчик и размер бэкапов, маркеры сторонних инструментов перевода.
/// </summary>
internal sealed record LocalizationInfo(
    string Language,
    bool GlobalIniPresent,
    long GlobalIniBytes,
    DateTime? GlobalIniModified,
    int BackupCount,
    long BackupBytes,
    bool ThirdPartyMarker,
    bool ScPortalRuMarker);
