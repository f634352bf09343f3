using System;
using System.Collections.Generic;
using System.IO;

namespace ScDoctor;

/// <summary>
/// Резервная копия перед удалением или перезаписью: одна папка
/// %APPDATA%\ScDoctor\backups\&lt;дата-время&gt; на одно применённое решение.
/// </summary>
internal sealed class BackupSession
{
    public string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor", "backups",
        DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));

    /// <summary>Сколько файлов действительно скопировано: Fixer по нему узнаёт, удалась ли копия.</summary>
    public int Count { get; private set; }

    public void Add(string file)
    {
        try
        {
            // Путь файла повторяется внутри папки копии — два файла с одним именем не столкнутся.
            var full = Path.GetFullPath(file);
            var target = Path.Combine(Dir, full.Replace(":", "").TrimStart('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(full, target, true);
            Count++;
        }
        catch (Exception e)
        {
            Log.Error("копия", "не удалось сохранить копию " + file, e);
        }
    }

    public void AddRange(IEnumerable<string> files)
    {
        foreach (var f in files) Add(f);
    }
}
