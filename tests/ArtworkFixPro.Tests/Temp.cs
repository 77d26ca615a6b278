using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Tests;

/// <summary>Scratch folders and small readers shared by the tests.</summary>
internal static class Temp
{
    /// <summary>
    /// The program keeps settings, licence and trial files under the user's application data
    /// folder; the tests get a folder of their own (on Linux that folder follows XDG_CONFIG_HOME).
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnAppData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir());

    public static string Dir()
    {
        string d = Path.Combine(Path.GetTempPath(), "afp-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>The page's resource dictionary as PDF text.</summary>
    public static string PageResources(string pdf, int page = 0)
    {
        using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return doc.Pages[page].Elements.GetDictionary("/Resources")!.ToString();
    }

    /// <summary>The decoded content streams of a PDF page, joined.</summary>
    public static string PageContent(string pdf, int page = 0)
    {
        using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        var sb = new StringBuilder();
        foreach (var item in doc.Pages[page].Contents.Elements)
        {
            var d = (item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item) as PdfDictionary;
            if (d?.Stream != null) sb.Append(Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).Append('\n');
        }
        return sb.ToString();
    }
}
