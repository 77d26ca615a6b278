/*
 * Checks the AI upscale path of an ArtworkDocument. ScaleToTargetDpi works out a factor for a
 * preset, and UpscaleWithAiAsync must then reach the scaled size, keep transparent pixels
 * transparent and record an "AI upscaled" fix. A factor that would go past AiUpscaler.MaxSide must
 * throw and leave both the picture and the undo history unchanged.
 */
using ArtworkFixPro.Services;
using ImageMagick;
using ImageMagick.Drawing;

namespace ArtworkFixPro.Tests;

public class AiUpscaleTests
{
    /// <summary>
    /// Writes a 100 × 80 px PNG at 72 DPI that is transparent except for an orange-red disc of
    /// radius 30 px centred at (50, 40).
    /// </summary>
    static ArtworkDocument SmallTransparentPicture()
    {
        string file = Path.Combine(Temp.Dir(), "logo.png");
        using (var img = new MagickImage(MagickColors.Transparent, 100, 80))
        {
            img.Draw(new Drawables().FillColor(MagickColors.OrangeRed).Circle(50, 40, 80, 40));
            img.Density = new Density(72, 72, DensityUnit.PixelsPerInch);
            img.Write(file, MagickFormat.Png);
        }
        return ArtworkDocument.Load(file);
    }

    [Fact]
    public async Task AiUpscale_ReachesTheTargetSize_AndKeepsTheTransparency()
    {
        using var doc = SmallTransparentPicture();
        var preset = PresetService.BuiltIn().First(p => p.Id == "business-card");
        // AiUpscaleWindow's path: the factor for the product's DPI, then the engine.
        double scale = doc.ScaleToTargetDpi(preset);

        await doc.UpscaleWithAiAsync(scale, AiModel.Photo, new Progress<double>(), CancellationToken.None);

        Assert.Equal((uint)Math.Round(100 * scale), doc.PixelWidth);
        Assert.Equal((uint)Math.Round(80 * scale), doc.PixelHeight);
        Assert.True(doc.HasTransparency);
        using var px = doc.Working.GetPixels();
        // (2, 2) lies outside the disc, so it must stay fully transparent after resampling, while
        // the centre lies inside the disc and must stay fully opaque.
        Assert.Equal(0, px.GetPixel(2, 2).ToColor()!.A);
        Assert.Equal(Quantum.Max, px.GetPixel((int)doc.PixelWidth / 2, (int)doc.PixelHeight / 2).ToColor()!.A);
        Assert.StartsWith("AI upscaled", doc.AppliedFixes[^1]);
    }

    [Fact]
    public async Task AiUpscale_OverTheSizeLimit_IsRefusedAndChangesNothing()
    {
        using var doc = SmallTransparentPicture();

        // A factor of 200 would turn the 100 × 80 px picture into 20000 × 16000 px.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => doc.UpscaleWithAiAsync(200, AiModel.Fast, new Progress<double>(), CancellationToken.None));

        Assert.Contains($"larger than the {AiUpscaler.MaxSide} pixels", ex.Message);
        Assert.Equal(100u, doc.PixelWidth);
        Assert.False(doc.CanUndo);
    }

    [Fact]
    public void UserGuide_IsBesideTheProgram()
    {
        // Where MainWindow.UserGuide_Click looks first.
        string guide = Path.Combine(AppContext.BaseDirectory, "docs", "UserGuide.html");
        Assert.True(File.Exists(guide));
        Assert.Contains("Smart Fix", File.ReadAllText(guide));
    }
}
