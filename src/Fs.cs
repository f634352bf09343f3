using System;
using System.Collections.Generic;
using System.IO;

namespace ScDoctor;

/// <summary>Работа с файлами, безопасная для больших каталогов.</summary>
internal static class Fs
{
    /// <summary>Точки повторной обработки — ссылки и junction на другие диски — не обходим.</summary>
    public static bool IsLink(string path)
    {
        try
        {
            // ReparsePoint covers both symbolic links and junctions. Unreadable attributes yield
            // false, so such a path is treated as an ordinary one.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Куда указывает ссылка, если её можно прочитать. Без цели она пустая и недопустима.</summary>
    public static string? LinkTarget(string path)
    {
        // Returns null both on errors and when the path is not a link.
        try { return new DirectoryInfo(path).LinkTarget; }
        catch { return null; }
    }

    public static List<string> FilesNoLinks(string path)
    {
        var files = new List<string>();
        // A root that is itself a link yields an empty list. Only subdirectories are checked for
        // links further down; files are listed as they are.
        if (!Directory.Exists(path) || IsLink(path)) return files;
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            try
            {
                files.AddRange(Directory.EnumerateFiles(d));
                foreach (var sub in Directory.EnumerateDirectories(d))
                    if (!IsLink(sub)) stack.Push(sub);
            }
            catch
            {
                // нет доступа к папке — пропускаем
            }
        }
        return files;
    }

    public static (long size, int count) DirSize(string path)
    {
        long size = 0;
        int count = 0;
        if (!Directory.Exists(path) || IsLink(path)) return (0, 0);
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            try
            {
                foreach (var f in Directory.EnumerateFiles(d))
                {
                    // A file that disappears between listing and FileInfo is skipped and not
                    // counted.
                    try { size += new FileInfo(f).Length; count++; } catch { }
                }
                foreach (var sub in Directory.EnumerateDirectories(d))
                    if (!IsLink(sub)) stack.Push(sub);
            }
            catch { }
        }
        return (size, count);
    }

    public static DateTime? LastWrite(string path)
    {
        try
        {
            if (Directory.Exists(path)) return Directory.GetLastWriteTime(path);
            if (File.Exists(path)) return File.GetLastWriteTime(path);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Путь для показа пользователю: %LOCALAPPDATA% вместо длинной строки профиля.
    /// Файл при этом трогается прежний.
    /// </summary>
    public static string Short(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        // Order matters: both AppData folders lie inside the user profile. Checking %USERPROFILE%
        // first would give "%USERPROFILE%\AppData\Local\…".
        foreach (var (token, root) in new[]
        {
            ("%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            ("%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            ("%PROGRAMDATA%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
            ("%USERPROFILE%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
        })
        {
            if (!string.IsNullOrEmpty(root) && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return token + path[root.Length..];
        }
        return path;
    }

    public static string Human(long bytes)
    {
        // Binary units. 5242880 bytes gives "5 МБ". Megabytes and kilobytes are rounded to whole
        // numbers, gigabytes keep one decimal.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):N1} ГБ";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):N0} МБ";
        if (bytes >= 1024) return $"{bytes / 1024.0:N0} КБ";
        return bytes + " Б";
    }
}
