using System;
using System.IO;
using System.Text.Json;

namespace ScDoctor;

/// <summary>Настройки программы: %APPDATA%\ScDoctor\settings.json. Нет файла — значения по умолчанию.</summary>
internal sealed class Settings
{
    /// <summary>Папка игры, заданная вручную; null — искать самим.</summary>
    public string? GamePath { get; set; }
    /// <summary>Откуда брать базу правил; null — RulesUpdate.DefaultUrl.</summary>
    public string? RulesUrl { get; set; }

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScDoctor", "settings.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Settings();
        }
        catch (Exception e)
        {
            Log.Error("настройки", "settings.json не разобран — беру значения по умолчанию", e);
        }
        return new Settings();
    }
}
