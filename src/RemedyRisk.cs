namespace ScDoctor;

// Порядок — по возрастанию риска.
internal enum RemedyRisk
{
    /// <summary>
    /// Values follow declaration order, so insert new members by risk.
    /// </summary>
    Safe,
    NeedsGameClosed,
    NeedsAdmin,
    ChangesSettings,
}
