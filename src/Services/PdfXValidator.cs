using System;
using System.Collections.Generic;

namespace ArtworkFixPro.Services;

/// <summary>One finding, with a code and a message.</summary>
public sealed class PdfXIssue
{
    /// <summary>
    /// Init-only properties keep a finding fixed once it has been created.
    /// </summary>
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public override string ToString() => Message;
}

/// <summary>Carries the findings along with its message.</summary>
public sealed class PdfXException : Exception
{
    public IReadOnlyList<PdfXIssue> Issues { get; }
    /// <summary>
    /// The list is kept as given, so callers can report each finding.
    /// </summary>
    public PdfXException(string message, IReadOnlyList<PdfXIssue> issues) : base(message) => Issues = issues;
}
