namespace ArtworkFixPro.Services;

/// <summary>
/// One object drawn on a page (a path, a piece of text, a picture or a form), found by its
/// bounding box in page points.
/// </summary>
public sealed class PageObject
{
    /// <summary>
    /// The identifier under which edits for this object are recorded.
    /// </summary>
    public int Id { get; init; }
    public ObjKind Kind { get; init; }
    public double X0 { get; init; }
    public double Y0 { get; init; }
    public double X1 { get; init; }
    public double Y1 { get; init; }
    /// <summary>What the object is, as the list shows it (for example "white shape", or the text it shows).</summary>
    public string Label { get; init; } = "";
    /// <summary>The form XObject's resource name, for an object that is a placed form.</summary>
    public string FormName { get; init; } = "";
    /// <summary>How many times the form is placed on the page (above 1, an edit inside it changes
    /// every copy).</summary>
    public int FormUses { get; internal set; } = 1;
    /// <summary>Span [start, end) of the object's operators in the content it was scanned from: the
    /// page's streams joined into one, or the form's own stream. Internal, so no caller depends on it.</summary>
    internal int Start { get; init; }
    /// <summary>
    /// The end is exclusive, so End - Start is the length of the span in the unified stream.
    /// </summary>
    internal int End { get; init; }
    /// <summary>The current transformation matrix when the object is drawn.</summary>
    internal double[] Ctm { get; init; } = { 1, 0, 0, 1, 0, 0 };

    /// <summary>
    /// The derived values assume X0 &lt;= X1 and Y0 &lt;= Y1. Otherwise Width and Height come out
    /// negative.
    /// </summary>
    public double CenterX => (X0 + X1) / 2;
    public double CenterY => (Y0 + Y1) / 2;
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
}

/// <summary>Edits recorded for an object, applied when the page is written.</summary>
public sealed class ObjectOp
{
    public bool Delete { get; set; }
    public double Dx { get; set; }
    public double Dy { get; set; }
    /// <summary>
    /// A scale of 1 means unchanged, so a new ObjectOp starts as the identity.
    /// </summary>
    public double Sx { get; set; } = 1;
    public double Sy { get; set; } = 1;

    /// <summary>
    /// A tolerance of 1e-9 keeps floating-point leftovers from round trips from counting as real
    /// edits.
    /// </summary>
    public bool IsIdentity => !Delete && Math.Abs(Dx) < 1e-9 && Math.Abs(Dy) < 1e-9 &&
                              Math.Abs(Sx - 1) < 1e-9 && Math.Abs(Sy - 1) < 1e-9;

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public ObjectOp Clone() => (ObjectOp)MemberwiseClone();
}
