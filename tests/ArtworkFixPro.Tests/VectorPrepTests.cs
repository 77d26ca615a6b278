using System.Text;
using ArtworkFixPro.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Tests;

public class VectorPrepTests
{
    [Fact]
    public void Prep_ConvertsAnRgbFillToCmyk()
    {
        string dir = Temp.Dir();
        string src = Path.Combine(dir, "rgb.pdf"), dst = Path.Combine(dir, "prepared.pdf");
        using (var pdf = new PdfDocument())
        {
            pdf.Options.NoCompression = true;
            var page = pdf.AddPage();
            using (var g = XGraphics.FromPdfPage(page))
                g.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 200, 30, 30)), 50, 50, 200, 120);
            pdf.Save(src);
        }

        // The options App's --prep mode passes.
        var rep = VectorPrep.Prepare(src, 0, new VectorPrepOptions { ConvertRgb = true, ConvertSpot = true, InkLimit = 300, RichBlack = true, EmbedFonts = true }, dst);

        Assert.True(rep.RgbColours > 0);
        Assert.Contains("RGB colour(s) converted to CMYK", rep.Summary());
        string content = Temp.PageContent(dst);
        Assert.Matches(@"[\d.]+ [\d.]+ [\d.]+ [\d.]+ k", content);
        Assert.DoesNotMatch(@"\brg\b", content);
    }
}
