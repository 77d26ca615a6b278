/*
 * Finds the drawn objects on one page of a PDF, or inside a chain of nested forms on it, and
 * writes a copy of that page with chosen objects deleted, moved or scaled. Scan and Apply both
 * copy the page into a fresh document and call Descend, which uses one Parser to walk the content,
 * find each named form by its Do, and step into that form's stream while carrying the transform
 * and resources down. Parser.Run tokenizes a content stream and tracks graphics and text state.
 * For each path, text block, picture and form it records a page-space bounding box and a character
 * span in the stream. Apply rebuilds the stream by copying the text between those spans and
 * wrapping or dropping the edited spans, then stores it as the page's contents or as the form's
 * stream with its BBox widened. Object ids are positions in one Run's result, so the ops given to
 * Apply must come from a Scan with the same page and group path.
 */
namespace ArtworkFixPro.Services;

/// <summary>Scanning and editing a page's individual objects, with locations found by
/// walking the content stream. It reads and rewrites operators only; it does not render.</summary>
public static class PdfObjects
{
    /// <summary>
    /// State for one nesting level reached by Descend: the decoded stream that Apply rewrites, the
    /// objects Run found in it, the form dictionary owning it, and the transform from its space to
    /// the page.
    /// </summary>
    private sealed class Level
    {
        public PdfSharp.Pdf.PdfDictionary? Owner; // null for the page's own content
        public string Content = "";
        public List<PageObject> Objects = new();

        /// <summary>The transform that this level's content is drawn under: identity for the
        /// page, and for a form its own matrix positioned through its parent.</summary>
        public double[] Base = { 1, 0, 0, 1, 0, 0 };
    }

    /// <summary>The objects at <paramref name="pageIndex"/>, at the level reached by naming
    /// <paramref name="groupPath"/> one form at a time. Empty means the page's own content.</summary>
    public static List<PageObject> Scan(string srcPdf, int pageIndex,
        IReadOnlyList<string>? groupPath = null)
    {
        using var src = PdfSharp.Pdf.IO.PdfReader.Open(srcPdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        using var doc = new PdfSharp.Pdf.PdfDocument();
        // The page index is clamped, so -3 reads the first page and 99 on a five-page file reads
        // the fifth.
        var page = doc.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);
        // A null path is treated as empty, so the page's own objects are returned.
        return Descend(page, groupPath ?? Array.Empty<string>()).Objects;
    }

    /// <summary>Works through the named forms, each level's matrix positioned through its
    /// parent and the next searched for in that level's picture resources, so the objects
    /// returned sit under one transform that runs back to the page.</summary>
    private static Level Descend(PdfSharp.Pdf.PdfPage page, IReadOnlyList<string> path)
    {
        // One parser serves every level; each Run call replaces its resources and clears its font
        // cache, so the calls below must run one after another.
        var parser = new Parser(page);
        var content = parser.PageContent();
        var res = page.Elements.GetDictionary("/Resources");
        PdfSharp.Pdf.PdfDictionary? owner = null;
        // Starts at identity so that page-level boxes come out in page space.
        var ctm = new double[] { 1, 0, 0, 1, 0, 0 };
        foreach (var name in path)
        {
            // The current level is scanned again to find the first Do of the named form; its Ctm
            // is the transform in effect at that Do, before the form's own Matrix.
            var form = parser.Run(content, ctm, res)
                .FirstOrDefault(x => x.Kind == ObjKind.Form && x.FormName == name)
                ?? throw new InvalidOperationException($"The group {name} was not found.");
            // The form is looked up by the same name in this level's resources; a missing
            // dictionary, a non-dictionary entry or one without a stream stops the descent.
            if (res == null || R(res.Elements["/XObject"]) is not
                    PdfSharp.Pdf.PdfDictionary xs ||
                R(xs.Elements[name]) is not PdfSharp.Pdf.PdfDictionary f || f.Stream == null)
                throw new InvalidOperationException($"The group {name} cannot be read.");
            var m = PdfFunc.Nums(f.Elements["/Matrix"]);
            // Mul(m, form.Ctm) applies the form's Matrix first and then the transform at the Do;
            // without a six-number Matrix the Do's transform is used, cloned so the object's array
            // is not shared.
            ctm = m is { Length: 6 } ? Mul(m, form.Ctm) : (double[])form.Ctm.Clone();
            // Latin-1 maps every byte to one char and back, so token offsets here equal byte
            // offsets and untouched text is written back byte for byte.
            content = System.Text.Encoding.Latin1.GetString(f.Stream.UnfilteredValue);
            // A form without its own /Resources keeps using its parent's.
            res = R(f.Elements["/Resources"]) as
                PdfSharp.Pdf.PdfDictionary ?? res;
            owner = f;
        }
        // The last level is scanned with its final transform and resources, and Base keeps that
        // transform for Apply.
        return new Level { Content = content, Objects = parser.Run(content, ctm, res), Owner = owner, Base = ctm };
    }

    /// <summary>
    /// Resolves an indirect reference to its object; any other item passes through as it is.
    /// </summary>
    private static PdfSharp.Pdf.PdfItem? R(PdfSharp.Pdf.PdfItem? i) => i is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : i;

    // PDF matrices multiply as [a b 0;c d 0;e f 1] by row vectors, so the result applies
    // a first and b after it.
    internal static double[] Mul(double[] a, double[] b) => new[]
    {
        a[0]*b[0] + a[1]*b[2], a[0]*b[1] + a[1]*b[3], a[2]*b[0] + a[3]*b[2], a[2]*b[1] + a[3]*b[3],
        a[4]*b[0] + a[5]*b[2] + b[4], a[4]*b[1] + a[5]*b[3] + b[5],
    };

    /// <summary>
    /// Inverts an affine matrix through its 2x2 determinant and returns null when that is under
    /// 1e-12; for [2 0 0 2 20 0] the determinant is 4 and the result is [0.5 0 0 0.5 -10 0].
    /// </summary>
    internal static double[]? Invert(double[] m)
    {
        var d = m[0] * m[3] - m[1] * m[2];
        if (Math.Abs(d) < 1e-12) return null;
        var a = m[3] / d; var b = -m[1] / d; var c = -m[2] / d; var e = m[0] / d;
        // The translation is the old one sent through the inverted linear part and negated:
        // -(20*0.5 + 0*0) gives -10 in that example.
        return new[] { a, b, c, e, -(m[4] * a + m[5] * c), -(m[4] * b + m[5] * e) };
    }

    /// <summary>
    /// Maps a point through a matrix in the row-vector convention Mul uses.
    /// </summary>
    private static (double X, double Y) Tx(double[] m, double x, double y) => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);

    /// <summary>Applies the edits at <paramref name="pageIndex"/> to the page's own content.</summary>
    public static PdfEditReport Apply(string srcPdf, int pageIndex,
        IReadOnlyDictionary<int, ObjectOp> ops, string outPdf)
        => Apply(srcPdf, pageIndex, null, ops, outPdf);

    /// <summary>Each moved or resized object's operators are wrapped in a <c>cm</c> that acts
    /// only between its own <c>q</c> and <c>Q</c>, and deleted ones are simply dropped. Text,
    /// fonts, images and shading are carried through untouched, so anything not selected keeps
    /// exactly its original place and appearance.</summary>
    public static PdfEditReport Apply(string srcPdf, int pageIndex, IReadOnlyList<string>? groupPath,
        IReadOnlyDictionary<int, ObjectOp> ops, string outPdf)
    {
        // ColoursChanged counts each deleted or transformed object, and Notes gets one line for
        // each.
        var report = new PdfEditReport();
        using var src = PdfSharp.Pdf.IO.PdfReader.Open(srcPdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        using var doc = new PdfSharp.Pdf.PdfDocument();
        // Both options keep streams uncompressed on save, so the new content is written as the raw
        // bytes set below.
        doc.Options.NoCompression = true;
        doc.Options.CompressContentStreams = false;
        var page = doc.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);

        // Scanning with the same page and path as Scan is what makes the Ids in ops refer to the
        // objects found here.
        var level = Descend(page, groupPath ?? Array.Empty<string>());
        var content = level.Content;
        var objects = level.Objects;
        // The new stream is assembled from slices of the old one; copied marks where the last
        // slice ended.
        var sb = new System.Text.StringBuilder(content.Length + 256);
        var copied = 0;

        // Inside a form, anything an edit moves outside the form's declared bounds is clipped,
        // so the edited extents are gathered in the form's own space to widen them afterwards.
        var minX = double.MaxValue; var minY = double.MaxValue; var maxX = double.MinValue; var maxY = double.MinValue;
        // Base maps form space to the page, so its inverse brings page-space corners back into
        // form space; a singular Base skips the widening.
        var back = Invert(level.Base);
        foreach (var o in objects)
        {
            // Objects with no op, or an op that changes nothing, stay within the text copied
            // between edits.
            if (!ops.TryGetValue(o.Id, out var op) || op.IsIdentity) continue;
            if (!op.Delete && level.Owner != null && back != null)
            {
                // The edited box in page space: the size is scaled and the centre shifted, so a
                // 40-wide box centred at 100 with Sx 2 and Dx 10 spans 70 to 150.
                var w = o.Width * op.Sx; var h = o.Height * op.Sy;
                var cx = o.CenterX + op.Dx; var cy = o.CenterY + op.Dy;
                // Only the two diagonal corners are mapped into form space.
                foreach (var (px, py) in new[] { (cx - w / 2, cy - h / 2), (cx + w / 2, cy + h / 2) })
                {
                    var (ux, uy) = Tx(back, px, py); // through the page onto the form's space
                    minX = Math.Min(minX, ux); maxX = Math.Max(maxX, ux);
                    minY = Math.Min(minY, uy); maxY = Math.Max(maxY, uy);
                }
            }

            // Copies the text since the previous object; this needs each Start to be at or after
            // the previous object's End.
            sb.Append(content, copied, o.Start - copied);
            double[] change;
            if (op.Delete)
            {
                // The object's operators are dropped.
                report.Notes.Add($"deleted {o.Label}");
            }
            else
            {
                // About the object's own centre: scale first, then translate.
                var cx = o.CenterX; var cy = o.CenterY;
                // Scale about the centre, then offset: with cx 100, Sx 2 and Dx 10 the translation
                // is 100+10-200 = -90, so x 100 goes to 200-90 = 110, the centre moved by 10.
                var s = new[] { op.Sx, 0, 0, op.Sy, cx + op.Dx - op.Sx * cx, cy + op.Dy - op.Sy * cy };
                var inv = Invert(o.Ctm);
                // A singular object transform cannot be conjugated, so the object is copied as it
                // was, with no note and no count.
                if (inv == null) { sb.Append(content, o.Start, o.End - o.Start); copied = o.End; continue; }
                // Conjugating by the object's own matrix makes the change act in page space,
                // where the centre and the offsets were measured.
                change = Mul(Mul(o.Ctm, s), inv);
                // The cm premultiplies the transform at the object's start; when that is o.Ctm, a
                // point goes through change and then o.Ctm, which reduces to o.Ctm followed by s,
                // and the Q restores the state for what follows.
                sb.Append("q ").Append(string.Join(" ", change.Select(F))).Append(" cm ");
                sb.Append(content, o.Start, o.End - o.Start);
                sb.Append(" Q");
                report.Notes.Add($"moved or scaled {o.Label}");
            }
            // The edited span is now accounted for, so the next copy resumes after it.
            copied = o.End;
            report.ColoursChanged++;
        }
        // Copies everything after the last edited object.
        sb.Append(content, copied, content.Length - copied);
        var newContent = sb.ToString();
        // If no object was edited, the page or form stays as it was copied.
        if (newContent != content)
        {
            // For the page, one new uncompressed stream replaces /Contents; since PageContent
            // joined every original stream, this one holds them all.
            if (level.Owner == null)
            {
                var obj = new PdfSharp.Pdf.PdfDictionary(doc);
                doc.Internals.AddObject(obj);
                obj.CreateStream(System.Text.Encoding.Latin1.GetBytes(newContent));
                page.Elements["/Contents"] = obj.Reference;
            }
            else
            {
                // The form's own stream is rewritten in place, and its bounds are widened to
                // cover the edited objects.
                level.Owner.Elements.Remove(PdfSharp.Pdf.PdfDictionary.PdfStream.Keys.Filter);
                // The new bytes are unfiltered, so any filter entries left on the form would
                // describe an encoding the stream no longer has.
                level.Owner.Elements.Remove("/DecodeParms");
                level.Owner.Stream.Value = System.Text.Encoding.Latin1.GetBytes(newContent);
                // Widening happens only when edits were gathered (maxX >= minX) and reach outside;
                // a BBox of [0 0 100 100] with edited extents x 80..130, y 10..50 becomes [0 0 130
                // 100].
                var b = PdfFunc.Nums(level.Owner.Elements["/BBox"]);
                if (b is { Length: 4 } && maxX >= minX && (minX < b[0] || minY < b[1] || maxX > b[2] || maxY > b[3]))
                {
                    var boxX0 = Math.Min(b[0], minX); var boxY0 = Math.Min(b[1], minY);
                    var boxX1 = Math.Max(b[2], maxX); var boxY1 = Math.Max(b[3], maxY);
                    level.Owner.Elements["/BBox"] =
                        new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfItem[]
                        { new PdfSharp.Pdf.PdfReal(boxX0), new PdfSharp.Pdf.PdfReal(boxY0),
                          new PdfSharp.Pdf.PdfReal(boxX1), new PdfSharp.Pdf.PdfReal(boxY1) });
                }
            }
        }
        // The output holds only the copied page, whether or not anything changed.
        doc.Save(outPdf);
        report.Path = outPdf;
        return report;
    }

    /// <summary>
    /// Formats a matrix entry with at most five decimals in invariant culture, so 1.234567 becomes
    /// 1.23457 and never uses a comma; a value rounding to negative zero prints as 0.
    /// </summary>
    private static string F(double v)
    {
        var s = Math.Round(v, 5).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Interprets a content stream's operators far enough to find drawn objects, their page-space
    /// boxes and their spans, using the page and the resources set for the current Run.
    /// </summary>
    private sealed class Parser
    {
        private readonly PdfSharp.Pdf.PdfPage _page;
        private PdfSharp.Pdf.PdfDictionary? _res;   // resources in effect (page's, or a group's own)
        /// <summary>
        /// Font codecs cached by the font dictionary's identity, so each font is built once per
        /// Run.
        /// </summary>
        private readonly Dictionary<PdfSharp.Pdf.PdfDictionary, PdfEdit.Codec> _codecs =
            new(ReferenceEqualityComparer.Instance);

        public Parser(PdfSharp.Pdf.PdfPage page)
        { _page = page; _res = page.Elements.GetDictionary("/Resources"); }

        private static PdfSharp.Pdf.PdfItem? R(PdfSharp.Pdf.PdfItem? i) => i is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : i;

        /// <summary>
        /// Joins the page's content streams, decoded and each followed by a newline, into one
        /// string whose offsets match the bytes.
        /// </summary>
        public string PageContent()
        {
            var contents = (PdfSharp.Pdf.PdfArray)_page.Contents;
            var sb = new System.Text.StringBuilder();
            foreach (var c in contents.Elements)
                if (R(c) is PdfSharp.Pdf.PdfDictionary d && d.Stream != null)
                    sb.Append(System.Text.Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).Append('\n');
            return sb.ToString();
        }

        /// <summary>Runs the portion of a content stream at <paramref name="ctm0"/> with named
        /// resources. Giving a portion its own transform and the resources of a form is what
        /// lets us descend into a group to find objects that sit inside it.</summary>
        public List<PageObject> Run(string content, double[] ctm0, PdfSharp.Pdf.PdfDictionary? res)
        { _res = res; _codecs.Clear(); return Run(content, ctm0); }

        /// <summary>
        /// Walks the tokens once, collecting operands until each operator, then updating state or
        /// pushing an object whose Start is its first operand or path operator and whose End is the
        /// token that finishes it.
        /// </summary>
        private List<PageObject> Run(string s, double[] ctm0)
        {
            var objs = new List<PageObject>();
            // Counts Do uses per form name in this stream.
            var formUse = new Dictionary<string, int>();
            var toks = PdfTok.Tokenize(s);
            // Cloned so cm operators in this stream leave the caller's matrix unchanged.
            var ctm = (double[])ctm0.Clone();
            var stack = new Stack<double[]>();
            var operands = new List<Tok>();
            // Spans of the path operators since the last paint, n or clip; the first one gives a
            // path object's Start.
            var pathOps = new List<(int start, int end)>();
            var clip = false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

            // Line width and fill, kept across q and Q, for stroke extents and labels.
            var lineW = 1d;
            // Saved alongside the transform on q and popped together on Q, so the three stacks
            // stay aligned.
            var lwStack = new Stack<double>();
            var fillStack = new Stack<string>();
            var fill = "";

            bool inText = false; int textStart = 0;
            string? fontName = null;
            // Text state: font size, character and word spacing, horizontal scale in percent and
            // leading; these carry across BT and ET within one Run.
            double fs = 12, tc = 0, tw = 0, tz = 100, tl = 0;
            // tm is the text matrix and tlm the start of the current line; line moves set tlm and
            // copy it to tm, while shown text advances only tm.
            double[] tm = { 1, 0, 0, 1, 0, 0 }, tlm = { 1, 0, 0, 1, 0, 0 };
            // Page-space extents of the glyphs shown in the current BT block.
            double tx0 = double.MaxValue, ty0 = double.MaxValue, tx1 = double.MinValue, ty1 = double.MinValue;
            var label = "";

            // Ids are list positions, counting from 0 in the order the finishing operators appear.
            void Push(ObjKind kind, double x0, double y0, double x1, double y1, string lab, int start, int end, double[] c, string formName = "")
                => objs.Add(new PageObject { Id = objs.Count, Kind = kind, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1,
                    Label = lab, Start = start, End = end, Ctm = (double[])c.Clone(), FormName = formName });

            // Num gives NaN for an operand that is not a number, and Nums requires exactly n
            // numeric operands, so malformed operators leave state untouched.
            double Num(int i) => PdfTok.TryNumber(s, operands[i], out var v) ? v : double.NaN;
            // With "1 0 0 1 5 5 cm" Nums(6) holds; with five numbers, or a name among six, it
            // fails and the cm is ignored.
            bool Nums(int n) => operands.Count == n && Enumerable.Range(0, n).All(i => !double.IsNaN(Num(i)));
            (double X, double Y) Pt(double x, double y) => Tx(ctm, x, y);
            // Widens the current path's page-space box by a user-space point mapped through the
            // present transform.
            void Bounds(double x, double y)
            {
                var (px, py) = Pt(x, y);
                minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
                minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
            }
            // Resets the path spans, clip flag and box once a path is painted or ended with n.
            void ClearPath() { pathOps.Clear(); clip = false; minX = minY = double.MaxValue; maxX = maxY = double.MinValue; }

            // The transform at the latest BT, recorded as the text object's Ctm.
            double[] objCtm = new double[] { 1, 0, 0, 1, 0, 0 };

            foreach (var tok in toks)
            {
                // An inline image is one token and fills the unit square under the current
                // transform, so its box covers that square's four corners in page space.
                if (tok.Kind == TokKind.InlineImage)
                {
                    var p = new[] { Pt(0, 0), Pt(1, 0), Pt(1, 1), Pt(0, 1) };
                    Push(ObjKind.Picture, p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y),
                        "inline picture", tok.Start, tok.End, ctm);
                    operands.Clear(); continue;
                }
                // Anything not an operator waits as an operand for the next operator.
                if (tok.Kind != TokKind.Operator) { operands.Add(tok); continue; }
                var op = s.Substring(tok.Start, tok.End - tok.Start);
                // A span begins at the first operand, so moving or deleting an object carries its
                // numbers with it.
                var opStart = operands.Count > 0 ? operands[0].Start : tok.Start;
                var isPath = false;

                switch (op)
                {
                    case "q": stack.Push((double[])ctm.Clone()); lwStack.Push(lineW); fillStack.Push(fill); break;
                    // A Q with nothing saved is ignored; otherwise all three stacks pop.
                    case "Q": if (stack.Count > 0) { ctm = stack.Pop(); lineW = lwStack.Pop(); fill = fillStack.Pop(); } break;
                    // Gray fill sets a label prefix: 0.98 and above reads as white, 0.05 and below
                    // as black, anything between as none.
                    case "g": fill = Nums(1) ? Num(0) >= 0.98 ? "white " : Num(0) <= 0.05 ? "black " : "" : ""; break;
                    case "rg": fill = Nums(3) ? (Num(0) >= 0.98 && Num(1) >= 0.98 && Num(2) >= 0.98 ? "white "
                        : Num(0) <= 0.05 && Num(1) <= 0.05 && Num(2) <= 0.05 ? "black " : "") : ""; break;
                    // In CMYK, all four summing under 0.02 is white, and 0 0 0 1 counts as black
                    // because C, M and Y are under 0.05 and K is over 0.95.
                    case "k": fill = Nums(4) ? (Num(0) + Num(1) + Num(2) + Num(3) < 0.02 ? "white "
                        : Num(0) < 0.05 && Num(1) < 0.05 && Num(2) < 0.05 && Num(3) > 0.95 ? "black " : "") : ""; break;
                    // Colours set through a colour space give no prefix.
                    case "sc": case "cs": case "scn": fill = ""; break;
                    case "cm":
                        if (Nums(6))
                        {
                            var m = new[] { Num(0), Num(1), Num(2), Num(3), Num(4), Num(5) };
                            // The new matrix applies before the existing transform.
                            ctm = Mul(m, ctm);
                        }
                        break;
                    case "w": if (Nums(1)) lineW = Num(0); break;
                    // Each path point widens the box; h adds no point and only marks a path
                    // operator.
                    case "l": case "m": isPath = true; if (Nums(2)) Bounds(Num(0), Num(1)); break;
                    case "c": isPath = true; if (Nums(6)) { Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); Bounds(Num(4), Num(5)); } break;
                    case "v": case "y": isPath = true; if (Nums(4)) { Bounds(Num(0), Num(1)); Bounds(Num(2), Num(3)); } break;
                    case "h": isPath = true; break;
                    // A rectangle adds all four corners, so a rotated transform still yields its
                    // full box.
                    case "re": isPath = true; if (Nums(4)) { var x = Num(0); var y = Num(1); var w = Num(2); var h = Num(3);
                            Bounds(x, y); Bounds(x + w, y); Bounds(x + w, y + h); Bounds(x, y + h); } break;
                    // A clip marks the path so painting it produces no object.
                    case "W": case "W*": isPath = true; clip = true; break;
                    case "S": case "s": case "f": case "f*": case "B": case "B*": case "b": case "b*":
                    case "F":
                        if (!inText)
                        {
                            var stroked = op == "S" || op == "s" || op == "B" || op == "B*" || op == "b" || op == "b*";
                            // Half the line width scaled by the square root of the determinant:
                            // width 2 under a uniform scale of 3 adds 2*3/2 = 3 on each side.
                            var grow = stroked ? lineW * Math.Sqrt(Math.Abs(ctm[0] * ctm[3] - ctm[1] * ctm[2])) / 2 : 0;
                            var strokeOnly = op == "S" || op == "s";
                            // A path with no spans, a clip, or no numeric points is discarded
                            // without an object.
                            if (pathOps.Count > 0 && !clip && maxX >= minX)
                            {
                                // The span runs from the first path operator through the paint; a
                                // stroke alone is labelled line, anything else shape with any
                                // white or black prefix.
                                Push(ObjKind.Path, minX - grow, minY - grow, maxX + grow, maxY + grow,
                                    strokeOnly ? "line" : fill + "shape", pathOps[0].start, tok.End, ctm);
                            }
                        }
                        ClearPath();
                        break;
                    case "n":
                        ClearPath();
                        break;
                    case "Do":
                        // A Do counts only when it names an entry in the current XObject
                        // resources, and is skipped inside text.
                        if (!inText && operands.Count >= 1 && operands[0].Kind == TokKind.Name && _res != null && R(_res.Elements["/XObject"]) is PdfSharp.Pdf.PdfDictionary xs)
                        {
                            var nm = s.Substring(operands[0].Start, operands[0].End - operands[0].Start);
                            if (R(xs.Elements[nm]) is PdfSharp.Pdf.PdfDictionary x)
                            {
                                var sub = x.Elements.GetName("/Subtype");
                                // An image fills the unit square, while a form's box is its BBox
                                // through its Matrix and then the current transform.
                                var cm = ctm; double fx0 = 0, fy0 = 0, fx1 = 1, fy1 = 1;
                                if (sub == "/Form")
                                {
                                    var bb = PdfFunc.Nums(x.Elements["/BBox"]);
                                    var mx = PdfFunc.Nums(x.Elements["/Matrix"]);
                                    if (mx != null && mx.Length == 6) cm = Mul(mx, ctm);
                                    if (bb != null && bb.Length == 4) (fx0, fy0, fx1, fy1) = (bb[0], bb[1], bb[2], bb[3]);
                                }
                                var corners = new[] { Tx(cm, fx0, fy0), Tx(cm, fx1, fy0), Tx(cm, fx1, fy1), Tx(cm, fx0, fy1) };
                                if (sub == "/Form")
                                    formUse[nm] = formUse.GetValueOrDefault(nm) + 1;
                                // The Ctm stored is the transform before the form's Matrix, which
                                // Descend applies itself, and the name keeps its slash, so group
                                // path entries must include it.
                                Push(sub == "/Form" ? ObjKind.Form : ObjKind.Picture,
                                    corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y),
                                    sub == "/Form" ? "group " + nm.TrimStart('/') : "picture " + nm.TrimStart('/'), opStart, tok.End, ctm,
                                    sub == "/Form" ? nm : "");
                            }
                        }
                        break;
                    // BT resets the text matrices, extents and label, and snapshots the transform
                    // for the text object.
                    case "BT": inText = true; textStart = tok.Start; tm = new double[] { 1, 0, 0, 1, 0, 0 }; tlm = (double[])tm.Clone();
                        tx0 = ty0 = double.MaxValue; tx1 = ty1 = double.MinValue; label = ""; objCtm = (double[])ctm.Clone(); break;
                    case "ET":
                        // A block that showed no glyphs gives no object; labels over 36 characters
                        // are cut to 33 plus an ellipsis.
                        if (inText && tx1 >= tx0)
                            Push(ObjKind.Text, tx0, ty0, tx1, ty1, label.Length > 0 ? "text “" + (label.Length > 36 ? label.Substring(0, 33) + "…" : label) + "”" : "text", textStart, tok.End, objCtm);
                        inText = false; break;
                    // Tf keeps the font's resource name and the absolute size, leaving the size
                    // unchanged when it is not a number.
                    case "Tf": if (operands.Count >= 2 && operands[0].Kind == TokKind.Name) { fontName = s.Substring(operands[0].Start, operands[0].End - operands[0].Start); if (!double.IsNaN(Num(1))) fs = Math.Abs(Num(1)); } break;
                    case "Tc": if (Nums(1)) tc = Num(0); break;
                    case "Tw": if (Nums(1)) tw = Num(0); break;
                    case "Tz": if (Nums(1)) tz = Num(0); break;
                    case "TL": if (Nums(1)) tl = Num(0); break;
                    case "Td": if (Nums(2)) { tlm = Mul(new double[] { 1, 0, 0, 1, Num(0), Num(1) }, tlm); tm = (double[])tlm.Clone(); } break;
                    // TD also sets the leading to minus its y offset, so "0 -14 TD" leaves a
                    // leading of 14 for later T* moves.
                    case "TD": if (Nums(2)) { tl = -Num(1); tlm = Mul(new double[] { 1, 0, 0, 1, Num(0), Num(1) }, tlm); tm = (double[])tlm.Clone(); } break;
                    case "Tm": if (Nums(6)) { tlm = new double[] { Num(0), Num(1), Num(2), Num(3), Num(4), Num(5) }; tm = (double[])tlm.Clone(); } break;
                    // T* moves the line start down by the leading and restarts tm there.
                    case "T*": tlm = Mul(new double[] { 1, 0, 0, 1, 0, -tl }, tlm); tm = (double[])tlm.Clone(); break;
                    case "Tj": case "TJ": case "\"": case "'":
                        // Strings outside a text block are ignored.
                        if (inText) ShowText(op); break;
                }
                // Path operators record their span, operands included.
                if (isPath) pathOps.Add((opStart, tok.End));
                operands.Clear();
            }

            // Adds each shown string's width to the text box and advances tm, looking glyph widths
            // up through the current font's codec.
            void ShowText(string op)
            {
                void ShowString(byte[] bytes, double adjust)
                {
                    // The font comes from the current resources under the last Tf name; without
                    // one there is no codec.
                    var font = fontName != null && _res != null
                        && R(_res.Elements["/Font"]) is PdfSharp.Pdf.PdfDictionary fonts
                        && R(fonts.Elements[fontName!]) is PdfSharp.Pdf.PdfDictionary f ? f : null;  // a font held as an indirect object still resolves
                    PdfEdit.Codec? codec = null;
                    if (font != null && !_codecs.TryGetValue(font, out codec)) _codecs[font] = codec = PdfEdit.BuildCodec(font);
                    var twoByte = codec != null && codec.TwoByte;
                    double w = 0;
                    var sb = new System.Text.StringBuilder();
                    // Two-byte fonts read codes in big-endian pairs, and a trailing odd byte is
                    // skipped.
                    for (int i = 0; i + (twoByte ? 2 : 1) <= bytes.Length; i += twoByte ? 2 : 1)
                    {
                        int code = twoByte ? bytes[i] << 8 | bytes[i + 1] : bytes[i];
                        var width = codec != null ? codec.WidthOf(code) : 500d;
                        // Each glyph advances width/1000 times size plus character spacing, plus
                        // word spacing for a single-byte space, scaled by Tz; width 500 at size 12
                        // with no spacing gives 6.
                        var adv = width / 1000 * fs + tc + (!twoByte && code == 32 ? tw : 0);
                        w += adv * tz / 100;
                        if (codec != null && codec.ToUni.TryGetValue(code, out var u) && u > 31 && u < 0xFFFF)
                            sb.Append((char)u);
                    }
                    // TJ numbers are in thousandths of text space and subtract, so -250 at size 12
                    // and Tz 100 adds 3.
                    w -= adjust / 1000 * fs * tz / 100;
                    // The label grows only while under 40 characters, and only from codes mapped
                    // to printable Unicode below 0xFFFF.
                    if (sb.Length > 0 && label.Length < 40) label += sb.ToString();
                    // a fixed ascent and descent for the box the glyphs occupy
                    var m = Mul(tm, ctm);
                    // The box runs from 0.22 of the size below the baseline to 0.78 above over the
                    // advance width, mapped through tm and then the transform.
                    var pts = new[] { (0d, -0.22*fs), (w, -0.22*fs), (w, 0.78*fs), (0d, 0.78*fs) };
                    foreach (var (x, y) in pts) { var (px, py) = Tx(m, x, y); tx0 = Math.Min(tx0, px); tx1 = Math.Max(tx1, px); ty0 = Math.Min(ty0, py); ty1 = Math.Max(ty1, py); }
                    // Advances tm past the string so the next one starts where this ended.
                    tm = Mul(new double[] { 1, 0, 0, 1, w, 0 }, tm);
                }
                // Quote operators first move to the next line, as T* does.
                if (op == "'" || op == "\"") { tlm = Mul(new double[] { 1, 0, 0, 1, 0, -tl }, tlm); tm = (double[])tlm.Clone(); }
                if (op == "\"" && operands.Count >= 3)
                {
                    // word and character spacing are the first two operands, before the string
                    var a = Num(0); var b = Num(1);
                    if (!double.IsNaN(a)) tw = a;
                    if (!double.IsNaN(b)) tc = b;
                }
                if (op == "TJ")
                {
                    // The last array operand holds the TJ items; an End of zero means none was
                    // found.
                    var arrOp = operands.LastOrDefault(o => o.Kind == TokKind.Array);
                    if (arrOp.End == 0) return;
                    // The brackets are stripped and the inside tokenized again, so strings and
                    // numbers apply in order.
                    var arr = s.Substring(arrOp.Start + 1, arrOp.End - arrOp.Start - 2);
                    foreach (var t in PdfTok.Tokenize(arr))
                    {
                        if (t.Kind == TokKind.String) ShowString(PdfTok.StringBytes(arr, t), 0);
                        else if (PdfTok.TryNumber(arr, t, out var v)) ShowString(Array.Empty<byte>(), v);
                    }
                }
                else
                {
                    // Tj, ' and " show their last string operand.
                    var str = operands.LastOrDefault(o => o.Kind == TokKind.String);
                    if (str.End != 0) ShowString(PdfTok.StringBytes(s, str), 0);
                }
            }

            // Each form object gets the total Do count for its name in this stream, with 1 as the
            // fallback.
            foreach (var o in objs)
                if (o.Kind == ObjKind.Form)
                    o.FormUses = formUse.GetValueOrDefault(o.FormName, 1);
            return objs;
        }
    }
}
