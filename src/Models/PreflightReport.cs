namespace ArtworkFixPro.Models;

public enum IssueSeverity { Info, Intentional, Warning, Problem }

public enum ReadinessLevel { Ready, NeedsReview, NotReady }

public sealed class PreflightIssue
{
    public IssueSeverity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string FixHint { get; init; } = "";

    public string SeverityLabel => Severity switch
    {
        IssueSeverity.Problem => "PROBLEM",
        IssueSeverity.Warning => "WARNING",
        IssueSeverity.Intentional => "OK",
        _ => "INFO",
    };
}

/// <summary>What the print check found, with a score out of 100 and a readiness level.</summary>
public sealed class PreflightReport
{
    public List<PreflightIssue> Issues { get; } = new();
    public bool BleedPresent { get; set; }
    public bool BleedNeeded { get; set; }
    public double EffectiveDpi { get; set; }
    public int Score { get; private set; } = 100;
    public ReadinessLevel Level { get; private set; }

    public string LevelLabel => Level switch
    {
        ReadinessLevel.Ready => "Ready to print",
        ReadinessLevel.NeedsReview => "Needs review",
        _ => "Not ready",
    };

    public void Add(IssueSeverity severity, string title, string detail, string fixHint)
        => Issues.Add(new PreflightIssue { Severity = severity, Title = title, Detail = detail, FixHint = fixHint });

    /// <summary>Each problem costs 30 points and each warning 10; any problem fails, any warning asks for review.</summary>
    public void Complete()
    {
        int problems = Issues.Count(i => i.Severity == IssueSeverity.Problem);
        int warnings = Issues.Count(i => i.Severity == IssueSeverity.Warning);
        Score = Math.Max(0, 100 - 30 * problems - 10 * warnings);
        Level = problems > 0 ? ReadinessLevel.NotReady : warnings > 0 ? ReadinessLevel.NeedsReview : ReadinessLevel.Ready;
    }
}
