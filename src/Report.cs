using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ScDoctor;

/// <summary>Отчёт report.md: его печатает запуск и кладёт в архив поддержка.</summary>
internal static class Report
{
    public static string Markdown(SystemProfile p, List<Finding> findings)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# SC Doctor — отчёт о проверке").AppendLine();
        sb.AppendLine($"Проверка: {p.ScannedAt}").AppendLine();

        sb.AppendLine("## Система").AppendLine();
        sb.AppendLine($"- ОС: {p.Os.Caption} ({p.Os.Version})");
        sb.AppendLine($"- Процессор: {p.Cpu.Name}, потоков {p.Cpu.LogicalCount}");
        sb.AppendLine($"- Память: {p.Memory.TotalMb} МБ");
        foreach (var g in p.Gpus)
            sb.AppendLine($"- Видеоадаптер: {g.Name}, драйвер {g.DriverVersion}");
        foreach (var g in p.Games)
            sb.AppendLine($"- Игра {g.Channel} {g.Version}: {g.Path}");
        sb.AppendLine();

        sb.AppendLine($"## Находки: {findings.Count}").AppendLine();
        for (int i = 0; i < findings.Count; i++)
        {
            var f = findings[i];
            sb.AppendLine($"### {i + 1}. [{SeverityName(f.Severity)}] {f.Title}").AppendLine();
            sb.AppendLine($"Раздел: {f.Category}").AppendLine();
            sb.AppendLine("```").AppendLine(f.Evidence).AppendLine("```").AppendLine();
            sb.AppendLine($"**Что делать:** {f.Action}").AppendLine();
            if (f.Remedy is not { } r) continue;
            for (int s = 0; s < r.Manual.Count; s++)
                sb.AppendLine($"{s + 1}. {r.Manual[s]}");
            if (r.Manual.Count > 0) sb.AppendLine();
            if (r.HasAuto)
                sb.AppendLine($"**Автоматически:** {r.AutoTitle}" + (r.Undo is null ? "" : $" — {r.Undo}")).AppendLine();
        }
        return sb.ToString();
    }

    static string SeverityName(Severity s) => s switch
    {
        Severity.Critical => "важно",
        Severity.Warning => "предупреждение",
        Severity.Advice => "совет",
        _ => "сведения",
    };
}
