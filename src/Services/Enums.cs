namespace ArtworkFixPro.Services;

public enum PdfStandard { None, X1a, X3, X4, X6, A2b }

/// <summary>How the bleed band is filled: mirrored edges, a slight zoom, or the edge colour.</summary>
public enum BleedMode { Mirror, Zoom, EdgeColor }

public enum OutputColor { Keep, Rgb, CmykSwop, CmykFogra }

public enum KeyResult { Ok, Malformed, WrongMachine, Expired, BadSignature }

public enum LicenseState { Trial, Licensed, Expired }

public enum AiModel { Photo, Illustration, Fast }

public enum TokKind { Number, String, Name, Array, Dict, Operator, InlineImage }

public enum ObjKind { Path, Text, Picture, Form }

public enum CutShape { Contour, Rectangle, RoundedRectangle, Oval, Windows }
