using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArtworkFixPro.Services
{
    /// <summary>
    /// Every number a form hands us, in any language. Many cultures (ru-RU, de-DE,
    /// fr-FR) write 297,2 where InvariantCulture expects 297.2, so a lone comma is
    /// read as the decimal separator.
    /// </summary>
    public static class Num
    {
        /// Accepts 297.2, 297,2, 3.5, 150, 200%, and a space-grouped "2 970".
        public static bool TryParse(string? text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Ordinary, non-breaking and narrow no-break spaces are all stripped, so "2 970"
            // becomes 2970.
            var t = text.Trim().Replace("\u00A0", "").Replace(" ", "").Replace("\u202F", "");
            if (t.EndsWith("%")) t = t[..^1];

            // Both separators -> the LAST one is the decimal: "1,297.2" and "1.297,2" both mean 1297.2
            int lastComma = t.LastIndexOf(','), lastDot = t.LastIndexOf('.');
            if (lastComma >= 0 && lastDot >= 0)
                t = lastComma > lastDot ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
            else if (lastComma >= 0)
                t = t.Replace(',', '.');

            // NaN and infinity are rejected even though the invariant parser accepts them.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// An integer, in any language AND any grouping. "3,566" is a thousands-grouped
        /// 3566 — TryParse reads a lone comma as a DECIMAL and would have answered 3.566.
        /// A separator followed by exactly three digits is a group, so it is removed
        /// first; anything left with a fractional part is rejected.
        /// </summary>
        public static bool TryParseInt(string? text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim().Replace("\u00A0", "").Replace(" ", "").Replace("\u202F", "");
            // Only well-formed groups count: "3,566" and "1.234.567" lose their separators, while
            // "3,56" stays and then fails as a fraction.
            if (Regex.IsMatch(t, @"^\d{1,3}([,.]\d{3})+$"))
                t = t.Replace(",", "").Replace(".", "");
            if (!TryParse(t, out var d)
                || d != Math.Floor(d) || Math.Abs(d) > int.MaxValue)
                return false;
            value = (int)d;
            return true;
        }
    }
}
