using System.Text;
using ArtworkFixPro.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ArtworkFixPro.Tests;

/// <summary>Makes the test PDFs: what XGraphics draws, then raw content operators.</summary>
internal static class Pdfs
{
    /// <summary>
    /// A one-page PDF. The raw content may use the Separation colour space /Gold (a spot ink whose
    /// alternate is 0/20/80/10 CMYK), the overprint state /Op and, given its content, the form
    /// /Fm0; that form has no resources of its own and may use /Rgb, DeviceRGB under a name.
    /// </summary>
    public static string Make(string path, string raw = "", Action<XGraphics>? draw = null, int pages = 1, double w = 612, double h = 792,
        string form = "")
    {
        WindowsFontResolver.Register();
        using var pdf = new PdfDocument();
        pdf.Options.NoCompression = true;
        pdf.Options.CompressContentStreams = false;
        for (int i = 0; i < pages; i++)
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            if (draw != null) using (var g = XGraphics.FromPdfPage(page)) draw(g);
            if (raw.Length == 0) continue;
            var tint = new PdfDictionary(pdf);
            tint.Elements["/FunctionType"] = new PdfInteger(2);
            tint.Elements["/Domain"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(1));
            tint.Elements["/C0"] = new PdfArray(pdf, new PdfReal(0), new PdfReal(0), new PdfReal(0), new PdfReal(0));
            tint.Elements["/C1"] = new PdfArray(pdf, new PdfReal(0), new PdfReal(0.2), new PdfReal(0.8), new PdfReal(0.1));
            tint.Elements["/N"] = new PdfInteger(1);
            var cs = page.Resources.Elements.GetDictionary("/ColorSpace") ?? new PdfDictionary(pdf);
            cs.Elements["/Gold"] = new PdfArray(pdf, new PdfName("/Separation"), new PdfName("/Gold"), new PdfName("/DeviceCMYK"), tint);
            page.Resources.Elements["/ColorSpace"] = cs;
            if (form.Length > 0)
            {
                cs.Elements["/Rgb"] = new PdfName("/DeviceRGB");
                var f = new PdfDictionary(pdf);
                pdf.Internals.AddObject(f);
                f.Elements["/Type"] = new PdfName("/XObject");
                f.Elements["/Subtype"] = new PdfName("/Form");
                f.Elements["/BBox"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(0), new PdfReal(w), new PdfReal(h));
                f.CreateStream(Encoding.ASCII.GetBytes(form));
                var xo = new PdfDictionary(pdf);
                xo.Elements["/Fm0"] = f.Reference;
                page.Resources.Elements["/XObject"] = xo;
            }
            var op = new PdfDictionary(pdf);
            op.Elements["/OP"] = new PdfBoolean(true);
            op.Elements["/op"] = new PdfBoolean(true);
            var gs = page.Resources.Elements.GetDictionary("/ExtGState") ?? new PdfDictionary(pdf);
            gs.Elements["/Op"] = op;
            page.Resources.Elements["/ExtGState"] = gs;
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(raw));
        }
        pdf.Save(path);
        return path;
    }

    /// <summary>Text in Arial (embedded by PDFsharp), one line per entry, from the top left.</summary>
    public static Action<XGraphics> Text(double size, params string[] lines) => g =>
    {
        var font = new XFont("Arial", size);
        for (int i = 0; i < lines.Length; i++)
            g.DrawString(lines[i], font, XBrushes.Black, new XPoint(72, 100 + i * size * 1.3));
    };
}
