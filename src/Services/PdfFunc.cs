/*
 * Turns PDF function objects read through PdfSharp into evaluators that map input values to output
 * values, covering the sampled, exponential, stitching and PostScript calculator types plus arrays
 * of functions. Parse resolves references, reads each dictionary with defaults for absent entries
 * and builds a tree of nested evaluators recursively, giving null for anything unsupported or
 * malformed instead of throwing. Each evaluator clips its input to its domain and returns Outputs
 * values, while stitching functions and arrays hand the work to their children. PostScript
 * programs are tokenized once at parse time and then interpreted on a fresh operand stack at every
 * Eval call, so a program error shows only as an exception from Eval.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Text;

namespace ArtworkFixPro.Services;

/// <summary>
/// Evaluates PDF functions (ISO 32000-2, 7.10): types 0 (sampled), 2 (exponential), 3 (stitching)
/// and 4 (PostScript calculator). It turns the colour of a /Separation space into CMYK, to know
/// whether it really inks. <c>null</c> when the function cannot be read: the caller then falls back
/// to its heuristic.
/// </summary>
internal abstract class PdfFunc
{
    /// <summary>
    /// Number of values Eval returns: the sum over the parts for an array, half the /Range length
    /// for types 0 and 4, the /C0 length for type 2 and the first sub-function's count for type 3.
    /// </summary>
    public abstract int Outputs { get; }
    /// <summary>
    /// Types 0, 2 and 3 read only x[0]; type 4 reads every input and clips each one to its own
    /// /Domain pair.
    /// </summary>
    public abstract double[] Eval(double[] x);

    /// <summary>Parses a function AND every function nested in it (anything inconsistent = <c>null</c>).</summary>
    public static PdfFunc? Parse(PdfItem item, int depth = 0)
    {
        // Any exception while parsing becomes null; Eval is not wrapped this way, so a failing
        // type 4 program reaches the caller as an InvalidOperationException.
        try { return ParseCore(item, depth); } catch { return null; }
    }

    /// <summary>
    /// Resolves one level of indirect reference; other items, null included, come back unchanged.
    /// </summary>
    static PdfItem? R(PdfItem? i) => i is PdfReference r ? r.Value : i;

    /// <summary>An array of numbers (each one resolved through references on the way).</summary>
    internal static double[]? Nums(PdfItem? item)
    {
        // A missing key or a non-array gives null.
        if (R(item) is not PdfArray a) return null;
        var v = new double[a.Elements.Count];
        for (int i = 0; i < v.Length; i++)
        {
            // A non-numeric element becomes NaN, and the check below then rejects the whole array,
            // e.g. [0 /Foo 1] gives null rather than a partial result.
            v[i] = R(a.Elements[i]) switch
            {
                PdfInteger n => n.Value,
                PdfReal r => r.Value,
                PdfLongInteger l => l.Value,
                _ => double.NaN,
            };
        }
        return v.Any(double.IsNaN) ? null : v;
    }

    static PdfFunc? ParseCore(PdfItem item, int depth)
    {
        // Bounds the recursion through nested arrays and stitching functions; a tree more than
        // eight levels deep parses to null.
        if (depth > 8) return null;
        // If this resolves to null, both type tests below fail and the method returns null.
        item = R(item)!;

        // An array of functions: the outputs are concatenated.
        if (item is PdfArray arr)
        {
            // Every element must parse, or the whole array is null; an empty array gives a
            // function with zero outputs.
            var subs = new List<PdfFunc>();
            foreach (var e in arr.Elements)
            {
                var s = ParseCore(e, depth + 1);
                if (s == null) return null;
                subs.Add(s);
            }
            return new FuncArray(subs);
        }

        if (item is not PdfDictionary d) return null;
        int type = d.Elements.GetInteger("/FunctionType");
        // Absent /Domain means [0 1]; types 0, 2 and 3 use only its first pair.
        var domain = Nums(d.Elements["/Domain"]) ?? new[] { 0.0, 1.0 };

        switch (type)
        {
            case 2: // exponential: y = C0 + x^N · (C1 − C0)
            {
                var c0 = Nums(d.Elements["/C0"]) ?? new[] { 0.0 };
                var c1 = Nums(d.Elements["/C1"]) ?? new[] { 1.0 };
                // A non-numeric /N falls back to 1 through Num.
                double n = d.Elements.ContainsKey("/N") ? Num(d.Elements["/N"]) : 1.0;
                return new Func2(domain, c0, c1, n);
            }
            case 3: // stitching
            {
                var subs = new List<PdfFunc>();
                // Stitching needs a /Functions array; without one the function is null.
                if (R(d.Elements["/Functions"]) is not PdfArray fs) return null;
                foreach (var e in fs.Elements)
                {
                    var s = ParseCore(e, depth + 1);
                    if (s == null) return null;
                    subs.Add(s);
                }
                // With no /Bounds the loop in Func3.Eval never advances, so the first sub-function
                // covers the whole domain.
                var bounds = Nums(d.Elements["/Bounds"]) ?? Array.Empty<double>();
                var encode = Nums(d.Elements["/Encode"]);
                if (encode == null)
                {
                    // No /Encode: each sub-function receives the interval [0, 1].
                    encode = new double[subs.Count * 2];
                    for (int i = 0; i < subs.Count; i++) { encode[2 * i] = 0; encode[2 * i + 1] = 1; }
                }
                return new Func3(domain, subs, bounds, encode);
            }
            case 0: // sampled
            {
                var size = Nums(d.Elements["/Size"]);
                var range = Nums(d.Elements["/Range"]);
                // Only one-input sampled functions are accepted, and /Range and a stream are
                // required.
                if (size == null || size.Length != 1 || range == null || d.Stream == null) return null;
                int bps = d.Elements.GetInteger("/BitsPerSample");
                // Sample widths other than 8 or 16 bits are rejected.
                if (bps != 8 && bps != 16) return null;
                // The default maps the domain onto sample indexes 0 to Size-1, e.g. Size 256 gives
                // [0 255].
                var encode = Nums(d.Elements["/Encode"]) ?? new[] { 0.0, size[0] - 1 };
                // Absent /Decode reuses /Range, so normalized samples are stretched straight onto
                // the output range.
                var decode = Nums(d.Elements["/Decode"]) ?? range;
                return new Func0(domain, range, (int)size[0], bps, encode, decode, d.Stream.UnfilteredValue);
            }
            case 4: // PostScript
            {
                var range = Nums(d.Elements["/Range"]);
                if (range == null || d.Stream == null) return null;
                // Latin-1 maps each byte to one character, so every byte of the program text keeps
                // its own character.
                string ps = Encoding.Latin1.GetString(d.Stream.UnfilteredValue);
                return Func4.Create(domain, range, ps);
            }
        }
        return null;
    }

    /// <summary>
    /// Falls back to 1 for anything that is not a number, the same value used when /N is absent.
    /// </summary>
    static double Num(PdfItem? i) => R(i) switch
    {
        PdfInteger n => n.Value,
        PdfReal r => r.Value,
        _ => 1,
    };

    /// <summary>
    /// A NaN passes through unchanged, since both comparisons are false.
    /// </summary>
    protected static double Clip(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

    // ----- Array of functions -----
    sealed class FuncArray : PdfFunc
    {
        readonly List<PdfFunc> _f;
        public FuncArray(List<PdfFunc> f) => _f = f;
        public override int Outputs => _f.Sum(x => x.Outputs);
        /// <summary>
        /// Every part gets the same input, and their outputs are appended in array order.
        /// </summary>
        public override double[] Eval(double[] x) => _f.SelectMany(f => f.Eval(x)).ToArray();
    }

    // ----- Type 2: exponential -----
    sealed class Func2 : PdfFunc
    {
        readonly double[] _dom, _c0, _c1;
        readonly double _n;
        public Func2(double[] dom, double[] c0, double[] c1, double n)
        { _dom = dom; _c0 = c0; _c1 = c1; _n = n; }
        public override int Outputs => _c0.Length;
        public override double[] Eval(double[] x)
        {
            // Example: N = 2, C0 [0], C1 [1], x = 0.5 gives p = 0.25 and output 0.25.
            double t = Clip(x[0], _dom[0], _dom[1]);
            double p = _n == 1 ? t : Math.Pow(t, _n);
            var o = new double[_c0.Length];
            for (int i = 0; i < o.Length; i++)
                o[i] = _c0[i] + p * (_c1[Math.Min(i, _c1.Length - 1)] - _c0[i]);
            return o;
        }
    }

    // ----- Type 3: stitching -----
    sealed class Func3 : PdfFunc
    {
        readonly double[] _dom, _bounds, _enc;
        readonly List<PdfFunc> _f;
        public Func3(double[] dom, List<PdfFunc> f, double[] bounds, double[] enc)
        { _dom = dom; _f = f; _bounds = bounds; _enc = enc; }
        /// <summary>
        /// Taken from the first sub-function alone.
        /// </summary>
        public override int Outputs => _f[0].Outputs;
        public override double[] Eval(double[] x)
        {
            double t = Clip(x[0], _dom[0], _dom[1]);
            // Interval i: [Bounds[i-1], Bounds[i]) with Bounds[-1] = Domain[0], Bounds[k] = Domain[1].
            int i = 0;
            while (i < _bounds.Length && t >= _bounds[i]) i++;
            // Keeps the index within the sub-function list even when /Bounds has more entries than
            // it needs.
            i = Math.Min(i, _f.Count - 1);
            double lo = i == 0 ? _dom[0] : _bounds[i - 1];
            double hi = i >= _bounds.Length ? _dom[1] : _bounds[i];
            double e0 = _enc[2 * i], e1 = _enc[2 * i + 1];
            // Example: Domain [0 1], Bounds [0.3 0.7], Encode [0 1 0 1 0 1], t = 0.5 picks
            // interval 1 (0.3 to 0.7) and passes u = 0.2 / 0.4 = 0.5 to the second function; a
            // zero-width interval yields e0 and avoids dividing by zero.
            double u = hi == lo ? e0 : e0 + (t - lo) * (e1 - e0) / (hi - lo);
            return _f[i].Eval(new[] { u });
        }
    }

    // ----- Type 0: sampled, linear interpolation -----
    sealed class Func0 : PdfFunc
    {
        readonly double[] _dom, _range, _enc, _dec;
        readonly int _size, _bps;
        readonly byte[] _data;
        public Func0(double[] dom, double[] range, int size, int bps,
                     double[] enc, double[] dec, byte[] data)
        { _dom = dom; _range = range; _size = size; _bps = bps; _enc = enc; _dec = dec; _data = data; }
        public override int Outputs => _range.Length / 2;
        /// <summary>
        /// Samples are stored one after another with each sample's outputs together, so value j of
        /// sample i sits at i·Outputs + j; 16-bit values are read high byte first, reads past the
        /// data give 0, and results are normalized to 0..1.
        /// </summary>
        double Sample(int i, int j)
        {
            int o = Outputs;
            long k = (long)i * o + j;
            if (_bps == 8) return k < _data.Length ? _data[k] / 255.0 : 0;
            long b = k * 2;
            return b + 1 < _data.Length ? ((_data[b] << 8) | _data[b + 1]) / 65535.0 : 0;
        }
        public override double[] Eval(double[] x)
        {
            double t = Clip(x[0], _dom[0], _dom[1]);
            // Example: Domain [0 1], Encode [0 255], t = 0.5 gives e = 127.5, so a = 127, b = 128
            // and frac = 0.5, which averages those two samples.
            double e = _dom[1] == _dom[0] ? _enc[0] : _enc[0] + (t - _dom[0]) * (_enc[1] - _enc[0]) / (_dom[1] - _dom[0]);
            e = Clip(e, 0, _size - 1);
            // At the last index b stays equal to a, so e = Size-1 reads that sample alone.
            int a = (int)Math.Floor(e), b = Math.Min(a + 1, _size - 1);
            double frac = e - a;
            int no = Outputs;
            var o = new double[no];
            for (int i = 0; i < no; i++)
            {
                double s = Sample(a, i) * (1 - frac) + Sample(b, i) * frac;
                // Decode maps the normalized sample onto its interval, then the result is clipped
                // to /Range, e.g. Decode [0 1] with s = 0.5 gives 0.5.
                o[i] = Clip(_dec[2 * i] + s * (_dec[2 * i + 1] - _dec[2 * i]), _range[2 * i], _range[2 * i + 1]);
            }
            return o;
        }
    }

    // ----- Type 4: PostScript calculator -----
    sealed class Func4 : PdfFunc
    {
        readonly double[] _dom, _range;
        readonly List<object> _prog;
        Func4(double[] dom, double[] range, List<object> prog) { _dom = dom; _range = range; _prog = prog; }
        public override int Outputs => _range.Length / 2;

        public static Func4? Create(double[] dom, double[] range, string text)
        {
            // Tokens: numbers, operators and nested { … } procedures.
            var toks = text.Replace("{", " { ").Replace("}", " } ")
                           .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            int pos = 0;
            // The program must open with a brace; tokens after its matching closing brace are
            // ignored.
            if (toks.Length == 0 || toks[0] != "{") return null;
            pos = 1;
            var block = ParseBlock(toks, ref pos);
            if (block == null) return null;
            return new Func4(dom, range, block);
        }
        /// <summary>
        /// Recursive: returns numbers as doubles, nested procedures as lists and everything else as
        /// operator names, which are checked only when run; null when a closing brace is missing.
        /// </summary>
        static List<object>? ParseBlock(string[] t, ref int pos)
        {
            var prog = new List<object>();
            while (pos < t.Length)
            {
                string tok = t[pos++];
                if (tok == "}") return prog;
                if (tok == "{")
                {
                    var sub = ParseBlock(t, ref pos);
                    if (sub == null) return null;
                    prog.Add(sub);
                }
                else if (double.TryParse(tok, System.Globalization.NumberStyles.Float,
                                          System.Globalization.CultureInfo.InvariantCulture, out double v))
                    prog.Add(v);
                else prog.Add(tok);
            }
            return null; // no closing '}'
        }

        public override double[] Eval(double[] x)
        {
            // Inputs are clipped against /Domain taken two entries per input.
            var st = new List<double>();
            for (int i = 0; i < x.Length; i++)
                st.Add(Clip(x[i], _dom[2 * i], _dom[2 * i + 1]));
            Run(_prog, st, 0);
            int n = Outputs;
            var o = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Outputs are the top n stack entries, bottom to top; a short stack pads the front
                // with 0, e.g. n = 4 over [a b c] gives 0, a, b, c.
                int idx = st.Count - n + i;
                double v = idx >= 0 && idx < st.Count ? st[idx] : 0;
                o[i] = Clip(v, _range[2 * i], _range[2 * i + 1]);
            }
            return o;
        }

        static double Pop(List<double> s)
        {
            // Underflow throws, and the exception leaves Eval.
            if (s.Count == 0) throw new InvalidOperationException("stack");
            double v = s[^1]; s.RemoveAt(s.Count - 1); return v;
        }

        // Operand stack limit of type 4 functions (ISO 32000, annex C).
        const int MaxStack = 100;

        static void Run(List<object> prog, List<double> s, int depth)
        {
            // Limits nesting of procedures run by if and ifelse to sixteen levels.
            if (depth > 16) throw new InvalidOperationException("depth");
            for (int pc = 0; pc < prog.Count; pc++)
            {
                // Checked before each item, so a program keeping more than 100 values on the stack
                // throws.
                if (s.Count > MaxStack) throw new InvalidOperationException("stack");
                var item = prog[pc];
                if (item is double d) { s.Add(d); continue; }
                // A procedure is read back by the operator after it: "if" uses prog[pc-1],
                // "ifelse" uses prog[pc-2] for true and prog[pc-1] for false, with the condition
                // popped from the stack.
                if (item is List<object>) continue; // taken only by if and ifelse
                string op = (string)item;
                switch (op)
                {
                    // A no-op, since every stack value is already a double.
                    case "cvr": break;
                    case "if": { var proc = (List<object>)prog[pc - 1]; if (Pop(s) != 0) Run(proc, s, depth + 1); break; }
                    case "ifelse":
                    {
                        var pf = (List<object>)prog[pc - 1]; var pt = (List<object>)prog[pc - 2];
                        if (Pop(s) != 0) Run(pt, s, depth + 1); else Run(pf, s, depth + 1);
                        break;
                    }
                    case "abs": s.Add(Math.Abs(Pop(s))); break;
                    case "add": { double b = Pop(s), a = Pop(s); s.Add(a + b); break; }
                    case "sub": { double b = Pop(s), a = Pop(s); s.Add(a - b); break; }
                    case "mul": { double b = Pop(s), a = Pop(s); s.Add(a * b); break; }
                    // Division by zero pushes 0 instead of failing; idiv and mod below also
                    // truncate both operands to long first.
                    case "div": { double b = Pop(s), a = Pop(s); s.Add(b == 0 ? 0 : a / b); break; }
                    case "idiv": { long b = (long)Pop(s), a = (long)Pop(s); s.Add(b == 0 ? 0 : a / b); break; }
                    case "mod": { long b = (long)Pop(s), a = (long)Pop(s); s.Add(b == 0 ? 0 : a % b); break; }
                    case "neg": s.Add(-Pop(s)); break;
                    case "ceiling": s.Add(Math.Ceiling(Pop(s))); break;
                    case "floor": s.Add(Math.Floor(Pop(s))); break;
                    // Example: 2.5 gives 3 and -2.5 gives -2.
                    case "round": s.Add(Math.Floor(Pop(s) + 0.5)); break; // halves towards +∞ (PDF)
                    case "cvi": case "truncate": s.Add(Math.Truncate(Pop(s))); break;
                    // A negative operand gives 0 instead of NaN.
                    case "sqrt": s.Add(Math.Sqrt(Math.Max(0, Pop(s)))); break;
                    // Angles are in degrees, as for cos below.
                    case "sin": s.Add(Math.Sin(Pop(s) * Math.PI / 180)); break;
                    case "cos": s.Add(Math.Cos(Pop(s) * Math.PI / 180)); break;
                    case "atan":
                    {
                        double den = Pop(s);
                        // Pops the denominator, then the numerator, and returns degrees in [0,
                        // 360), e.g. 1 -1 atan gives 135 and -1 0 atan gives 270.
                        double a = Math.Atan2(Pop(s), den) * 180 / Math.PI;
                        s.Add(a < 0 ? a + 360 : a);
                        break;
                    }
                    case "exp": { double b = Pop(s), a = Pop(s); s.Add(Math.Pow(a, b)); break; }
                    case "ln": s.Add(Math.Log(Pop(s))); break;
                    case "log": s.Add(Math.Log10(Pop(s))); break;
                    case "eq": { double b = Pop(s), a = Pop(s); s.Add(a == b ? 1 : 0); break; }
                    case "ne": { double b = Pop(s), a = Pop(s); s.Add(a != b ? 1 : 0); break; }
                    case "gt": { double b = Pop(s), a = Pop(s); s.Add(a > b ? 1 : 0); break; }
                    case "ge": { double b = Pop(s), a = Pop(s); s.Add(a >= b ? 1 : 0); break; }
                    case "lt": { double b = Pop(s), a = Pop(s); s.Add(a < b ? 1 : 0); break; }
                    case "le": { double b = Pop(s), a = Pop(s); s.Add(a <= b ? 1 : 0); break; }
                    // Works on values truncated to long, so 1 and 0 from the comparisons act as
                    // booleans here and in or and xor.
                    case "and": { long b = (long)Pop(s), a = (long)Pop(s); s.Add(a & b); break; }
                    case "or": { long b = (long)Pop(s), a = (long)Pop(s); s.Add(a | b); break; }
                    case "xor": { long b = (long)Pop(s), a = (long)Pop(s); s.Add(a ^ b); break; }
                    case "not":
                    {
                        double a = Pop(s);
                        // 0 and 1 are flipped as booleans; any other value is complemented
                        // bitwise, e.g. 5 gives -6.
                        s.Add(a == 0 ? 1 : a == 1 ? 0 : ~(long)a);
                        break;
                    }
                    case "true": s.Add(1); break;
                    case "false": s.Add(0); break;
                    case "pop": Pop(s); break;
                    case "dup": { double a = Pop(s); s.Add(a); s.Add(a); break; }
                    case "exch": { double b = Pop(s), a = Pop(s); s.Add(b); s.Add(a); break; }
                    case "copy":
                    {
                        // Duplicates the top n values in order; n = 0 adds nothing.
                        int n = (int)Pop(s);
                        if (n < 0 || n > s.Count) throw new InvalidOperationException();
                        s.AddRange(s.GetRange(s.Count - n, n));
                        break;
                    }
                    case "index":
                    {
                        int n = (int)Pop(s);
                        if (n < 0 || n >= s.Count) throw new InvalidOperationException();
                        s.Add(s[s.Count - 1 - n]);   // n = 0: a dup
                        break;
                    }
                    case "roll":
                    {
                        int j = (int)Pop(s), n = (int)Pop(s);
                        if (n < 0 || n > s.Count) throw new InvalidOperationException();
                        if (n <= 0) break;
                        // Example: [a b c] with 3 1 roll gives [c a b], and 3 -1 roll turns j into
                        // 2 and gives [b c a].
                        j = ((j % n) + n) % n;       // rotation towards the top, signed modulo
                        var top = s.GetRange(s.Count - n, n);
                        s.RemoveRange(s.Count - n, n);
                        var rot = new double[n];
                        for (int k = 0; k < n; k++) rot[(k + j) % n] = top[k];
                        s.AddRange(rot);
                        break;
                    }
                    // An unknown operator fails only here, at evaluation, since parsing accepts
                    // any name.
                    default: throw new InvalidOperationException("op " + op);
                }
            }
        }
    }
}
