namespace ScDoctor;

/// <summary>
/// "Мусор" — разрастающиеся логи/дампы игры: бэкапы логов, дампы вылетов,
/// статистика уровней, бэкапы user.cfg, скриншоты.
/// </summary>
internal sealed record JunkInfo(
    long LogBackupsBytes,
    int LogBackupsFiles,
    long CrashesBytes,
    int CrashesFiles,
    int LevelStatsFiles,
    int UserCfgBackups,
    long ScreenshotsBytes);
