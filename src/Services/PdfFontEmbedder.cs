using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace ArtworkFixPro.Services;

/// <summary>
/// Preflight repair: a page’s text must be drawn with fonts that
/// are all embedded. A non-embedded font prints the PRINTER’s
/// substitute — the wrong letter shapes.
///
/// Type 1 / TrueType simple fonts that are not embedded are
/// repaired: the matching font (Helvetica→Arial, Times→Times
/// New Roman, Courier→Courier New, or the font’s own name) is
/// embedded whole from the fonts installed on this machine, with
/// its widths, so every glyph comes out in the intended shape.
/// Composite (Type 0, Identity-H/V, CIDFontType2) fonts are
/// repaired through their ToUnicode map (EmbedComposite).
///
/// Deliberately not touched:
///   - Type 3 fonts (they ARE the glyph data)
///   - anything already embedded
///
/// Rules that must hold for this to be correct:
///   - never ship a font that does not allow embedding
///   - never substitute a different typeface that merely shares
///     the family name when the real one is not installed
///   - only plain TrueType files (.ttf with a glyf table) are
///     embedded, as FontFile2
/// </summary>
internal static class PdfFontEmbedder
{
	public sealed record Choice(string Family, bool Bold, bool Italic, string Substitute);

	/// <summary>Families installed on this machine, as WPF sees them.</summary>
	private static HashSet<string>? _installed;

	private static HashSet<string> Installed()
	{
		// The installed-font set is built once and cached for the process. Fonts installed later
		// are not seen.
		if (_installed is not null)
		{ return _installed; }
		HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
		try
		{
			foreach (System.Windows.Media.FontFamily f in System.Windows.Media.Fonts.SystemFontFamilies)
			{
				foreach (string name in f.FamilyNames.Values)
				{ set.Add(name); }
			}
		}
		catch { }
		return _installed = set;
	}

	/// <summary>Resolve an indirect reference to the object it points at.</summary>
	private static PdfSharp.Pdf.PdfItem? R(PdfSharp.Pdf.PdfItem? i) =>
		i is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : i;

	/// <summary>
	/// Which family to use for a non-embedded PDF base font name.
	/// Only ever returns a family that is actually installed, and
	/// only the exact family for the standard-14 names — never a
	/// look-alike substitute.
	/// </summary>
	public static Choice? ChooseFont(string baseFont)
	{
		string raw = baseFont.TrimStart('/');
		/* strip a subset prefix (“ABCDEF+”) */
		if (raw.Length > 7 && raw[6] == '+')
		{ raw = raw[7..]; }
		string name = raw.ToLowerInvariant();
		bool bold = name.Contains("bold") || name.Contains("black") ||
			name.Contains("heavy") || Regex.IsMatch(name, "[-,]b(d|ld)?$");
		bool italic = name.Contains("italic") || name.Contains("oblique") ||
			Regex.IsMatch(name, "[-,]i(t)?$");

		string family;
		// Symbol and dingbat fonts return null, so the caller reports them as not installable
		// rather than re-encoding them.
		if (name.StartsWith("symbol") || name.Contains("zapf") ||
			name.Contains("dingbat") || name.Contains("wingding"))
		{
			return null;	/* symbolic fonts: WinAnsi re-encoding would remap / drop glyphs */
		}
		else if (name.StartsWith("helvetica") ||
			(name.StartsWith("arial") && !name.StartsWith("arialnarrow") &&
			 !name.StartsWith("arialblack")))
		{
			family = "Arial";
		}
		else if (name.StartsWith("times"))
		{
			family = "Times New Roman";
		}
		else if (name.StartsWith("courier"))
		{
			family = "Courier New";
		}
		else
		{
			/* unknown name: use the font’s own family name, stripped of its style words */
			family = Regex.Replace(Regex.Replace(
				Regex.Replace(raw, "[-,].*$", ""),
				"(PSMT|MT|PS)$", ""), "(?<=[a-z])(?=[A-Z])", " ").Trim();
		}
		// A family counts only if WPF lists it among installed families, and never a look-alike.
		if (family.Length == 0 || !Installed().Contains(family))
		{ return null; }
		string sub = family.Equals("Arial", StringComparison.OrdinalIgnoreCase) &&
			!name.StartsWith("arial") ? $"Arial (stands in for {raw})" :
			family.StartsWith("Times New Roman", StringComparison.OrdinalIgnoreCase) &&
			!name.StartsWith("timesnewroman") ? $"Times New Roman (stands in for {raw})" :
			family.StartsWith("Courier New", StringComparison.OrdinalIgnoreCase) &&
			!name.StartsWith("couriernew") ? $"Courier New (stands in for {raw})" : family;
		return new Choice(family, bold, italic, sub);
	}

	/// <summary>
	/// Embed the font and point the font dictionary at it.
	/// Returns null if there is nothing to do (already embedded,
	/// or not a font this handles), otherwise a short line for the
	/// repair log; <paramref name="failed"/> tells whether that line
	/// is a reason for a failure.
	/// On success the dictionary becomes a plain embedded
	/// TrueType font (WinAnsi encoding unless it already names
	/// one) and, where it had none, its Widths come from the real
	/// font metrics.
	/// </summary>
	public static string? Embed(PdfSharp.Pdf.PdfDocument doc,
		PdfSharp.Pdf.PdfDictionary font, out bool failed)
	{
		failed = false;
		string sub = font.Elements.GetName("/Subtype");
		string baseFont = font.Elements.GetName("/BaseFont");
		if (sub != "/Type1" && sub != "/TrueType" && sub != "/MMType1")
		{
			failed = sub == "/Type0";
			return sub == "/Type0"
				? $"a composite font ({Pretty(baseFont)}) is not embedded and cannot be replaced"
				: null;	/* Type 3 / other */
		}
		PdfSharp.Pdf.PdfDictionary? fd = R(font.Elements["/FontDescriptor"]) as PdfSharp.Pdf.PdfDictionary;
		if (fd is not null &&
			(fd.Elements["/FontFile"] is not null || fd.Elements["/FontFile2"] is not null ||
			 fd.Elements["/FontFile3"] is not null))
		{
			return null;	/* already embedded */
		}
		Choice? choice = ChooseFont(baseFont);
		if (choice is null)
		{
			failed = true;
			return $"the font {Pretty(baseFont)} is not installed here, so it could not be embedded";
		}
		GlyphTypeface? gt = null;
		try
		{
			Typeface tf = new(new System.Windows.Media.FontFamily(choice.Family),
				choice.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
				choice.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
				System.Windows.FontStretches.Normal);
			if (!tf.TryGetGlyphTypeface(out gt))
			{ gt = null; }
		}
		catch { gt = null; }
		if (gt is null)
		{
			failed = true;
			return $"the font {Pretty(baseFont)} could not be loaded";
		}
		// WPF falls back to another family when the name is unknown. Comparing the family names
		// catches that before a look-alike is embedded.
		if (!gt.FamilyNames.Values.Any(v => string.Equals(v, choice.Family, StringComparison.OrdinalIgnoreCase)))
		{
			/* WPF substituted another family: do not embed a look-alike */
			failed = true;
			return $"the font {Pretty(baseFont)} is not installed here";
		}
		// Bold needs SemiBold or heavier and regular needs Medium or lighter. Otherwise WPF may
		// have handed back a synthetic or wrong weight.
		if (choice.Bold && gt.Weight < System.Windows.FontWeights.SemiBold ||
			!choice.Bold && gt.Weight > System.Windows.FontWeights.Medium)
		{
			failed = true;
			return $"the right weight of {choice.Family} is not installed for {Pretty(baseFont)}";
		}
		if (gt.EmbeddingRights == System.Windows.Media.FontEmbeddingRight.RestrictedLicense)
		{
			failed = true;
			return $"{choice.Family} does not allow embedding";
		}
		string file;
		try { file = gt.FontUri.LocalPath; }
		catch
		{ failed = true; return $"the font file of {choice.Family} was not found"; }
		/* TTF only: the embedded stream is FontFile2 */
		if (!file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
			!File.Exists(file) || new FileInfo(file).Length > 24_000_000)
		{
			failed = true;
			return $"{choice.Family} is not a plain TrueType file, so it could not be embedded";
		}
		byte[] bytes = File.ReadAllBytes(file);
		if (!HasGlyf(bytes))
		{
			failed = true;
			return $"{choice.Family} has no TrueType outlines, so it could not be embedded";
		}

		int first = font.Elements.ContainsKey("/FirstChar") ? font.Elements.GetInteger("/FirstChar") : 32;
		int last = font.Elements.ContainsKey("/LastChar") ? font.Elements.GetInteger("/LastChar") : 255;
		// Widths already in the file are kept, because they define the layout the text was set
		// with.
		if (font.Elements["/Widths"] is null)
		{
			/* simple fonts use single-byte codes */
			first = Math.Clamp(first, 0, 255);
			last = Math.Clamp(last, 0, 255);
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			// Each code is read in the font's own encoding: its text map where it has one, else a
			// Differences name that spells its character (A, uni20AC), else Mac Roman or
			// Windows-1252 (the WinAnsi encoding set below) as the encoding names. Codes with no
			// character or glyph get width 0.
			PdfSharp.Pdf.PdfItem? enc = R(font.Elements["/Encoding"]);
			string baseEnc = enc is PdfSharp.Pdf.PdfName en ? en.Value : enc is PdfSharp.Pdf.PdfDictionary ed ? ed.Elements.GetName("/BaseEncoding") : "";
			Encoding codePage = Encoding.GetEncoding(baseEnc == "/MacRomanEncoding" ? 10000 : 1252);
			Dictionary<int, int> named = R(font.Elements["/ToUnicode"]) is PdfSharp.Pdf.PdfDictionary tu && tu.Stream is not null
				? ParseToUnicode(Encoding.Latin1.GetString(tu.Stream.UnfilteredValue)) : new();
			if (enc is PdfSharp.Pdf.PdfDictionary diffs && R(diffs.Elements["/Differences"]) is PdfSharp.Pdf.PdfArray da)
			{
				int at = 0;
				foreach (PdfSharp.Pdf.PdfItem item in da.Elements)
				{
					if (item is PdfSharp.Pdf.PdfInteger start) { at = start.Value; continue; }
					string g = item is PdfSharp.Pdf.PdfName gn ? gn.Value[1..] : "";
					if (g.Length == 1) { named.TryAdd(at, g[0]); }
					else if (g.Length == 7 && g.StartsWith("uni") && int.TryParse(g[3..], System.Globalization.NumberStyles.HexNumber, null, out int u)) { named.TryAdd(at, u); }
					at++;
				}
			}
			PdfSharp.Pdf.PdfArray arr = new(doc);
			for (int code = first; code <= last; code++)
			{
				string ch = named.TryGetValue(code, out int uni) ? ((char)uni).ToString() : codePage.GetString(new[] { (byte)code });
				double w = 0;
				if (ch.Length > 0 && gt.CharacterToGlyphMap.TryGetValue(ch[0], out ushort gid) &&
					gt.AdvanceWidths.TryGetValue(gid, out double adv))
				{
					// GlyphTypeface advance widths are in em units, and PDF widths are in
					// thousandths of an em, so 0.556 becomes 556.
					w = adv * 1000d;
				}
				arr.Elements.Add(new PdfSharp.Pdf.PdfInteger((int)Math.Round(w)));
			}
			font.Elements.SetInteger("/FirstChar", first);
			font.Elements.SetInteger("/LastChar", last);
			font.Elements["/Widths"] = arr;
		}

		string tag = choice.Family.Replace(" ", "") + (choice.Bold && choice.Italic ? "-BoldItalic" :
			choice.Bold ? "-Bold" : choice.Italic ? "-Italic" : "");
		PdfSharp.Pdf.PdfDictionary fileDict = new(doc);
		doc.Internals.AddObject(fileDict);
		// Length1 is the uncompressed font length, which readers need for FontFile2 streams.
		fileDict.Elements.SetInteger("/Length1", bytes.Length);
		fileDict.Elements.SetName("/Filter", "/FlateDecode");
		fileDict.CreateStream(Deflate(bytes));

		PdfSharp.Pdf.PdfDictionary desc = new(doc);
		doc.Internals.AddObject(desc);
		desc.Elements.SetName("/Type", "/FontDescriptor");
		desc.Elements.SetName("/FontName", "/" + tag);
		/* nonsymbolic (32), plus italic (64) where it applies */
		desc.Elements.SetInteger("/Flags", 32 | (choice.Italic ? 64 : 0));
		double ascent = Math.Round(gt.Baseline * 1000d);
		// Baseline and Height are fractions of an em. With a baseline of 0.9 and a height of 1.15
		// this gives Ascent 900 and Descent -250.
		double descent = -Math.Round((gt.Height - gt.Baseline) * 1000d);
		PdfSharp.Pdf.PdfArray bbox = new(doc);
		// The left and right edges, -300 and 1300, are fixed rather than read from the font.
		foreach (int v in new[] { -300, (int)descent, 1300, (int)ascent })
		{ bbox.Elements.Add(new PdfSharp.Pdf.PdfInteger(v)); }
		desc.Elements["/FontBBox"] = bbox;
		desc.Elements.SetInteger("/ItalicAngle", choice.Italic ? -12 : 0);
		desc.Elements.SetInteger("/Ascent", (int)ascent);
		desc.Elements.SetInteger("/Descent", (int)descent);
		desc.Elements.SetInteger("/CapHeight", (int)Math.Round(gt.CapsHeight * 1000d));
		desc.Elements.SetInteger("/StemV", choice.Bold ? 140 : 80);
		desc.Elements["/FontFile2"] = fileDict.Reference;

		font.Elements.SetName("/Subtype", "/TrueType");
		font.Elements.SetName("/BaseFont", "/" + tag);
		font.Elements["/FontDescriptor"] = desc.Reference;
		// An existing Encoding, direct or referenced, is left as it is; WinAnsi is added only when
		// none is present.
		if (R(font.Elements["/Encoding"]) is null)
		{ font.Elements.SetName("/Encoding", "/WinAnsiEncoding"); }
		return choice.Substitute + " embedded for " + Pretty(baseFont);
	}

	/// <summary>
	/// Repair a composite (Type 0 / DescendantFonts CIDFontType2)
	/// font that is not embedded.
	///
	/// Only Identity-H/V encodings are handled: the two-byte codes
	/// are the CIDs themselves. Each code the page uses is looked up
	/// in the font’s ToUnicode map, and that character in the
	/// installed face gives the glyph id written into a
	/// <c>CIDToGIDMap</c> stream; the face itself is embedded whole
	/// as <c>FontFile2</c>.
	///
	/// Every code the page uses must resolve to a glyph. If any
	/// does not, the font is left as it is and the reason is
	/// reported, instead of guessing a shape for it.
	/// </summary>
	/// <returns>
	/// A line for the repair log, or null when the font is already
	/// embedded. <paramref name="failed"/> is false only when the
	/// font was embedded here or already was.
	/// </returns>
	public static string? EmbedComposite(PdfSharp.Pdf.PdfDocument doc,
		PdfSharp.Pdf.PdfDictionary font, HashSet<int>? used, out bool failed)
	{
		// Starts as failed so every early return reports a failure. Only the already-embedded path
		// and full success clear it.
		failed = true;
		string baseFont = font.Elements.GetName("/BaseFont");
		string pretty = Pretty(baseFont);
		/* Identity-H/V only: the 2-byte codes are the CIDs */
		PdfSharp.Pdf.PdfItem? encItem = R(font.Elements["/Encoding"]);
		string encoding = encItem is PdfSharp.Pdf.PdfName en ? en.Value : "";
		if (encoding is not "/Identity-H" and not "/Identity-V")
		{
			return $"the composite font {pretty} uses a text encoding that cannot be replaced";
		}
		if (R(font.Elements["/DescendantFonts"]) is not PdfSharp.Pdf.PdfArray desc ||
			desc.Elements.Count == 0 ||
			R(desc.Elements[0]) is not PdfSharp.Pdf.PdfDictionary cid)
		{
			return $"the composite font {pretty} could not be read";
		}
		if (cid.Elements.GetName("/Subtype") != "/CIDFontType2")
		{
			return $"the composite font {pretty} is not TrueType-based, so it cannot be replaced";
		}
		if (R(cid.Elements["/FontDescriptor"]) is PdfSharp.Pdf.PdfDictionary fd &&
			(fd.Elements["/FontFile"] is not null || fd.Elements["/FontFile2"] is not null ||
			 fd.Elements["/FontFile3"] is not null))
		{
			failed = false;
			return null;	/* already embedded */
		}
		// Without the set of codes the page uses, no CIDToGIDMap can be proved complete, so
		// nothing is embedded.
		if (used is null || used.Count == 0)
		{
			return $"the composite font {pretty} is not used on this page's text, so it was left as it is";
		}
		if (R(font.Elements["/ToUnicode"]) is not PdfSharp.Pdf.PdfDictionary toUnicode ||
			toUnicode.Stream is null)
		{
			return $"the composite font {pretty} has no text map, so its glyphs cannot be matched to an installed font";
		}
		// Latin-1 maps each byte to one char, so the CMap's hex text comes through unchanged
		// whatever bytes it holds.
		Dictionary<int, int> toChar = ParseToUnicode(Encoding.Latin1.GetString(toUnicode.Stream.UnfilteredValue));
		Choice? choice = ChooseFont(cid.Elements.GetName("/BaseFont").Length > 0
			? cid.Elements.GetName("/BaseFont") : baseFont);
		if (choice is null)
		{
			return $"the font {pretty} is not installed here, so it could not be embedded";
		}
		GlyphTypeface? gt = LoadGlyphs(choice, pretty, out string? err);
		if (gt is null)
		{
			return err;
		}
		int maxCode = Enumerable.Max(used);
		// Beyond 0xFFFF a code would not fit the two-byte Identity encoding, and the map array
		// would grow without bound.
		if (maxCode > 0xFFFF)
		{
			return $"the composite font {pretty} uses glyph codes this feature cannot handle";
		}
		// Two bytes per code from 0 up to the highest used code, so the map is indexed directly by
		// CID. A highest code of 0x0100 gives 514 bytes.
		byte[] map = new byte[(maxCode + 1) * 2];
		List<string> unmatched = new();
		// Every used code must resolve. One gap leaves the font untouched rather than drawing a
		// guessed glyph.
		foreach (int code in used)
		{
			if (!toChar.TryGetValue(code, out int ch))
			{
				unmatched.Add($"code {code} has no text");
			}
			else if (!gt.CharacterToGlyphMap.TryGetValue(ch, out ushort gid))
			{
				unmatched.Add($"U+{ch:X4} is not in {choice.Family}");
			}
			else
			{
				// Big-endian CID-to-glyph entry: code 0x0041 mapped to glyph 0x0123 puts 0x01 at
				// byte 130 and 0x23 at byte 131. Codes not in use keep 0, which is glyph 0.
				map[code * 2] = (byte)(gid >> 8);
				map[code * 2 + 1] = (byte)gid;
			}
		}
		if (unmatched.Count > 0)
		{
			return $"the composite font {pretty} could not be embedded safely (" +
				string.Join(", ", unmatched.Take(3)) +
				(unmatched.Count > 3 ? ", …" : "") + ")";
		}

		byte[] bytes = File.ReadAllBytes(gt.FontUri.LocalPath);
		string tag = choice.Family.Replace(" ", "") + (choice.Bold && choice.Italic ? "-BoldItalic" :
			choice.Bold ? "-Bold" : choice.Italic ? "-Italic" : "");
		PdfSharp.Pdf.PdfDictionary fileDict = new(doc);
		doc.Internals.AddObject(fileDict);
		fileDict.Elements.SetInteger("/Length1", bytes.Length);
		fileDict.Elements.SetName("/Filter", "/FlateDecode");
		fileDict.CreateStream(Deflate(bytes));
		PdfSharp.Pdf.PdfDictionary mapDict = new(doc);
		doc.Internals.AddObject(mapDict);
		mapDict.Elements.SetName("/Filter", "/FlateDecode");
		mapDict.CreateStream(Deflate(map));

		PdfSharp.Pdf.PdfDictionary fdesc = new(doc);
		doc.Internals.AddObject(fdesc);
		fdesc.Elements.SetName("/Type", "/FontDescriptor");
		fdesc.Elements.SetName("/FontName", "/" + tag);
		/* symbolic (4): glyphs are reached through CIDToGIDMap, not an encoding */
		fdesc.Elements.SetInteger("/Flags", 4 | (choice.Italic ? 64 : 0));
		double ascent = Math.Round(gt.Baseline * 1000d);
		double descent = -Math.Round((gt.Height - gt.Baseline) * 1000d);
		PdfSharp.Pdf.PdfArray bbox2 = new(doc);
		foreach (int v in new[] { -300, (int)descent, 1300, (int)ascent })
		{ bbox2.Elements.Add(new PdfSharp.Pdf.PdfInteger(v)); }
		fdesc.Elements["/FontBBox"] = bbox2;
		fdesc.Elements.SetInteger("/ItalicAngle", choice.Italic ? -12 : 0);
		fdesc.Elements.SetInteger("/Ascent", (int)ascent);
		fdesc.Elements.SetInteger("/Descent", (int)descent);
		fdesc.Elements.SetInteger("/CapHeight", (int)Math.Round(gt.CapsHeight * 1000d));
		fdesc.Elements.SetInteger("/StemV", choice.Bold ? 140 : 80);
		fdesc.Elements["/FontFile2"] = fileDict.Reference;
		cid.Elements["/FontDescriptor"] = fdesc.Reference;
		cid.Elements["/CIDToGIDMap"] = mapDict.Reference;
		cid.Elements.SetName("/BaseFont", "/" + tag);
		font.Elements.SetName("/BaseFont", "/" + tag);
		failed = false;
		return choice.Substitute + " embedded for " + pretty +
			$" ({used.Count} glyph(s) matched through its text map)";
	}

	/// <summary>
	/// Load the installed face for a choice, with the same checks as
	/// Embed: the exact family, the right weight, embedding allowed,
	/// and a plain TrueType file with outlines.
	/// </summary>
	private static GlyphTypeface? LoadGlyphs(Choice choice, string pretty, out string? err)
	{
		err = null;
		GlyphTypeface? gt;
		try
		{
			Typeface tf = new(new System.Windows.Media.FontFamily(choice.Family),
				choice.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
				choice.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
				System.Windows.FontStretches.Normal);
			if (!tf.TryGetGlyphTypeface(out gt))
			{ gt = null; }
		}
		catch { gt = null; }
		if (gt is null ||
			!gt.FamilyNames.Values.Any(v => string.Equals(v, choice.Family, StringComparison.OrdinalIgnoreCase)))
		{
			err = $"the font {pretty} is not installed here";
			return null;
		}
		if (choice.Bold && gt.Weight < System.Windows.FontWeights.SemiBold ||
			!choice.Bold && gt.Weight > System.Windows.FontWeights.Medium)
		{
			err = $"the right weight of {choice.Family} is not installed for {pretty}";
			return null;
		}
		if (gt.EmbeddingRights == System.Windows.Media.FontEmbeddingRight.RestrictedLicense)
		{
			err = $"{choice.Family} does not allow embedding";
			return null;
		}
		string file;
		try { file = gt.FontUri.LocalPath; }
		catch
		{
			err = $"the font file of {choice.Family} was not found";
			return null;
		}
		if (!file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
			!File.Exists(file) || new FileInfo(file).Length > 24_000_000)
		{
			err = $"{choice.Family} is not a plain TrueType file";
			return null;
		}
		if (!HasGlyf(File.ReadAllBytes(file)))
		{
			err = $"{choice.Family} has no TrueType outlines";
			return null;
		}
		return gt;
	}

	/// <summary>
	/// Read a ToUnicode CMap: code → first UTF-16 unit of its text,
	/// from both bfchar and bfrange sections.
	/// </summary>
	public static Dictionary<int, int> ParseToUnicode(string cmap)
	{
		static int Hex(string s) => Convert.ToInt32(s, 16);
		// Keeps only the first UTF-16 unit of the destination. For "00660069" this gives 0x0066; a
		// surrogate pair keeps only its high half.
		static int Uni(string s) => s.Length < 4 ? Convert.ToInt32(s, 16) : Convert.ToInt32(s[..4], 16);

		Dictionary<int, int> result = new();
		foreach (Match block in Regex.Matches(cmap, "beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
		{
			foreach (Match m in Regex.Matches(block.Groups[1].Value, "<([0-9A-Fa-f]+)>\\s*<([0-9A-Fa-f]+)>"))
			{ result[Hex(m.Groups[1].Value)] = Uni(m.Groups[2].Value); }
		}
		// Ranges are read after single entries, so a code listed in both keeps its range value.
		foreach (Match block in Regex.Matches(cmap, "beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
		{
			foreach (Match m in Regex.Matches(block.Groups[1].Value,
				"<([0-9A-Fa-f]+)>\\s*<([0-9A-Fa-f]+)>\\s*(?:<([0-9A-Fa-f]+)>|\\[(.*?)\\])", RegexOptions.Singleline))
			{
				int lo = Hex(m.Groups[1].Value);
				int hi = Hex(m.Groups[2].Value);
				// Skips ranges wider than 65536 codes so a malformed entry cannot drive a huge
				// loop.
				if (hi - lo > 0xFFFF)
				{ continue; }
				if (m.Groups[3].Success)
				{
					int start = Uni(m.Groups[3].Value);
					// A start value of 0x0041 over codes 0x10 to 0x12 gives 0x41, 0x42 and 0x43.
					for (int code = lo; code <= hi; code++)
					{ result[code] = start + (code - lo); }
				}
				else
				{
					int code = lo;
					foreach (Match item in Regex.Matches(m.Groups[4].Value, "<([0-9A-Fa-f]+)>"))
					{
						// Array entries past hi are ignored; entries short of the range leave the
						// remaining codes unmapped.
						if (code > hi)
						{ break; }
						result[code++] = Uni(item.Groups[1].Value);
					}
				}
			}
		}
		return result;
	}

	/// <summary>A base font name for messages, without its subset prefix.</summary>
	private static string Pretty(string baseFont)
	{
		string raw = baseFont.TrimStart('/');
		if (raw.Length > 7 && raw[6] == '+')
		{ return raw[7..]; }
		// An empty BaseFont still gives a readable message.
		return raw.Length != 0 ? raw : "an unnamed font";
	}

	/// <summary>Whether a font file’s table directory lists a glyf table.</summary>
	private static bool HasGlyf(byte[] data)
	{
		if (data.Length < 12)
		{ return false; }
		// numTables is big-endian at offset 4. Table records start at 12 and take 16 bytes each,
		// beginning with their tag.
		int tables = data[4] << 8 | data[5];
		for (int t = 0; t < tables; t++)
		{
			int at = 12 + 16 * t;
			// Stops at the end of the data instead of reading past a truncated directory.
			if (at + 4 > data.Length)
			{ break; }
			if (data[at] == 'g' && data[at + 1] == 'l' && data[at + 2] == 'y' && data[at + 3] == 'f')
			{ return true; }
		}
		return false;
	}

	/// <summary>zlib-compress a stream body for /FlateDecode.</summary>
	public static byte[] Deflate(byte[] data)
	{
		using MemoryStream ms = new();
		// leaveOpen is true so ms is still readable after the zlib stream is disposed. Disposing
		// it flushes the final block, so ToArray must come after.
		using (ZLibStream z = new(ms, CompressionLevel.Optimal, true))
		{
			z.Write(data, 0, data.Length);
		}
		return ms.ToArray();
	}
}
