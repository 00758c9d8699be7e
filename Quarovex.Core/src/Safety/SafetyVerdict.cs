namespace Quarovex.Core.Safety;

/// <summary>One rule that fired for a disk.</summary>
/// <param name="RuleId">The rule's short id, such as "S1".</param>
/// <param name="Level">How severe the finding is.</param>
/// <param name="Message">What the rule found, in words for the user.</param>
public sealed record SafetyFinding(string RuleId, SafetyLevel Level, string Message);

/// <summary>The result of evaluating a disk: the most severe level and every finding.</summary>
public sealed record SafetyVerdict(SafetyLevel Level, IReadOnlyList<SafetyFinding> Findings)
{
    /// <summary>Whether Quarovex may write to the disk at all: true unless it is blocked.</summary>
    public bool CanBeTarget => Level != SafetyLevel.Blocked;
}
