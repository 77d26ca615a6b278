using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ArtworkFixPro.Services;

/// <summary>
/// Collects the findings of one page scan; counts add up across the page content and any form
/// XObjects it draws.
/// </summary>
public sealed class PrepressReport
{
    public List<PrepressFont> Fonts { get; } = [];
    /// <summary>
    /// One entry per font dictionary, so a font used under several resource names is listed once
    /// here.
    /// </summary>
    public IEnumerable<string> MissingFonts => Fonts.Where(f => !f.Embedded).Select(f => f.Name).Distinct();

    /// <summary>
    /// Case-insensitive set, so "PANTONE 185 C" and "Pantone 185 C" count as one ink.
    /// </summary>
    public SortedSet<string> SpotColours { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Trapped { get; set; } = "";

    /// <summary>
    /// Incremented once per painting operator whose overprint flag is on; a fill-and-stroke
    /// operator can add two.
    /// </summary>
    public int OverprintObjects { get; set; }       // objects painted with overprint on
    public int WhiteOverprintObjects { get; set; }  // ...of which are white-filled/stroked
    public int HairlineStrokes { get; set; }
    public int HighInkObjects { get; set; }
    public double MaxInkPercent { get; set; }
    public int RgbOperators { get; set; }
    /// <summary>
    /// Set to false when anything in the scan throws; counts gathered before the failure are kept.
    /// </summary>
    public bool Readable { get; set; } = true;
}

public static class PrepressScanner
{
    /// <summary>
    /// Removes literal strings (with escaped characters and balanced inner parentheses), hex
    /// strings and comments, so their contents are never read as operators or operands.
    /// </summary>
    static readonly Regex Strip = new(@"\((?>\\.|[^\\()]|(?<d>\()|(?<-d>\)))*(?(d)(?!))\)|<[0-9A-Fa-f\s]*>|%[^\r\n]*", RegexOptions.Compiled);
    static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);
    /// <summary>Array brackets and the start of a name are delimiters: "]TJ" is two tokens.</summary>
    static readonly Regex Delim = new(@"[\[\]]|(?=/)", RegexOptions.Compiled);

    /// <summary>
    /// Scans one page only. The index is clamped to the page range, so -1 gives the first page and
    /// an index past the end gives the last.
    /// </summary>
    public static PrepressReport Scan(string path, int pageIndex)
    {
        var rep = new PrepressReport();
        try
        {
            // Import mode opens the file read-only.
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // An empty document makes the index -1, which throws and marks the report unreadable.
            var page = doc.Pages[Math.Min(Math.Max(0, pageIndex), doc.Pages.Count - 1)];

            // Trapped flag lives on the info dictionary
            var trappedItem = Resolve(doc.Info.Elements["/Trapped"]);
            // Some writers store /Trapped as a string or a boolean (true/false) instead of a name,
            // so each form is read.
            var trapped = trappedItem is PdfName tn ? tn.Value : trappedItem is PdfString ts ? ts.Value : trappedItem?.ToString() ?? "";
            rep.Trapped = trapped.TrimStart('/');

            // Reference equality stops a dictionary that is shared or self-referencing from being
            // walked twice.
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var res = page.Elements.GetDictionary("/Resources");

            var top = new StringBuilder();
            // A page may split its content over several streams. They are joined with newlines
            // because an operator can span a stream boundary.
            foreach (PdfItem it in page.Contents.Elements)
            {
                if (Resolve(it) is PdfDictionary stream && stream.Stream != null)
                    top.Append(Decode(stream)).Append('\n');
            }
            // Painting is analysed before resources are walked; a form XObject is in the shared
            // seen set only while it runs.
            RunContent(top.ToString(), res, rep, new State(), seen, 0);

            if (res != null) Resources(res, rep, seen, 0);
        }
        catch { rep.Readable = false; }
        return rep;
    }

    static PdfItem? Resolve(PdfItem? i) => i is PdfReference pr ? pr.Value : i;

    static string Decode(PdfDictionary d)
    {
        // Latin-1 maps every byte to one char, so binary data in the stream passes through without
        // decode errors. A filter that cannot be undone yields empty content.
        try { return Encoding.Latin1.GetString(d.Stream!.UnfilteredValue); }
        catch { return ""; }
    }

    // Fonts and spot inks are often only defined in the resources of a form XObject,
    // so nested form resources are walked as well.
    static void Resources(PdfDictionary res, PrepressReport rep, HashSet<object> seen, int depth)
    {
        // Depth cap plus the seen set keep cyclic or very deep form nesting finite.
        if (depth > 12 || !seen.Add(res)) return;

        if (Resolve(res.Elements["/Font"]) is PdfDictionary fonts)
            foreach (var name in fonts.Elements.Keys)
                if (Resolve(fonts.Elements[name]) is PdfDictionary fd && seen.Add(fd))
                    Font(fd, rep);

        if (Resolve(res.Elements["/ColorSpace"]) is PdfDictionary cs)
            foreach (var name in cs.Elements.Keys) Spot(Resolve(cs.Elements[name]), rep);

        if (Resolve(res.Elements["/XObject"]) is PdfDictionary xo)
            foreach (var name in xo.Elements.Keys)
            {
                if (Resolve(xo.Elements[name]) is not PdfDictionary obj) continue;
                var sub = obj.Elements.GetName("/Subtype");
                // Images can carry Separation or DeviceN inks too, so their colour space is
                // checked for spots.
                if (sub == "/Image") { Spot(Resolve(obj.Elements["/ColorSpace"]), rep); continue; }
                // form XObject — carry its own resources down
                if (sub == "/Form" && Resolve(obj.Elements["/Resources"]) is PdfDictionary fr)
                    Resources(fr, rep, seen, depth + 1);
            }
    }

    /// <summary>
    /// Adds one font entry; embedded means the descriptor has any of FontFile, FontFile2 or
    /// FontFile3.
    /// </summary>
    static void Font(PdfDictionary f, PrepressReport rep)
    {
        // Type3 glyphs are graphics drawn on the page (already counted as vector content),
        // so they never need embedding — and most of them have no FontDescriptor at all.
        if (f.Elements.GetName("/Subtype") == "/Type3") return;

        var baseFont = f.Elements.GetName("/BaseFont");
        var desc = f;
        // Type0 keeps its descriptor on the CIDFont one level down
        if (f.Elements.GetName("/Subtype") == "/Type0" && Resolve(f.Elements["/DescendantFonts"]) is PdfArray kids
            && kids.Elements.Count > 0 && Resolve(kids.Elements[0]) is PdfDictionary cid)
            desc = cid;

        // A missing descriptor leaves fd null, so the font is reported as not embedded.
        var fd = Resolve(desc.Elements["/FontDescriptor"]) as PdfDictionary;
        bool embedded = fd?.Elements["/FontFile"] != null || fd?.Elements["/FontFile2"] != null
                        || fd?.Elements["/FontFile3"] != null;
        var name = string.IsNullOrEmpty(baseFont) ? "unnamed font" : baseFont.TrimStart('/');
        // Drops a subset tag: six characters and a plus, e.g. "ABCDEF+Helvetica" becomes
        // "Helvetica".
        if (name.Length > 7 && name[6] == '+') name = name[7..];
        rep.Fonts.Add(new PrepressFont { Name = name, Embedded = embedded });
    }

    static void Spot(PdfItem? cs, PrepressReport rep)
    {
        // Only array colour spaces (e.g. [/Separation /Gold ...]) can name inks; a plain name such
        // as /DeviceCMYK is ignored.
        if (cs is not PdfArray a || a.Elements.Count < 2) return;
        var kind = (Resolve(a.Elements[0]) as PdfName)?.Value ?? "";

        if (kind == "/Separation" && Resolve(a.Elements[1]) is PdfName sep)
            AddSpot(sep.Value, rep);                      // /None & /All filtered out

        else if (kind == "/DeviceN" && Resolve(a.Elements[1]) is PdfArray names)
            foreach (var n in names.Elements)             // process plates are in here too
                if (Resolve(n) is PdfName pn) AddSpot(pn.Value, rep);
    }

    static void AddSpot(string raw, PrepressReport rep)
    {
        // PDF names encode a space as #20, so "/Spot#20Red" is reported as "Spot Red".
        var nm = raw.TrimStart('/').Replace("#20", " ");
        if (nm is "All" or "None" or "Cyan" or "Magenta" or "Yellow" or "Black") return;
        rep.SpotColours.Add(nm);
    }

    static void RunContent(string content, PdfDictionary? res, PrepressReport rep,
                           State start, HashSet<object> seen, int depth)
    {
        // Depth 8 limits form XObjects nested inside forms.
        if (string.IsNullOrEmpty(content) || depth > 8) return;

        var toks = Ws.Split(Delim.Replace(Strip.Replace(content, " "), " $0 ").Trim());
        var stack = new Stack<State>();
        var st = start.Copy();
        var operands = new List<string>();

        // When a page uses any cm scaling, line widths are in scaled units and cannot be judged by
        // their raw value; only zero-width lines are counted then.
        bool hasCm = toks.Contains("cm");
        var extGState = res != null ? Resolve(res.Elements["/ExtGState"]) as PdfDictionary : null;
        var xobjects  = res != null ? Resolve(res.Elements["/XObject"])   as PdfDictionary : null;

        foreach (var tok in toks)
        {
            if (tok.Length == 0) continue;
            // Numbers, names and array brackets are operands; anything else is treated as an
            // operator, after which the operands are cleared.
            if (char.IsDigit(tok[0]) || tok[0] is '-' or '+' or '.' or '/' or '[' or ']')
            {
                operands.Add(tok);
                continue;
            }

            switch (tok)
            {
                case "q": stack.Push(st.Copy()); break;
                // An unbalanced Q is ignored instead of throwing, so the state stays as it is.
                case "Q": if (stack.Count > 0) st = stack.Pop(); break;

                case "w":
                    st.Width = OperandNumber(operands, operands.Count - 1);
                    break;

                case "K": case "k":
                    if (operands.Count >= 4)
                    {
                        // Four CMYK components, each 0–1, so 1+1+1+0.5 = 3.5 is reported as 350%.
                        double ink = OperandNumber(operands, operands.Count - 4) + OperandNumber(operands, operands.Count - 3) + OperandNumber(operands, operands.Count - 2) + OperandNumber(operands, operands.Count - 1);
                        // The 0.002 margin allows for rounding, so components written as 0.75 each
                        // (exactly 300%) are not flagged.
                        if (!double.IsNaN(ink) && ink > 3.002)      // above 300% total ink
                        {
                            rep.HighInkObjects++;
                            rep.MaxInkPercent = Math.Max(rep.MaxInkPercent, ink * 100);
                        }
                    }
                    // White in CMYK means all four components are about 0.
                    if (tok == "k") st.FillWhite = operands.Count >= 4 && Enumerable.Range(operands.Count - 4, 4).All(i => Math.Abs(OperandNumber(operands, i)) < 0.001);
                    else            st.StrokeWhite = operands.Count >= 4 && Enumerable.Range(operands.Count - 4, 4).All(i => Math.Abs(OperandNumber(operands, i)) < 0.001);
                    break;

                // In gray, 1 is white, hence the test is for values at or above 0.999.
                case "g": st.FillWhite = OperandNumber(operands, operands.Count - 1) >= 0.999; break;
                case "G": st.StrokeWhite = OperandNumber(operands, operands.Count - 1) >= 0.999; break;

                case "rg":
                    rep.RgbOperators++;
                    st.FillWhite = operands.Count >= 3 && OperandNumber(operands, operands.Count - 3) >= 0.999 && OperandNumber(operands, operands.Count - 2) >= 0.999 && OperandNumber(operands, operands.Count - 1) >= 0.999;
                    break;
                case "RG":
                    rep.RgbOperators++;
                    st.StrokeWhite = operands.Count >= 3 && OperandNumber(operands, operands.Count - 3) >= 0.999 && OperandNumber(operands, operands.Count - 2) >= 0.999 && OperandNumber(operands, operands.Count - 1) >= 0.999;
                    break;

                case "gs":
                    // Only the ExtGState of the current resources is consulted; an unknown name
                    // leaves the overprint flags unchanged.
                    if (operands.Count > 0 && operands[^1].StartsWith('/') && extGState != null
                        && Resolve(extGState.Elements[operands[^1]]) is PdfDictionary gs)
                    {
                        var strokeOp = Flag(gs, "/OP"); var fillOp = Flag(gs, "/op");
                        if (strokeOp.HasValue) st.OpStroke = strokeOp.Value;
                        if (fillOp.HasValue) st.OpFill = fillOp.Value;
                        else if (strokeOp.HasValue) st.OpFill = strokeOp.Value;   // /op defaults to /OP
                    }
                    break;

                case "f" or "F" or "f*": Paint(rep, st.OpFill, st.FillWhite); break;
                case "S" or "s": Paint(rep, st.OpStroke, st.StrokeWhite); Stroke(rep, st, hasCm); break;
                // Text painting uses the fill colour and the fill overprint flag.
                case "Tj" or "TJ" or "'" or "\"": Paint(rep, st.OpFill, st.FillWhite); break;
                case "B" or "b" or "B*" or "b*":
                    Paint(rep, st.OpFill, st.FillWhite); Paint(rep, st.OpStroke, st.StrokeWhite); Stroke(rep, st, hasCm);
                    break;

                case "Do":
                    if (operands.Count > 0 && operands[^1].StartsWith('/') && xobjects != null
                        && Resolve(xobjects.Elements[operands[^1]]) is PdfDictionary xo
                        && xo.Elements.GetName("/Subtype") == "/Form" && xo.Stream != null
                        && seen.Add(xo))
                    {
                        // the form runs on a copy of the current graphics state
                        var fr = Resolve(xo.Elements["/Resources"]) as PdfDictionary ?? res;
                        // st is copied again at the start of RunContent, so changes inside the
                        // form do not leak back to this stream. A form with no resources of its
                        // own uses the caller's.
                        RunContent(Decode(xo), fr, rep, st, seen, depth + 1);
                        // Out of the set again, so a later placement of the same form is counted
                        // too; it stays there only while it runs, which stops a form drawing itself.
                        seen.Remove(xo);
                    }
                    break;
            }
            operands.Clear();
        }
    }

    static bool? Flag(PdfDictionary gs, string key)
    {
        // The flag is read directly first, then through any indirect reference.
        if (gs.Elements[key] is PdfBoolean b) return b.Value;
        return Resolve(gs.Elements[key]) is PdfBoolean pb ? pb.Value : null;
    }

    static void Paint(PrepressReport rep, bool overprint, bool white)
    {
        if (!overprint) return;
        rep.OverprintObjects++;
        if (white) rep.WhiteOverprintObjects++;
    }

    // ~0.25 pt is the floor most printers guarantee; treat 0 (PDF "hairline") as hairline.
    static void Stroke(PrepressReport rep, State st, bool hasCm)
    {
        if (double.IsNaN(st.Width)) return;
        // Width 0 means the thinnest line the device can draw, so it always counts as a hairline.
        if (st.Width <= 0.001 || !hasCm && st.Width < 0.25) rep.HairlineStrokes++;
    }

    /// <summary>
    /// Reads operand i as an invariant-culture number; returns NaN when it is out of range or not
    /// numeric, so callers must check before comparing.
    /// </summary>
    internal static double OperandNumber(List<string> o, int i)
    {
        if (i < 0 || i >= o.Count) return double.NaN;
        return double.TryParse(o[i], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    }

    sealed class State
    {
        public bool FillWhite, StrokeWhite;
        public bool OpFill, OpStroke;          // overprint flags (set via gs)
        /// <summary>
        /// 1 is the PDF default line width.
        /// </summary>
        public double Width = 1;
        /// <summary>
        /// A shallow copy is enough because every field is a value type.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }
}
