/*
 * Records pairing a diagnostic finding with an optional remedy made of automatic actions and
 * manual steps.
 */
namespace ScDoctor;

internal sealed record Remedy(
    string? AutoTitle,              // null — автоматической части нет
    List<AutoAction> Auto,
    List<string> Manual,
    RemedyRisk Risk = RemedyRisk.Safe,
    string? Undo = null)
{
    /// <summary>
    /// Needs both a title and at least one action, so a title with an empty list reports false.
    /// </summary>
    public bool HasAuto => Auto.Count > 0 && AutoTitle != null;
}

internal sealed record Finding(
    string Id, Severity Severity, string Category, string Title,
    string Evidence, string Action, long ReclaimBytes = 0, Remedy? Remedy = null);
