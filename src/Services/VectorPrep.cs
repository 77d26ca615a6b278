/*
 * Rewrites one page of a PDF into a print-ready copy. Prepare imports the chosen page into a new
 * uncompressed document and hands it to a Worker, which first edits the page's content stream as
 * text, then walks its resources. Rewrite tokenises operators and tracks a graphics state with a
 * q/Q stack. With it, the code converts RGB and spot colour operators to CMYK, applies the ink
 * limit, wraps painted paths and text for rich black or overprint, and records the CIDs used by
 * Type0 fonts. Resources then recurses through fonts, shadings, patterns, soft-mask groups and
 * form XObjects, rewriting nested streams, converting gradients and images, and finally dropping
 * colour spaces no longer selected. Fonts are embedded last, once every CID is known, and every
 * count and unconverted item lands in the one report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ImageMagick;
using pdf = PdfSharp.Pdf;

namespace ArtworkFixPro.Services;

/// <summary>
/// Holds no state between calls: each Prepare builds a fresh Worker, so caches, seen-sets and kept
/// names never leak from one page to the next.
/// </summary>
public static class VectorPrep
{
    /// <summary>
    /// Classes of colour space the rewrite tells apart; Other is what anything unresolved becomes
    /// (unknown names, Indexed, meshes of resolution failures, an unusable Separation), and Other
    /// colours are never rewritten.
    /// </summary>
    enum CsKind { Gray, Rgb, Cmyk, Spot, Pattern, Other }

    /// <summary>
    /// Result of Resolve. Name is the resource key when the space was reached through /ColorSpace,
    /// a device name when given directly, and empty for bare arrays; Tint and AltKind are filled
    /// only for Spot, where AltKind is always Gray, Rgb or Cmyk.
    /// </summary>
    sealed class CsInfo
    {
        public CsKind Kind;
        public string Name = "";
        // spot tint transform
        public PdfFunc Tint;
        public CsKind AltKind;
    }

    sealed class GState
    {
        /// <summary>
        /// PDF starts every stream in DeviceGray with black, so both spaces begin as Gray and both
        /// CMYK values as 0,0,0,1.
        /// </summary>
        public CsInfo Fill = new() { Kind = CsKind.Gray };   // device-gray default
        public CsInfo Stroke = new() { Kind = CsKind.Gray };
        /// <summary>
        /// Null means the colour is not known as CMYK (pattern, unresolved space, non-numeric
        /// operands); IsPureBlack and IsNoInk both answer false for null, so no overprint edit is
        /// made on an unknown colour.
        /// </summary>
        public (double c, double m, double y, double k)? StrokeCmyk = (0, 0, 0, 1);
        public (double c, double m, double y, double k)? FillCmyk = (0, 0, 0, 1);
        /// <summary>
        /// CTM as a, b, c, d, e, f; read only by Bounds to measure path extents for the rich-black
        /// area test.
        /// </summary>
        public double[] Ctm = { 1, 0, 0, 1, 0, 0 };
        /// <summary>
        /// The operand names last passed to cs and CS, kept so an sc/scn that cannot be converted
        /// can re-select its original space in front of itself.
        /// </summary>
        public string FillCsName, StrokeCsName;
        public string FontName;
        /// <summary>
        /// Both start false, the PDF default; only a gs that names an ExtGState with /op or /OP
        /// changes them.
        /// </summary>
        public bool OpFill, OpStroke;            // /op and /OP state
        /// <summary>
        /// Only set when the gs actually carried an overprint flag, so white text can have
        /// overprint switched back on by naming that same resource.
        /// </summary>
        public string LastOpGs;                  // resource name to restore after overprint toggles

        /// <summary>
        /// Shallow copy with its own CTM array; the CsInfo objects stay shared, which holds because
        /// operators only ever assign new CsInfo instances and never edit the ones in place.
        /// </summary>
        public GState Copy()
        {
            var g = (GState)MemberwiseClone();
            g.Ctm = (double[])Ctm.Clone();
            return g;
        }
    }

    /// <summary>
    /// Returns the report with Path set to outPath once the copy is saved; the page index is
    /// clamped into range, so 7 on a three-page file picks index 2 and -1 picks index 0.
    /// </summary>
    public static VectorPrepReport Prepare(string srcPdf, int pageIndex, VectorPrepOptions o, string outPath)
    {
        var rep = new VectorPrepReport();
        using (var src = pdf.IO.PdfReader.Open(srcPdf, pdf.IO.PdfDocumentOpenMode.Import))
        using (var doc = new pdf.PdfDocument())
        {
            doc.Options.NoCompression = true;                 // content streams edited as text
            doc.Options.CompressContentStreams = false;
            // Math.Max runs first, then Math.Min against the last page index.
            var page = src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)];
            // The page is imported into doc, so every edit that follows lands on the copy; the
            // source was opened in Import mode and is never saved.
            var newPage = doc.AddPage(page);
            // All edits and report counts happen inside Run, before Save writes the output.
            new Worker(doc, o, rep).Run(newPage);
            doc.Save(outPath);
            rep.Path = outPath;
            return rep;
        }
    }

    /// <summary>
    /// One instance per page. _seen is keyed by reference identity and stops any shared dictionary
    /// (resources, fonts, shadings, patterns, forms, images, mask groups) from being processed
    /// twice when several resource dictionaries point at it.
    /// </summary>
    sealed class Worker
    {
        readonly pdf.PdfDocument _doc;
        readonly VectorPrepOptions _o;
        readonly VectorPrepReport _rep;
        readonly HashSet<object> _seen = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// RgbToCmyk results keyed by 8-bit RGB packed into one int; for example (1, 0.5, 0) rounds
        /// to 255, 128, 0 and keys as 0xFF8000, so colours that round alike share one entry.
        /// </summary>
        readonly Dictionary<int, (double c, double m, double y, double k)> _cache = new();
        /// <summary>
        /// Deduplicates Unconverted messages, so each distinct text is added to the report once
        /// however often it occurs.
        /// </summary>
        readonly HashSet<string> _unconvertedKeys = new();
        // Colour space names that the rewritten content still selects; their resources stay.
        readonly HashSet<string> _keptSpaces = new();
        /// <summary>
        /// For each Type0 font dictionary, the two-byte codes shown with it; Run passes the set to
        /// EmbedComposite, or null when the font never got a set.
        /// </summary>
        readonly Dictionary<pdf.PdfDictionary, HashSet<int>> _cids = new(ReferenceEqualityComparer.Instance);
        // each font's CIDs are gathered while we walk the page, then the
        // programme is subset; this list keeps the fonts we still have to visit
        readonly List<pdf.PdfDictionary> _pendingFonts = new();

        public Worker(pdf.PdfDocument doc, VectorPrepOptions o, VectorPrepReport rep)
        { _doc = doc; _o = o; _rep = rep; }

        /// <summary>
        /// Follows one indirect reference; any other item, including null, comes back as it is.
        /// </summary>
        static pdf.PdfItem R(pdf.PdfItem i) => i is pdf.Advanced.PdfReference r ? r.Value : i;

        /// <summary>
        /// Reads a boolean held directly or through a reference; null means absent or not a
        /// boolean, so callers can tell "not set" from false.
        /// </summary>
        static bool? GsFlag(pdf.PdfDictionary d, string key)
        {
            if (d.Elements[key] is pdf.PdfBoolean b) return b.Value;
            if (R(d.Elements[key]) is pdf.PdfBoolean b2) return b2.Value;
            return null;
        }

        // two shared ExtGState objects: overprint on, overprint off
        bool EnsureGs(pdf.PdfDictionary? res)
        {
            // Without a resource dictionary there is nowhere to put the gs entries, so a false
            // return makes callers skip every overprint edit for that stream.
            if (res == null) return false;
            if (R(res.Elements["/ExtGState"]) is not pdf.PdfDictionary egs)
            { egs = new pdf.PdfDictionary(_doc); res.Elements["/ExtGState"] = egs; }
            // The four entries are always added together, so finding the first one means the set
            // is already present.
            if (egs.Elements["/AfxOPf"] != null) return true;

            // Each ExtGState sets just one flag, fill (/op) or stroke (/OP), so applying it leaves
            // the other flag as it was.
            pdf.PdfDictionary MakeGs(bool stroke, bool on)
            {
                var d = new pdf.PdfDictionary(_doc);
                d.Elements.SetName("/Type", "/ExtGState");
                d.Elements.SetBoolean(stroke ? "/OP" : "/op", on);
                if (on) d.Elements.SetInteger("/OPM", 1);   // treat 0.0 as no ink
                return d;
            }
            // The names end in f for fill and s for stroke; Rewrite writes exactly these names
            // into the gs operators it inserts.
            egs.Elements["/AfxOPf"] = MakeGs(false, true);
            egs.Elements["/AfxOPs"] = MakeGs(true, true);
            egs.Elements["/AfxNoOPf"] = MakeGs(false, false);
            egs.Elements["/AfxNoOPs"] = MakeGs(true, false);
            return true;
        }

        // ---- page ----

        public void Run(pdf.PdfPage page)
        {
            // Resources may be null; Rewrite then resolves only device colour spaces and makes no
            // overprint edits.
            var res = page.Elements.GetDictionary("/Resources");
            // the page's content streams are joined and rewritten as one
            var sb = new StringBuilder();
            // Each stream is decoded and joined with a newline so the last token of one stream
            // cannot fuse with the first token of the next.
            foreach (var it in ((pdf.PdfArray)page.Contents).Elements)
                if (R(it) is pdf.PdfDictionary s && s.Stream != null)
                    sb.Append(Encoding.Latin1.GetString(s.Stream.UnfilteredValue)).Append('\n');
            var src = sb.ToString();
            // Rewrite hands back the same string instance when it made no change, which the
            // reference check below relies on first.
            var rewritten = Rewrite(src, res);
            // Only when something changed is a single new stream created and /Contents pointed at
            // it alone; an untouched page keeps its original streams and filters.
            if (!ReferenceEquals(rewritten, src) && rewritten != src)
            {
                var ns = new pdf.PdfDictionary(_doc);
                _doc.Internals.AddObject(ns);
                ns.CreateStream(Encoding.Latin1.GetBytes(rewritten));
                page.Elements["/Contents"] = ns.Reference;
            }
            // Resources runs after the page content so that _keptSpaces already holds the names
            // the page still selects before the colour space removal pass.
            if (res != null) Resources(res, 0);
            // subset and embed the fonts last, once every CID the page used is known
            foreach (var f in _pendingFonts)
            {
                // Type0 fonts get the CIDs gathered during Rewrite, or null if none were recorded;
                // other fonts go through Embed whole. A null note means there is nothing to
                // report; failed sends the note to Unconverted instead of the counts.
                var note = f.Elements.GetName("/Subtype") == "/Type0"
                    ? PdfFontEmbedder.EmbedComposite(_doc, f,
                        _cids.TryGetValue(f, out var cids) ? cids : null, out var failed)
                    : PdfFontEmbedder.Embed(_doc, f, out failed);
                if (note is null) continue;
                if (failed) Unconverted(note);
                else { _rep.Fonts++; _rep.Notes.Add(note); }
            }
        }

        /// <summary>
        /// Maps a colour space item, name or array, to CsInfo. A name that is not a device or
        /// Pattern name is looked up in the /ColorSpace resource and resolved again; past depth 6
        /// the answer is Other, which ends chains such as a name that refers to itself.
        /// </summary>
        CsInfo Resolve(pdf.PdfItem cs, pdf.PdfDictionary? res, int depth = 0)
        {
            cs = R(cs);
            if (depth > 6 || cs == null) return new CsInfo { Kind = CsKind.Other };
            switch (cs)
            {
                case pdf.PdfName n:
                    switch (n.Value)
                    {
                        // Both the full device names and their abbreviations are accepted, as are
                        // the CIE-based gray and RGB names treated as their device counterparts.
                        case "/DeviceGray" or "/G" or "/CalGray": return new CsInfo { Kind = CsKind.Gray, Name = n.Value };
                        case "/DeviceRGB" or "/RGB" or "/CalRGB": return new CsInfo { Kind = CsKind.Rgb, Name = n.Value };
                        case "/DeviceCMYK" or "/CMYK": return new CsInfo { Kind = CsKind.Cmyk, Name = n.Value };
                        case "/Pattern": return new CsInfo { Kind = CsKind.Pattern, Name = n.Value };
                    }
                    // The resolved result gets the resource key as its Name, so the cs handler and
                    // the removal pass in Resources speak of the same key.
                    if (res != null && R(res.Elements["/ColorSpace"]) is pdf.PdfDictionary csd && csd.Elements[n.Value] != null)
                    {
                        var ci = Resolve(csd.Elements[n.Value], res, depth + 1);
                        ci.Name = n.Value; return ci;
                    }
                    return new CsInfo { Kind = CsKind.Other, Name = n.Value };

                case pdf.PdfArray a when a.Elements.Count > 0 && R(a.Elements[0]) is pdf.PdfName head:
                    switch (head.Value)
                    {
                        case "/ICCBased":
                            // ICCBased is classified by its /N component count alone (1, 3 or 4);
                            // the profile itself is not read, and a missing /N gives 0 and Other.
                            int ncomp = a.Elements.Count > 1 && R(a.Elements[1]) is pdf.PdfDictionary sd
                                ? sd.Elements.GetInteger("/N") : 0;
                            return ncomp == 1 ? new CsInfo { Kind = CsKind.Gray }
                                 : ncomp == 3 ? new CsInfo { Kind = CsKind.Rgb }
                                 : ncomp == 4 ? new CsInfo { Kind = CsKind.Cmyk }
                                 : new CsInfo { Kind = CsKind.Other };
                        case "/CalRGB": return new CsInfo { Kind = CsKind.Rgb };
                        case "/CalGray": return new CsInfo { Kind = CsKind.Gray };
                        case "/Pattern": return new CsInfo { Kind = CsKind.Pattern };
                        // Layout is [/Separation name alternate tintTransform]; fewer than four
                        // elements, the names /None or /All, an unusable alternate or an
                        // unparsable function all give Other, so such colours are left as they
                        // are.
                        case "/Separation":
                            if (a.Elements.Count < 4) return new CsInfo { Kind = CsKind.Other };
                            var spotName = R(a.Elements[1]) is pdf.PdfName sn ? sn.Value : "";
                            if (spotName == "/None" || spotName == "/All") return new CsInfo { Kind = CsKind.Other };
                            var alt = Resolve(a.Elements[2], res, depth + 1);
                            var f = PdfFunc.Parse(a.Elements[3]);
                            if (f == null || alt.Kind is not (CsKind.Gray or CsKind.Rgb or CsKind.Cmyk))
                                return new CsInfo { Kind = CsKind.Other };
                            return new CsInfo { Kind = CsKind.Spot, Tint = f, AltKind = alt.Kind };
                        default: // /Indexed applies to images only; as an active fill it is not a colour we handle
                            return new CsInfo { Kind = CsKind.Other };
                    }
            }
            return new CsInfo { Kind = CsKind.Other };
        }

        (double c, double m, double y, double k) RgbToCmyk(double r, double g, double b)
        {
            // Neutral inputs take only black ink: when all three channels are within 0.004 of each
            // other, K is one minus their mean, so (0.5, 0.5, 0.5) becomes (0, 0, 0, 0.5) and (0,
            // 0, 0) becomes solid K.
            r = Math.Clamp(r, 0, 1); g = Math.Clamp(g, 0, 1); b = Math.Clamp(b, 0, 1);
            if (Math.Abs(r - g) < .004 && Math.Abs(g - b) < .004)
                return (0, 0, 0, 1 - (r + g + b) / 3);   // pure grey: black ink only, never pick up rich black

            // The cache lookup happens after the neutral test, so only chromatic colours are ever
            // cached or sent through the ICC transform.
            int key = (int)Math.Round(r * 255) << 16 | (int)Math.Round(g * 255) << 8 | (int)Math.Round(b * 255);
            if (_cache.TryGetValue(key, out var hit)) return hit;
            (double, double, double, double) cmyk;
            try
            {
                // A one-pixel image carries the colour through a real sRGB-to-CMYK profile
                // transform; the target profile follows the same option as OutputProfile.
                using var px = new MagickImage(new MagickColor(
                    (byte)Math.Round(r * Quantum.Max), (byte)Math.Round(g * Quantum.Max), (byte)Math.Round(b * Quantum.Max)), 1, 1);
                var dst = _o.Profile == OutputColor.CmykFogra ? ColorProfiles.CoatedFOGRA39 : ColorProfiles.USWebCoatedSWOP;
                px.TransformColorSpace(ColorProfiles.SRGB, dst);
                using var pix = px.GetPixels();
                var p = pix.GetPixel(0, 0);
                // Channels are read in C, M, Y, K order and scaled from the 8-bit quantum to 0..1.
                cmyk = (p.GetChannel(0) / (double)Quantum.Max, p.GetChannel(1) / (double)Quantum.Max, p.GetChannel(2) / (double)Quantum.Max, p.GetChannel(3) / (double)Quantum.Max);
            }
            catch
            {
                // ICC unavailable in a stripped image — device formula fallback
                double k = 1 - Math.Max(r, Math.Max(g, b));
                // Device formula: for (1, 0.5, 0), k = 0 and the result is (0, 0.5, 1, 0). den is
                // zero only when every channel is zero, which the neutral branch has already
                // caught.
                double den = 1 - k;
                cmyk = den <= 0 ? (0, 0, 0, 1) : ((1 - r - k) / den, (1 - g - k) / den, (1 - b - k) / den, k);
            }
            // Fallback results are cached as well, so a failing transform is tried once per colour
            // rather than on every use.
            _cache[key] = cmyk;
            return cmyk;
        }

        (double c, double m, double y, double k)? SpotToCmyk(CsInfo cs, double tint)
        {
            // Evaluates the tint transform at the given tint and turns the alternate-space values
            // into CMYK: CMYK is clamped, RGB goes through RgbToCmyk, gray becomes K = 1 - value.
            // A missing function, an evaluation error or too few outputs give null, and callers
            // then keep the original colour.
            if (cs.Tint == null) return null;
            double[] alt;
            try { alt = cs.Tint.Eval(new[] { tint }); }
            catch { return null; }   // malformed sample data: keep the original colour rather than abort the page
            return cs.AltKind switch
            {
                CsKind.Cmyk when alt.Length >= 4 => (Math.Clamp(alt[0], 0, 1), Math.Clamp(alt[1], 0, 1), Math.Clamp(alt[2], 0, 1), Math.Clamp(alt[3], 0, 1)),
                CsKind.Rgb when alt.Length >= 3 => RgbToCmyk(alt[0], alt[1], alt[2]),
                CsKind.Gray when alt.Length >= 1 => (0, 0, 0, 1 - Math.Clamp(alt[0], 0, 1)),
                _ => null,
            };
        }

        (double c, double m, double y, double k) Limit((double c, double m, double y, double k) col, out bool changed)
        {
            // InkLimit is a percentage, so 300 means a total of 3.0. K is capped at the limit and
            // C, M and Y are scaled to fit what remains: (1, 1, 1, 1) under 300 becomes about
            // (0.667, 0.667, 0.667, 1), and under 80 it becomes (0, 0, 0, 0.8).
            changed = false;
            if (_o.InkLimit <= 0) return col;
            double lim = _o.InkLimit / 100.0;
            double K = Math.Min(col.k, lim);
            double csum = col.c + col.m + col.y;
            // The small tolerances let a colour already sitting at the limit pass unchanged, so
            // rounding alone never triggers a rewrite or an InkLimited count.
            if (csum + K <= lim + .002 && K <= lim + .001) return col;
            double room = Math.Max(0, lim - K);
            double f = csum > 0 ? Math.Min(1, room / csum) : 0;
            changed = true;
            return (col.c * f, col.m * f, col.y * f, K);
        }

        // ---- content stream rewrite ----

        static string F(double v)
        {
            // Four decimals in the invariant culture, so the output never carries a comma
            // separator; 0.66666 prints as 0.6667, and a tiny negative that rounds to -0 prints as
            // 0.
            var t = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
            return t == "-0" ? "0" : t;
        }

        /// <summary>
        /// For example pure black as a fill writes "0 0 0 1 k", and as a stroke "0 0 0 1 K".
        /// </summary>
        static string KOp((double c, double m, double y, double k) c, bool stroke) =>
            $"{F(c.c)} {F(c.m)} {F(c.y)} {F(c.k)} {(stroke ? "K" : "k")}";

        /// <summary>
        /// Walks the tokens, collecting operands until an operator arrives. The output is built by
        /// copying untouched text between edits: last marks how much of s has been copied, and
        /// every edit must start at or after it and come in stream order. Returns s itself when
        /// nothing changed, which RewriteStream and Run compare against.
        /// </summary>
        string Rewrite(string s, pdf.PdfDictionary? res)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var toks = PdfTok.Tokenize(s);
            var outp = new StringBuilder(s.Length + 256);
            int last = 0;
            var stack = new Stack<GState>();
            var st = new GState();
            var operands = new List<Tok>();
            // Source ranges of the path-building operators since the last painting operator,
            // operands included; the first start is where a q ... Q wrap begins. The min/max
            // values are the path's extent after the CTM.
            var pathOps = new List<(int start, int end)>();
            bool pathClip = false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool changed = false;

            // Copies s from last up to a, appends the replacement, and skips the original text up
            // to b.
            void Splice(int a, int b, string text)
            {
                outp.Append(s, last, a - last).Append(text);
                last = b;
                changed = true;
            }
            void SetColor(bool stroke, (double, double, double, double)? v)
            {
                if (stroke) st.StrokeCmyk = v; else st.FillCmyk = v;
            }
            // Non-numeric operands read as NaN; Nums(n) needs exactly n operands, all numeric, so
            // a malformed operator is left as it is.
            double Num(int i) => PdfTok.TryNumber(s, operands[i], out double d) ? d : double.NaN;
            bool Nums(int n) => operands.Count == n && Enumerable.Range(0, n).All(i => !double.IsNaN(Num(i)));
            // Same matrix product as the cm handler, so the extent is measured in the space of the
            // stream's starting CTM.
            void Bounds(double x, double y)
            {
                double x2 = st.Ctm[0] * x + st.Ctm[2] * y + st.Ctm[4];
                double y2 = st.Ctm[1] * x + st.Ctm[3] * y + st.Ctm[5];
                minX = Math.Min(minX, x2); maxX = Math.Max(maxX, x2);
                minY = Math.Min(minY, y2); maxY = Math.Max(maxY, y2);
            }
            void ResetPath()
            {
                pathOps.Clear(); pathClip = false;
                minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
            }

            for (int ti = 0; ti < toks.Count; ti++)
            {
                var t = toks[ti];
                // An inline image arrives as one token; only its first 400 characters are searched
                // for an RGB colour space key. Clearing the operands stops its dictionary from
                // feeding the next operator.
                if (t.Kind == TokKind.InlineImage)
                {
                    // inline pictures are not converted; flag the RGB ones
                    if (Regex.IsMatch(s.Substring(t.Start, Math.Min(400, t.End - t.Start)), @"/(CS|ColorSpace)\s*/(RGB|DeviceRGB)\b"))
                        Unconverted("a small inline picture in RGB");
                    operands.Clear();
                    continue;
                }
                if (t.Kind != TokKind.Operator) { operands.Add(t); continue; }
                string op = s.Substring(t.Start, t.End - t.Start);
                // Edits replace "operands operator" as one unit, so the splice starts at the first
                // operand when there is one.
                int opStart = operands.Count > 0 ? operands[0].Start : t.Start;
                bool isPath = false;
                bool painting = false;
                switch (op)
                {
                    // Looks up the named ExtGState in the resources; when /op is absent but /OP is
                    // present, the fill flag takes /OP's value, as PDF defines /op to default to
                    // /OP.
                    case "gs":
                        // overprint state that drives our black-ink policy
                        if (operands.Count >= 1 && operands[^1].Kind == TokKind.Name && res != null
                            && R(res.Elements["/ExtGState"]) is pdf.PdfDictionary egsd
                            && R(egsd.Elements[s.Substring(operands[^1].Start, operands[^1].End - operands[^1].Start)]) is pdf.PdfDictionary gsd)
                        {
                            var strokeOp = GsFlag(gsd, "/OP"); var fillOp = GsFlag(gsd, "/op");
                            if (strokeOp != null) st.OpStroke = strokeOp.Value;
                            if (fillOp != null) st.OpFill = fillOp.Value; else if (strokeOp != null) st.OpFill = strokeOp.Value;
                            if (strokeOp != null || fillOp != null)
                                st.LastOpGs = s.Substring(operands[^1].Start, operands[^1].End - operands[^1].Start);
                        }
                        break;
                    case "Tf":
                        if (operands.Count >= 1 && operands[0].Kind == TokKind.Name)
                            st.FontName = s.Substring(operands[0].Start, operands[0].End - operands[0].Start);
                        break;
                    // The CIDs are recorded only for Type0 fonts with Identity-H or Identity-V
                    // encoding, where every two string bytes form one code. In a TJ array, the
                    // inner text is tokenised again and only its strings count, so the kerning
                    // numbers are skipped.
                    case "Tj": case "TJ": case "\"": case "'":
                        // record the CIDs actually used, so the embedded font can be subset
                        if (_o.EmbedFonts && st.FontName != null && res != null
                            && R(res.Elements["/Font"]) is pdf.PdfDictionary fd
                            && R(fd.Elements[st.FontName]) is pdf.PdfDictionary fdict
                            && fdict.Elements.GetName("/Subtype") == "/Type0"
                            && R(fdict.Elements["/Encoding"]) is pdf.PdfName fenc
                            && fenc.Value is "/Identity-H" or "/Identity-V")
                        {
                            if (!_cids.TryGetValue(fdict, out var cset))
                                _cids[fdict] = cset = new HashSet<int>();
                            foreach (var tok in operands)
                            {
                                if (tok.Kind == TokKind.String) AddCodes(cset, PdfTok.StringBytes(s, tok));
                                else if (tok.Kind == TokKind.Array)
                                {
                                    var inner = s.Substring(tok.Start + 1, tok.End - tok.Start - 2);
                                    foreach (var it in PdfTok.Tokenize(inner))
                                        if (it.Kind == TokKind.String) AddCodes(cset, PdfTok.StringBytes(inner, it));
                                }
                            }
                        }
                        // The text overprint edit wraps only this one show operator, with gs
                        // before and after, rather than a q ... Q pair.
                        if (!(_o.OverprintBlack || _o.FixWhiteOverprint) || !EnsureGs(res)) break;
                        (double, double, double, double)? BlackFill = st.FillCmyk, WhiteFill = st.FillCmyk;
                        string onGs = null, offGs = null;
                        // Black text without fill overprint: "(x) Tj" becomes "/AfxOPf gs (x) Tj
                        // /AfxNoOPf gs", so only this string overprints.
                        if (_o.OverprintBlack && !st.OpFill && IsPureBlack(BlackFill))
                        {
                            onGs = "/AfxOPf gs "; offGs = " /AfxNoOPf gs"; _rep.OverprintSet++;
                        }
                        else if (_o.FixWhiteOverprint && st.OpFill && IsNoInk(WhiteFill))
                        {
                            // White text with fill overprint on: overprint is switched off before
                            // it and restored after by naming LastOpGs again; with no such name
                            // nothing follows.
                            onGs = "/AfxNoOPf gs "; offGs = st.LastOpGs != null ? " " + st.LastOpGs + " gs" : ""; _rep.WhiteOverprintRemoved++;
                        }
                        if (onGs == null) break;
                        Splice(opStart, t.End, onGs + s.Substring(opStart, t.End - opStart) + offGs);
                        break;

                    // A Q with no matching q is ignored and the state stays as it was.
                    case "q": stack.Push(st.Copy()); break;
                    case "Q": if (stack.Count > 0) st = stack.Pop(); break;
                    // Pre-multiplies the new matrix onto the CTM: after 1 0 0 1 10 20, the
                    // operator 2 0 0 2 0 0 cm gives 2 0 0 2 10 20, so points are scaled and then
                    // shifted by 10, 20.
                    case "cm":
                        if (!Nums(6)) break;
                        double a = Num(0), b = Num(1), c = Num(2), d = Num(3), e = Num(4), f = Num(5);
                        var u = st.Ctm;
                        st.Ctm = new[] { a * u[0] + b * u[2], a * u[1] + b * u[3], c * u[0] + d * u[2], c * u[1] + d * u[3],
                                         e * u[0] + f * u[2] + u[4], e * u[1] + f * u[3] + u[5] };
                        break;
                    // isPath is set even when the operands are malformed, so the operator still
                    // joins the wrap range; only its point is left out of the extent.
                    case "l": case "m":
                        isPath = true; if (!Nums(2)) break; Bounds(Num(0), Num(1)); break;
                    case "c":
                        isPath = true; if (!Nums(6)) break; Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); Bounds(Num(4), Num(5)); break;
                    case "v": case "y":
                        // v and y name only two points, the control and end points used by those
                        // operators.
                        isPath = true; if (!Nums(4)) break; Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); break;
                    case "h": isPath = true; break;
                    case "re":
                        isPath = true; if (!Nums(4)) break;
                        double x = Num(0), y = Num(1), w = Num(2), h = Num(3);
                        Bounds(x, y); Bounds(x + w, y + h); break;
                    // A clipping path also clips whatever follows, so painting it inside q ... Q
                    // would drop the clip; pathClip therefore keeps both the rich-black and the
                    // overprint wraps away from it.
                    case "W": case "W*": isPath = true; pathClip = true; break;
                    // When an RGB or spot space would be converted, "/Name cs" is replaced by a
                    // CMYK colour operator with that space's starting colour, black for RGB and
                    // full tint for spot, which also selects DeviceCMYK. Otherwise the name is
                    // added to _keptSpaces so its resource survives the removal pass.
                    case "cs": case "CS":
                        bool strokeSpace = op == "CS";
                        if (operands.Count == 1 && operands[0].Kind == TokKind.Name)
                        {
                            var nm = s.Substring(operands[0].Start, operands[0].End - operands[0].Start);
                            var ci = Resolve(new pdf.PdfName(nm), res);
                            // The resolved space is kept as the current space even when the
                            // operator was replaced, so later sc/scn operands are still read as
                            // RGB or spot values.
                            if (strokeSpace) { st.Stroke = ci; st.StrokeCsName = nm; } else { st.Fill = ci; st.FillCsName = nm; }
                            if (ci.Kind == CsKind.Rgb && _o.ConvertRgb)
                            {
                                var k = Limit((0, 0, 0, 1), out _);
                                Splice(opStart, t.End, KOp(k, strokeSpace));
                                SetColor(strokeSpace, k);
                            }
                            else if (ci.Kind == CsKind.Spot && _o.ConvertSpot && SpotToCmyk(ci, 1) is { } sc)
                            {
                                // the full tint of the spot ink
                                var k = Limit(sc, out _);
                                Splice(opStart, t.End, KOp(k, strokeSpace));
                                SetColor(strokeSpace, k);
                            }
                            else
                            {
                                _keptSpaces.Add(nm);
                                if (ci.Kind == CsKind.Rgb) Unconverted("RGB colour was left as it is");
                                // A CMYK space starts black, so its colour is known; any other
                                // kept space leaves the colour unknown.
                                SetColor(strokeSpace, ci.Kind == CsKind.Cmyk ? ((double, double, double, double)?)(0d, 0d, 0d, 1d) : null);
                            }
                        }
                        break;
                    // Gray is never rewritten, only recorded as K: 0.25 g gives (0, 0, 0, 0.75).
                    case "g":
                        st.Fill = new CsInfo { Kind = CsKind.Gray };
                        st.FillCmyk = Nums(1) ? ((0, 0, 0, 1 - Num(0))) : null;
                        break;
                    case "G":
                        st.Stroke = new CsInfo { Kind = CsKind.Gray };
                        st.StrokeCmyk = Nums(1) ? ((0, 0, 0, 1 - Num(0))) : null;
                        break;
                    // For example 1 0 0 rg is replaced by the ink-limited CMYK of red; without
                    // conversion the colour becomes unknown as CMYK.
                    case "rg": case "RG":
                    {
                        bool stroke = op == "RG";
                        if (stroke) st.Stroke = new CsInfo { Kind = CsKind.Rgb }; else st.Fill = new CsInfo { Kind = CsKind.Rgb };
                        if (_o.ConvertRgb && Nums(3))
                        {
                            var k = Limit(RgbToCmyk(Num(0), Num(1), Num(2)), out _);
                            Splice(opStart, t.End, KOp(k, stroke));
                            _rep.RgbColours++;
                            SetColor(stroke, k);
                            break;
                        }
                        SetColor(stroke, null);
                        if (!Nums(3) && _o.ConvertRgb) Unconverted("an RGB colour with unusual values");
                        break;
                    }
                    // A CMYK colour is rewritten only when the ink limit actually changed it, and
                    // only then counted in InkLimited.
                    case "K": case "k":
                    {
                        bool stroke = op == "K";
                        if (stroke) st.Stroke = new CsInfo { Kind = CsKind.Cmyk }; else st.Fill = new CsInfo { Kind = CsKind.Cmyk };
                        if (Nums(4))
                        {
                            var raw = (Num(0), Num(1), Num(2), Num(3));
                            var k = Limit(raw, out bool lim);
                            if (lim) { Splice(opStart, t.End, KOp(k, stroke)); _rep.InkLimited++; }
                            SetColor(stroke, k);
                        }
                        else SetColor(stroke, null);
                        break;
                    }
                    // Needs every operand to be a number, so a pattern name turns the colour
                    // unknown. Branches: RGB with three values, spot with one, and a CMYK space
                    // whose Name is /DeviceCMYK or empty (set by K/k or a bare array, not a named
                    // resource) for the ink limit.
                    case "sc": case "SC": case "scn": case "SCN":
                    {
                        bool stroke = op == "SC" || op == "SCN";
                        var ci = stroke ? st.Stroke : st.Fill;
                        // pattern name as the last operand: leave it alone
                        if (operands.Count == 0 || !operands.All(o => o.Kind == TokKind.Number))
                        { SetColor(stroke, null); break; }

                        (double, double, double, double)? co = null;
                        // rgb and spot choose which report counter a successful conversion raises.
                        bool rgb = false, spot = false;
                        if (ci.Kind == CsKind.Rgb && _o.ConvertRgb && Nums(3))
                        { co = RgbToCmyk(Num(0), Num(1), Num(2)); rgb = true; }
                        else if (ci.Kind == CsKind.Spot && _o.ConvertSpot && Nums(1))
                        { co = SpotToCmyk(ci, Num(0)); spot = co != null; }
                        else if (ci.Kind == CsKind.Cmyk && Nums(4) && _o.InkLimit > 0 && ci.Name is "/DeviceCMYK" or "")
                        {
                            // Same rule as the k handler: the operator is spliced only when the
                            // limit changed the colour.
                            var raw = (Num(0), Num(1), Num(2), Num(3));
                            var lim = Limit(raw, out bool limited);
                            if (limited) { Splice(opStart, t.End, KOp(lim, stroke)); _rep.InkLimited++; }
                            SetColor(stroke, lim);
                            break;
                        }
                        else if (ci.Kind == CsKind.Rgb && _o.ConvertRgb) Unconverted("an RGB colour with unusual values");

                        if (co != null)
                        {
                            // Converted colours are always spliced as k/K, which sets DeviceCMYK
                            // for what follows as well.
                            var lim = Limit(co.Value, out _);
                            Splice(opStart, t.End, KOp(lim, stroke));
                            if (rgb) _rep.RgbColours++; else if (spot) _rep.SpotColours++;
                            SetColor(stroke, lim);
                        }
                        // the colour-space operator may already have been rewritten, so the original space is set again before the colour
                        else if ((ci.Kind == CsKind.Rgb && _o.ConvertRgb || ci.Kind == CsKind.Spot && _o.ConvertSpot)
                                 && (stroke ? st.StrokeCsName : st.FillCsName) is { } preserved)
                        {
                            // For example "0.2 scn" under an unconvertible spot space named /CS0
                            // becomes "/CS0 cs 0.2 scn", and /CS0 is kept.
                            Splice(opStart, t.End, preserved + (stroke ? " CS " : " cs ") + s.Substring(opStart, t.End - opStart));
                            _keptSpaces.Add(preserved);
                            Unconverted(ci.Kind == CsKind.Rgb ? "an RGB colour with unusual values" : "a spot colour that could not be converted");
                            SetColor(stroke, null);
                        }
                        else
                            SetColor(stroke, ci.Kind == CsKind.Gray && Nums(1) ? ((0, 0, 0, 1 - Num(0))) : null);
                        break;
                    }

                    // The painting operators end the path; which wraps apply is decided below.
                    case "f": case "F": case "f*": painting = true; break;
                    case "B": case "B*": case "b": case "b*": painting = true; break;
                    case "S": case "s": painting = true; break;
                    case "n": painting = true; break;
                }

                if (painting)
                {
                    // paints covers the fill operators and isStroke the stroke operators; the
                    // fill-and-stroke forms count as both, and n as neither.
                    bool paints = op is "f" or "F" or "f*" or "B" or "B*" or "b" or "b*";
                    bool isStroke = op is "S" or "s" or "B" or "B*" or "b" or "b*";
                    bool richDone = false;
                    // A large near-black fill (C, M and Y under 0.02, K at least 0.92) on a
                    // non-clipping path with a real extent becomes rich black; with the default
                    // 7200 pt², a 100 × 72 pt box qualifies.
                    if (_o.RichBlack && paints && !pathClip && pathOps.Count > 0 && st.FillCmyk is { } fk
                        && fk.c < .02 && fk.m < .02 && fk.y < .02 && fk.k >= .92
                        && maxX > minX && maxY > minY
                        && (maxX - minX) * (maxY - minY) >= _o.RichBlackMinAreaPt2)
                    {
                        // The rich mix is ink-limited too: under 200 it becomes about (0.43, 0.29,
                        // 0.29, 1), while under 300 it stays as it is.
                        var rich = Limit((.6, .4, .4, 1.0), out _);
                        int ps = pathOps[0].start;
                        // q sets the rich colour for this path alone and Q restores the previous
                        // fill, so the tracked state st needs no change.
                        outp.Append(s, last, ps - last).Append("q ").Append(KOp(rich, false)).Append(' ').Append(s, ps, t.End - ps).Append(" Q");
                        last = t.End; changed = true;
                        _rep.RichBlackAreas++; richDone = true;
                    }
                    // Skipped when rich black already wrapped the path, and for n, which paints
                    // nothing. The fill check runs only for fill operators and the stroke check
                    // only for stroke operators, so a B operator can receive both names in one
                    // wrap.
                    if (!richDone && pathOps.Count > 0 && !pathClip && (_o.OverprintBlack || _o.FixWhiteOverprint)
                        && op != "n" && EnsureGs(res))
                    {
                        var gsNames = new List<string>();
                        if (paints && _o.OverprintBlack && !st.OpFill && IsPureBlack(st.FillCmyk))
                        {
                            gsNames.Add("/AfxOPf"); _rep.OverprintSet++;
                        }
                        else if (paints && _o.FixWhiteOverprint && st.OpFill && IsNoInk(st.FillCmyk)) { gsNames.Add("/AfxNoOPf"); _rep.WhiteOverprintRemoved++; }
                        if (isStroke)
                        {
                            if (_o.OverprintBlack && !st.OpStroke && IsPureBlack(st.StrokeCmyk))
                            {
                                gsNames.Add("/AfxOPs"); _rep.OverprintSet++;
                            }
                            else if (_o.FixWhiteOverprint && st.OpStroke && IsNoInk(st.StrokeCmyk)) { gsNames.Add("/AfxNoOPs"); _rep.WhiteOverprintRemoved++; }
                        }
                        if (gsNames.Count > 0)
                        {
                            // The q ... Q scope restores the earlier overprint state, so unlike
                            // the text case no switch-off gs is needed afterwards.
                            int ps = pathOps[0].start;
                            outp.Append(s, last, ps - last).Append("q ").Append(string.Join(" ", gsNames.Select(g => g + " gs"))).Append(' ').Append(s, ps, t.End - ps).Append(" Q");
                            last = t.End; changed = true;
                        }
                    }
                    // Every painting operator, n included, ends the current path, so its ranges,
                    // clip flag and extent start afresh.
                    ResetPath();
                }

                // Added after the switch so the range covers the operator together with its
                // operands.
                if (isPath) pathOps.Add((opStart, t.End));
                operands.Clear();
            }

            if (!changed) return s;
            outp.Append(s, last, s.Length - last);
            return outp.ToString();
        }

        /// <summary>
        /// Reads big-endian two-byte codes: bytes 00 41 01 02 add 65 and 258. A trailing odd byte
        /// is ignored.
        /// </summary>
        static void AddCodes(HashSet<int> set, byte[] b)
        {
            for (int k = 0; k + 1 < b.Length; k += 2) set.Add(b[k] << 8 | b[k + 1]);
        }

        /// <summary>
        /// Adds a message only the first time its text is seen.
        /// </summary>
        void Unconverted(string what) { if (_unconvertedKeys.Add(what)) _rep.Unconverted.Add(what); }

        // ---- resources ----

        void Resources(pdf.PdfDictionary res, int depth)
        {
            // Depth over 12, or a dictionary already visited, stops the walk, which ends cycles
            // between forms, patterns and their resources.
            if (depth > 12 || !_seen.Add(res)) return;

            // Fonts are only queued here; Run embeds them after the whole walk so every CID is
            // known by then.
            if (R(res.Elements["/Font"]) is pdf.PdfDictionary fonts && _o.EmbedFonts)
                foreach (var k in fonts.Elements.Keys.ToList())
                    if (R(fonts.Elements[k]) is pdf.PdfDictionary fd && _seen.Add(fd))
                        _pendingFonts.Add(fd);

            // Shadings named directly in the resources, as used by the sh operator.
            if (R(res.Elements["/Shading"]) is pdf.PdfDictionary sh)
                foreach (var k in sh.Elements.Keys.ToList())
                    if (R(sh.Elements[k]) is pdf.PdfDictionary d) ConvertShading(d, res);

            // A shading pattern carries /Shading; a tiling pattern has its own content stream,
            // rewritten with its own resources or, lacking those, the parent's.
            if (R(res.Elements["/Pattern"]) is pdf.PdfDictionary pats)
                foreach (var k in pats.Elements.Keys.ToList())
                    if (R(pats.Elements[k]) is pdf.PdfDictionary p && _seen.Add(p))
                    {
                        if (R(p.Elements["/Shading"]) is pdf.PdfDictionary ps) ConvertShading(ps, res);
                        if (p.Stream != null)
                        {
                            var pr = R(p.Elements["/Resources"]) as pdf.PdfDictionary ?? res;
                            RewriteStream(p, pr);
                            Resources(pr, depth + 1);
                        }
                    }

            if (R(res.Elements["/ExtGState"]) is pdf.PdfDictionary gss)
                foreach (var k in gss.Elements.Keys.ToList())
                    if (R(gss.Elements[k]) is pdf.PdfDictionary g)
                    {
                        // A soft mask's group is a form with its own content, rewritten like any
                        // other form stream.
                        if (R(g.Elements["/SMask"]) is pdf.PdfDictionary sm && R(sm.Elements["/G"]) is pdf.PdfDictionary grp
                            && grp.Stream != null && _seen.Add(grp))
                        {
                            var gr = R(grp.Elements["/Resources"]) as pdf.PdfDictionary ?? res;
                            RewriteStream(grp, gr);
                            Resources(gr, depth + 1);
                        }
                    }

            if (R(res.Elements["/XObject"]) is pdf.PdfDictionary xo)
                foreach (var k in xo.Elements.Keys.ToList())
                    if (R(xo.Elements[k]) is pdf.PdfDictionary d)
                        switch (d.Elements.GetName("/Subtype"))
                        {
                            // Images are converted with the resource dictionary that names them,
                            // which is where their named colour spaces get resolved.
                            case "/Image": if (_seen.Add(d)) ConvertImage(d, res); break;
                            case "/Form":
                                if (_seen.Add(d))
                                {
                                    var fr = R(d.Elements["/Resources"]) as pdf.PdfDictionary ?? res;
                                    RewriteStream(d, fr);
                                    Resources(fr, depth + 1);
                                }
                                break;
                        }

            // Colour spaces go last, once the forms, patterns and shadings that may name them
            // from these resources have been converted.
            if (R(res.Elements["/ColorSpace"]) is pdf.PdfDictionary cs)
                foreach (var k in cs.Elements.Keys.ToList())
                {
                    // An RGB or spot entry is removed only when no rewritten stream still selects
                    // its name and no "RGB colour was left" message was reported at all.
                    // _keptSpaces holds bare names across all resource dictionaries, so a name
                    // kept in one keeps same-named entries everywhere.
                    var ci = Resolve(cs.Elements[k], res);
                    if ((ci.Kind == CsKind.Rgb && _o.ConvertRgb) || (ci.Kind == CsKind.Spot && _o.ConvertSpot))
                        // kept while the content still selects it, or some RGB colour was left as it is
                        if (!_keptSpaces.Contains(k) && !_rep.Unconverted.Any(u => u.StartsWith("RGB colour was left", StringComparison.Ordinal)))
                            cs.Elements.Remove(k);
                }
        }

        /// <summary>
        /// Decodes the stream, rewrites it, and writes it back only on change. The change is stored
        /// raw, with /Filter and /DecodeParms removed, because those describe the old encoding.
        /// </summary>
        void RewriteStream(pdf.PdfDictionary d, pdf.PdfDictionary? res)
        {
            if (d.Stream == null) return;
            string body;
            try { body = Encoding.Latin1.GetString(d.Stream.UnfilteredValue); }
            catch { Unconverted("a part of the page that could not be read"); return; }
            var rewritten = Rewrite(body, res);
            if (body == rewritten) return;
            d.Elements.Remove("/Filter"); d.Elements.Remove("/DecodeParms");
            d.Stream.Value = Encoding.Latin1.GetBytes(rewritten);
        }

        /// <summary>
        /// Only axial (2) and radial (3) shadings are converted: the colour function is sampled at
        /// 256 points across /Domain into a sampled function with 8-bit CMYK outputs. Type 1 is
        /// reported as function-based and every other type as a mesh.
        /// </summary>
        void ConvertShading(pdf.PdfDictionary sh, pdf.PdfDictionary? res)
        {
            if (!_seen.Add(sh)) return;
            var cs = Resolve(sh.Elements["/ColorSpace"], res);
            if (!((cs.Kind == CsKind.Rgb && _o.ConvertRgb) || (cs.Kind == CsKind.Spot && _o.ConvertSpot))) return;
            int type = sh.Elements.GetInteger("/ShadingType");
            if (type is not (2 or 3)) { Unconverted(type == 1 ? "a function-based gradient" : "a gradient mesh"); return; }
            var f = PdfFunc.Parse(sh.Elements["/Function"]);
            if (f == null) { Unconverted("a gradient with an unsupported colour function"); return; }
            // Type 2 and 3 shadings default their domain to [0 1]; for that domain, sample 128
            // sits at t = 128/255, about 0.502.
            var dom = PdfFunc.Nums(sh.Elements["/Domain"]) ?? new[] { 0.0, 1.0 };

            // sample into an 8-bit lookup table
            const int N = 256;
            var table = new byte[N * 4];
            for (int i = 0; i < N; i++)
            {
                double tv = dom[0] + (dom[1] - dom[0]) * i / (N - 1);
                double[] v;
                try { v = f.Eval(new[] { tv }); }
                catch { Unconverted("a gradient with an unsupported colour function"); return; }
                (double, double, double, double)? cmyk = cs.Kind == CsKind.Rgb ? (v.Length >= 3 ? RgbToCmyk(v[0], v[1], v[2]) : null) : SpotToCmyk(cs, v.Length > 0 ? v[0] : 0);
                // One bad sample abandons the whole shading, leaving it in its original colour
                // space.
                if (cmyk == null) { Unconverted("a gradient with an unsupported colour function"); return; }
                var c = Limit(cmyk.Value, out _);
                table[4 * i + 0] = (byte)Math.Round(c.c * 255);
                table[4 * i + 1] = (byte)Math.Round(c.m * 255);
                table[4 * i + 2] = (byte)Math.Round(c.y * 255);
                table[4 * i + 3] = (byte)Math.Round(c.k * 255);
            }
            // The new function is a sampled one: /Size 256, /BitsPerSample 8, /Range 0 1 for each
            // of the four outputs, with the table bytes in C, M, Y, K order per sample.
            var fn = new pdf.PdfDictionary(_doc);
            _doc.Internals.AddObject(fn);
            fn.Elements.SetInteger("/FunctionType", 0);
            var domain = new pdf.PdfArray(_doc); domain.Elements.Add(new pdf.PdfReal(dom[0])); domain.Elements.Add(new pdf.PdfReal(dom[1]));
            fn.Elements["/Domain"] = domain;
            var range = new pdf.PdfArray(_doc);
            for (int i = 0; i < 4; i++) { range.Elements.Add(new pdf.PdfInteger(0)); range.Elements.Add(new pdf.PdfInteger(1)); }
            fn.Elements["/Range"] = range;
            var size = new pdf.PdfArray(_doc); size.Elements.Add(new pdf.PdfInteger(N));
            fn.Elements["/Size"] = size;
            fn.Elements.SetInteger("/BitsPerSample", 8);
            fn.CreateStream(table);

            sh.Elements.SetName("/ColorSpace", "/DeviceCMYK");
            sh.Elements["/Function"] = fn.Reference;
            // /Background was a colour in the old space, so it cannot stay once /ColorSpace is
            // DeviceCMYK.
            sh.Elements.Remove("/Background");
            _rep.Gradients++;
        }

        /// <summary>
        /// Converts RGB images, and Indexed images over an RGB base, when ConvertRgb is on. Stencil
        /// masks are skipped; colour-key masks and /Decode arrays are reported. JPEGs are
        /// re-encoded as CMYK JPEG, while other images need 8 bits, are read as raw RGB after
        /// undoing a PNG predictor, converted, and stored deflated.
        /// </summary>
        void ConvertImage(pdf.PdfDictionary img, pdf.PdfDictionary? res)
        {
            var cs = Resolve(img.Elements["/ColorSpace"], res);
            var csitem = R(img.Elements["/ColorSpace"]);
            bool indexedRgb = false;
            if (csitem is pdf.PdfArray arr && arr.Elements.Count >= 4 && R(arr.Elements[0]) is pdf.PdfName bn
                && bn.Value is "/Indexed" or "/I")
                indexedRgb = Resolve(arr.Elements[1], res).Kind == CsKind.Rgb;
            bool wantsRgb = cs.Kind == CsKind.Rgb && _o.ConvertRgb || indexedRgb && _o.ConvertRgb;
            if (!wantsRgb) return;
            // A stencil mask has no colour of its own, so there is nothing to convert.
            if (img.Elements["/ImageMask"] is pdf.PdfBoolean imageMask && imageMask.Value) return;
            int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height");
            int bpc = img.Elements.GetInteger("/BitsPerComponent");
            if (img.Stream == null || w <= 0 || h <= 0) return;
            // colour-key masks and decode arrays refer to the original colour values
            if (R(img.Elements["/Mask"]) is pdf.PdfArray) { Unconverted("a picture with a colour-key mask"); return; }
            if (img.Elements["/Decode"] != null) { Unconverted("a picture with a custom decode table"); return; }
            // Only a lone DCT filter takes the JPEG path; filter chains fall through to raw
            // decoding.
            string filter = FilterName(img);

            try
            {
                // Indexed images only need their palette recoloured, so their sample data is left
                // as it is.
                if (indexedRgb) { ConvertIndexed(img, (pdf.PdfArray)csitem, res); return; }

                if (filter == "/DCTDecode")
                {
                    // The still-encoded JPEG bytes are handed to ImageMagick; a JPEG that is
                    // already CMYK is left as it is.
                    using var im = new MagickImage(img.Stream.Value);
                    if (im.ColorSpace == ColorSpace.CMYK) return;
                    im.TransformColorSpace(ColorProfiles.SRGB, OutputProfile());
                    im.Quality = 92;
                    // the picture stays a DCT stream; the Decode array inverts the stored CMYK values
                    var jpg = im.ToByteArray(MagickFormat.Jpg);
                    img.Elements.SetName("/ColorSpace", "/DeviceCMYK");
                    img.Elements.SetName("/Filter", "/DCTDecode");
                    img.Elements.Remove("/DecodeParms");
                    var dec = new pdf.PdfArray(_doc);
                    for (int k = 0; k < 4; k++) { dec.Elements.Add(new pdf.PdfInteger(1)); dec.Elements.Add(new pdf.PdfInteger(0)); }
                    img.Elements["/Decode"] = dec;
                    // The re-encoded JPEG is 8 bits per component whatever the old entry said.
                    img.Elements.SetInteger("/BitsPerComponent", 8);
                    img.Stream.Value = jpg;
                    _rep.Images++;
                    return;
                }

                // Raw pixels are read as 8-bit RGB, so any other depth is reported instead.
                if (bpc != 8) { Unconverted("a picture that is not 8 bits per colour"); return; }
                byte[] raw = img.Stream.UnfilteredValue;
                // PNG predictors ride in /DecodeParms; undo them before reading pixels
                var parms = R(img.Elements["/DecodeParms"]) as pdf.PdfDictionary
                            ?? (R(img.Elements["/DecodeParms"]) is pdf.PdfArray a && a.Elements.Count == 1 ? R(a.Elements[0]) as pdf.PdfDictionary : null);
                // Without /DecodeParms or /Predictor, the predictor counts as 1, meaning none.
                int pred = parms?.Elements.ContainsKey("/Predictor") == true ? parms.Elements.GetInteger("/Predictor") : 1;
                // PNG-style predictors (10 and above) go through UnPng, with /Colors and /Columns
                // defaulting to 1; any other predictor below 10 except 1 is reported.
                if (pred >= 10 && raw.Length < (long)w * h * 3)
                {
                    int colors = parms.Elements.ContainsKey("/Colors") ? parms.Elements.GetInteger("/Colors") : 1;
                    int cols = parms.Elements.ContainsKey("/Columns") ? parms.Elements.GetInteger("/Columns") : 1;
                    var undone = UnPng(raw, colors, cols);
                    if (undone == null) { Unconverted("a picture with predictor compression"); return; }
                    raw = undone;
                }
                else if (pred != 1 && pred < 10) { Unconverted("a picture with predictor compression"); return; }

                // Needs three bytes per pixel; bytes beyond w·h·3 are dropped by the slice below.
                if (raw.Length < (long)w * h * 3) { Unconverted("a picture whose data could not be read"); return; }

                // raw pixels: the geometry comes from the dictionary
                var settings = new MagickReadSettings { Format = MagickFormat.Rgb, Width = (uint)w, Height = (uint)h, Depth = 8 };
                // Raw RGB carries no header, so width, height and depth come from the image
                // dictionary.
                using var src = new MagickImage(raw.AsSpan(0, w * h * 3).ToArray(), settings);
                src.TransformColorSpace(ColorProfiles.SRGB, OutputProfile());
                src.Depth = 8;
                var cmyk = src.ToByteArray(MagickFormat.Cmyk);
                // The CMYK export must hold exactly four bytes per pixel, or the image is left
                // unchanged and reported.
                if (cmyk.Length != w * h * 4) { Unconverted("a picture that could not be converted"); return; }
                img.Elements.SetName("/ColorSpace", "/DeviceCMYK");
                img.Elements.SetName("/Filter", "/FlateDecode");
                img.Elements.Remove("/DecodeParms");
                img.Elements.SetInteger("/BitsPerComponent", 8);
                // stored deflated here: the document itself is written without compression
                img.Stream.Value = PdfFontEmbedder.Deflate(cmyk);
                _rep.Images++;
            }
            catch { Unconverted("a picture that could not be converted"); }
        }

        // undoes PNG row predictors (filter types 0-4); anything else returns null
        static byte[] UnPng(byte[] data, int colors, int columns)
        {
            // Each row is one filter byte followed by stride bytes, and bpp equals colors because
            // samples are 8-bit here. The data length must be a whole number of rows, or null
            // comes back.
            int bpp = colors, stride = colors * columns;
            if (stride <= 0 || data.Length % (stride + 1) != 0) return null;
            int rows = data.Length / (stride + 1);
            var outp = new byte[rows * stride];
            for (int r = 0; r < rows; r++)
            {
                int f = data[r * (stride + 1)], s = r * (stride + 1) + 1, o = r * stride;
                for (int x = 0; x < stride; x++)
                {
                    // a is the byte one pixel to the left, b the byte above and c the one
                    // above-left, each 0 outside the image.
                    int a = x >= bpp ? outp[o + x - bpp] : 0;
                    int b = r > 0 ? outp[o - stride + x] : 0;
                    int c = x >= bpp && r > 0 ? outp[o - stride + x - bpp] : 0;
                    int v = data[s + x];
                    switch (f)
                    {
                        case 0: break;
                        // Sums wrap modulo 256 through the byte cast: a filter-1 row of 10, 5 with
                        // one colour decodes to 10, 15.
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        // Paeth: predict a + b - c and use whichever of a, b or c lies nearest,
                        // with ties going to a, then b.
                        case 4: int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break;
                        default: return null;
                    }
                    outp[o + x] = (byte)v;
                }
            }
            return outp;
        }

        /// <summary>
        /// Same profile choice as RgbToCmyk, so images and vector colours land in one CMYK space.
        /// </summary>
        IColorProfile OutputProfile() => _o.Profile == OutputColor.CmykFogra ? ColorProfiles.CoatedFOGRA39 : ColorProfiles.USWebCoatedSWOP;

        /// <summary>
        /// Returns a single filter name, directly or as a one-element array; no filter or a chain
        /// gives an empty string.
        /// </summary>
        static string FilterName(pdf.PdfDictionary d)
        {
            var item = R(d.Elements["/Filter"]);
            if (item is pdf.PdfName one) return one.Value;
            if (item is pdf.PdfArray arr && arr.Elements.Count == 1 && R(arr.Elements[0]) is pdf.PdfName n) return n.Value;
            return "";
        }

        // a palette of RGB entries: repaint the entries in CMYK; image data and geometry unchanged
        void ConvertIndexed(pdf.PdfDictionary img, pdf.PdfArray cs, pdf.PdfDictionary? res)
        {
            // Layout is [/Indexed base hival lookup]; hival is the highest index, so there are
            // hival + 1 entries of three RGB bytes each.
            int hival = R(cs.Elements[2]) is pdf.PdfInteger hi ? hi.Value : 0;
            // the palette is either a string or a stream
            byte[] pal = R(cs.Elements[3]) switch
            {
                pdf.PdfString psx => Encoding.Latin1.GetBytes(psx.Value),
                pdf.PdfDictionary pd when pd.Stream != null => pd.Stream.UnfilteredValue,
                _ => null,
            };
            // With hival 1, two entries need at least six palette bytes and produce eight CMYK
            // bytes.
            if (pal == null || pal.Length < (hival + 1) * 3) { Unconverted("an indexed picture whose palette could not be read"); return; }
            var newPal = new byte[(hival + 1) * 4];
            for (int i = 0; i <= hival; i++)
            {
                var c = Limit(RgbToCmyk(pal[3 * i] / 255.0, pal[3 * i + 1] / 255.0, pal[3 * i + 2] / 255.0), out _);
                newPal[4 * i + 0] = (byte)Math.Round(c.c * 255);
                newPal[4 * i + 1] = (byte)Math.Round(c.m * 255);
                newPal[4 * i + 2] = (byte)Math.Round(c.y * 255);
                newPal[4 * i + 3] = (byte)Math.Round(c.k * 255);
            }
            var lookup = new pdf.PdfDictionary(_doc);
            _doc.Internals.AddObject(lookup);
            // The palette becomes a new stream object, and the colour space is replaced by a fresh
            // array over DeviceCMYK with the same hival, so the image's index samples keep their
            // meaning.
            lookup.CreateStream(newPal);   // palette stream referenced by the new colour space
            var newCs = new pdf.PdfArray(_doc);
            newCs.Elements.Add(new pdf.PdfName("/Indexed"));
            newCs.Elements.Add(new pdf.PdfName("/DeviceCMYK"));
            newCs.Elements.Add(new pdf.PdfInteger(hival));
            newCs.Elements.Add(lookup.Reference);
            img.Elements["/ColorSpace"] = newCs;
            _rep.Images++;
        }

        /// <summary>
        /// Null is never black. Its K threshold of 0.95 is stricter than rich black's 0.92, so a
        /// large 0.93 fill may turn rich while a small one gets no overprint.
        /// </summary>
        internal static bool IsPureBlack((double c, double m, double y, double k)? c)
            => c is { } v && v.c < .02 && v.m < .02 && v.y < .02 && v.k >= .95;
        // no ink in any channel
        internal static bool IsNoInk((double c, double m, double y, double k)? c)
            => c is { } v && v.c < .005 && v.m < .005 && v.y < .005 && v.k < .005;
    }
}
