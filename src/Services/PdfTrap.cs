using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace ArtworkFixPro.Services;

/// <summary>
/// Process-colour traps made by rewriting the PDF content streams.
///
/// Only vector fills whose single colour is known as gray, RGB or CMYK data are trapped.
/// Spot colours, pattern fills and images are not touched. Form XObjects are analysed in
/// their own space and rewritten in place.
///
/// A lighter fill that touches a darker one and carries an ink the darker one lacks gets
/// an overprinting stroke in its own colour, which spreads it into its neighbour.
/// </summary>
public static class PdfTrap
{
    /// <summary>
    /// One filled path found in a content stream. Start..OpStart is the path construction and End
    /// closes the paint operator, so a trap can copy the path and replace the span in place.
    /// </summary>
    private sealed class Fill
    {
        public int Start, OpStart, End;      // path start / paint operator span
        public double X0, Y0, X1, Y1;        // box bounds, after the current transformation matrix
        /// <summary>
        /// Process colour clamped to 0..1 and ordered C, M, Y, K. It is empty when the fill colour
        /// could not be resolved, and Decide skips such fills.
        /// </summary>
        public double[] Cmyk = Array.Empty<double>();
        public string Op = "";
        public bool Candidate, Trap;
        public double Light => Luma(Cmyk);
    }

    /// <summary>
    /// Inks are folded into per-channel RGB coverage and then weighted .30/.59/.11. For example,
    /// C=1 with everything else 0 gives 0*.30 + 1*.59 + 1*.11 = .70, and pure K=1 gives 0.
    /// </summary>
    private static double Luma(double[] c) =>
        (1 - Math.Min(1, c[0] + c[3])) * .30 + (1 - Math.Min(1, c[1] + c[3])) * .59 + (1 - Math.Min(1, c[2] + c[3])) * .11;

    /// <param name="overlapPt">The overlap each trap spreads a lighter shape by.</param>
    public static TrapReport Apply(string srcPdf, int pageIndex, double overlapPt, string outPdf)
    {
        var rep = new TrapReport();
        // Import mode is needed so the page can be copied into a fresh document whose streams can
        // then be rewritten.
        using var srcDoc = PdfReader.Open(srcPdf, PdfDocumentOpenMode.Import);
        using var doc = new PdfDocument();
        // Streams are kept uncompressed so the rewritten operators are saved as plain text and no
        // filter has to be reapplied.
        doc.Options.NoCompression = true;
        doc.Options.CompressContentStreams = false;
        // An out-of-range page index is clamped to the first or last page instead of throwing.
        var page = doc.AddPage(srcDoc.Pages[Math.Min(Math.Max(0, pageIndex), srcDoc.Pages.Count - 1)]);

        var items = new List<(PdfDictionary? raw, string src, PdfDictionary? res)>();

        // Form XObjects are analysed in their own space. If they're not rewritten, the
        // outer pass leaves them out, because their coordinates wouldn't line up with the
        // page they're painted on - which is how a trap that should be there quietly isn't.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        void Forms(PdfDictionary res, int depth)
        {
            // The depth cap and the reference-identity set stop the walk on cyclic or shared
            // resource dictionaries, so each form is processed only once.
            if (depth > 12 || !seen.Add(res)) return;
            if (R(res.Elements["/XObject"]) is not PdfDictionary xo) return;
            foreach (var k in xo.Elements.Keys)
                if (R(xo.Elements[k]) is PdfDictionary f && f.Elements.GetName("/Subtype") == "/Form" && f.Stream != null && seen.Add(f))
                {
                    // A form without its own /Resources falls back to its parent's resources,
                    // which matches how its names resolve there.
                    var sub = R(f.Elements["/Resources"]) as PdfDictionary ?? res;
                    string src;
                    // A stream whose filter cannot be decoded is skipped, and that form is left
                    // untrapped.
                    try { src = Encoding.Latin1.GetString(f.Stream.UnfilteredValue); } catch { continue; }
                    items.Add((f, src, sub));
                    Forms(sub, depth + 1);
                }
        }

        var pageContent = new StringBuilder();
        // Several content streams are joined with newlines into one source, so a token split
        // across two streams still parses. They are later replaced by a single stream.
        foreach (PdfItem i in page.Contents.Elements)
            if (R(i) is PdfDictionary d && d.Stream != null)
                pageContent.Append(Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).Append('\n');
        var res = page.Elements.GetDictionary("/Resources");
        items.Add((null, pageContent.ToString(), res));
        if (res != null) Forms(res, 0);

        // The stroke is centred on the path, so only half its width spills outward. Doubling the
        // width makes the spill equal to the overlap. For example, 0.25 pt becomes a 0.5 pt line.
        // The floor of 0.05 keeps the trap from having zero width.
        double trapWidth = Math.Max(0.05, overlapPt) * 2;   // spread each end outward: one full overlap width

        foreach (var (raw, src, itemRes) in items)
        {
            var fills = Parse(src, itemRes);
            rep.Shapes += fills.Count;
            if (fills.Count == 0) continue;
            // Decide compares every pair, so cost grows with the square of the count. Streams with
            // more fills than this are skipped.
            if (fills.Count > 4000) { rep.Notes.Add("A page with more than 4000 shapes was left untrapped."); continue; }

            Decide(fills, overlapPt);
            // Splicing works from left to right in the original source, so the trapped spans must
            // be sorted by position and must not overlap.
            var trapped = fills.Where(f => f.Trap).OrderBy(f => f.Start).ToList();
            if (trapped.Count == 0) continue;

            var sb = new StringBuilder(src.Length + trapped.Count * 60);
            int at = 0;
            foreach (var f in trapped)
            {
                sb.Append(src, at, f.Start - at);
                string nums = string.Join(" ", f.Cmyk.Select(F));
                // The fill is repainted with a fill-and-stroke operator that keeps its original
                // winding rule. The nonzero "f" and "F" both map to "B".
                string paint = f.Op == "f*" ? "B*" : "B";
                // The stroke uses its own fill colour as CMYK with round joins and caps. q/Q keep
                // the stroke colour, width and overprint state local to this shape.
                sb.Append("q ").Append(nums).Append(" K 1 j 1 J ").Append(F(trapWidth)).Append(" w /AfxTrap gs ")
                  .Append(src[f.Start..f.OpStart]).Append(paint).Append(" Q");
                at = f.End;
                rep.Trapped++;
            }
            sb.Append(src, at, src.Length - at);
            var rewritten = sb.ToString();

            // The /AfxTrap graphics state must exist in the same resources that the rewritten
            // stream looks up, otherwise "gs" refers to a missing name.
            EnsureTrapState(doc, itemRes ?? res, page);
            if (raw == null)
            {
                // The page's content is replaced by one new stream that holds the merged and
                // rewritten source.
                var o = new PdfDictionary(doc); doc.Internals.AddObject(o);
                o.CreateStream(Encoding.Latin1.GetBytes(rewritten));
                page.Elements["/Contents"] = o.Reference;
            }
            else
            {
                // The filter entries are removed because the new bytes are stored unfiltered. If
                // they stayed, readers would try to decode plain text.
                raw.Elements.Remove("/Filter"); raw.Elements.Remove("/DecodeParms");
                raw.Stream!.Value = Encoding.Latin1.GetBytes(rewritten);
            }
        }

        if (rep.Trapped > 0)
            rep.Notes.Add($"{rep.Trapped} of {rep.Shapes} filled shapes were trapped by {overlapPt:0.##} pt where a lighter shape touches a darker one.");

        doc.Save(outPdf);
        rep.Path = outPdf;
        return rep;
    }

    private static PdfItem? R(PdfItem? i) => i is PdfReference x ? x.Value : i;
    /// <summary>
    /// Four-decimal invariant-culture numbers are required for PDF syntax. "-0" is normalised to
    /// "0".
    /// </summary>
    private static string F(double v) { var s = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture); return s == "-0" ? "0" : s; }

    private static void EnsureTrapState(PdfDocument doc, PdfDictionary? res, PdfPage page)
    {
        res ??= page.Elements.GetDictionary("/Resources");
        if (res is null) { res = new PdfDictionary(doc); page.Elements["/Resources"] = res; }
        if (R(res.Elements["/ExtGState"]) is not PdfDictionary eg)
        { eg = new PdfDictionary(doc); res.Elements["/ExtGState"] = eg; }
        if (eg.Elements["/AfxTrap"] != null) return;
        var g = new PdfDictionary(doc);
        g.Elements["/Type"] = new PdfName("/ExtGState");
        // Overprint is turned on for strokes only. The trap stroke overprints, while fills keep
        // knocking out.
        g.Elements["/OP"] = new PdfBoolean(true);
        g.Elements["/op"] = new PdfBoolean(false);
        g.Elements["/OPM"] = new PdfInteger(1);   // zero components of the trap colour leave the inks below alone
        eg.Elements["/AfxTrap"] = g;
    }

    // ============ colour-adjacency analysis ============

    /// <summary>
    /// A lighter filled shape has a darker filled shape touching or crossing its edge
    /// (touch tolerance roughly twice the overlap), and those two must differ by a
    /// real amount in at least one process channel - identical or near-identical colours
    /// need no trap and a trap would only be visible. Lightness is BT.601 luma on process CMYK.
    /// </summary>
    private static void Decide(List<Fill> fills, double overlap)
    {
        // Bounding boxes that are this close count as touching. The tolerance is at least 0.5 pt,
        // so tiny overlaps still find neighbours.
        double tol = Math.Max(.5, overlap * 2);
        for (int a = 0; a < fills.Count; a++)
        {
            var lo = fills[a];
            // Only plain fills are trapped. Stroked fills and near-empty colours, whose channel
            // sum is below .02, are skipped.
            if (!lo.Candidate || lo.Cmyk.Length != 4 || lo.Cmyk.Sum() < .02) continue;
            if (lo.X1 - lo.X0 < 1 && lo.Y1 - lo.Y0 < 1) continue;   // specks: a trap around them looks blobby

            for (int b = 0; b < fills.Count; b++)
            {
                if (a == b) continue;
                var hi = fills[b];
                if (hi.Cmyk.Length != 4 || hi.Cmyk.Sum() < .02) continue;
                bool near = lo.X0 <= hi.X1 + tol && hi.X0 <= lo.X1 + tol && lo.Y0 <= hi.Y1 + tol && hi.Y0 <= lo.Y1 + tol;
                // The candidate must be lighter by more than .06 luma. This also means two shapes
                // never trap into each other.
                if (!near || lo.Light <= hi.Light + .06) continue;

                // Real colour difference: some channel of the lighter shape is clearly
                // above the darker one, so the lighter shape carries an ink the darker lacks.
                bool diff = false;
                // For example, lo C=.5 against hi C=.3 counts, because .3 < .4. Against hi C=.45
                // it does not.
                for (int c = 0; c < 4; c++) if (lo.Cmyk[c] > 0.10 && hi.Cmyk[c] < lo.Cmyk[c] - 0.10) diff = true;
                if (!diff) continue;

                lo.Trap = true;
                break;
            }
        }
    }

    private static List<Fill> Parse(string s, PdfDictionary? res)
    {
        var fills = new List<Fill>();
        List<Tok> toks = PdfTok.Tokenize(s);

        var st = new St();
        var stack = new Stack<St>();
        var operands = new List<Tok>();
        int pathStart = -1; bool clip = false; int pathOps = 0;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        void Bounds(double x, double y)
        {
            var m = st.Ctm;
            double X = m[0] * x + m[2] * y + m[4], Y = m[1] * x + m[3] * y + m[5];
            minX = Math.Min(minX, X); maxX = Math.Max(maxX, X); minY = Math.Min(minY, Y); maxY = Math.Max(maxY, Y);
        }
        void PathReset() { pathStart = -1; clip = false; pathOps = 0; minX = minY = double.MaxValue; maxX = maxY = double.MinValue; }
        double Num(int i) => PdfTok.TryNumber(s, operands[i], out var v) ? v : double.NaN;
        bool Nums(int n) { if (operands.Count != n) return false; for (int i = 0; i < n; i++) if (double.IsNaN(Num(i))) return false; return true; }

        foreach (var t in toks)
        {
            // Inline image data is never taken as operands.
            if (t.Kind == TokKind.InlineImage) { operands.Clear(); continue; }
            if (t.Kind != TokKind.Operator) { operands.Add(t); continue; }
            string op = s[t.Start..t.End];
            // A path begins at its first operand, so the copied span includes the coordinates.
            int begin = operands.Count > 0 ? operands[0].Start : t.Start;
            bool isPath = false;

            switch (op)
            {
                case "q": stack.Push(st.Copy()); break;
                case "Q": if (stack.Count > 0) st = stack.Pop(); break;
                case "cm": if (!Nums(6)) break; st.Ctm = PdfObjects.Mul(new[] { Num(0), Num(1), Num(2), Num(3), Num(4), Num(5) }, st.Ctm); break;
                // g, rg and k also select their device space, in which a later sc is read.
                case "g": st.Cs = "gray"; if (Nums(1)) SetFill("gray", Num(0)); else SetFill("other"); break;
                case "rg": st.Cs = "rgb"; if (Nums(3)) SetFill("rgb", Num(0), Num(1), Num(2)); else SetFill("other"); break;
                case "k": st.Cs = "cmyk"; if (Nums(4)) SetFill("cmyk", Num(0), Num(1), Num(2), Num(3)); else SetFill("other"); break;
                // Only names that resolve to gray, RGB or CMYK are trapped. Spot, pattern and
                // other spaces become "other" and are never trapped.
                case "cs": st.Cs = operands.Count == 1 && operands[0].Kind == TokKind.Name ? Cs(s[operands[0].Start..operands[0].End]) : "other";
                           // Selecting a colour space resets the colour to that space's initial
                           // value, which is black.
                           SetFill(st.Cs, st.Cs == "cmyk" ? new double[] { 0, 0, 0, 1 } : st.Cs == "rgb" ? new double[3] : st.Cs == "gray" ? new double[1] : Array.Empty<double>()); break;
                case "sc": case "scn":
                    if (operands.Count > 0 && operands.All(o => o.Kind == TokKind.Number) && (st.Cs == "cmyk" || st.Cs == "rgb" || st.Cs == "gray"))
                        SetFill(st.Cs, operands.Select((_, i) => Num(i)).ToArray());
                    else SetFill("other"); break;
                case "l": case "m": isPath = true; if (Nums(2)) Bounds(Num(0), Num(1)); break;
                case "c": isPath = true; if (Nums(6)) { Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); Bounds(Num(4), Num(5)); } break;
                case "v": case "y": isPath = true; if (Nums(4)) { Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); } break;
                case "h": isPath = true; break;
                case "re": isPath = true; if (Nums(4)) { double x = Num(0), y = Num(1), w = Num(2), h = Num(3); Bounds(x, y); Bounds(x + w, y); Bounds(x + w, y + h); Bounds(x, y + h); } break;
                case "W": case "W*": isPath = true; clip = true; break;
                case "f": case "F": case "f*": case "B": case "B*": case "b": case "b*":
                    // Paths used as clips, or whose bounds never received a point, are not
                    // recorded as fills.
                    if (pathOps > 0 && !clip && maxX >= minX)
                    {
                        var (col, ok) = CurrentCmyk();
                        if (ok) fills.Add(new Fill
                        {
                            Start = pathStart, OpStart = t.Start, End = t.End,
                            X0 = minX, Y0 = minY, X1 = maxX, Y1 = maxY,
                            Cmyk = col, Op = op is "F" ? "f" : op,
                            Candidate = op is "f" or "F" or "f*",
                        });
                    }
                    PathReset();
                    break;
                case "S": case "s": case "n":
                    PathReset();
                    break;
            }

            // Only construction operators start or extend the path span.
            if (isPath) { if (pathStart < 0) pathStart = begin; pathOps++; }
            operands.Clear();
        }
        return fills;

        // Each colour-setting operator also records the colour *space* it establishes,
        // because the value alone is ambiguous: 0.8 gray is light, 0.8 cyan is saturated.
        void SetFill(string kind, params double[] v) { st.Kind = kind; st.Vals = v; }

        (double[] cmyk, bool ok) CurrentCmyk()
        {
            var v = st.Vals;
            switch (st.Kind)
            {
                case "cmyk": return (v.Length == 4 ? v.Select(x => Math.Clamp(x, 0, 1)).ToArray() : Array.Empty<double>(), v.Length == 4);
                // Gray maps onto black ink only. For example, 0.8 gray becomes K=0.2.
                case "gray": return (v.Length == 1 ? [0, 0, 0, 1 - Math.Clamp(v[0], 0, 1)] : Array.Empty<double>(), v.Length == 1);
                case "rgb":  return (v.Length == 3 ? RgbToCmyk(v) : Array.Empty<double>(), v.Length == 3);
            }
            return (Array.Empty<double>(), false);
        }

        string Cs(string name)
        {
            switch (name)
            {
                case "/DeviceCMYK": case "/CMYK": return "cmyk";
                case "/DeviceGray": case "/G": return "gray";
                case "/DeviceRGB": case "/RGB": return "rgb";
            }
            // One level of named colour space, which is how a PDF/X file names it.
            if (res != null && R(res.Elements["/ColorSpace"]) is PdfDictionary cd &&
                R(cd.Elements[name]) is PdfArray a && a.Elements.Count > 1 &&
                R(a.Elements[0]) is PdfName kind && kind.Value == "/ICCBased" &&
                R(a.Elements[1]) is PdfDictionary icc)
                return icc.Elements.GetInteger("/N") switch { 4 => "cmyk", 3 => "rgb", 1 => "gray", _ => "other" };
            return "other";
        }
    }

    /// <summary>Naive RGB->CMYK by ink reduction. Good enough for trap decisions, which only need an ink estimate.</summary>
    private static double[] RgbToCmyk(double[] v)
    {
        double r = Math.Clamp(v[0], 0, 1), g = Math.Clamp(v[1], 0, 1), b = Math.Clamp(v[2], 0, 1);
        double k = 1 - Math.Max(r, Math.Max(g, b));
        // For example, r=.5, g=.5, b=1 gives k=0 and C=.5, M=.5, Y=0. Pure black is handled
        // separately to avoid dividing by zero.
        return k >= 1 ? [0, 0, 0, 1] : [(1 - r - k) / (1 - k), (1 - g - k) / (1 - k), (1 - b - k) / (1 - k), k];
    }

    private sealed class St
    {
        public double[] Ctm = { 1, 0, 0, 1, 0, 0 };
        public string Kind = "gray"; public double[] Vals = new double[1];
        // The fill colour space, part of the graphics state, so Q brings back the one saved by q.
        public string Cs = "gray";
        /// <summary>
        /// The CTM array is cloned so that changes after q do not leak back into the saved state.
        /// Vals is only ever replaced, never mutated.
        /// </summary>
        public St Copy() { var c = (St)MemberwiseClone(); c.Ctm = (double[])Ctm.Clone(); return c; }
    }
}
