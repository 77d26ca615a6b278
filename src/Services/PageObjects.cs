namespace ArtworkFixPro.Services;

/// <summary>
/// Un objet de page : une unité d'affichage repérable par sa boîte de délimitation, corrélée aux
/// calques de métadonnées par son nom (Separation/spot ou OCG).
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
    /// <summary>Nom lisible du spot/calque quand on le connaît (PseudoSeparation, NOut…).</summary>
    public string Label { get; init; } = "";
    /// <summary>Nom de FormXObject si l'objet se trouve (aussi) dans une forme réutilisée.</summary>
    public string FormName { get; init; } = "";
    /// <summary>Nombre de placements de la forme dans la page (> 1 : une édition touche aussi
    /// les autres occurrences).</summary>
    public int FormUses { get; internal set; } = 1;
    /// <summary>Empan [début, fin) dans le flux UNIFIÉ décrit par les <c>ContentIndexMap</c> de la
    /// page (marqueurs de sous-page compris). Interne : pas de couplage public à la représentation.</summary>
    internal int Start { get; init; }
    /// <summary>
    /// The end is exclusive, so End - Start is the length of the span in the unified stream.
    /// </summary>
    internal int End { get; init; }
    /// <summary>Matrice de transformation courante au moment du dessin.</summary>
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

/// <summary>Opérations enregistrées sur un objet (appliquées à l'export).</summary>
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
