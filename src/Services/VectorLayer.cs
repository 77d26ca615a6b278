namespace ArtworkFixPro.Services;

/// <summary>The recorded affine transform and crop window for one vector layer — the geometry the project file stores.</summary>
public sealed class VectorLayer
{
    public string PdfPath { get; private set; } = "";
    public int PageIndex { get; private set; }

    public double FormW { get; init; }
    public double FormH { get; init; }

    // Affine row [A B 0; C D 0; E F 1] transforming the source form's points.
    public double A { get; private set; } = 1;
    public double B { get; private set; }
    public double C { get; private set; }
    public double D { get; private set; } = 1;
    public double E { get; private set; }
    public double F { get; private set; }

    // Crop window in form space.
    public double ClipX { get; private set; }
    public double ClipY { get; private set; }
    public double ClipW { get; private set; }
    public double ClipH { get; private set; }

    /// <summary>
    /// Returns a copy with the new path and page and leaves this layer as it was.
    /// </summary>
    public VectorLayer WithPdfPath(string path, int pageIndex = 0)
    {
        var v = Clone();
        v.PdfPath = path;
        v.PageIndex = pageIndex;
        return v;
    }

    /// <summary>A layer sized for one render: the option's scale over the whole form, offset so the option origin
    /// lands on canvas pixel (0,0), with the crop window covering the whole canvas.</summary>
    public static VectorLayer ForRender(string path, int pageIndex, double formW, double formH,
        double originXpt, double originYpt, uint pixelW, uint pixelH, double dpi)
    {
        // PDF user space has 72 points per inch, so 300 dpi gives s ≈ 4.1667 pixels per point.
        double s = dpi / 72.0;
        // Origin (10, 20) pt at 300 dpi gives E = -41.67 and F = -83.33, putting that point at
        // pixel (0,0).
        return new VectorLayer
        {
            PdfPath = path, PageIndex = pageIndex, FormW = formW, FormH = formH,
            A = s, D = s, E = -originXpt * s, F = -originYpt * s,
            ClipX = 0, ClipY = 0, ClipW = pixelW, ClipH = pixelH,
        };
    }

    /// <summary>
    /// A shallow copy is enough here because every field is a double, an int or an immutable
    /// string.
    /// </summary>
    public VectorLayer Clone() => (VectorLayer)MemberwiseClone();

    /// <summary>Capture for the project file.</summary>
    public VectorState ToState() => new()
    {
        PdfPath = PdfPath, PageIndex = PageIndex, FormW = FormW, FormH = FormH,
        A = A, B = B, C = C, D = D, E = E, F = F,
        ClipX = ClipX, ClipY = ClipY, ClipW = ClipW, ClipH = ClipH,
    };

    /// <summary>
    /// Copies every field, so ToState followed by FromState gives back the same geometry, crop
    /// window included.
    /// </summary>
    public static VectorLayer FromState(VectorState s) => new()
    {
        PdfPath = s.PdfPath, PageIndex = s.PageIndex, FormW = s.FormW, FormH = s.FormH,
        A = s.A, B = s.B, C = s.C, D = s.D, E = s.E, F = s.F,
        ClipX = s.ClipX, ClipY = s.ClipY, ClipW = s.ClipW, ClipH = s.ClipH,
    };

    // ---- Editing ----

    /// <summary>Pre-compose f∘M, where f is x' = m11·x + m21·y + dx, y' = m12·x + m22·y + dy (PDF form-space: +y up).</summary>
    private void Apply(double m11, double m12, double m21, double m22, double dx, double dy)
    {
        // Matrix product G = f∘M, so G·r = f(M·r) for every point.
        double A2 = m11 * A + m21 * B, B2 = m12 * A + m22 * B;
        // Each output row is the old row fed through f, so A2/B2 mix A and B, C2/D2 mix C and D,
        // and only the translation row E/F picks up dx and dy.
        double C2 = m11 * C + m21 * D, D2 = m12 * C + m22 * D;
        double E2 = m11 * E + m21 * F + dx, F2 = m12 * E + m22 * F + dy;
        // All six new values are computed before any is stored, because each one reads the old
        // A–F.
        A = A2; B = B2; C = C2; D = D2; E = E2; F = F2;

        // The crop window becomes the bounding box of its four transformed corners.
        var xs = new[] { ClipX, ClipX + ClipW };
        var ys = new[] { ClipY, ClipY + ClipH };
        // The corners are mapped by f alone, not by the composed matrix, because the crop window
        // lives in the space the previous transforms already produced.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var cx in xs)
        foreach (var cy in ys)
        {
            double tx = m11 * cx + m21 * cy + dx, ty = m12 * cx + m22 * cy + dy;
            minX = Math.Min(minX, tx); maxX = Math.Max(maxX, tx);
            minY = Math.Min(minY, ty); maxY = Math.Max(maxY, ty);
        }
        // Under rotation by anything other than a multiple of 90° the box grows to contain the
        // turned window, so repeated rotations only ever widen the crop.
        ClipX = minX; ClipY = minY; ClipW = maxX - minX; ClipH = maxY - minY;
    }

    public void Translate(double dx, double dy) => Apply(1, 0, 0, 1, dx, dy);
    public void Scale(double sx, double sy) => Apply(sx, 0, 0, sy, 0, 0);

    /// <summary>Rotate the picture 90° clockwise about the form origin, whose height was <paramref name="oldH"/>.</summary>
    /// <remarks>Maps <c>(x,y) → (oldH - y, x)</c>.</remarks>
    public void Rotate90Cw(double oldH) => Apply(0, 1, -1, 0, oldH, 0);

    /// <summary>Crop to points (x, y, w, h) of the current canvas: translate so that region sits at the origin, then
    /// clip to its full size.</summary>
    public void CropTo(double x, double y, double w, double h)
    {
        // The translation runs first, so the intersect that follows works in the shifted space
        // where the requested region starts at (0,0).
        Translate(-x, -y);
        IntersectClip(0, 0, w, h);
    }

    public void IntersectClip(double x, double y, double w, double h)
    {
        // When the two rectangles don't overlap, the width and height clamp to zero, but ClipX and
        // ClipY still take the larger origin.
        double nx = Math.Max(ClipX, x), ny = Math.Max(ClipY, y);
        double x2 = Math.Min(ClipX + ClipW, x + w), y2 = Math.Min(ClipY + ClipH, y + h);
        ClipX = nx; ClipY = ny;
        ClipW = Math.Max(0, x2 - nx); ClipH = Math.Max(0, y2 - ny);
    }

    public void SetClip(double x, double y, double w, double h) { ClipX = x; ClipY = y; ClipW = w; ClipH = h; }
}

/// <summary>JSON-serialisable snapshot of <see cref="VectorLayer"/>.</summary>
public sealed class VectorState
{
    public string PdfPath { get; set; } = "";
    public int PageIndex { get; set; }
    public double FormW { get; set; }
    public double FormH { get; set; }
    /// <summary>
    /// A and D default to 1 so that a freshly built state is the identity transform rather than a
    /// collapse to a point.
    /// </summary>
    public double A { get; set; } = 1;
    public double B { get; set; }
    public double C { get; set; }
    public double D { get; set; } = 1;
    public double E { get; set; }
    public double F { get; set; }
    public double ClipX { get; set; }
    public double ClipY { get; set; }
    public double ClipW { get; set; }
    public double ClipH { get; set; }
}
