using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;
using Svg.Skia;

namespace ArtworkFixPro.Services;

/// <summary>
/// Bring SVG and EPS into a real PDF, so the rest of the app can work on them like any other PDF.
///
/// Each result is built once and kept in a "converted" folder in the per-user data folder,
/// never next to someone's file. The name is a hash of the path, the size and the modified
/// time, so picking the same artwork again costs nothing.
///
/// SVG is drawn by Svg.Skia straight into a PDF page with SkiaSharp — no rasterising, so the
/// result stays vector. EPS is converted by Ghostscript; when it is not installed the
/// conversion says so plainly.
/// </summary>
public static class VectorConverter
{
    private static string CacheDir => Path.Combine(SettingsService.AppDataDir, "converted");

    private static string CachePath(string src, string tag)
    {
        var fi = new FileInfo(src);
        // The path is lower-cased so case variants of one path share a cache entry. Size and
        // modified time change the key when the file is edited.
        string key = tag + "|" + fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|"
                   + fi.LastWriteTimeUtc.Ticks;
        // The first 20 hex characters (80 bits) of SHA-1 make a short file name; the hash is used
        // only to name files.
        string name = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..20];
        Directory.CreateDirectory(CacheDir);
        return Path.Combine(CacheDir, name + ".pdf");
    }

    /// <summary>SVG → PDF. Null (with <paramref name="note"/> saying why) when it cannot be done.</summary>
    public static string? SvgToPdf(string svgPath, out string note)
    {
        note = "";
        try
        {
            string cached = CachePath(svgPath, "svg");
            // An empty cached file is treated as missing and rebuilt.
            if (File.Exists(cached) && new FileInfo(cached).Length > 0) return cached;

            using var svg = new SKSvg();
            if (svg.Load(svgPath) is null || svg.Picture is null)
            { note = "The SVG could not be drawn."; return null; }

            // The picture's own bounds carry the file's viewBox and width/height.
            SKRect bounds = svg.Picture.CullRect;
            if (bounds.Width < 1 || bounds.Height < 1)
            { note = "The SVG has no size."; return null; }

            // SVG user units are 1/96 inch; a PDF point is 1/72. Scale down so the artwork
            // comes out the size it says it is.
            const float pointsPerUnit = 72f / 96f;
            float w = bounds.Width * pointsPerUnit;
            float h = bounds.Height * pointsPerUnit;
            // 14400 points is 200 inches. For example, a 20000-unit-wide SVG gives 15000 points
            // and is refused.
            if (w > 14400 || h > 14400)            // PDF user-unit ceiling (200 in)
            { note = "The SVG is larger than a PDF page can be."; return null; }

            // The PDF is written under a temporary name and moved into place only when complete,
            // so an interrupted write is never returned as cached.
            string tmp = cached + ".tmp";
            using (var fs = File.Create(tmp))
            using (var doc = SKDocument.CreatePdf(fs))
            using (var canvas = doc.BeginPage(w, h))
            {
                canvas.Scale(pointsPerUnit);
                // Right up against the bounds' corner — drawing the picture as-is would
                // leave a gap whenever a viewBox has a non-zero origin.
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(svg.Picture);
                doc.EndPage();
                // The document must be closed before the stream is disposed, or the PDF is left
                // without its trailer.
                doc.Close();
            }
            File.Move(tmp, cached, overwrite: true);
            return cached;
        }
        catch (Exception e)
        { note = "The SVG could not be converted (" + e.GetType().Name + ")."; return null; }
    }

    /// <summary>EPS → PDF via Ghostscript. Null (with <paramref name="note"/> saying why) when it cannot be done.</summary>
    public static string? EpsToPdf(string epsPath, out string note)
    {
        note = "";
        try
        {
            // Ghostscript is looked up first, so a machine without it gets a clear note rather
            // than a cache check.
            string? gs = Ghostscript.ExePath();
            if (gs is null) { note = "Ghostscript is not installed."; return null; }

            string cached = CachePath(epsPath, "eps");
            if (File.Exists(cached) && new FileInfo(cached).Length > 0) return cached;

            string tmp = cached + ".tmp";
            var psi = new ProcessStartInfo(gs)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // ArgumentList quotes each argument separately, so paths with spaces pass through
            // intact.
            foreach (string a in new[] { "-q", "-dBATCH", "-dNOPAUSE", "-dSAFER", "-dEPSCrop",
                "-sDEVICE=pdfwrite", "-dCompatibilityLevel=1.6", "-dAutoRotatePages=/None",
                "-dEmbedAllFonts=true", "-dSubsetFonts=true",
                "-sColorConversionStrategy=LeaveColorUnchanged",
                "-sOutputFile=" + tmp,
                "-c", "<</NeverEmbed [ ]>> setdistillerparams", "-f", epsPath })
                psi.ArgumentList.Add(a);

            using var p = Process.Start(psi)!;
            // Both pipes are drained in the background, so a full output buffer cannot stall
            // Ghostscript before WaitForExit.
            p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEndAsync();
            // The limit is two minutes; after that the whole process tree is killed.
            if (!p.WaitForExit(120_000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                note = "Ghostscript took too long.";
                return null;
            }
            // A zero exit code alone is not trusted; an empty output file also counts as failure.
            if (p.ExitCode != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                note = "Ghostscript could not convert the file.";
                try { File.Delete(tmp); } catch { }
                return null;
            }
            File.Move(tmp, cached, overwrite: true);
            return cached;
        }
        catch (Exception e)
        { note = "The EPS could not be converted (" + e.GetType().Name + ")."; return null; }
    }
}
