namespace ScDoctor;

/// <summary>Итог одного действия решения: удалось ли, что сказать человеку, сколько освобождено.</summary>
internal sealed record FixResult(bool Ok, string Message, long FreedBytes, string? Note);
