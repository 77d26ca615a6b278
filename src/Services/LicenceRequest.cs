/*
 * Prices a one-computer licence by province and builds a prefilled mailto: link asking for a key
 * after an e-Transfer payment. The province lookup by code feeds both the tax total and the
 * summary text. BuildMailto returns null unless the province is known and the reference passes the
 * same whitespace-stripping check that IsValidRef uses.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ArtworkFixPro.Services
{
    public static class LicenceRequest
    {
        public const string PayTo     = "payments@artworkfix.example";
        public const string PayeeName = "Northwind Sample Supplies Inc.";
        public const string SupportEmail = "support@artworkfix.example";
        public const decimal Price = 99m;

        /// <summary>
        /// Each entry gives the code matched by Find, a display name, the tax label and the
        /// whole-number percentage applied to Price.
        /// </summary>
        public static readonly (string Code, string Name, string Tax, int Pct)[] Provinces =
        {
            ("ON","Ontario","HST",13),                ("NB","New Brunswick","HST",15),
            ("NL","Newfoundland & Labrador","HST",15), ("NS","Nova Scotia","HST",14),
            ("PE","Prince Edward Island","HST",15),    ("AB","Alberta","GST",5),
            ("BC","British Columbia","GST",5),         ("MB","Manitoba","GST",5),
            ("SK","Saskatchewan","GST",5),             ("QC","Quebec","GST",5),
            ("NT","Northwest Territories","GST",5),    ("NU","Nunavut","GST",5),
            ("YT","Yukon","GST",5),
        };

        /// <summary>
        /// After whitespace is removed the reference must be 6 to 32 ASCII letters or digits, so
        /// "ab12 cd34" cleans to "ab12cd34" and passes.
        /// </summary>
        static readonly Regex RefRe   = new(@"^[A-Za-z0-9]{6,32}$", RegexOptions.Compiled);
        /// <summary>
        /// The trimmed input needs a single @ with no whitespace on either side and a final dot
        /// followed by at least two letters.
        /// </summary>
        static readonly Regex EmailRe = new(@"^[^\s@]+@[^\s@]+\.[A-Za-z]{2,}$", RegexOptions.Compiled);

        public static string CleanRef(string raw) => Regex.Replace(raw ?? "", @"\s+", "");
        public static bool   IsValidRef(string raw)   => RefRe.IsMatch(CleanRef(raw));
        public static bool   IsValidEmail(string s)   => EmailRe.IsMatch((s ?? "").Trim());

        /// <summary>
        /// Casting each entry to a nullable tuple makes FirstOrDefault return null on no match
        /// instead of a default tuple; the comparison is exact and case-sensitive, so "on" finds
        /// nothing.
        /// </summary>
        public static (string Code, string Name, string Tax, int Pct)?
            Find(string code) => Provinces.Select(p => ((string Code, string Name, string Tax, int Pct)?)p).FirstOrDefault(p => p!.Value.Item1 == code);

        /// Price + tax, rounded to the cent — must match the e-Transfer amount exactly.
        public static (decimal Tax, decimal Total)? Total(string code)
        {
            var p = Find(code);
            if (p is null) return null;
            // With Price 99 and a whole-number percentage the product already has at most two
            // decimals, so Ontario gives 99 × 13 / 100 = 12.87 tax and a 111.87 total.
            var tax = Math.Round(Price * p.Value.Pct / 100m, 2, MidpointRounding.AwayFromZero);
            return (tax, Price + tax);
        }

        /// <summary>
        /// "ON" yields "CA$111.87 (CA$99.00 + HST 13% = CA$12.87)"; an unknown code gives the
        /// prompt text instead.
        /// </summary>
        public static string TotalText(string code)
        {
            var p = Find(code); var t = Total(code);
            return p is null || t is null
                ? "choose your province"
                : $"CA${t.Value.Total:0.00} (CA${Price:0.00} + {p.Value.Tax} {p.Value.Pct}% = CA${t.Value.Tax:0.00})";
        }

        /// <summary>
        /// Each run of CR/LF becomes one space, then the value is trimmed and cut to max
        /// characters, so "a\r\nb" becomes "a b" and a field cannot add lines to the body.
        /// </summary>
        static string One(string v, int max = 120)
        {
            var s = Regex.Replace(v ?? "", "[\\r\\n]+", " ").Trim(); // one line
            return s.Length <= max ? s : s[..max];
        }

        /// Builds the mailto: URL with subject and body escaped.
        public static string? BuildMailto(
            string provinceCode, string reference, string biz, string contact,
            string email, string phone, string computerId)
        {
            var t = Total(provinceCode); var p = Find(provinceCode);
            var cleanRef = CleanRef(reference);
            if (t is null || p is null || !RefRe.IsMatch(cleanRef)) return null;
            var body = new StringBuilder();
            body.Append("Hello,\n\n")
                .Append($"I have paid for a ArtworkFix Pro licence (one-time, one computer) by Interac e-Transfer to {PayTo}. Please send my licence key.\n\n")
                .Append($"e-Transfer reference: {cleanRef}\n")
                .Append($"Amount paid: CA${t.Value.Total:0.00} (CA${Price:0} + tax)\n")
                .Append($"Computer ID: {computerId}\n")
                .Append($"Business: {One(biz)}\n")
                .Append($"Contact: {One(contact)}\n")
                .Append($"Email: {One(email)}\n")
                .Append($"Phone: {One(phone,30)}\n")
                .Append($"Province: {p.Value.Name} ({p.Value.Code})\n");
            // EscapeDataString percent-encodes spaces, newlines and &, so the subject and body
            // each stay a single query value.
            var subject = Uri.EscapeDataString("ArtworkFix Pro licence request - e-Transfer ref " + cleanRef);
            return $"mailto:{SupportEmail}?subject={subject}&body={Uri.EscapeDataString(body.ToString())}";
        }
    }
}
