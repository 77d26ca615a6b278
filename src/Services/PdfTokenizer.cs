using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ArtworkFixPro.Services
{
    /// <summary>
    /// Token of a PDF content stream — `(start, end, kind)` over the source string,
    /// without copying the token text.
    /// </summary>
    internal readonly record struct Tok(int Start, int End, TokKind Kind);

    /// <summary>
    /// Compact tokeniser for the PDF content-stream syntax:
    /// `( ) &lt;hex&gt; &lt;&lt;dict&gt;&gt; [array] /name 123.45 %comment`.
    /// </summary>
    internal static class PdfTok
    {
        public static bool IsWs(char c) =>
            c is '\0' or '\t' or '\n' or '\u000C' or '\r' or ' ';
        public static bool IsDelim(char c) =>
            c is '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}';

        /// <summary>Splits content-stream syntax into kind-tagged tokens. Comments are
        /// skipped and produce no token.</summary>
        public static List<Tok> Tokenize(string s)
        {
            // Capacity guess of about one token per six characters, never below 16.
            var toks = new List<Tok>(Math.Max(16, s.Length / 6));
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (IsWs(c)) { i++; continue; }
                if (c == '%') //comment runs to the end of the line
                {
                    while (i < n && s[i] != '\r' && s[i] != '\n') i++; continue;
                }
                int start = i;
                if (c == '(') { i = SkipString(s, i); toks.Add(new Tok(start, i, TokKind.String)); continue; }
                if (c == '<')
                {
                    // Two angle brackets open a dictionary; one opens a hex string that ends at
                    // the next >.
                    if (i + 1 < n && s[i + 1] == '<') { i = SkipBalanced(s, i); toks.Add(new Tok(start, i, TokKind.Dict)); }
                    else //hex string: <4D6F6E656D6E> or with whitespace inside
                    {
                        int q = s.IndexOf('>', i);
                        // With no closing > the token takes the rest of the input.
                        i = q < 0 ? n : q + 1;
                        toks.Add(new Tok(start, i, TokKind.String));
                    }
                    continue;
                }
                if (c == '[') { i = SkipBalanced(s, i); toks.Add(new Tok(start, i, TokKind.Array)); continue; }
                if (c == '/')
                {
                    i++; //the slash itself
                    while (i < n && !IsWs(s[i]) && !IsDelim(s[i])) i++;
                    toks.Add(new Tok(start, i, TokKind.Name));
                    continue;
                }
                // Without consuming these, the run loop below would stop at once and never
                // advance.
                if (c is ')' or '>' or ']' or '{' or '}') { i++; continue; } //stray — consume, never loop on it
                //a number / keyword / command is any maximal run of non-ws, non-delim chars
                while (i < n && !IsWs(s[i]) && !IsDelim(s[i])) i++;
                if (i == start) { i++; continue; } //defensive — a delimiter fell through
                // Any run of digits, signs and dots counts, so "1.2.3" is tagged Number even
                // though TryNumber will reject it.
                if (LooksNumeric(s, start, i)) toks.Add(new Tok(start, i, TokKind.Number));
                else if (i - start == 2 && s[start] == 'B' && s[start + 1] == 'I')
                {
                    //inline image `BI <dict> ID <data> EI` is taken as a single token
                    var end = SkipInlineImage(s, start);
                    toks.Add(new Tok(start, end, TokKind.InlineImage));
                    // The image token may end well past the BI keyword, so the scan resumes after
                    // EI.
                    i = end;
                }
                else toks.Add(new Tok(start, i, TokKind.Operator));
            }
            return toks;
        }

        private static bool LooksNumeric(string s, int a, int b)
        {
            char c = s[a];
            if (!(char.IsDigit(c) || c is '+' or '-' or '.')) return false;
            for (int i = a; i < b; i++) if (!(char.IsDigit(s[i]) || s[i] is '+' or '-' or '.')) return false;
            return true;
        }

        /// <summary>A string / hex-string token's raw bytes.</summary>
        public static byte[] StringBytes(string s, Tok t)
        {
            var outBytes = new List<byte>();
            if (s[t.Start] == '<') //hex
            {
                int hi = -1;
                for (int i = t.Start + 1; i < t.End; i++)
                {
                    char d = s[i];
                    // Characters that are not hex digits, such as whitespace, are skipped.
                    int v = d is >= '0' and <= '9' ? d - '0' : d is >= 'a' and <= 'f' ? d - 'a' + 10 : d is >= 'A' and <= 'F' ? d - 'A' + 10 : -1;
                    if (v < 0) continue;
                    if (hi < 0) hi = v;
                    else { outBytes.Add((byte)((hi << 4) | v)); hi = -1; }
                }
                // An odd final digit is padded with zero, e.g. <ABC> gives AB C0.
                if (hi >= 0) outBytes.Add((byte)(hi << 4));
            }
            else //( ) literal string with backslash escapes
            {
                // The bounds drop the opening and closing parentheses; an unterminated string
                // loses its last character here.
                for (int i = t.Start + 1; i < t.End - 1; i++)
                {
                    char c = s[i];
                    // Each char is cast straight to a byte, so only characters up to 255 keep
                    // their value.
                    if (c != '\\') { outBytes.Add((byte)c); continue; }
                    i++;
                    if (i >= t.End - 1) break;
                    char e = s[i];
                    switch (e)
                    {
                        case 'n': outBytes.Add(10); break;
                        case 'r': outBytes.Add(13); break;
                        case 't': outBytes.Add(9); break;
                        case 'b': outBytes.Add(8); break;
                        case 'f': outBytes.Add(12); break;
                        // A backslash before a line break joins lines; CR LF counts as one break.
                        case '\r': if (i + 1 < t.End - 1 && s[i + 1] == '\n') i++; break;
                        case '\n': break;
                        case >= '0' and <= '7':
                        {
                            int v = e - '0';
                            // At most three octal digits are read, e.g. \101 gives 65; larger
                            // values wrap on the byte cast.
                            for (int k = 1; k < 3 && i + 1 < t.End - 1 && s[i + 1] is >= '0' and <= '7'; k++)
                                v = v * 8 + (s[++i] - '0');
                            outBytes.Add((byte)v);
                            break;
                        }
                        default: outBytes.Add((byte)e); break; //unknowns drop the backslash, per spec
                    }
                }
            }
            return outBytes.ToArray();
        }

        public static bool TryNumber(string s, Tok t, out double v)
        {
            v = 0;
            if (t.Kind != TokKind.Number) return false;
            // Invariant culture keeps the dot as decimal separator whatever the machine locale.
            return double.TryParse(s.AsSpan(t.Start, t.End - t.Start),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        // ---- skip helpers ------------------------------------------------------

        private static int SkipString(string s, int i)
        {
            int depth = 0, n = s.Length;
            for (; i < n; i++)
            {
                char c = s[i];
                // The escaped character is skipped too, so \( and \) never change the depth.
                if (c == '\\') { i++; continue; }
                if (c == '(') depth++;
                else if (c == ')') { if (--depth == 0) return i + 1; }
            }
            // An unterminated string runs to the end of the input.
            return n;
        }

        /// <summary>Skips `[ ]` or `&lt;&lt; &gt;&gt;` with their nested children,
        /// counting balance, so a nested `&lt;hex&gt;` does not end the dict.</summary>
        private static int SkipBalanced(string s, int i)
        {
            int depth = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                // Strings are skipped whole so brackets, angle brackets or % inside them do not
                // change the depth.
                if (c == '(') { i = SkipString(s, i); continue; }
                if (c == '%') { while (i < n && s[i] != '\r' && s[i] != '\n') i++; continue; }
                if (c == '[') { depth++; i++; continue; }
                // Returning on depth at or below zero also ends the skip on an unmatched closer
                // instead of running past it.
                if (c == ']') { if (--depth <= 0) return i + 1; i++; continue; }
                if (c == '<')
                {
                    if (i + 1 < n && s[i + 1] == '<') { depth++; i += 2; continue; }
                    int q = s.IndexOf('>', i);
                    i = q < 0 ? n : q + 1;
                    // A hex string at depth zero is itself the whole token; nested ones are just
                    // stepped over.
                    if (depth == 0) return i;
                    continue;
                }
                if (c == '>')
                {
                    // A lone > outside a hex string is consumed one character at a time so the
                    // loop always advances.
                    if (i + 1 < n && s[i + 1] == '>') { if (--depth <= 0) return i + 2; i += 2; continue; }
                    i++; continue;
                }
                i++;
            }
            return n;
        }

        /// <summary>Skips an inline image: `BI &lt;dict&gt; ID &lt;data&gt; EI`.
        /// When the dict advertises a `/Length` (or `/L`), the first `EI` after that many
        /// data bytes ends the image. Otherwise the terminator is an `EI` preceded by
        /// whitespace and followed by whitespace or the end of the input.</summary>
        private static int SkipInlineImage(string s, int start)
        {
            int n = s.Length;
            //find ID: `ID` preceded by whitespace and followed by whitespace
            int i = start + 2;
            int idPos = -1;
            for (int k = i; k + 2 < n; k++)
            {
                // The scan starts two past BI, so s[k - 1] is always inside the input; ID must
                // stand alone between whitespace, which keeps names like /ID or words containing
                // ID from matching.
                if (s[k] == 'I' && s[k + 1] == 'D'
                    && IsWs(s[k - 1]) && IsWs(s[k + 2])) { idPos = k; break; }
            }
            if (idPos < 0) return n; // malformed — wrap up
            // Data begins after ID and the single whitespace byte that follows it.
            int dataStart = idPos + 3;

            //if a /Length key is advertised, trust it
            var dict = s.Substring(start, idPos - start);
            // Matches /L or /Length followed by digits anywhere in the dict text, e.g. "/L 120"
            // gives 120 data bytes.
            var m = Regex.Match(dict, @"/(?:L|Length)\s+(\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out int dataLen)
                && dataLen <= n - dataStart)
            {
                // This is a plain ordinal search, so the first EI at or after the advertised end
                // wins even without whitespace around it.
                int len = s.IndexOf("EI", dataStart + dataLen, StringComparison.Ordinal);
                if (len >= 0) return len + 2;
                //otherwise fall through to the heuristic
            }

            //heuristic fallback: EI preceded by whitespace and
            //followed by EOF or whitespace
            for (int k = dataStart; k + 1 < n; k++)
            {
                // The scan starts at dataStart, which is at least one past ID, so s[k - 1] is
                // valid; requiring whitespace on both sides keeps EI bytes inside binary data from
                // ending the image early.
                if (s[k] == 'E' && s[k + 1] == 'I' && IsWs(s[k - 1]))
                {
                    if (k + 2 >= n || IsWs(s[k + 2])) return k + 2;
                }
            }
            return n;
        }
    }

    public sealed class TrapReport
    {
        public int Shapes { get; set; }
        public int Trapped { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// A report counts as changed only when at least one shape was trapped.
        /// </summary>
        public bool Changed => Trapped > 0;
        public List<string> Notes { get; } = new();
    }
}
