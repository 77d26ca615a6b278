using System;
using System.Collections.Generic;

namespace ArtworkFixPro.Services
{
    /// <summary>Every distinct ink in a document.</summary>
    public sealed class ColourUse
    {
        /// <summary>
        /// Two uses of the same ink share a Key; it is built from kind and values, plus the spot
        /// name.
        /// </summary>
        public string Key { get; init; } = "";      // identity: kind + values (+ spot name)
        public string Kind { get; init; } = "";     // rgb | cmyk | gray | spot
        public double[] Values { get; init; } = Array.Empty<double>();
        public string? SpotName { get; init; }
        public bool IsStroke { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Values are taken to be 0..1 and scaled to percentages or to 0..255; Values must hold at
        /// least as many entries as Kind reads.
        /// </summary>
        public string Describe() => Kind switch
        {
            "gray" => $"Grey {Values[0] * 100:0}%",
            "rgb"  => $"RGB {Math.Round(Values[0] * 255)}, {Math.Round(Values[1] * 255)}, {Math.Round(Values[2] * 255)}",
            "cmyk" => $"CMYK {Values[0] * 100:0} / {Values[1] * 100:0} / {Values[2] * 100:0} / {Values[3] * 100:0}",
            "spot" => $"Spot {SpotName} {Values[0] * 100:0}%",
            _ => Kind,
        };
    }

    /// <summary>A colour rule: every one of these inks becomes this. To is C,M,Y,K in 0..1.</summary>
    public sealed class ColourSwap
    {
        public string Key { get; init; } = "";
        /// <summary>
        /// The target is always CMYK, whatever Kind the matched inks are.
        /// </summary>
        public (double C, double M, double Y, double K) To { get; init; }
    }

    /// <summary>One exact-string replacement.</summary>
    public sealed class TextEdit
    {
        public string Find { get; init; } = "";
        public string Replace { get; init; } = "";
        public bool MatchCase { get; init; }
        /// <summary>
        /// When set, the font size is reduced so the replacement takes up the same width as the
        /// text it replaces.
        /// </summary>
        public bool FitWidth { get; init; }   // keep the text's width: shrink the font so the new
                                              // string still occupies what the old one did

        public override string ToString() =>
            $"“{Find}”  →  “{Replace}”{(MatchCase ? "   (match case)" : "")}{(FitWidth ? "   (keep width)" : "")}";
    }

    /// <summary>One show-text operation and its font.</summary>
    public sealed class TextRun
    {
        public string Font { get; init; } = "";          // PDF resource name, e.g. /F1
        public string Text { get; init; } = "";
        /// <summary>
        /// Runs marked false are left unchanged by text edits.
        /// </summary>
        public bool Editable { get; init; }
    }

    public sealed class PdfEditReport
    {
        public int ColoursChanged { get; set; }
        public int TextsReplaced { get; set; }
        public List<string> Notes { get; } = new();
        /// <summary>
        /// Requested edits that were not applied are listed here, separate from the informational
        /// notes.
        /// </summary>
        public List<string> Refused { get; } = new();
        public string? Path { get; set; }
    }
}
