using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Services;

/// <summary>
/// Checks a PDF against PDF/X and PDF/A.
///
/// Everything here is read straight out of the file - the header, the catalogue,
/// the fonts, the images.
/// </summary>
public static class PdfXChecker
{
    /// <summary>The standard's display name.</summary>
    public static string Name(PdfStandard s) => PdfStandards.Id(s);

    /// <summary>
    /// Checks one page of the source artwork before any fix - only the rules the
    /// artwork itself can break (colour, fonts, transparency).
    /// </summary>
    public static List<PdfXIssue> CheckSourcePage(string path, int pageIndex, PdfStandard std)
    {
        var issues = new List<PdfXIssue>();
        // With no standard chosen, the file is never opened and the list is empty.
        if (std == PdfStandard.None) return issues;
        try
        {
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // A page index past the end falls back to the last page rather than failing.
            var page = doc.Pages[Math.Min(pageIndex, doc.Pages.Count - 1)];
            var ctx = new Ctx(std, issues);
            // Passing false leaves out the page transparency group for the source page.
            ScanPage(page, ctx, false);   // the page group is not checked for the source
        }
        catch (Exception ex) { issues.Add(new() { Code = "unreadable", Message = $"The PDF could not be inspected ({ex.GetType().Name})." }); }
        return Dedupe(issues);
    }

    public static List<PdfXIssue> CheckOutput(string path, PdfStandard std)
    {
        var issues = new List<PdfXIssue>();
        if (std == PdfStandard.None) return issues;

        try
        {
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);

            // Header, read from the file itself: it must start with the version the
            // standard expects.
            var header = Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 8);
            // The version is held as a two-digit number, e.g. 16 gives "%PDF-1.6".
            string want = $"%PDF-{PdfStandards.Version(std) / 10}.{PdfStandards.Version(std) % 10}";
            if (!header.StartsWith(want, StringComparison.Ordinal))
                issues.Add(Bad("version", $"The file header should be {want[1..]} but is {header.TrimEnd()}."));

            var catalog = doc.Internals.Catalog;

            // Output intent: the standard needs a CMYK one with an embedded profile.
            var intents = catalog.Elements.GetArray("/OutputIntents");
            bool intentOk = false;
            if (intents != null)
            {
                foreach (var item in intents.Elements)
                {
                    if (Resolve(item) is not PdfDictionary oi) continue;
                    if (oi.Elements.GetName("/S") != PdfStandards.IntentSubtype(std)) continue;
                    var profile = Resolve(oi.Elements["/DestOutputProfile"]) as PdfDictionary;
                    // /N is the profile's component count, and 4 means CMYK. One matching intent
                    // among several is enough.
                    if (profile != null && profile.Elements.GetInteger("/N") == 4)
                        intentOk = true;
                }
            }
            if (!intentOk)
                issues.Add(Bad("outputintent", "The file has no CMYK output intent with an embedded profile."));

            // GTS version and Trapped key in the document information dictionary.
            // "Trapped" must be /True or /False.
            if (PdfStandards.IsX(std) && std != PdfStandard.X6)
            {
                // This is a prefix match, so a value that starts with the standard's name passes.
                if (!doc.Info.Elements.GetString("/GTS_PDFXVersion").StartsWith(Name(std), StringComparison.Ordinal))
                    issues.Add(Bad("gts", "GTS_PDFXVersion is missing or wrong."));
                var trapped = doc.Info.Elements.GetName("/Trapped");
                // Any value other than /True or /False is reported, not only a missing key.
                if (trapped is not ("/True" or "/False"))
                    issues.Add(Bad("trapped", "The Trapped key is missing."));
            }

            if (string.IsNullOrEmpty(doc.Info.Title))
                issues.Add(Bad("title", "The document has no title."));

            // XMP is mandatory for PDF/X-4, PDF/X-6 and PDF/A-2b.
            if (std is PdfStandard.X4 or PdfStandard.X6 or PdfStandard.A2b)
            {
                if (catalog.Elements["/Metadata"] == null)
                    issues.Add(Bad("xmp", $"{Name(std)} needs an XMP metadata stream."));
            }

            // Document ID in the trailer.
            if (string.IsNullOrEmpty(doc.Internals.FirstDocumentID))
                issues.Add(Bad("id", "The document ID is missing."));

            // Where there is XMP, it must declare the standard and match the title.
            if (catalog.Elements["/Metadata"] != null)
            {
                string xml = "";
                // Without a readable stream the XML stays "", so the declaration check below
                // fails.
                if (Resolve(catalog.Elements["/Metadata"]) is PdfDictionary md && md.Stream != null)
                    xml = Encoding.UTF8.GetString(md.Stream.UnfilteredValue);
                string id = Name(std);
                if (PdfStandards.IsA(std))
                {
                    // Only the attribute form with double quotes matches, and only part 2,
                    // conformance B.
                    if (!xml.Contains("pdfaid:part=\"2\"", StringComparison.Ordinal)
                        || !xml.Contains("pdfaid:conformance=\"B\"", StringComparison.Ordinal))
                        issues.Add(Bad("xmp", $"The XMP metadata does not declare {id}."));
                }
                else if (!xml.Contains($"pdfxid:GTS_PDFXVersion=\"{id}\"", StringComparison.Ordinal))
                    issues.Add(Bad("xmp", $"The XMP metadata does not declare {id}."));
                // The title is XML-escaped before searching the XMP, because that is how it
                // appears there: "A & B" is looked for as "A &amp; B". An empty title skips this
                // check, since the title rule above already reports it.
                var xmpTitle = System.Security.SecurityElement.Escape(doc.Info.Title) ?? "";
                if (xmpTitle.Length > 0 && !xml.Contains(xmpTitle, StringComparison.Ordinal))
                    issues.Add(Bad("xmp", "The XMP title does not match the document title."));
            }

            var ctx = new Ctx(std, issues);
            foreach (var page in doc.Pages)
            {
                var media = page.MediaBox;
                var trim = page.TrimBox;
                var bleed = page.BleedBox;

                // A width or height below 1 point is treated as no TrimBox.
                if (trim.Width < 1 || trim.Height < 1)
                    issues.Add(Bad("trimbox", "A page has no TrimBox."));
                // TrimBox within BleedBox within MediaBox; without a BleedBox the
                // TrimBox must lie within the MediaBox.
                else
                {
                    bool bleedOk = bleed.Width > 0 && Inside(trim, bleed) && Inside(bleed, media);
                    // The two box checks are exclusive. A BleedBox with width needs the full
                    // nesting; without one, only TrimBox inside MediaBox is checked.
                    if (bleed.Width > 0 && !bleedOk) issues.Add(Bad("boxes", "TrimBox, BleedBox and MediaBox are not nested correctly."));
                    if (bleed.Width <= 0 && !Inside(trim, media))
                        issues.Add(Bad("boxes", "TrimBox is outside the MediaBox."));
                }

                // The page group is checked here, which the source check leaves out.
                ScanPage(page, ctx);
            }
        }
        catch (Exception ex) { issues.Add(new() { Code = "unreadable", Message = $"The finished file could not be inspected ({ex.GetType().Name})." }); }
        return Dedupe(issues);
    }

    private static PdfXIssue Bad(string code, string msg) => new() { Code = code, Message = msg };

    /// <summary>Containment, with a little slack for rounding.</summary>
    private static bool Inside(PdfRectangle inner, PdfRectangle outer) =>
        inner.X1 >= outer.X1 - 0.01 && inner.Y1 >= outer.Y1 - 0.01 &&
        inner.X2 <= outer.X2 + 0.01 && inner.Y2 <= outer.Y2 + 0.01;

    /// <summary>
    /// Issues with the same message collapse into the first one, kept in first-seen order. Twenty
    /// RGB pages still give one RGB line, and the Code of the first occurrence wins.
    /// </summary>
    private static List<PdfXIssue> Dedupe(List<PdfXIssue> l) =>
        l.GroupBy(i => i.Message).Select(g => g.First()).ToList();

    /// <summary>
    /// Only one level of indirection is followed.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference r ? r.Value : item;

    private static void ScanPage(PdfPage page, Ctx c, bool checkPageGroup = true)
    {
        // Page transparency group.
        if (checkPageGroup && Resolve(page.Elements["/Group"]) is PdfDictionary grp &&
            grp.Elements.GetName("/S") == "/Transparency" && PdfStandards.ForbidsTransparency(c.Std))
            c.Add("transparency", $"The page uses a transparency group, which {Name(c.Std)} does not allow.");

        // Page resources - everything down to fonts and images is in here.
        var res = page.Elements.GetDictionary("/Resources");
        // Concatenate every content stream (it is legal for one page to split its
        // content across several) and treat the sequence as one string.
        var content = new StringBuilder();
        // Each stream is followed by '\n' so that the last token of one stream and the first token
        // of the next cannot run together into a different operator.
        foreach (var item in page.Contents.Elements)
            if (Resolve(item) is PdfDictionary s && s.Stream != null) content.Append(Decode(s)).Append('\n');
        ScanContent(content.ToString(), res, c);

        if (res != null) ScanResources(res, c);
    }

    /// <summary>One stream, failing soft on anything that cannot be decoded.</summary>
    private static string Decode(PdfDictionary d)
    {
        // Latin1 maps every byte to exactly one char, so binary data keeps its length and the
        // ASCII operators stay where they were. A stream that cannot be decoded gives "", which
        // ScanContent skips.
        try { return Encoding.Latin1.GetString(d.Stream!.UnfilteredValue); }
        catch { return ""; }
    }

    /// <summary>Walks a resource dictionary for fonts, colour spaces and images.</summary>
    private static void ScanResources(PdfDictionary res, Ctx c)
    {
        // Seen is shared by the whole scan. A resource dictionary used by several pages, forms or
        // patterns is walked once, and a form that reaches itself through its resources does not
        // recurse forever.
        if (!c.Seen.Add(res)) return;

        if (Resolve(res.Elements["/Font"]) is PdfDictionary fonts)
            foreach (var key in fonts.Elements.Keys)
                if (Resolve(fonts.Elements[key]) is PdfDictionary f) CheckFont(f, c);

        if (Resolve(res.Elements["/ColorSpace"]) is PdfDictionary css)
            foreach (var key in css.Elements.Keys)
                CheckColorSpace(Resolve(css.Elements[key]), c);

        // Extended graphics states carry CA/ca/BM/SMask - the transparency a
        // PDF/X-1a or -3 file must not have.
        if (Resolve(res.Elements["/ExtGState"]) is PdfDictionary gss)
            foreach (var key in gss.Elements.Keys)
                if (Resolve(gss.Elements[key]) is PdfDictionary gs) CheckGState(gs, c);

        // Shadings carry their own colour spaces.
        if (Resolve(res.Elements["/Shading"]) is PdfDictionary shds)
            foreach (var key in shds.Elements.Keys)
                if (Resolve(shds.Elements[key]) is PdfDictionary sh)
                    CheckColorSpace(Resolve(sh.Elements["/ColorSpace"]), c);

        if (Resolve(res.Elements["/Pattern"]) is PdfDictionary pats)
            foreach (var key in pats.Elements.Keys)
                if (Resolve(pats.Elements[key]) is PdfDictionary pat)
                {
                    if (Resolve(pat.Elements["/Shading"]) is PdfDictionary ps)
                        CheckColorSpace(Resolve(ps.Elements["/ColorSpace"]), c);
                    // A tiling pattern has its own content stream and resources.
                    if (pat.Stream != null)
                    {
                        var pr = Resolve(pat.Elements["/Resources"]) as PdfDictionary;
                        ScanContent(Decode(pat), pr, c);
                        if (pr != null) ScanResources(pr, c);
                    }
                }

        if (Resolve(res.Elements["/XObject"]) is PdfDictionary xobjs)
            foreach (var key in xobjs.Elements.Keys)
                if (Resolve(xobjs.Elements[key]) is not PdfDictionary xo) continue;
                else
                {
                    var sub = xo.Elements.GetName("/Subtype");
                    if (sub == "/Image")
                    {
                        CheckColorSpace(Resolve(xo.Elements["/ColorSpace"]), c);
                        // A soft mask is reported under every standard. The "does not allow"
                        // clause is added only when the standard forbids transparency.
                        if (xo.Elements["/SMask"] != null)
                            c.Add("transparency", $"A picture has a soft mask (transparency){(PdfStandards.ForbidsTransparency(c.Std) ? $", which {Name(c.Std)} does not allow." : ".")}");
                    }
                    else if (sub == "/Form" && c.Seen.Add(xo))
                    {
                        // A form XObject can carry a transparency group of its own,
                        // and its content runs through its own resources too.
                        if (Resolve(xo.Elements["/Group"]) is PdfDictionary grp2 &&
                            grp2.Elements.GetName("/S") == "/Transparency" && PdfStandards.ForbidsTransparency(c.Std))
                            c.Add("transparency", $"The artwork uses a transparency group, which {Name(c.Std)} does not allow.");
                        var fr = Resolve(xo.Elements["/Resources"]) as PdfDictionary;
                        ScanContent(Decode(xo), fr, c);
                        if (fr != null) ScanResources(fr, c);
                    }
                }
    }

    /// <summary>An extended graphics state holds the transparency a PDF/X-1a or -3
    /// file must not have: an opacity below 100%, a real soft mask, or a
    /// non-Normal blend mode.</summary>
    private static void CheckGState(PdfDictionary gs, Ctx c)
    {
        // Standards that allow transparency skip every graphics-state check.
        if (!PdfStandards.ForbidsTransparency(c.Std)) return;

        // Only a numeric value counts. The 0.999 cutoff lets 1.0 pass while 0.9985 is reported.
        static bool IsTranslucent(PdfDictionary g, string k) =>
            g.Elements[k] is { } o && (Resolve(o) is PdfReal or PdfInteger) && g.Elements.GetReal(k) < 0.999;

        var bm = gs.Elements.GetName("/BM");

        if (IsTranslucent(gs, "/CA") || IsTranslucent(gs, "/ca"))
            c.Add("transparency", $"The artwork uses opacity below 100%, which {Name(c.Std)} does not allow.");

        // Only the name /None means "no mask". A dictionary or any other value is reported.
        if (gs.Elements["/SMask"] is { } sm && (Resolve(sm) is not PdfName n || n.Value != "/None"))
            c.Add("transparency", $"The artwork uses a soft mask, which {Name(c.Std)} does not allow.");

        bool blendNotAllowed = !string.IsNullOrEmpty(bm) && bm is not ("/Normal" or "/Compatible");
        // bm[1..] drops the slash, so "/Multiply" reads as "Multiply". An absent /BM gives "" and
        // is not reported.
        if (blendNotAllowed) c.Add("transparency", $"The artwork uses the {bm[1..]} blend mode, which {Name(c.Std)} does not allow.");
    }

    /// <summary>Every font the artwork uses must be embedded. Type3 fonts are
    /// skipped; a composite font is checked through its descendant.</summary>
    private static void CheckFont(PdfDictionary f, Ctx c)
    {
        if (!c.Seen.Add(f)) return;
        var sub = f.Elements.GetName("/Subtype");
        if (sub == "/Type3") return; // a Type3 font is its own glyph programme, not an embeddable file

        // If a Type0 font has no usable descendant, it falls through to the top-level dictionary,
        // which is then judged on its own descriptor.
        if (sub == "/Type0")
        {
            // For a composite font the descriptor is on the descendant, not on the
            // top-level font dictionary.
            if (Resolve(f.Elements["/DescendantFonts"]) is PdfArray desc && desc.Elements.Count > 0 &&
                Resolve(desc.Elements[0]) is PdfDictionary d0)
            {
                CheckFontDescriptor(d0, f.Elements.GetName("/BaseFont"), c);
                return;
            }
        }
        CheckFontDescriptor(f, f.Elements.GetName("/BaseFont"), c);
    }

    private static void CheckFontDescriptor(PdfDictionary f, string baseFont, Ctx c)
    {
        // Any one of FontFile, FontFile2 or FontFile3 counts as embedded.
        if (Resolve(f.Elements["/FontDescriptor"]) is not PdfDictionary fd ||
            (fd.Elements["/FontFile"] == null && fd.Elements["/FontFile2"] == null && fd.Elements["/FontFile3"] == null))
        {
            var name = string.IsNullOrEmpty(baseFont) ? "a font" : baseFont.TrimStart('/');
            // A subset name is six characters, '+', then the real name. For example
            // "ABCDEF+Helvetica" becomes "Helvetica".
            if (name.IndexOf('+') == 6) name = name[7..]; // looks like a subset tag, drop it
            c.Add("font", $"The font {name} is not embedded in the artwork.");
        }
    }

    /// <summary>A colour space is either a bare name (/DeviceRGB) or an array led by
    /// /ICCBased, /CalRGB, /Lab, /Indexed or similar.</summary>
    private static void CheckColorSpace(PdfItem? cs, Ctx c)
    {
        // A missing /ColorSpace entry resolves to null and is not checked.
        if (cs is null) return;

        if (cs is PdfName n)
        {
            // A bare DeviceRGB is reported under every standard. DeviceGray and DeviceCMYK names
            // pass.
            if (n.Value == "/DeviceRGB")
                c.Add("rgb", "The artwork uses RGB colour (DeviceRGB).");
            return;
        }

        if (cs is not PdfArray arr || arr.Elements.Count == 0) return;
        // An array whose first element is not a name gives "", which matches no branch.
        var kind = (Resolve(arr.Elements[0]) as PdfName)?.Value ?? "";

        if (kind == "/ICCBased")
        {
            // PDF/X-1a does not allow an RGB (N = 3) ICC profile.
            if (c.Std == PdfStandard.X1a && arr.Elements.Count > 1 &&
                Resolve(arr.Elements[1]) is PdfDictionary prof && prof.Elements.GetInteger("/N") == 3)
                c.Add("rgb", "The artwork uses an RGB (ICC) colour space, which PDF/X-1a does not allow.");
        }
        else if (kind is "/CalRGB" or "/Lab")
        {
            if (c.Std == PdfStandard.X1a)
                c.Add("rgb", "The artwork uses a device-independent RGB or Lab colour space, which PDF/X-1a does not allow.");
        }
        else if (kind == "/Indexed")
        {
            // The BASE is what matters: [/Indexed /DeviceRGB ...] hides RGB in a
            // lookup table.
            if (arr.Elements.Count > 1) CheckColorSpace(Resolve(arr.Elements[1]), c);
        }
    }

    /// <summary>Reads a content stream for the operators that introduce RGB.</summary>
    private static void ScanContent(string content, PdfDictionary? res, Ctx c)
    {
        // Empty content, including a stream that failed to decode, adds nothing.
        if (string.IsNullOrEmpty(content)) return;

        // Strings, hex strings and comments carry no operators but may contain text
        // that looks like one.
        string clean = Strip.Replace(content, " ");

        if (RgbOp.IsMatch(clean))
            c.Add("rgb", "The artwork uses RGB colour (RGB fill or stroke).");
        if (InlineRgb.IsMatch(clean))
            c.Add("rgb", "The artwork uses an RGB picture.");

        // Without ColorSpace resources, only a direct /DeviceRGB operand is reported.
        var colorSpaces = res != null && Resolve(res.Elements["/ColorSpace"]) is PdfDictionary rcs ? rcs : null;
        foreach (Match m in CsOp.Matches(clean))
        {
            var name = m.Groups[1].Value;
            if (name == "DeviceRGB") c.Add("rgb", "The artwork uses RGB colour (DeviceRGB).");
            else if (colorSpaces != null && colorSpaces.Elements["/" + name] is { } entry)
                CheckColorSpace(Resolve(entry), c);
        }
    }

    /// <summary>Literal strings, hex strings and comments.</summary>
    private static readonly Regex Strip = new(
        @"\((?:\\.|[^\\()])*\)|<[0-9A-Fa-f\s]*>|%[^\r\n]*", RegexOptions.Compiled);

    // DeviceRGB fill/stroke, lower or upper case.
    private static readonly Regex RgbOp = new(@"(?<![A-Za-z0-9_/.\-])(rg|RG)(?![A-Za-z0-9_])", RegexOptions.Compiled);
    // A colour-space operator applied to a NAME - the referenced entry is then
    // checked against the ColorSpace resources.
    private static readonly Regex CsOp = new(@"/([^\s/\[\]()<>]+)\s+(cs|CS)(?![A-Za-z0-9_])", RegexOptions.Compiled);
    // Inline image RGB.
    private static readonly Regex InlineRgb = new(@"/(CS|ColorSpace)\s*/(RGB|DeviceRGB)\b", RegexOptions.Compiled);

    /// <summary>Accumulates findings and tracks objects already scanned, so a
    /// shared resource is scanned once.</summary>
    private sealed class Ctx
    {
        public PdfStandard Std { get; }
        public List<PdfXIssue> Issues { get; }
        /// <summary>
        /// Seen compares by identity, so two distinct but identical dictionaries are each scanned.
        /// </summary>
        public HashSet<object> Seen { get; } = new(ReferenceEqualityComparer.Instance);
        public Ctx(PdfStandard std, List<PdfXIssue> issues) { Std = std; Issues = issues; }
        public void Add(string code, string msg) => Issues.Add(new() { Code = code, Message = msg });
    }
}
