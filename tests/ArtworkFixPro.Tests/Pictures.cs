using ImageMagick;

namespace ArtworkFixPro.Tests;

/// <summary>Picture files made from a pixel function.</summary>
internal static class Pictures
{
    public static MagickImage Image(int w, int h, Func<int, int, (byte R, byte G, byte B)> f)
    {
        var data = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (r, g, b) = f(x, y);
                int i = (y * w + x) * 3;
                data[i] = r; data[i + 1] = g; data[i + 2] = b;
            }
        var img = new MagickImage(MagickColors.White, (uint)w, (uint)h);
        img.ImportPixels(data, new PixelImportSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.RGB));
        return img;
    }

    /// <summary>Writes the picture at <paramref name="dpi"/> (0 writes no resolution at all).</summary>
    public static string Write(string path, int w, int h, double dpi, Func<int, int, (byte R, byte G, byte B)> f)
    {
        using var img = Image(w, h, f);
        if (dpi > 0) img.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        else { img.Density = new Density(0d, 0d); img.Settings.SetDefine(MagickFormat.Png, "exclude-chunks", "pHYs"); }
        img.Write(path);
        return path;
    }

    /// <summary>A soft diagonal blend: colour reaches every edge, with no fine detail.</summary>
    public static (byte, byte, byte) Blend(int x, int y) => ((byte)(60 + x % 256 / 2), (byte)(90 + y % 256 / 3), 170);
}
