/*
 * Finds the paragraphs on one page of a PDF by replaying its content streams and grouping shown
 * text into lines by position, font and spacing, and rewrites chosen paragraphs with new,
 * re-wrapped text. Scan and Apply each copy the chosen page into a new document. A Worker then
 * gathers the page content and its form XObject streams, and Collect runs Find over each stream
 * and numbers the paragraphs in order. Apply also calls Rewrite, which looks paragraphs up by
 * those numbers, so Gather and Collect must run first on the same page. Rewrite turns each
 * affected stream's text into a list of text spans, splices the replacements in and stores the
 * result back in the page or form.
 */
using System.Text;
using System.Globalization;

namespace ArtworkFixPro.Services;

/// <summary>
/// Edit a paragraph as a paragraph: rewrite its text, let the edit wrap on the widest of the
/// original lines, and add any extra lines below at the paragraph's line spacing. Paragraphs are
/// detected geometrically (consistent font + line leading), which also finds copy spread over
/// several text runs.
/// </summary>
public static class PdfReflow
{
    /// <summary>
    /// Lists every paragraph Collect accepts, including those marked not editable; the page copy
    /// and the Worker are thrown away afterwards.
    /// </summary>
    public static List<Paragraph> Scan(string srcPdf, int pageIndex)
    {
        using var src = PdfSharp.Pdf.IO.PdfReader.Open(srcPdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        using var tmp = new PdfSharp.Pdf.PdfDocument();
        // The index is clamped to the page range, so -3 picks the first page and 99 on a five-page
        // file picks the fifth.
        var page = tmp.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);
        var w = new Worker(tmp);
        w.Gather(page);
        return w.Collect();
    }

    /// <summary>
    /// Edits are keyed by the Id values Scan returned; the same clamping, gathering and collecting
    /// are repeated here so those Ids name the same paragraphs again.
    /// </summary>
    public static PdfEditReport Apply(string srcPdf, int pageIndex,
        IReadOnlyDictionary<int, string> edits, string outPdf)
    {
        using var src = PdfSharp.Pdf.IO.PdfReader.Open(srcPdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.Options.NoCompression = true;  // rewritten streams are written as plain text
        doc.Options.CompressContentStreams = false;
        var page = doc.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);
        var w = new Worker(doc);
        w.Gather(page);
        // The returned list is not needed here, but Collect fills the Worker's paragraph table
        // that Rewrite reads.
        w.Collect();
        w.Rewrite(page, edits);
        doc.Save(outPdf);
        w.Report.Path = outPdf;
        return w.Report;
    }

    /// <summary>Greedy word-wrap on explicit line breaks, measuring each word once.</summary>
    internal static List<string> Wrap(string text, Func<char, double> widthOf, double max)
    {
        // Each newline-separated block yields at least one line, an empty one when the block is
        // empty; a word wider than max is never split and gets a line of its own. Example with
        // every character 5 wide, a space 2 wide and max 35: "aaa bbb ccc" gives "aaa bbb"
        // (15+2+15 = 32) and then "ccc", because 32+2+15 = 49 exceeds 35.01.
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Runs of spaces collapse because empty entries are dropped.
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var cur = new StringBuilder();
            double w = 0, space = widthOf(' ');
            foreach (var word in words)
            {
                double ww = word.Sum(widthOf);
                // The 0.01 tolerance lets a line exactly as wide as max stay on one line despite
                // rounding.
                if (cur.Length > 0 && w + space + ww > max + 0.01) { lines.Add(cur.ToString()); cur.Clear(); w = 0; }
                if (cur.Length > 0) { cur.Append(' '); w += space; }
                cur.Append(word);
                w += ww;
            }
            lines.Add(cur.ToString());
        }
        return lines;
    }

    // ---------- one paragraph: the lines it spans, for both scanning and editing ----------

    private sealed class Piece
    {
        /// <summary>
        /// Offsets into the stream text: Start is where the string or array operand begins and End
        /// is where the show operator ends, so replacing the span replaces operand and operator
        /// together.
        /// </summary>
        public int Start, End;
        /// <summary>
        /// Advance of the shown text in unscaled text space, including character and word spacing,
        /// horizontal scaling and TJ adjustments.
        /// </summary>
        public double Width;
        public double[] Full = Array.Empty<double>();   // start point transform (ctm x text) at the piece
        public double[] Tlm = Array.Empty<double>();    // text line matrix at the piece
    }

    private sealed class Line
    {
        /// <summary>
        /// Distance from the start of the first piece to the end of the last piece, in the line's
        /// own text space.
        /// </summary>
        public double Width;
        public double Fs, Tc, Tw, Tz;
        /// <summary>
        /// Set when a joined piece differs in font, size or spacing from the line's first piece.
        /// </summary>
        public bool Mixed;
        /// <summary>
        /// Value of the run counter when the line began; pieces and lines only join within one run.
        /// </summary>
        public int Run;
        public double[] Full => Pieces[0].Full;          // orientation/size reference of the line
        public List<Piece> Pieces = new();               // what draws this line
        public string Text = "";
        public string Font = "";
        /// <summary>
        /// Cleared as soon as any joined piece has a code with no usable Unicode value.
        /// </summary>
        public bool Mapped = true;
    }

    private sealed class Para
    {
        /// <summary>
        /// The codec of the paragraph's first line.
        /// </summary>
        public PdfEdit.Codec Codec = null!;
        /// <summary>
        /// Index into the Worker's gathered streams, used by Rewrite to group edits per stream.
        /// </summary>
        public int StreamIndex;
        /// <summary>
        /// Position in the Worker's paragraph table, assigned by Collect.
        /// </summary>
        public int Id;
        public double LeadText; // distance between the first two lines, in text space
        public List<Line> Lines = new();
    }

    /// <summary>Why a paragraph may not be edited; empty when it may.</summary>
    private static string Why(Para p)
    {
        // The checks run in this order and the first failing one is the reason given.
        if (!p.Codec.Supported) return "the font " + p.Codec.Name + " cannot be edited";
        if (p.Lines.Any(l => !l.Mapped || l.Mixed)) return "its lines mix fonts or unknown characters";
        return Justified(p) ? "it is justified" : "";
    }

    /// <summary>
    /// Justified text has the right edge everywhere. Re-wrapping it would change how the lines
    /// are spaced, so such paragraphs are not offered for editing.
    /// </summary>
    private static bool Justified(Para p)
    {
        // Fewer than three lines never counts as justified. The last line is left out because it
        // normally stops short; with first-line widths 300, 300.5 and 299.9 the spread 0.6 is
        // under 0.002 × 300.5 + 0.15 ≈ 0.75, so the paragraph counts as justified.
        if (p.Lines.Count < 3) return false;
        var w = p.Lines.SkipLast(1).Select(l => l.Width).ToList();
        return w.Max() - w.Min() < 0.002 * w.Max() + 0.15;
    }

    private sealed class Worker
    {
        // ================= gathering =================

        private readonly PdfSharp.Pdf.PdfDocument _doc;
        /// <summary>
        /// One entry per stream: Form is null for the page content, Text is the unfiltered stream
        /// as Latin-1 and Resources is the dictionary its font names are looked up in.
        /// </summary>
        private readonly List<(PdfSharp.Pdf.PdfDictionary? Form, string Text, PdfSharp.Pdf.PdfDictionary? Resources)> _items = new();
        /// <summary>
        /// Compared by reference, so a resource dictionary or form reached twice is visited once,
        /// which also stops cycles.
        /// </summary>
        private readonly HashSet<object> _seen = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// One codec per font dictionary, so the characters recorded as used accumulate across all
        /// streams sharing that font.
        /// </summary>
        private readonly Dictionary<PdfSharp.Pdf.PdfDictionary, PdfEdit.Codec> _codecs = new(ReferenceEqualityComparer.Instance);

        public readonly PdfEditReport Report = new();
        private List<Para> _paras = new();

        public Worker(PdfSharp.Pdf.PdfDocument doc) => _doc = doc;

        /// <summary>
        /// Resolves an indirect reference to its object; other items pass through unchanged.
        /// </summary>
        private static PdfSharp.Pdf.PdfItem R(PdfSharp.Pdf.PdfItem i)
            => i is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : i;

        public void Gather(PdfSharp.Pdf.PdfPage page)
        {
            // All page content streams are joined into one text, which becomes stream 0; Rewrite
            // later replaces them with a single stream.
            var sb = new StringBuilder();
            foreach (var el in ((PdfSharp.Pdf.PdfArray)page.Contents).Elements)
                if (R(el) is PdfSharp.Pdf.PdfDictionary c && c.Stream != null)
                    sb.Append(Encoding.Latin1.GetString(c.Stream.UnfilteredValue)).Append('\n');
            var res = page.Elements.GetDictionary("/Resources");
            _items.Add((null, sb.ToString(), res));
            if (res != null) GatherForms(res, 0);
        }

        private void GatherForms(PdfSharp.Pdf.PdfDictionary res, int depth)
        {
            // Nesting deeper than 12 levels is ignored.
            if (depth > 12 || !_seen.Add(res)) return;
            if (R(res.Elements["/XObject"]) is not PdfSharp.Pdf.PdfDictionary xo) return;
            foreach (var key in xo.Elements.Keys)
            {
                if (R(xo.Elements[key]) is not PdfSharp.Pdf.PdfDictionary fm
                    || fm.Elements.GetName("/Subtype") != "/Form" || fm.Stream == null || !_seen.Add(fm)) continue;
                // A form without its own resources uses its parent's.
                var fres = R(fm.Elements["/Resources"]) as PdfSharp.Pdf.PdfDictionary ?? res;
                string s;
                // A stream that cannot be unfiltered is skipped rather than aborting the scan.
                try { s = Encoding.Latin1.GetString(fm.Stream.UnfilteredValue); } catch { continue; }
                _items.Add((fm, s, fres));
                GatherForms(fres, depth + 1);
            }
        }

        // ================= finding the paragraphs (geometry, any number of runs) =================

        private PdfEdit.Codec? CodecFor(PdfSharp.Pdf.PdfDictionary? res, string? fontName)
        {
            // A null result makes the caller end the current paragraph, so text in an unknown font
            // is never grouped.
            if (fontName == null || res == null) return null;
            if (R(res.Elements["/Font"]) is not PdfSharp.Pdf.PdfDictionary fonts
                || R(fonts.Elements[fontName]) is not PdfSharp.Pdf.PdfDictionary font) return null;
            if (!_codecs.TryGetValue(font, out var codec)) _codecs[font] = codec = PdfEdit.BuildCodec(font);
            return codec;
        }

        private static double[] Mul(double[] a, double[] b) => PdfObjects.Mul(a, b);

        /// <summary>
        /// Replays the stream's operators, tracking the graphics state, the text matrix and the
        /// text line matrix, and builds lines and paragraphs as text is shown; a paragraph is kept
        /// only when it reaches two lines.
        /// </summary>
        private List<Para> Find(string s, PdfSharp.Pdf.PdfDictionary? res, int streamIndex)
        {
            var toks = PdfTok.Tokenize(s);
            var g = new GState();
            var stack = new Stack<GState>();
            var operands = new List<Tok>();
            double[] tm = { 1, 0, 0, 1, 0, 0 }, tlm = { 1, 0, 0, 1, 0, 0 };
            var paras = new List<Para>();
            Para? cur = null;
            Line? curLine = null;
            double firstLead = 0;
            // Raised by painting, colour, state and XObject operators and by inline images; text
            // separated by any of them never joins the same line or paragraph.
            int run = 0;

            // NaN marks an operand that is not a number.
            double Num(int i) => PdfTok.TryNumber(s, operands[i], out var v) ? v : double.NaN;
            // True only for exactly n operands, all numeric.
            bool Nums(int n) => operands.Count == n && Enumerable.Range(0, n).All(i => !double.IsNaN(Num(i)));

            // ET does not call this, so lines from consecutive BT blocks can still form one
            // paragraph.
            void EndPara() { if (cur != null && cur.Lines.Count >= 2) paras.Add(cur); cur = null; curLine = null; }

            void ShowString(string op, int end)
            {
                var codec = CodecFor(res, g.Font);
                if (codec == null) { EndPara(); return; }
                // Two-byte fonts read codes high byte first; a trailing odd byte is ignored.
                int step = codec.TwoByte ? 2 : 1;
                var piece = new Piece { End = end };
                var text = new StringBuilder();
                double w = 0;
                bool mapped = codec.Supported;

                void Bytes(byte[] b)
                {
                    for (int i = 0; i + step <= b.Length; i += step)
                    {
                        int code = step == 2 ? (b[i] << 8) | b[i + 1] : b[i];
                        codec.Used.Add(code);   // if we rewrite this paragraph it keeps these characters
                        // Each glyph advances by (width/1000 × size + Tc, plus Tw for single-byte
                        // code 32) × Tz/100; width 500 at size 10 with no spacing and Tz 100 gives
                        // 5.
                        w += (codec.WidthOf(code) / 1000.0 * g.Fs + g.Tc + (step == 1 && code == 32 ? g.Tw : 0)) * g.Tz / 100.0;
                        // Codes without a Unicode value in 32..0xFFFE leave the text out and mark
                        // the piece as not mapped.
                        if (codec.ToUni.TryGetValue(code, out int u) && u > 31 && u < 0xFFFF)
                            text.Append((char)u);
                        else mapped = false;
                    }
                }

                if (op == "TJ")
                {
                    var arr = operands.LastOrDefault(o => o.Kind == TokKind.Array);
                    // A default token has End 0, which here means no array operand was found.
                    if (arr.End == 0) { EndPara(); return; }
                    // The brackets are cut off so the array's elements are tokenized in isolation.
                    var body = s.Substring(arr.Start + 1, arr.End - arr.Start - 2);
                    foreach (var t in PdfTok.Tokenize(body))
                    {
                        if (t.Kind == TokKind.String) Bytes(PdfTok.StringBytes(body, t));
                        else if (PdfTok.TryNumber(body, t, out double k)) w -= k / 1000.0 * g.Fs * g.Tz / 100.0;
                    }
                    piece.Start = arr.Start;
                }
                else
                {
                    var str = operands.LastOrDefault(o => o.Kind == TokKind.String);
                    if (str.End == 0) { EndPara(); return; }
                    Bytes(PdfTok.StringBytes(s, str));
                    piece.Start = str.Start;
                }

                piece.Width = w;
                // Start point of the piece: the text matrix combined with the current
                // transformation matrix.
                var full = Mul(tm, g.Ctm);
                piece.Full = full;
                piece.Tlm = (double[])tlm.Clone();
                // Advances the text matrix past the shown text so the next piece starts where this
                // one ends.
                tm = Mul(new[] { 1.0, 0, 0, 1, w, 0 }, tm);

                // A piece that continues the current line in the same run joins it; a wide gap becomes a space.
                if (curLine != null && curLine.Run == run)
                {
                    var f = curLine.Full;
                    var last = curLine.Pieces[^1];
                    double det = f[0] * f[3] - f[1] * f[2];
                    if (Math.Abs(det) > 1e-9)
                    {
                        double dx = full[4] - f[4], dy = full[5] - f[5];
                        // Inverts the line's 2×2 matrix to express the piece's offset in the
                        // line's text space: x along the line, y across it.
                        double x = (dx * f[3] - dy * f[2]) / det;
                        double y = (-dx * f[1] + dy * f[0]) / det;
                        // Scale of the line's text space, used to compare offsets in page units.
                        double gs = Math.Sqrt(Math.Abs(det));
                        double lineEnd = (last == curLine.Pieces[0] ? 0 : OffsetInLine(curLine, last)) + last.Width;
                        // The piece must sit on the line's baseline within 0.3 units and start no
                        // earlier than half a unit before the line's end. Example with identity
                        // matrix, line at x 100 width 50: a piece at x 152 joins, and since the
                        // gap 2 is below 0.3 × size 10 = 3 no space is added.
                        if (Math.Abs(y * gs) < 0.3 && x >= lineEnd - 0.5 / gs)
                        {
                            bool same = g.Font == curLine.Font && Math.Abs(g.Fs - curLine.Fs) < 1e-6
                                && g.Tc == curLine.Tc && g.Tz == curLine.Tz && g.Tw == curLine.Tw;
                            if (!same) curLine.Mixed = true;
                            if (x - lineEnd > 0.3 * g.Fs && curLine.Text.Length > 0
                                && !curLine.Text.EndsWith(' ') && !text.ToString().StartsWith(' '))
                                curLine.Text += " ";
                            curLine.Text += text.ToString();
                            curLine.Pieces.Add(piece);
                            // The line now ends where this piece ends, measured from the line's
                            // start.
                            curLine.Width = x + w;
                            curLine.Mapped &= mapped;
                            return;
                        }
                    }
                }

                // Blank text that did not join a line ends the paragraph.
                if (text.ToString().Trim().Length == 0)
                { EndPara(); return; }   // blank text ends the paragraph

                var line = new Line { Font = g.Font, Fs = g.Fs, Tc = g.Tc, Tw = g.Tw, Tz = g.Tz, Run = run,
                    Mapped = mapped, Text = text.ToString(), Width = w };
                line.Pieces.Add(piece);

                bool cont = false;
                // A new line continues the paragraph only within the same run, with identical font
                // and spacing, and the same matrix orientation and scale.
                if (cur != null && curLine != null && curLine.Run == run
                    && curLine.Font == line.Font && Math.Abs(curLine.Fs - line.Fs) < 1e-6
                    && curLine.Tc == line.Tc && curLine.Tz == line.Tz && curLine.Tw == line.Tw
                    && Same(curLine.Full, line.Full))
                {
                    // Position relative to the previous line, in its text space: below it by
                    // roughly a line (paragraph breaks), indent bounded (bullets/indenting).
                    double dx = line.Full[4] - curLine.Full[4], dy = line.Full[5] - curLine.Full[5];
                    double det = line.Full[0] * line.Full[3] - line.Full[1] * line.Full[2];
                    if (Math.Abs(det) > 1e-9)
                    {
                        double x = (dx * line.Full[3] - dy * line.Full[2]) / det;
                        double y = (-dx * line.Full[1] + dy * line.Full[0]) / det;
                        double gs = Math.Sqrt(Math.Abs(det));
                        // Drop below the previous line in the new line's text space; positive
                        // means lower.
                        var drop = -y;
                        // The gap between the first two lines sets the leading; later gaps must
                        // lie within 12% of it, so with 12 a drop of 13.2 is accepted and 13.5 is
                        // not.
                        bool leadOk = cur.Lines.Count == 1 || Math.Abs(drop - firstLead) <= 0.12 * firstLead;
                        // The left edges must line up within 0.6 units, and the drop must be
                        // between 0.6 and 3 font sizes.
                        if (Math.Abs(x * gs) < 0.6 && drop > 0.6 * line.Fs && drop < 3 * line.Fs && leadOk)
                        {
                            if (cur.Lines.Count == 1) { firstLead = drop; cur.LeadText = drop; }
                            cont = true;
                        }
                    }
                }
                // A new paragraph takes the codec of its first line.
                if (!cont) { EndPara(); cur = new Para { Codec = codec, StreamIndex = streamIndex }; }
                cur!.Lines.Add(line);
                curLine = line;
            }

            bool inText = false;
            for (int ti = 0; ti < toks.Count; ti++)
            {
                var tok = toks[ti];
                // An inline image separates runs and ends the paragraph.
                if (tok.Kind == TokKind.InlineImage) { run++; EndPara(); operands.Clear(); continue; }
                if (tok.Kind != TokKind.Operator) { operands.Add(tok); continue; }
                var op = s.Substring(tok.Start, tok.End - tok.Start);
                switch (op)
                {
                    case "q": stack.Push(g.Copy()); break;
                    // An unmatched Q is ignored and keeps the current state.
                    case "Q": if (stack.Count > 0) g = stack.Pop(); break;
                    // The new matrix is premultiplied, which matches how cm concatenates.
                    case "cm": if (Nums(6)) g.Ctm = Mul(new[] { Num(0), Num(1), Num(2), Num(3), Num(4), Num(5) }, g.Ctm); break;
                    case "BT": inText = true; tm = new[] { 1.0, 0, 0, 1, 0, 0 }; tlm = (double[])tm.Clone(); break;
                    case "ET": inText = false; break;
                    case "Tf":
                        if (operands.Count >= 2 && operands[0].Kind == TokKind.Name)
                        {
                            g.Font = s.Substring(operands[0].Start, operands[0].End - operands[0].Start);
                            // A negative size is treated as its magnitude.
                            if (!double.IsNaN(Num(1))) g.Fs = Math.Abs(Num(1));
                        }
                        break;
                    case "Tc": if (Nums(1)) g.Tc = Num(0); break;
                    case "Tw": if (Nums(1)) g.Tw = Num(0); break;
                    case "Tz": if (Nums(1)) g.Tz = Num(0); break;
                    case "TL": if (Nums(1)) g.Tl = Num(0); break;
                    case "Td": if (Nums(2)) { tlm = Mul(new[] { 1.0, 0, 0, 1, Num(0), Num(1) }, tlm); tm = (double[])tlm.Clone(); } break;
                    // TD also sets the leading to minus its vertical offset, so a later T* steps
                    // down by the same amount.
                    case "TD": if (Nums(2)) { g.Tl = -Num(1); tlm = Mul(new[] { 1.0, 0, 0, 1, Num(0), Num(1) }, tlm); tm = (double[])tlm.Clone(); } break;
                    case "Tm": if (Nums(6)) { tlm = new[] { Num(0), Num(1), Num(2), Num(3), Num(4), Num(5) }; tm = (double[])tlm.Clone(); } break;
                    case "T*": tlm = Mul(new[] { 1.0, 0, 0, 1, 0, -g.Tl }, tlm); tm = (double[])tlm.Clone(); break;
                    case "Tj": case "TJ":
                        // Show operators outside BT…ET are ignored.
                        if (!inText) break;
                        ShowString(op, tok.End);
                        break;
                    // The ' and " operators move to a new line (" setting the word and character
                    // spacing first) and show text at once. The text is not measured, so they also
                    // end the current paragraph.
                    case "'": case "\"":
                        if (op == "\"" && operands.Count == 3 && !double.IsNaN(Num(0)) && !double.IsNaN(Num(1))) { g.Tw = Num(0); g.Tc = Num(1); }
                        tlm = Mul(new[] { 1.0, 0, 0, 1, 0, -g.Tl }, tlm); tm = (double[])tlm.Clone();
                        EndPara(); break; // line show: conservatively a break
                    // painting, colour, state and XObject operators separate runs
                    case "sc": case "f*": case "B*": case "b*": case "rg": case "RG": case "SC": case "cs":
                    case "gs": case "CS": case "Tr": case "sh": case "Do": case "scn": case "SCN": case "B":
                    case "F": case "G": case "K": case "S": case "b": case "f": case "g": case "k": case "s":
                        run++;
                        break;
                }
                // Operands are dropped after every operator, including ones this switch does not
                // handle.
                operands.Clear();
            }
            EndPara();
            return paras;
        }

        /// <summary>
        /// Compares only the 2×2 part, so differently placed lines with the same orientation and
        /// scale match.
        /// </summary>
        private static bool Same(double[] a, double[] b) => Math.Abs(a[0] - b[0]) < 1e-4 && Math.Abs(a[1] - b[1]) < 1e-4
            && Math.Abs(a[2] - b[2]) < 1e-4 && Math.Abs(a[3] - b[3]) < 1e-4;

        // Horizontal offset of a piece from the start of its line, in the line's text space.
        internal static double OffsetInLine(Line l, Piece p)
        {
            // Uses the same matrix inversion as the joining test in ShowString.
            var f = l.Full;
            double det = f[0] * f[3] - f[1] * f[2];
            double dx = p.Full[4] - f[4], dy = p.Full[5] - f[5];
            return (dx * f[3] - dy * f[2]) / det;
        }

        private sealed class GState
        {
            public string? Font;
            public double Tc, Tw, Tl;
            public double[] Ctm = { 1, 0, 0, 1, 0, 0 };
            public double Fs = 12, Tz = 100;

            public GState Copy()
            {
                // The matrix array is cloned so the saved copy and the current state never share
                // it.
                var c = (GState)MemberwiseClone();
                c.Ctm = (double[])Ctm.Clone();
                return c;
            }
        }

        // ================= collecting and rewriting =================

        public List<Paragraph> Collect()
        {
            // Ids are numbered across all gathered streams in gathering order, so the same page
            // always yields the same numbering.
            _paras = new List<Para>();
            var list = new List<Paragraph>();
            for (int si = 0; si < _items.Count; si++)
                foreach (var p in Find(_items[si].Text, _items[si].Resources, si))
                {
                    p.Id = _paras.Count;
                    _paras.Add(p);
                    // Paragraphs with mixed lines, and below those whose widest line is under ten
                    // font sizes, still take an Id but are not listed.
                    if (p.Lines.Any(l => l.Mixed)) continue;
                    var first = p.Lines[0];
                    if (p.Lines.Max(l => l.Width) < 10 * first.Fs) continue;
                    var why = Why(p);
                    var m = p.Lines[0].Full;
                    list.Add(new Paragraph
                    {
                        Id = p.Id,
                        Font = p.Codec.Name,
                        FontSize = Math.Round(p.Lines[0].Fs * Math.Sqrt(Math.Abs(m[0] * m[3] - m[1] * m[2])), 1),
                        Lines = p.Lines.Count,
                        Editable = why.Length == 0,
                        Why = why,
                        Text = Join(p.Lines),
                    });
                }
            return list;
        }

        /// <summary>
        /// Line texts are trimmed and joined with single spaces, except after a trailing hyphen:
        /// "inter-" and "national" give "inter-national".
        /// </summary>
        private static string Join(List<Line> lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
            {
                var part = l.Text.Trim();
                if (sb.Length > 0 && sb[^1] != '-') sb.Append(' ');
                sb.Append(part);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bytes 0x41 0x42 become "&lt;4142&gt;".
        /// </summary>
        private static string Hex(IEnumerable<byte> b) => "<" + Convert.ToHexString(b.ToArray()) + ">";

        private static string F(double v)
        {
            // Rounded to five decimals in invariant culture; -0.000001 rounds to "-0", which is
            // written as "0".
            var t = Math.Round(v, 5).ToString("0.#####", CultureInfo.InvariantCulture);
            return t == "-0" ? "0" : t;
        }

        public void Rewrite(PdfSharp.Pdf.PdfPage page, IReadOnlyDictionary<int, string> edits)
        {
            // Edits for Ids that match no paragraph are ignored; each stream's text is rebuilt
            // once with all its replacements.
            foreach (var group in _paras.Where(p => edits.ContainsKey(p.Id)).GroupBy(p => p.StreamIndex))
            {
                var (form, text, _) = _items[group.Key];
                var repl = new List<(int Start, int End, string With)>();
                foreach (var p in group)
                {
                    var why = Why(p);
                    // A paragraph is checked again here because Rewrite may be asked for Ids that
                    // were listed as not editable or not listed at all.
                    if (why.Length > 0) { Report.Refused.Add("a paragraph (" + why + ")"); continue; }
                    var first = p.Lines[0];
                    // The new text wraps on the widest original line, in the same text-space units
                    // WidthOf returns.
                    double max = p.Lines.Max(l => l.Width);

                    // Same formula as the measurement in Find, using the first line's size and
                    // spacing; a character the font cannot encode measures 0 and is refused below.
                    double WidthOf(char ch) => p.Codec.FromUni.TryGetValue(ch, out int c)
                        ? (p.Codec.WidthOf(c) / 1000.0 * first.Fs + first.Tc + (ch == ' ' && !p.Codec.TwoByte ? first.Tw : 0)) * first.Tz / 100.0
                        : 0;

                    var wrapped = PdfReflow.Wrap(edits[p.Id], WidthOf, max);
                    string? problem = null;
                    var encoded = new List<List<byte>>();
                    foreach (var line in wrapped)
                    {
                        var bytes = new List<byte>();
                        foreach (char ch in line)
                        {
                            if (!p.Codec.FromUni.TryGetValue(ch, out int code))
                            { problem = $"the font {p.Codec.Name} has no character '{ch}'"; break; }
                            // An embedded font may only be given codes already shown somewhere
                            // with that font during the scan.
                            if (p.Codec.Embedded && !p.Codec.Used.Contains(code))
                            { problem = $"'{ch}' is not available in the embedded font {p.Codec.Name} (it only holds the characters already used)"; break; }
                            if (p.Codec.TwoByte) { bytes.Add((byte)(code >> 8)); bytes.Add((byte)code); }
                            else bytes.Add((byte)code);
                        }
                        if (problem != null) break;
                        encoded.Add(bytes);
                    }
                    if (problem != null)
                    {
                        // The same problem is reported once even when several paragraphs hit it.
                        if (!Report.Refused.Contains(problem)) Report.Refused.Add(problem);
                        continue;
                    }

                    int oldCount = p.Lines.Count, newCount = encoded.Count;
                    // Every piece of every old line is replaced: the first piece of line n gets
                    // new line n, the rest become empty shows. Positioning operators between
                    // pieces stay, so each new line starts where the old one did and surplus old
                    // lines show nothing.
                    for (int li = 0; li < oldCount; li++)
                    {
                        var pieces = p.Lines[li].Pieces;
                        for (int pi = 0; pi < pieces.Count; pi++)
                            repl.Add((pieces[pi].Start, pieces[pi].End, (pi == 0 && li < newCount ? Hex(encoded[li]) : "<>") + " Tj"));
                    }
                    if (newCount > oldCount)
                    {
                        // extra lines go below, at the paragraph's leading; then the text line
                        // matrix of the last original piece is restored for what follows it
                        var extra = new StringBuilder();
                        var tlm = first.Pieces[0].Tlm;
                        for (int li = oldCount; li < newCount; li++)
                        {
                            var m = Mul(new[] { 1.0, 0, 0, 1, 0, -li * p.LeadText }, tlm);
                            extra.Append(' ').Append(string.Join(" ", m.Select(F))).Append(" Tm ").Append(Hex(encoded[li])).Append(" Tj");
                        }
                        var lastPieces = p.Lines[oldCount - 1].Pieces;
                        var last = lastPieces[^1];
                        // Restoring the last piece's line matrix keeps positioning operators after
                        // it relative to the same place as before.
                        extra.Append(' ').Append(string.Join(" ", last.Tlm.Select(F))).Append(" Tm");
                        // A zero-length span inserts the extra lines right after the last original
                        // show operator.
                        repl.Add((last.End, last.End, extra.ToString()));
                    }
                    Report.TextsReplaced++;
                    Report.Notes.Add($"re-flowed a paragraph from {oldCount} to {newCount} lines");
                }

                if (repl.Count == 0) continue;
                // Spans are spliced in start order, and at an equal start a non-empty span comes
                // before an insertion; each span must start no earlier than the previous one
                // ended.
                repl = repl.OrderBy(r => r.Start).ThenBy(r => r.End - r.Start == 0 ? 1 : 0).ToList();
                var sb = new StringBuilder(text.Length + 256);
                int pos = 0;
                foreach (var (start, end, with) in repl)
                {
                    // The original text between spans is copied unchanged.
                    sb.Append(text, pos, start - pos).Append(with);
                    pos = end;
                }
                sb.Append(text, pos, text.Length - pos);
                var result = sb.ToString();

                if (form == null)
                {
                    // All page content is replaced by one new stream, written uncompressed by the
                    // document options set in Apply.
                    var stream = new PdfSharp.Pdf.PdfDictionary(_doc);
                    _doc.Internals.AddObject(stream);
                    stream.CreateStream(Encoding.Latin1.GetBytes(result));
                    page.Elements["/Contents"] = stream.Reference;
                }
                else
                {
                    // The filter entries are removed because the new value is stored as raw bytes.
                    form.Elements.Remove("/Filter");
                    form.Elements.Remove("/DecodeParms");
                    form.Stream.Value = Encoding.Latin1.GetBytes(result);
                }
            }
        }
    }
}
