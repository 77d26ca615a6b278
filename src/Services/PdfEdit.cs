/*
 * Copies one page of a PDF into a new document and either lists the colours and text runs its
 * artwork is drawn with, or rewrites its content streams with colour swaps and text edits. Scan
 * and Apply both build an Editor over that copied page. Run joins the page's streams, gathers the
 * forms and tiling patterns reachable from its resources, and passes every stream through Rewrite
 * once to collect and, for Apply, a second time to replace. Rewrite tokenizes a stream, tracks the
 * graphics state and splices new operators into the text. ShowText decodes strings through a
 * per-font Codec from BuildCodec, whose glyph widths also size the replacement text.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Services;

/// <summary>
/// Edits the artwork itself in a PDF, rather than painting over it.
///
/// It reads the page's content stream, works out every colour the artwork is drawn
/// in and every piece of text with the font it is set in, and rewrites the stream
/// with the replacements in it. What we put in is only the new text and a colour
/// operator.
///
/// The parts of the page drawn by form XObjects and tiling patterns are edited in
/// place too, in each form's own dictionary, and a form without resources of its own
/// is read with the resources it is taken up in. What cannot be edited is left alone.
/// </summary>
public static class PdfEdit
{
    /// <summary>
    /// Runs only the collect pass, with empty swap and edit lists, so nothing is rewritten. The
    /// page index is clamped into range: 9 on a three-page file gives page 2, and -1 gives page 0.
    /// </summary>
    public static (List<ColourUse> colours, List<TextRun> runs) Scan(string srcPdf, int pageIndex)
    {
        using var src = PdfReader.Open(srcPdf, PdfDocumentOpenMode.Import);
        using var tmp = new PdfDocument();
        var page = tmp.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);
        var ed = new Editor(tmp, new(), new());
        ed.Run(page, collectOnly: true);
        // Colours come back most used first. Runs come back in the order the streams were read:
        // the page's own text first, then each form's.
        return (ed.Uses.Values.OrderByDescending(u => u.Count).ToList(), ed.Runs);
    }

    /// <summary>
    /// Uses the same clamped page index as Scan. The Editor runs both passes, so Used and the
    /// report are filled before any replacement is made.
    /// </summary>
    public static PdfEditReport Apply(string srcPdf, int pageIndex,
        List<ColourSwap> swaps, List<TextEdit> texts, string outPdf)
    {
        using var src = PdfReader.Open(srcPdf, PdfDocumentOpenMode.Import);
        using var doc = new PdfDocument();
        // The new streams go in uncompressed.
        doc.Options.NoCompression = true;
        doc.Options.CompressContentStreams = false;
        var page = doc.AddPage(src.Pages[Math.Min(Math.Max(0, pageIndex), src.Pages.Count - 1)]);
        var ed = new Editor(doc, swaps, texts);
        ed.Run(page, collectOnly: false);
        doc.Save(outPdf);
        // The path is set only after Save has returned without throwing.
        ed.Report.Path = outPdf;
        return ed.Report;
    }

    /// <summary>
    /// Follows an indirect reference to the object it points at. Any other item is returned as it
    /// is.
    /// </summary>
    static PdfItem R(PdfItem i) => i is PdfReference r ? r.Value : i;

    /// <summary>The colour space a paint is in. For a named space the definition is held
    /// in the resources, and the resolved definition is what the edit has to know.</summary>
    sealed class Cs { public string Kind = "other"; public string Name; public string Spot; }
    /// <summary>
    /// The colour and text state that Rewrite tracks while it walks one stream. q pushes a Copy and
    /// Q pops it back.
    /// </summary>
    sealed class St
    {
        /// <summary>
        /// Both paints start in gray, as a content stream does before any colour space is set.
        /// </summary>
        public Cs Fill = new() { Kind = "gray" }, Stroke = new() { Kind = "gray" };
        /// <summary>Set once the current paint has been replaced, so a later colour set in
        /// the same space is written out again.</summary>
        public bool FillReplaced, StrokeReplaced;
        /// <summary>
        /// Tz is horizontal scaling in percent, so 100 means unscaled.
        /// </summary>
        public double FontSize = 12, Tz = 100;
        public string FontName;
        /// <summary>
        /// A shallow copy, so a copy and its original share their Cs objects. This holds only
        /// because Rewrite always puts new Cs objects in Fill and Stroke and never changes an
        /// existing one.
        /// </summary>
        public St Copy() => (St)MemberwiseClone();
    }

    // ─────────────────────────────────────────────────── FONT CODEC ──

    /// <summary>Decodes a font's character codes (what sits inside a string) into Unicode
    /// and encodes characters back into codes, and keeps the advance width of each code.</summary>
    internal sealed class Codec
    {
        /// <summary>
        /// The display name from Pretty, used in Runs and in refusal messages.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Supported means codes can be decoded and new text encoded. TwoByte means each code takes
        /// two bytes. Embedded means the descriptor carries a font file.
        /// </summary>
        public bool Supported, TwoByte, Embedded;
        public Dictionary<int, int> ToUni = new();
        /// <summary>
        /// The reverse of ToUni. When several codes map to one character, the lowest code is kept
        /// (see BuildCodec).
        /// </summary>
        public Dictionary<int, int> FromUni = new();
        /// <summary>
        /// Codes seen while collecting. For an embedded font, a replacement may use only these
        /// codes.
        /// </summary>
        public HashSet<int> Used = new();
        public Dictionary<int, double> Widths = new(); // 1/1000 em
        /// <summary>
        /// A code with no recorded width falls back to DefaultW.
        /// </summary>
        public double WidthOf(int code) => Widths.TryGetValue(code, out var w) ? w : DefaultW;
        public double DefaultW = 500;
        /// <summary>
        /// Why the font cannot be edited. It stays empty when Supported is set.
        /// </summary>
        public string Why = "";
    }

    /// <summary>
    /// Strips the leading slash and a six-character subset prefix ending in '+', so "/ABCDEF+Name"
    /// becomes "Name". An empty name gives "a font".
    /// </summary>
    internal static string Pretty(string baseFont)
    {
        var n = baseFont.TrimStart('/');
        return n.Length > 7 && n[6] == '+' ? n[7..] : (n.Length == 0 ? "a font" : n);
    }

    /// <summary>
    /// A Type0 font takes its descriptor and widths from its first descendant font. It is supported
    /// only with an Identity encoding and a ToUnicode map. A Type1, TrueType or MMType1 font is
    /// supported with a ToUnicode map, or without one when its encoding is WinAnsi or absent. Any
    /// other font returns early with Why set and no widths.
    /// </summary>
    internal static Codec BuildCodec(PdfDictionary font)
    {
        var c = new Codec { Name = Pretty(font.Elements.GetName("/BaseFont")) };
        var subtype = font.Elements.GetName("/Subtype");
        PdfDictionary? desc = font;
        if (subtype == "/Type0")
        {
            if (R(font.Elements["/DescendantFonts"]) is PdfArray d && d.Elements.Count > 0)
                desc = R(d.Elements[0]) as PdfDictionary;
        }
        var fd = desc is not null ? R(desc.Elements["/FontDescriptor"]) as PdfDictionary : null;
        // Any one of the three font file keys counts as embedded.
        c.Embedded = fd is not null && (fd.Elements["/FontFile"] is not null
            || fd.Elements["/FontFile2"] is not null || fd.Elements["/FontFile3"] is not null);

        Dictionary<int, int>? toUni = null;
        if (R(font.Elements["/ToUnicode"]) is PdfDictionary tu && tu.Stream is not null)
        {
            // Latin-1 keeps each stream byte as one character for the CMap parser. A parse failure
            // is treated as having no map.
            try { toUni = PdfFontEmbedder.ParseToUnicode(Encoding.Latin1.GetString(tu.Stream.UnfilteredValue)); }
            catch { toUni = null; }
        }

        if (subtype == "/Type0")
        {
            // An encoding given as a CMap stream is not a name, so it reads as "" and is refused
            // below.
            var enc = R(font.Elements["/Encoding"]) as PdfName;
            var encName = enc?.Value ?? "";
            if (encName != "/Identity-H" && encName != "/Identity-V")
            { c.Why = "this font uses a text encoding that cannot be edited"; return c; }
            if (toUni is null) { c.Why = "this font has no text map"; return c; }
            c.TwoByte = true;
            c.ToUni = toUni;
            c.Supported = true;
        }
        else if (subtype == "/Type1" || subtype == "/TrueType" || subtype == "/MMType1")
        {
            var enc = R(font.Elements["/Encoding"]);
            // GetName yields "" for a missing /BaseEncoding, so a dictionary with neither
            // /Differences nor a base encoding counts as standard.
            var standard = enc is null || (enc is PdfName ep && ep.Value == "/WinAnsiEncoding")
                || (enc is PdfDictionary ed2 && ed2.Elements["/Differences"] is null
                    && ed2.Elements.GetName("/BaseEncoding") is ""
                        or "/WinAnsiEncoding");
            // A ToUnicode map takes precedence over whatever the encoding says.
            if (toUni is not null) { c.ToUni = toUni; c.Supported = true; }
            else if (standard)
            {
                // Single-byte fonts without a text map: the code is the Windows-1252
                // code chart, which is how the glyphs are addressed. Codes under 32 are
                // the control characters and are not text.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var w = Encoding.GetEncoding(1252);
                for (int code = 32; code < 256; code++)
                {
                    var ch = w.GetString(new[] { (byte)code });
                    // Bytes that have no character in code page 1252 decode to U+FFFD and are kept
                    // out of the map.
                    if (ch.Length == 1 && ch[0] != '\uFFFD') c.ToUni[code] = ch[0];
                }
                c.Supported = true;
            }
            else { c.Why = "this font's character codes are not plain text"; return c; }
        }
        else { c.Why = "this kind of font cannot be edited"; return c; }

        // Ascending code order makes the first, lowest code win. With ToUni {5→'A', 3→'A'},
        // FromUni['A'] becomes 3.
        foreach (var kv in c.ToUni.OrderBy(k => k.Key))
            if (!c.FromUni.ContainsKey(kv.Value)) c.FromUni[kv.Value] = kv.Key;

        LoadWidths(font, desc, fd, c);
        return c;
    }

    /// <summary>
    /// Caches the typeface once it is found. A failed lookup leaves this null, so the lookup is
    /// tried again on the next call.
    /// </summary>
    static System.Windows.Media.GlyphTypeface? _arial;
    /// <summary>Arial, where the machine has it. Used only for the widths of a font that
    /// records none.</summary>
    static System.Windows.Media.GlyphTypeface? Arial()
    {
        if (_arial is not null) return _arial;
        try
        {
            if (new System.Windows.Media.Typeface("Arial").TryGetGlyphTypeface(out var g))
                _arial = g;
        }
        catch { }
        return _arial;
    }

    /// <summary>
    /// For two-byte fonts, widths come from /DW and /W, with /DW defaulting to 1000 and no Arial
    /// fallback. Simple fonts read /Widths from /FirstChar, take /MissingWidth as the default, and
    /// use Arial widths when none are recorded. Any exception keeps whatever was loaded before it
    /// was thrown.
    /// </summary>
    static void LoadWidths(PdfDictionary font, PdfDictionary? descSrc, PdfDictionary? fd, Codec c)
    {
        try
        {
            if (c.TwoByte && descSrc is not null)
            {
                c.DefaultW = descSrc.Elements.ContainsKey("/DW") ? descSrc.Elements.GetInteger("/DW") : 1000;
                if (R(descSrc.Elements["/W"]) is PdfArray w)
                {
                    var a = w.Elements;
                    // /W holds two forms of entry. "c [w1 w2 ...]" sets consecutive codes from c,
                    // and "first last w" sets a whole range to one width. For example, [1 [500
                    // 600] 10 12 250] gives 1→500, 2→600 and 10 to 12→250.
                    for (int i = 0; i < a.Count; )
                    {
                        // A stray non-integer entry is skipped one element at a time until a start
                        // code is found.
                        if (R(a[i]) is not PdfInteger s) { i++; continue; }
                        if (i + 1 < a.Count && R(a[i + 1]) is PdfArray arr)
                        {
                            for (int k = 0; k < arr.Elements.Count; k++)
                                if (R(arr.Elements[k]) is PdfItem wi) c.Widths[s.Value + k] = Num(wi);
                            i += 2;
                        }
                        else if (i + 2 < a.Count && R(a[i + 1]) is PdfInteger e)
                        {
                            var v = Num(R(a[i + 2]));
                            // One range fills at most 70000 codes.
                            for (int k = s.Value; k <= e.Value && k - s.Value < 70000; k++) c.Widths[k] = v;
                            i += 3;
                        }
                        else i++;
                    }
                }
                return;
            }
            // With no /FirstChar, the first width belongs to code 0. With FirstChar 32, Widths[0]
            // is the width of code 32.
            var first = font.Elements.ContainsKey("/FirstChar") ? font.Elements.GetInteger("/FirstChar") : 0;
            if (R(font.Elements["/Widths"]) is PdfArray wd)
                for (int i = 0; i < wd.Elements.Count; i++) c.Widths[first + i] = Num(R(wd.Elements[i]));
            if (fd is not null && fd.Elements.ContainsKey("/MissingWidth"))
                c.DefaultW = fd.Elements.GetInteger("/MissingWidth");

            // No widths recorded at all: take them from Arial rather than from a flat guess.
            if (c.Widths.Count == 0) ArialWidths(c);
        }
        catch { }
    }

    /// <summary>
    /// Apart from LoadWidths, so that a font with widths of its own never needs the WPF font
    /// types, which are only there where the Windows desktop runtime is.
    /// </summary>
    static void ArialWidths(Codec c)
    {
        // AdvanceWidths are fractions of an em, so they are multiplied by 1000 to match the other
        // widths. Characters Arial lacks keep DefaultW.
        var typeface = Arial();
        if (typeface is not null)
            foreach (var kv in c.ToUni)
                if (typeface.CharacterToGlyphMap.TryGetValue(kv.Value, out var gi)
                    && typeface.AdvanceWidths.TryGetValue(gi, out var aw))
                    c.Widths[kv.Key] = aw * 1000;
    }
    /// <summary>
    /// Integers and reals give their value, and anything else counts as 0.
    /// </summary>
    static double Num(PdfItem i) => i is PdfInteger n ? n.Value : i is PdfReal r ? r.Value : 0;

    // ───────────────────────────────────────────────────── THE PASS ──

    sealed class Editor
    {
        readonly PdfDocument _doc;
        readonly List<ColourSwap> _swaps;
        readonly List<TextEdit> _texts;
        /// <summary>
        /// Colour uses keyed by KeyOf, filled only on the collect pass.
        /// </summary>
        public readonly Dictionary<string, ColourUse> Uses = new();
        public readonly List<TextRun> Runs = new();
        public readonly PdfEditReport Report = new();
        /// <summary>
        /// Keyed by the font dictionary's identity, so each font is built once. This also lets the
        /// Used codes from the collect pass carry into the replace pass.
        /// </summary>
        readonly Dictionary<PdfDictionary, Codec> _codecs = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Identity set of resource dictionaries and forms already visited. It stops reference
        /// cycles and keeps a shared form from being listed, and so edited, twice.
        /// </summary>
        readonly HashSet<object> _seen = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Dict is null for the page's joined stream and the form's dictionary otherwise. Res is
        /// the resource dictionary that names in Content are looked up in.
        /// </summary>
        readonly List<(PdfDictionary? Dict, string Content, PdfDictionary? Res)> _items = new();
        /// <summary>
        /// Makes each refusal message appear in the report only once.
        /// </summary>
        readonly HashSet<string> _refusedKeys = new();

        public Editor(PdfDocument doc, List<ColourSwap> swaps, List<TextEdit> texts)
        { _doc = doc; _swaps = swaps; _texts = texts; }

        static PdfItem? R(PdfItem? i) => i is PdfReference r ? r.Value : i;

        public void Run(PdfPage page, bool collectOnly)
        {
            var res = page.Elements.GetDictionary("/Resources");

            // 1. The page's own content streams, joined.
            var sb = new StringBuilder();
            // Latin-1 maps each byte to one character and back, so unedited bytes survive the
            // round trip. The newline keeps tokens at the end of one stream and the start of the
            // next from running together.
            foreach (PdfItem? it in ((PdfArray)page.Contents).Elements)
                if (R(it) is PdfDictionary cd && cd.Stream is not null)
                    sb.Append(Encoding.Latin1.GetString(cd.Stream.UnfilteredValue)).Append('\n');
            _items.Add((null, sb.ToString(), res));

            // 2. Every form the page can draw.
            if (res is not null) Gather(res, 0);

            // 3. Collect everything first, so the report is complete even on a preview.
            foreach (var (_, s, r) in _items) Rewrite(s, r, collect: true);
            // Scan stops here, so nothing in the document is changed.
            if (collectOnly) return;

            // 4. Replace, writing back every stream that changed.
            for (int i = 0; i < _items.Count; i++)
            {
                var (d, s, r) = _items[i];
                var n = Rewrite(s, r, collect: false);
                // Rewrite hands back the original string when it spliced nothing, so an unchanged
                // stream is never written again.
                if (n == s) continue;
                if (d is null)
                {
                    // The page's own streams are replaced by one new stream.
                    var ns = new PdfDictionary(_doc);
                    // The new stream is registered as an indirect object so that /Contents can
                    // point at it.
                    _doc.Internals.AddObject(ns);
                    ns.CreateStream(Encoding.Latin1.GetBytes(n));
                    page.Elements["/Contents"] = ns.Reference;
                }
                else
                {
                    // The new bytes are raw, so the old filter entries must go or readers would
                    // try to decode them.
                    d.Elements.Remove("/Filter");
                    d.Elements.Remove("/DecodeParms");
                    d.Stream!.Value = Encoding.Latin1.GetBytes(n);
                }
            }
        }

        /// <summary>
        /// Walks form XObjects and tiling patterns, and through their resources any nested ones, up
        /// to depth 12. A form whose stream cannot be decoded is skipped along with everything
        /// inside it.
        /// </summary>
        void Gather(PdfDictionary res, int depth)
        {
            if (depth > 12 || !_seen.Add(res)) return;
            if (R(res.Elements["/XObject"]) is PdfDictionary xo)
                foreach (var key in xo.Elements.Keys)
                    if (R(xo.Elements[key]) is PdfDictionary fm && fm.Elements.GetName("/Subtype") == "/Form")
                        AddForm(fm, res);
            if (R(res.Elements["/Pattern"]) is PdfDictionary pat)
                foreach (var key in pat.Elements.Keys)
                    if (R(pat.Elements[key]) is PdfDictionary p && p.Elements.GetInteger("/PatternType") == 1)
                        AddForm(p, res);

            void AddForm(PdfDictionary d, PdfDictionary parent)
            {
                if (d.Stream is null || !_seen.Add(d)) return;
                // A form without its own /Resources is read with the resources it was found in.
                var formRes = R(d.Elements["/Resources"]) as PdfDictionary ?? parent;
                string content;
                try { content = Encoding.Latin1.GetString(d.Stream.UnfilteredValue); }
                catch { return; }
                _items.Add((d, content, formRes));
                if (formRes is not null) Gather(formRes, depth + 1);
            }
        }

        // Only tiling patterns (PatternType 1) have a content stream of their own;
        // shading patterns are left out above.

        Cs Resolve(PdfItem? cs, PdfDictionary? res, int depth = 0)
        {
            // Named spaces are looked up in the /ColorSpace resource and resolved again, keeping
            // the resource name; the depth limit of 6 ends chains that point at each other.
            // ICCBased is classified by its /N count: 1 is gray, 3 is rgb and 4 is cmyk. Indexed,
            // DeviceN and anything unreadable give "other", which is never swapped.
            cs = R(cs);
            if (depth > 6 || cs is null) return new();
            if (cs is PdfName n)
                switch (n.Value)
                {
                    case "/DeviceGray" or "/G" or "/CalGray": return new() { Kind = "gray", Name = n.Value };
                    case "/DeviceRGB" or "/RGB" or "/CalRGB": return new() { Kind = "rgb", Name = n.Value };
                    case "/DeviceCMYK" or "/CMYK": return new() { Kind = "cmyk", Name = n.Value };
                    case "/Pattern": return new() { Kind = "pattern" };
                    default:
                        if (res is not null && R(res.Elements["/ColorSpace"]) is PdfDictionary csd
                            && csd.Elements[n.Value] is not null)
                        { var named = Resolve(csd.Elements[n.Value], res, depth + 1); named.Name = n.Value; return named; }
                        return new();
                }
            if (cs is PdfArray a && a.Elements.Count > 0)
            {
                var head = R(a.Elements[0]) as PdfName;
                switch (head?.Value)
                {
                    case "/ICCBased":
                    {
                        int comps = a.Elements.Count > 1 && R(a.Elements[1]) is PdfDictionary s
                            ? s.Elements.GetInteger("/N") : 0;
                        return new()
                        {
                            Kind = comps is 1 ? "gray" : comps is 3 ? "rgb" : comps is 4 ? "cmyk" : "other"
                        };
                    }
                    case "/CalRGB": return new() { Kind = "rgb" };
                    case "/CalGray": return new() { Kind = "gray" };
                    case "/Pattern": return new() { Kind = "pattern" };
                    case "/Separation":
                        // name, alternate, tint. /All and /None are not what an operator
                        // means by a spot colour.
                        if (a.Elements.Count >= 2 && R(a.Elements[1]) is PdfName sn
                            && sn.Value is not ("/All" or "/None"))
                            return new() { Kind = "spot", Spot = sn.Value.TrimStart('/').Replace("#20", " ") };
                        return new() { Kind = "other" };
                }
            }
            return new();
        }

        static string F(double v)
        {
            // Rounds to four places with a dot separator and no trailing zeros, so 0.50004 gives
            // "0.5" and 1.0 gives "1". A tiny negative value rounds to negative zero, which
            // formats as "-0" and is turned into "0".
            var s = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
        /// <summary>
        /// A swap is always written as a CMYK operator, whatever space the original colour was in.
        /// That switches the current space to DeviceCMYK, which is why Rewrite sets FillReplaced or
        /// StrokeReplaced after it.
        /// </summary>
        static string KOp((double C, double M, double Y, double K) c, bool stroke)
            => $"{F(c.C)} {F(c.M)} {F(c.Y)} {F(c.K)} {(stroke ? "K" : "k")}";
        /// <summary>
        /// Values are rounded to three places, so 0.2501 and 0.2504 share a key. For example, rgb 1
        /// 0 0.5 gives "rgb:1,0,0.5", and a spot tint 0.8 gives "spot:Name:0.8".
        /// </summary>
        static string KeyOf(string kind, double[] v, string? spot)
            => kind + ":" + (kind == "spot" ? spot + ":" : "") + string.Join(",", v.Select(x => Math.Round(x, 3).ToString("0.###", CultureInfo.InvariantCulture)));

        // ─────────────────────────────────────────────── THE REWRITE ──

        string Rewrite(string s, PdfDictionary? res, bool collect)
        {
            // Tokens are walked in order and splice only moves forward, so the output is the
            // source with each replaced span cut out and new text put in its place.
            if (string.IsNullOrEmpty(s)) return s;
            var toks = PdfTok.Tokenize(s);
            var outp = new StringBuilder(s.Length + 128);
            int last = 0; bool changed = false;
            var stack = new Stack<St>();
            var st = new St();
            var operands = new List<Tok>();

            // Replaces the span [a,end) of the source with text.
            void splice(int a, int end, string text)
            {
                outp.Append(s, last, a - last).Append(text);
                // last always marks the end of the source that has already been copied or
                // replaced. Splices therefore have to come in increasing position, which the token
                // order ensures.
                last = end; changed = true;
            }
            // A non-number operand gives NaN, which nums and the callers test for.
            double num(int i) { return PdfTok.TryNumber(s, operands[i], out var v) ? v : double.NaN; }
            // True only when there are exactly n operands and all of them are numbers.
            bool nums(int n) => operands.Count == n && Enumerable.Range(0, n).All(i => !double.IsNaN(num(i)));
            double[] allNums() => Enumerable.Range(0, operands.Count).Select(num).ToArray();

            // Counts a colour while collecting; otherwise puts in its replacement, if any.
            bool SwapColour(bool stroke, string kind, double[] v, string? spot, int a, int end)
            {
                // On the collect pass this only counts the colour, and it always returns false. On
                // the replace pass the first swap with a matching key wins.
                var key = KeyOf(kind, v, spot);
                if (collect)
                {
                    if (!Uses.TryGetValue(key, out var use))
                        Uses[key] = use = new ColourUse { Key = key, Kind = kind, Values = v, SpotName = spot };
                    use.Count++;
                    if (stroke) use.IsStroke = true;
                    return false;
                }
                var swap = _swaps.FirstOrDefault(x => x.Key == key);
                if (swap is null) return false;
                splice(a, end, KOp(swap.To, stroke));
                if (stroke) st.StrokeReplaced = true; else st.FillReplaced = true;
                Report.ColoursChanged++;
                return true;
            }

            foreach (var t in toks)
            {
                // The image data has no operands to keep, so whatever had built up is dropped.
                if (t.Kind == TokKind.InlineImage) { operands.Clear(); continue; }
                if (t.Kind != TokKind.Operator) { operands.Add(t); continue; }
                var op = s[t.Start..t.End];
                // Where the operator's operands begin, or the operator itself when it has none.
                int opStart = operands.Count > 0 ? operands[0].Start : t.Start;
                switch (op)
                {
                    case "q": stack.Push(st.Copy()); break;
                    // A Q with no matching q leaves the state as it is.
                    case "Q": if (stack.Count > 0) st = stack.Pop(); break;
                    case "Tf":
                        if (operands.Count >= 1 && operands[0].Kind == TokKind.Name)
                            st.FontName = s[operands[0].Start..operands[0].End];
                        // The absolute size is taken, since a negative size only mirrors the text.
                        if (operands.Count >= 2 && !double.IsNaN(num(1))) st.FontSize = Math.Abs(num(1));
                        break;
                    case "Tz":
                        if (nums(1)) st.Tz = num(0);
                        break;
                    case "cs" or "CS":
                        if (operands.Count == 1 && operands[0].Kind == TokKind.Name)
                        {
                            var name = s[operands[0].Start..operands[0].End];
                            var cs = Resolve(new PdfName(name), res);
                            cs.Name = name;
                            // Setting a space again means the stream once more says which space it
                            // is in, so the replaced flag is cleared.
                            if (op == "CS") { st.Stroke = cs; st.StrokeReplaced = false; }
                            else { st.Fill = cs; st.FillReplaced = false; }
                        }
                        break;
                    case "g" or "G":
                    {
                        bool stroke = op == "G";
                        // The kind is set even when the operand is not a number, because the
                        // operator changes the space whatever its value.
                        if (stroke) { st.Stroke = new() { Kind = "gray" }; st.StrokeReplaced = false; }
                        else { st.Fill = new() { Kind = "gray" }; st.FillReplaced = false; }
                        if (!nums(1)) break;
                        SwapColour(stroke, "gray", allNums(), null, opStart, t.End);
                        break;
                    }
                    case "rg" or "RG":
                    {
                        bool stroke = op == "RG";
                        if (stroke) { st.Stroke = new() { Kind = "rgb" }; st.StrokeReplaced = false; }
                        else { st.Fill = new() { Kind = "rgb" }; st.FillReplaced = false; }
                        if (!nums(3)) break;
                        SwapColour(stroke, "rgb", allNums(), null, opStart, t.End);
                        break;
                    }
                    case "k" or "K":
                    {
                        bool stroke = op == "K";
                        if (stroke) { st.Stroke = new() { Kind = "cmyk" }; st.StrokeReplaced = false; }
                        else { st.Fill = new() { Kind = "cmyk" }; st.FillReplaced = false; }
                        if (!nums(4)) break;
                        SwapColour(stroke, "cmyk", allNums(), null, opStart, t.End);
                        break;
                    }
                    case "sc" or "SC" or "scn" or "SCN":
                    {
                        bool stroke = op is "SC" or "SCN";
                        var cs = stroke ? st.Stroke : st.Fill;
                        bool replaced = stroke ? st.StrokeReplaced : st.FillReplaced;
                        // A pattern fill whose operands end in a name is left alone.
                        if (operands.Count == 0 || operands.Any(o => o.Kind != TokKind.Number)) break;
                        var v = allNums();
                        // A swap is tried only when the number of values fits the space: one for
                        // gray and spot, three for rgb, four for cmyk. Pattern and "other" never
                        // swap.
                        if ((cs.Kind == "gray" && v.Length == 1 || cs.Kind == "rgb" && v.Length == 3
                             || cs.Kind == "cmyk" && v.Length == 4 || cs.Kind == "spot" && v.Length == 1)
                            && SwapColour(stroke, cs.Kind, v, cs.Spot, opStart, t.End)) break;
                        // After a replaced paint, a later colour in the same space is written
                        // out again, with its colour space set first when it is a named one.
                        if (!replaced) break;
                        var origScn = s[opStart..t.End];
                        // For example, after "/CS0 cs 1 0 0 sc" was swapped to "0 1 0 0 k", a
                        // later "0 0 1 sc" is written as "/CS0 cs 0 0 1 sc". With DeviceRGB
                        // current it becomes "0 0 1 rg".
                        var text = cs.Name is not null && cs.Name.StartsWith("/") && !cs.Name.StartsWith("/Device")
                            ? cs.Name + (stroke ? " CS " : " cs ") + origScn
                            : cs.Kind switch
                            {
                                "gray" when v.Length == 1 => F(v[0]) + " " + (stroke ? "G" : "g"),
                                "rgb" when v.Length == 3 => $"{F(v[0])} {F(v[1])} {F(v[2])} {(stroke ? "RG" : "rg")}",
                                "cmyk" when v.Length == 4 => $"{F(v[0])} {F(v[1])} {F(v[2])} {F(v[3])} {(stroke ? "K" : "k")}",
                                _ => origScn
                            };
                        if (!collect) splice(opStart, t.End, text);
                        // The space has been stated again, so later colours in it need no rewrite.
                        if (stroke) st.StrokeReplaced = false; else st.FillReplaced = false;
                        break;
                    }
                    case "Tj" or "TJ" or "'" or "\"":
                        // Text edits go through the same splice, so they keep the order and last
                        // cursor used for colours.
                        ShowText(op, s, operands, st, res, collect, opStart, t.End, (a, end, text) => splice(a, end, text));
                        break;
                }
                // Each operator consumes exactly the operands gathered since the previous one.
                operands.Clear();
            }
            if (!changed) return s;
            outp.Append(s, last, s.Length - last);
            return outp.ToString();
        }

        /// <summary>
        /// One Codec per font dictionary for the whole Editor, across both passes.
        /// </summary>
        Codec CodecFor(PdfDictionary font)
        {
            if (_codecs.TryGetValue(font, out var c)) return c;
            return _codecs[font] = BuildCodec(font);
        }

        /// <summary>
        /// On the collect pass this decodes the shown text into Runs and records used codes. On the
        /// replace pass it finds the edits, encodes the new text, and rebuilds the operator with
        /// the edited spans only. It returns without a word when the current font cannot be found
        /// in the resources.
        /// </summary>
        void ShowText(string op, string s, List<Tok> operands, St st, PdfDictionary? res,
            bool collect, int start, int end, Action<int, int, string> replace)
        {
            if (st.FontName is null || res is null) return;
            if (R(res.Elements["/Font"]) is not PdfDictionary fonts) return;
            if (R(fonts.Elements[st.FontName]) is not PdfDictionary fd) return;
            var c = CodecFor(fd);

            // The strings inside the operator, kept with their position in the operands.
            var strings = new List<(bool Show, byte[]? Bytes, string Raw)>();
            if (op == "TJ")
            {
                var arr = operands.LastOrDefault(o => o.Kind == TokKind.Array);
                // An End of 0 marks that no array operand was found.
                if (arr.End == 0) return;
                // The brackets are cut off, and the inside is tokenized to keep each string and
                // kerning number apart.
                var inner = s[(arr.Start + 1)..(arr.End - 1)];
                foreach (var x in PdfTok.Tokenize(inner))
                    if (x.Kind == TokKind.String)
                        strings.Add((true, PdfTok.StringBytes(inner, x), inner[x.Start..x.End]));
                    else
                        strings.Add((false, null, inner[x.Start..x.End]));
            }
            else
            {
                // For ' and " the string is the last operand; the two spacing numbers of " come
                // before it and are kept as written below.
                var str = operands.LastOrDefault(o => o.Kind == TokKind.String);
                if (str.End == 0) return;
                strings.Add((true, PdfTok.StringBytes(s, str), s[str.Start..str.End]));
            }

            // Decode every code, remembering which original string it belongs to.
            var codes = new List<(char Ch, int Str, byte[] B)>();
            for (int i = 0; i < strings.Count; i++)
            {
                if (!strings[i].Show) continue;
                var b = strings[i].Bytes!;
                int n = c.TwoByte ? 2 : 1;
                // In two-byte fonts an odd trailing byte is ignored.
                for (int k = 0; k + n <= b.Length; k += n)
                {
                    int code = n == 2 ? (b[k] << 8) | b[k + 1] : b[k];
                    if (collect) c.Used.Add(code);
                    // Codes with no mapping, or outside the 16-bit range, become U+FFFD, which no
                    // Find text can match.
                    char ch = c.Supported && c.ToUni.TryGetValue(code, out var u) && u > 0 && u < 0xFFFF ? (char)u : '\uFFFD';
                    codes.Add((ch, i, n == 2 ? new[] { b[k], b[k + 1] } : new[] { b[k] }));
                }
            }
            // One character per code, so a position in oldText is the same position in codes. The
            // rebuild below relies on this.
            var oldText = new string(codes.Select(c => c.Ch).ToArray());
            if (collect)
            {
                if (oldText.Length > 0) Runs.Add(new() { Font = c.Name, Text = oldText, Editable = c.Supported });
                return;
            }
            if (!c.Supported || _texts.Count == 0 || oldText.Length == 0) return;

            // Find every occurrence of every edit in this text.
            var hits = new List<(int Start, int Len, string New, bool Fit)>();
            foreach (var te in _texts)
            {
                if (te.Find.Length == 0) continue;
                var cmp = te.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                // Edits are matched in list order, and later edits cannot take text that an
                // earlier one already covers. Find "ab" in "abab" gives hits at 0 and 2.
                for (int at = 0; at <= oldText.Length - te.Find.Length; )
                {
                    int i = oldText.IndexOf(te.Find, at, cmp);
                    if (i < 0) break;
                    // An occurrence already taken by an earlier edit is not taken twice.
                    if (!hits.Any(h => i < h.Start + h.Len && h.Start < i + te.Find.Length))
                        hits.Add((i, te.Find.Length, te.Replace, te.FitWidth));
                    at = i + te.Find.Length;
                }
            }
            if (hits.Count == 0) return;
            hits = hits.OrderBy(h => h.Start).ToList();

            // Encode each replacement and work out how much it has to be stretched or
            // narrowed to take the width of the text it replaces.
            var plan = new List<(int Start, int Len, byte[] Bytes, double Sx)>();
            foreach (var h in hits)
            {
                var bytes = new List<byte>();
                string? bad = null;
                var codesUsed = new List<int>();
                for (int k = 0; k < h.New.Length; k++)
                {
                    var ch = h.New[k];
                    // A character the font cannot encode refuses the whole hit, and the original
                    // text stays as it was.
                    if (!c.FromUni.TryGetValue(ch, out var code))
                    { bad = $"the font {c.Name} has no character '{ch}'"; break; }
                    // Only codes the page already showed are trusted to have a glyph in an
                    // embedded font.
                    if (c.Embedded && !c.Used.Contains(code))
                    { bad = $"'{ch}' is not available in the embedded font {c.Name} (the font only holds the characters already used)"; break; }
                    codesUsed.Add(code);
                    if (c.TwoByte) { bytes.Add((byte)(code >> 8)); bytes.Add((byte)code); }
                    else bytes.Add((byte)code);
                }
                if (bad is not null)
                {
                    if (_refusedKeys.Add(bad)) Report.Refused.Add(bad);
                    continue;
                }
                double sx = 1;
                // Fitting is done only for Tj and TJ; ' and " keep their natural width.
                if (h.Fit && (op == "Tj" || op == "TJ"))
                {
                    // The advance the text it replaces covers and the advance of what goes
                    // in its place. Nearly equal widths are left as they are.
                    double was = 0, now = 0;
                    for (int i = h.Start; i < h.Start + h.Len && i < codes.Count; i++)
                    {
                        var cb = codes[i].B;
                        was += c.WidthOf(cb.Length == 2 ? (cb[0] << 8) | cb[1] : cb[0]);
                    }
                    foreach (var code in codesUsed) now += c.WidthOf(code);
                    if (was > 0 && now > 0)
                    {
                        // For example, a width of 2000 replaced by 2500 gives 0.8. 1000 replaced
                        // by 3000 gives 0.333, which is clamped to 0.5 and noted as only partly
                        // fitted.
                        sx = Math.Clamp(was / now, 0.5, 1.6);
                        if (Math.Abs(sx - 1) < 0.01) sx = 1;
                        else if (Math.Abs(was / now - sx) > 0.001)
                            Report.Notes.Add("“" + h.New + "” could only be fitted partly to the width of the text it replaces");
                    }
                }
                plan.Add((h.Start, h.Len, bytes.ToArray(), sx));
            }
            if (plan.Count == 0) return;

            // Rebuild the operator: untouched strings and the kerning between them stay as
            // they were, and the text that was edited is replaced.
            var pieces = new List<(bool S, List<byte> B, string Raw, double Sx)>();
            List<byte>? cur = null;
            void flush() { if (cur is not null && cur.Count > 0) pieces.Add((true, cur, "", 1)); cur = null; }
            // cursor counts codes in oldText positions, and planEnd is the end of the replaced
            // span currently being passed over.
            int pi = 0, cursor = 0, planEnd = -1;
            for (int i = 0; i < strings.Count; i++)
            {
                // Kerning numbers that fall inside a replaced span are dropped together with the
                // text they spaced.
                if (!strings[i].Show) { if (cursor >= planEnd) { flush(); pieces.Add((false, new(), strings[i].Raw, 1)); } continue; }
                var n = codes.Count(x => x.Str == i);
                for (int j = 0; j < n; j++)
                {
                    // The replacement goes in where its span starts. A stretched one becomes its
                    // own piece; otherwise it joins the bytes being gathered.
                    if (pi < plan.Count && cursor == plan[pi].Start)
                    {
                        if (plan[pi].Sx != 1)
                        {
                            flush();
                            pieces.Add((true, new(plan[pi].Bytes), "", plan[pi].Sx));
                        }
                        else
                        {
                            if (cur is null) cur = new();
                            cur.AddRange(plan[pi].Bytes);
                        }
                        planEnd = cursor + plan[pi].Len; pi++;
                    }
                    // Codes inside a replaced span are skipped.
                    if (cursor < planEnd) { cursor++; continue; }
                    if (cur is null) cur = new();
                    cur.AddRange(codes[cursor].B);
                    cursor++;
                }
                // A string is closed only outside a span, so a replacement that crosses string
                // boundaries merges those strings into one.
                if (cursor >= planEnd) flush();
            }
            flush();
            // With Tz 100 and a stretch of 0.8, a piece is written as "80 Tz <...> Tj 100 Tz". The
            // neighbouring pieces go into TJ arrays in their original order.
            if (pieces.Any(p => p.Sx != 1))
            {
                // Squeezed pieces go in as their own operations, the stretch is switched on
                // for them and off again after, and everything else is written exactly as
                // it was.
                var sb = new StringBuilder();
                var arr = new List<string>();
                void FlushArr() { if (arr.Count > 0) { sb.Append('[').Append(string.Join(" ", arr)).Append("] TJ "); arr.Clear(); } }
                foreach (var (sh, b, raw, sx) in pieces)
                {
                    if (sx != 1)
                    {
                        FlushArr();
                        sb.Append(F(st.Tz * sx)).Append(" Tz ").Append(Hex(b)).Append(" Tj ")
                          .Append(F(st.Tz)).Append(" Tz ");
                    }
                    else arr.Add(sh ? Hex(b) : raw);
                }
                FlushArr();
                replace(start, end, sb.ToString().TrimEnd());
            }
            else if (op == "TJ")
                replace(start, end, "[" + string.Join(" ", pieces.Select(r => r.S ? Hex(r.B) : r.Raw)) + "] TJ");
            else
            {
                // All shown bytes become one hex string. The operands written before the string,
                // such as the spacing numbers of ", are kept exactly as they were.
                var shown = pieces.Where(p => p.S).SelectMany(p => p.B).ToList();
                replace(start, end, (start < operands.Last(o => o.Kind == TokKind.String).Start
                    ? s[start..operands.Last(o => o.Kind == TokKind.String).Start] : "") + Hex(shown) + " " + op);
            }
            // Counts the edits that went in, not the hits that were refused.
            Report.TextsReplaced += plan.Count;
        }

        /// <summary>
        /// Writes the bytes as an uppercase hex string, so 0x00 0x41 gives "&lt;0041&gt;".
        /// </summary>
        internal static string Hex(List<byte> b) => "<" + Convert.ToHexString(b.ToArray()) + ">";
    }
}
