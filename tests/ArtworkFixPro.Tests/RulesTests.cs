/*
 * Checks three rules directly against the services: how typed numbers are read, how a large page
 * is split into panels, and how spot colours become CMYK. The first two call Num and
 * LargeFormat.Layout and compare their results. The third builds an uncompressed one-page PDF in a
 * scratch folder, runs VectorPrep.Prepare on it, and searches the rewritten page content for the
 * expected CMYK fills.
 */
using System.Text;
using ArtworkFixPro.Services;
using PdfSharp.Pdf;

namespace ArtworkFixPro.Tests;

/// <summary>The rules the jobs rest on: typed numbers, panel splitting, spot tint functions.</summary>
public class RulesTests
{
    [Fact]
    public void Numbers_TypedInAnyLocale_ReadAsMeant()
    {
        // A comma before one digit is the decimal mark, and in "1.297,2" the dot groups thousands.
        Assert.True(Num.TryParse("297,2", out var a) && a == 297.2);
        Assert.True(Num.TryParse("1.297,2", out var b) && b == 1297.2);
        Assert.True(Num.TryParse("2 970", out var c) && c == 2970);
        Assert.True(Num.TryParse("200%", out var d) && d == 200);
        Assert.False(Num.TryParse("NaN", out _));
        Assert.False(Num.TryParse(" ", out _));
        // A comma followed by exactly three digits counts as grouping, so "3,56" is rejected
        // rather than read as a fraction.
        Assert.True(Num.TryParseInt("3,566", out var e) && e == 3566);
        Assert.False(Num.TryParseInt("3,56", out _));
        Assert.True(Num.TryParseInt("300", out var f) && f == 300);
    }

    [Fact]
    public void Panels_SplitIntoEqualPieces_AndRefuseALimitNoBiggerThanTheOverlap()
    {
        // Three panels of width W with two 20 mm overlaps cover 3000 mm when 3W − 40 = 3000, so W
        // = 1013.33; two panels would need 1520 mm each, which is over the 1300 limit.
        var three = LargeFormat.Layout(3000, 500, new TilingOptions { MaxWidthMm = 1300, OverlapMm = 20 });
        // A limit equal to the overlap gains no width from another panel, so the page stays whole
        // and the result carries a warning.
        var stuck = LargeFormat.Layout(3000, 500, new TilingOptions { MaxWidthMm = 20, OverlapMm = 20 });
        var whole = LargeFormat.Layout(3000, 500, new TilingOptions());

        Assert.Equal(3, three.Cols);
        Assert.All(three.Cells, c => Assert.Equal(1013.33, c.W));
        Assert.Equal(2 * (1013.33 - 20), three.Cells[2].X, 2);
        Assert.Equal(1, stuck.Count);
        Assert.Contains("cannot be split", stuck.Warning);
        Assert.Equal((1, ""), (whole.Count, whole.Warning));
    }

    [Fact]
    public void Prep_ConvertsSpotsWhateverTheirTintFunction()
    {
        string dir = Temp.Dir(), src = Path.Combine(dir, "spots.pdf"), dst = Path.Combine(dir, "prep.pdf");
        using (var pdf = new PdfDocument())
        {
            pdf.Options.NoCompression = true;
            var page = pdf.AddPage();
            PdfArray Nums(params double[] v) => new(pdf, v.Select(x => (PdfItem)new PdfReal(x)).ToArray());
            // Builds a linear (N = 1) exponential function from C0 to C1 as a direct dictionary.
            PdfDictionary Exp(double[] c0, double[] c1)
            {
                var f = new PdfDictionary(pdf);
                f.Elements["/FunctionType"] = new PdfInteger(2); f.Elements["/Domain"] = Nums(0, 1);
                f.Elements["/C0"] = Nums(c0); f.Elements["/C1"] = Nums(c1); f.Elements["/N"] = new PdfInteger(1);
                return f;
            }
            PdfDictionary Stream(int type, string body, Action<PdfDictionary> more)
            {
                var f = new PdfDictionary(pdf);
                pdf.Internals.AddObject(f);
                f.Elements["/FunctionType"] = new PdfInteger(type); f.Elements["/Domain"] = Nums(0, 1);
                f.Elements["/Range"] = Nums(0, 1, 0, 1, 0, 1, 0, 1);
                more(f);
                f.CreateStream(Encoding.Latin1.GetBytes(body));
                return f;
            }
            var ps = Stream(4, "{ dup 0 mul exch dup 0.2 mul exch dup 0.8 mul exch 0.1 mul }", _ => { });
            var sampled = Stream(0, "\0\0\0\0\u0000\u0033\u00cc\u001a", f => { f.Elements["/Size"] = Nums(2); f.Elements["/BitsPerSample"] = new PdfInteger(8); });
            var stitch = new PdfDictionary(pdf);
            stitch.Elements["/FunctionType"] = new PdfInteger(3); stitch.Elements["/Domain"] = Nums(0, 1);
            // With bound 0.5 and encode 0 1, tint 0.75 falls in the second half and maps to 0.5
            // there, which gives 0.5 0 0 1.
            stitch.Elements["/Functions"] = new PdfArray(pdf, Exp(new double[] { 0, 0, 0, 0 }, new double[] { 0, 0, 0, 1 }), Exp(new double[] { 0, 0, 0, 1 }, new double[] { 1, 0, 0, 1 }));
            stitch.Elements["/Bounds"] = Nums(0.5); stitch.Elements["/Encode"] = Nums(0, 1, 0, 1);
            var cs = new PdfDictionary(pdf);
            // The first two spots refer to their functions by reference, and the stitching
            // function is given inline.
            foreach (var (name, fn) in new[] { ("/S4", (PdfItem)ps.Reference!), ("/S0", sampled.Reference!), ("/S3", stitch) })
                cs.Elements[name] = new PdfArray(pdf, new PdfName("/Separation"), new PdfName(name + "ink"), new PdfName("/DeviceCMYK"), fn);
            page.Resources.Elements["/ColorSpace"] = cs;
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(
                "/S4 cs 1 scn 0 0 50 50 re f\n/S0 cs 0.5 scn 60 0 50 50 re f\n/S3 cs 0.75 scn 120 0 50 50 re f\n"));
            pdf.Save(src);
        }

        var rep = VectorPrep.Prepare(src, 0, new VectorPrepOptions { ConvertSpot = true }, dst);

        Assert.Equal(3, rep.SpotColours);
        string content = Temp.PageContent(dst);
        Assert.Contains("0 0.2 0.8 0.1 k 0 0 50 50 re f", content);
        Assert.Contains("0 0.1 0.4 0.051 k 60 0 50 50 re f", content);
        Assert.Contains("0.5 0 0 1 k 120 0 50 50 re f", content);
    }
}
