/*
 * Drives the PDF editing services on small generated pages and checks their output. Each test
 * builds its input with Pdfs.Make in a fresh temporary folder and runs a service's Scan, Apply or
 * Prepare into a new file. It then scans that output again, or reads its page content as text, so
 * the expected strings are literal PDF operators. The tests cover colour conversion, ink limits
 * and rich black in prep; deleting, moving and scaling objects; paragraph reflow; colour and word
 * swaps; and rendering an edited copy to pixels.
 */
using ArtworkFixPro.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Tests;

public class PdfJobsTests
{
    /// <summary>
    /// Four fills, one for each case prep handles: RGB, a 300 by 200 pt area of pure K, four inks
    /// at 100% each, and the /Gold spot space that Pdfs.Make defines. The prep test expects exactly
    /// one change of each kind.
    /// </summary>
    const string Fills =
        "1 0 0 rg 50 600 100 100 re f\n" +          // RGB red
        "0 0 0 1 k 50 300 300 200 re f\n" +         // a large 100% K area
        "1 1 1 1 k 400 50 100 100 re f\n" +         // 400% ink
        "/Gold cs 1 scn 400 600 100 100 re f\n";    // spot

    [Fact]
    public void Prep_ConvertsRgbAndSpot_LimitsInk_AndMakesRichBlack()
    {
        string dir = Temp.Dir();
        // Make returns the path it wrote, so src is the input file and dst is where Prepare writes
        // page 0.
        string src = Pdfs.Make(Path.Combine(dir, "fills.pdf"), Fills), dst = Path.Combine(dir, "prep.pdf");

        // App's --prep options.
        var rep = VectorPrep.Prepare(src, 0, new VectorPrepOptions { ConvertRgb = true, ConvertSpot = true, InkLimit = 300, RichBlack = true, EmbedFonts = true }, dst);

        string summary = rep.Summary();
        Assert.Contains("1 RGB colour(s) converted to CMYK", summary);
        Assert.Contains("1 spot colour use(s) converted to CMYK", summary);
        Assert.Contains("1 colour(s) limited to the ink maximum", summary);
        Assert.Contains("1 large black area(s) made rich black", summary);
        string content = Temp.PageContent(dst);
        Assert.DoesNotContain(" rg", content);
        Assert.DoesNotContain("/Gold", content);
        // The spot fill becomes its CMYK alternate: 0/20/80/10 from the /Gold tint function at
        // tint 1.
        Assert.Contains("0 0.2 0.8 0.1 k", content);
        // The 400% fill is brought down to the 300 limit: K stays at 1 and C, M and Y share the
        // remaining 200%, 0.6667 each.
        Assert.Contains("0.6667 0.6667 0.6667 1 k", content);
        // The large K area is wrapped in q and Q with a 60/40/40/100 rich black, so the new colour
        // ends with that fill and does not carry into later operators.
        Assert.Contains("q 0.6 0.4 0.4 1 k 50 300 300 200 re f Q", content);

        // A form that names the page's RGB space is converted too, while the page still holds that space.
        string nested = Pdfs.Make(Path.Combine(dir, "nested.pdf"), "/Fm0 Do\n", form: "/Rgb cs 1 0 0 sc 10 10 100 100 re f\n");
        string nestedOut = Path.Combine(dir, "nested-prep.pdf");
        VectorPrep.Prepare(nested, 0, new VectorPrepOptions { ConvertRgb = true }, nestedOut);
        using var prepped = PdfReader.Open(nestedOut, PdfDocumentOpenMode.Import);
        // Follows the page's /XObject entry through its reference to the form dictionary, whose
        // stream holds the form's operators.
        var form = (PdfDictionary)((PdfReference)prepped.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements["/Fm0"]!).Value;
        // Latin-1 maps each byte to one character, so the operator text can be searched as a
        // string.
        string formContent = System.Text.Encoding.Latin1.GetString(form.Stream.UnfilteredValue);
        Assert.DoesNotContain("/Rgb", formContent);
        // The form's fill is now set with the CMYK k operator instead of the named RGB space.
        Assert.Contains(" k", formContent);
    }

    /// <summary>A path, a line of text and a picture, in that order.</summary>
    static string ThreeObjects(string dir)
    {
        string png = Path.Combine(dir, "dot.png");
        // A 40 by 40 green PNG is written to disk so that XImage can load it as a picture.
        using (var img = new ImageMagick.MagickImage(ImageMagick.MagickColors.Green, 40, 40)) img.Write(png, ImageMagick.MagickFormat.Png);
        return Pdfs.Make(Path.Combine(dir, "objects.pdf"), draw: g =>
        {
            g.DrawRectangle(XBrushes.Blue, 100, 100, 200, 100);                       // y-down: PDF 100..300 x, 592..692 y
            g.DrawString("Hello objects", new XFont("Arial", 20), XBrushes.Black, new XPoint(100, 400));
            using var pic = XImage.FromFile(png);
            // Drawn at 350..450 x and 500..600 top-down, which the scan should report as 192..292
            // in PDF y (792 less 600 and 792 less 500).
            g.DrawImage(pic, 350, 500, 100, 100);
        });
    }

    [Fact]
    public void ObjTest_FindsPathsTextAndPictures_ThenDeletesMovesAndScalesThem()
    {
        string dir = Temp.Dir();
        string src = ThreeObjects(dir), dst = Path.Combine(dir, "edited.pdf");

        // App's --objtest: delete the first, move the second by (10, -10), scale the third to 90%.
        var objs = PdfObjects.Scan(src, 0);
        var rep = PdfObjects.Apply(src, 0, new Dictionary<int, ObjectOp>
        {
            [0] = new ObjectOp { Delete = true }, [1] = new ObjectOp { Dx = 10, Dy = -10 }, [2] = new ObjectOp { Sx = 0.9, Sy = 0.9 },
        }, dst);
        var after = PdfObjects.Scan(dst, 0);

        Assert.Equal(new[] { ObjKind.Path, ObjKind.Text, ObjKind.Picture }, objs.Select(o => o.Kind));
        Assert.Equal((100, 592, 300, 692), ((int)objs[0].X0, (int)objs[0].Y0, (int)objs[0].X1, (int)objs[0].Y1));
        Assert.Contains("Hello objects", objs[1].Label);
        Assert.Equal((350, 192, 450, 292), ((int)Math.Round(objs[2].X0), (int)Math.Round(objs[2].Y0), (int)Math.Round(objs[2].X1), (int)Math.Round(objs[2].Y1)));
        // The report's ColoursChanged is 3 here, one for each object that got an op.
        Assert.Equal(3, rep.ColoursChanged);
        // After the delete only the text and the picture remain, and the scan numbers them from 0
        // again.
        Assert.Equal(new[] { ObjKind.Text, ObjKind.Picture }, after.Select(o => o.Kind));
        // The third argument of these Equal calls is the number of decimal places compared, so the
        // move must match to three places.
        Assert.Equal(objs[1].X0 + 10, after[0].X0, 3);
        Assert.Equal(objs[1].Y0 - 10, after[0].Y0, 3);
        // Scaling to 90% keeps the picture centred: its width of 100 becomes 90 and its centre
        // does not move.
        Assert.Equal(90, after[1].Width, 3);
        Assert.Equal(objs[2].CenterX, after[1].CenterX, 3);
    }

    /// <summary>
    /// Three lines of 12 pt text, set 15.6 pt apart (1.3 times the size), which Scan should join
    /// into one paragraph.
    /// </summary>
    static string Paragraph(string dir) => Pdfs.Make(Path.Combine(dir, "para.pdf"), draw: Pdfs.Text(12,
        "Print shops make clean output from customer files every day,",
        "and a few words of each file need bleed, safe margins and the",
        "right colour before it goes to the press."));

    [Fact]
    public void ParaTest_FindsTheParagraph_AndReflowsALongerText()
    {
        string dir = Temp.Dir();
        string src = Paragraph(dir), dst = Path.Combine(dir, "reflowed.pdf");

        // App's --paratest: every editable paragraph gets a longer text.
        var paras = PdfReflow.Scan(src, 0);
        // Only the editable paragraphs get a replacement, keyed by the Id that Scan gave them.
        var reps = paras.Where(q => q.Editable).ToDictionary(q => q.Id, q => q.Text + " and a few more words added at the end to make it longer");
        var rep = PdfReflow.Apply(src, 0, reps, dst);
        var after = PdfReflow.Scan(dst, 0);

        var p = Assert.Single(paras);
        // If the paragraph is not editable, p.Why is shown as the failure message.
        Assert.True(p.Editable, p.Why);
        Assert.Equal(3, p.Lines);
        Assert.StartsWith("Print shops make clean output", p.Text);
        Assert.Equal(1, rep.TextsReplaced);
        Assert.Empty(rep.Refused);
        var q = Assert.Single(after);
        Assert.EndsWith("added at the end to make it longer", q.Text);
        // The longer text needs more than the original three lines.
        Assert.True(q.Lines > 3);

        // A line shown with ' moves the line matrix on, so the lines added under a later paragraph follow its last line.
        string[] lines = { "Heading", "A subtitle shown with the quote operator", p.Text[..55], "and the second line of this paragraph runs on with a few",
                           "to a third line that ends the paragraph here." };
        string quoted = Pdfs.Make(Path.Combine(dir, "quoted.pdf"), draw: Pdfs.Text(12, lines)), moved = Path.Combine(dir, "quoted-reflowed.pdf");
        var bytes = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(quoted));
        // This is the second line as PDFsharp writes it: a Td move down by one leading, then Tj.
        string tj = $"0 -15.6 Td\n({lines[1]}) Tj";
        Assert.Contains(tj, bytes);
        // The move and show become a 15.6 leading plus the ' operator. The padding keeps both
        // strings the same length (10 and 3 characters), so the byte offsets later in the file
        // still match.
        File.WriteAllBytes(quoted, System.Text.Encoding.Latin1.GetBytes(bytes.Replace(tj, $"15.6 TL   \n({lines[1]}) ' ")));
        var para = Assert.Single(PdfReflow.Scan(quoted, 0));
        PdfReflow.Apply(quoted, 0, new Dictionary<int, string> { [para.Id] = para.Text + " and a few more words added at the end to make it longer" }, moved);
        Assert.Contains("1 0 0 1 72 614 Tm", Temp.PageContent(moved));   // 692 less five lines of 15.6
    }

    [Fact]
    public void EditTest_ListsColoursAndRuns_SwapsAColourAndReplacesAWord()
    {
        string dir = Temp.Dir();
        // Fills plus one 14 pt line of text; Make draws the text first and appends the raw fills
        // after it.
        string src = Pdfs.Make(Path.Combine(dir, "edit.pdf"), Fills, Pdfs.Text(14, "Print print PRINT shop"));
        string dst = Path.Combine(dir, "edited.pdf");

        // App's --edittest: the first colour that is not grey turns red; the most frequent word changes case.
        var (uses, runs) = PdfEdit.Scan(src, 0);
        // The colour to swap is the first use whose Kind is not gray; Kind is a lower-case string
        // such as rgb, cmyk or spot.
        var target = uses.First(u => u.Kind != "gray");
        // Counts the words of four or more letters case-sensitively, so Print, print, PRINT and
        // shop each occur once. The ordering by count is stable, so the first word seen, Print,
        // wins the tie.
        var word = runs.Where(r => r.Editable).SelectMany(r => System.Text.RegularExpressions.Regex.Matches(r.Text, "[A-Za-z]{4,}").Select(m => m.Value))
                       .GroupBy(w => w).OrderByDescending(g => g.Count()).Select(g => g.Key).First();
        var rep = PdfEdit.Apply(src, 0, new List<ColourSwap> { new() { Key = target.Key, To = (0, 1, 1, 0) } },
            new List<TextEdit> { new() { Find = word, Replace = word.ToLowerInvariant() == word ? word.ToUpperInvariant() : word.ToLowerInvariant(), MatchCase = true } }, dst);
        var (usesAfter, runsAfter) = PdfEdit.Scan(dst, 0);

        Assert.Contains(uses, u => u.Kind == "rgb");
        Assert.Contains(uses, u => u.Kind == "spot" && u.SpotName == "Gold");
        Assert.Contains(uses, u => u.Kind == "cmyk");
        Assert.Contains(runs, r => r.Text.Contains("Print print PRINT shop"));
        Assert.Equal("Print", word);
        Assert.Equal(1, rep.ColoursChanged);
        Assert.Equal(1, rep.TextsReplaced);
        // The swapped colour's key must not appear anywhere in the edited page.
        Assert.DoesNotContain(usesAfter, u => u.Key == target.Key);
        Assert.Contains(runsAfter, r => r.Text.Contains("print print PRINT shop"));
    }

    [Fact]
    public void EditObjects_WritesACopyThatOpensAndRendersWithTheObjectMoved()
    {
        string dir = Temp.Dir();
        // Loads the three-object PDF the way the app does, which exposes the page as
        // OriginalVector.
        using var doc = ArtworkDocument.Load(ThreeObjects(dir));
        // ObjectEditWindow: scan the document's vector page, apply into a new file, render and open it.
        var src = doc.OriginalVector!;
        var objs = PdfObjects.Scan(src.PdfPath, src.PageIndex, new List<string>());
        string next = Path.Combine(dir, "objwork.pdf");
        // Only object 0, the blue rectangle, moves 200 pt to the right.
        PdfObjects.Apply(src.PdfPath, src.PageIndex, new List<string>(), new Dictionary<int, ObjectOp> { [0] = new ObjectOp { Dx = 200 } }, next);

        // Renders page 0 at 72 dpi, so one pixel is one point and the rectangle (x 100..300,
        // top-down y 100..200) can be probed by pixel position.
        using (var ms = new MemoryStream(File.ReadAllBytes(next)))
        using (var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 72)))
        {
            // The point (150, 150) lies in the rectangle's old place, left of its new span of
            // 300..500.
            Assert.Equal(255, bmp.GetPixel(150, 150).Blue);                  // the old place is white now
            Assert.Equal(255, bmp.GetPixel(150, 150).Red);
            // The point (400, 150) lies inside the moved box.
            var moved = bmp.GetPixel(400, 150);                              // the blue box moved 200 pt right
            Assert.True(moved.Blue > 200 && moved.Red < 60, moved.ToString());
        }
        using var reopened = ArtworkDocument.Load(next);
        // The edited copy must still load with a vector layer.
        Assert.NotNull(reopened.Vector);
        Assert.Equal(ObjKind.Path, objs[0].Kind);
    }
}
