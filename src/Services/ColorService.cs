using ImageMagick;

namespace ArtworkFixPro.Services;

/// <summary>Colour conversions of the working picture, with Magick.NET's built-in ICC profiles.</summary>
public static class ColorService
{
    public static bool IsCmyk(MagickImage img) => img.ColorSpace == ColorSpace.CMYK;

    /// <summary>An sRGB copy; the original is left as it is.</summary>
    public static MagickImage ToSrgbCopy(MagickImage img)
    {
        var copy = (MagickImage)img.Clone();
        ToSrgb(copy);
        return copy;
    }

    /// <summary>Converts in place to sRGB. CMYK without its own profile is read as US Web Coated (SWOP).</summary>
    public static void ToSrgb(MagickImage img)
    {
        if (IsCmyk(img)) img.TransformColorSpace(ColorProfiles.USWebCoatedSWOP, ColorProfiles.SRGB);
        else if (img.ColorSpace != ColorSpace.sRGB) img.ColorSpace = ColorSpace.sRGB;
    }

    /// <summary>Converts in place to the output colour; returns what was done, or null when nothing changed.</summary>
    public static string? ConvertTo(MagickImage img, OutputColor color)
    {
        switch (color)
        {
            case OutputColor.Rgb:
                if (img.ColorSpace == ColorSpace.sRGB) return null;
                ToSrgb(img);
                return "converted to RGB (sRGB)";
            case OutputColor.CmykSwop:
            case OutputColor.CmykFogra:
                if (IsCmyk(img)) return null;   // supplied CMYK is kept as it is
                ToSrgb(img);
                bool fogra = color == OutputColor.CmykFogra;
                img.TransformColorSpace(ColorProfiles.SRGB, fogra ? ColorProfiles.CoatedFOGRA39 : ColorProfiles.USWebCoatedSWOP);
                return "converted to CMYK (" + (fogra ? "Coated FOGRA39" : "US Web Coated SWOP") + ")";
            default:
                return null;
        }
    }
}
