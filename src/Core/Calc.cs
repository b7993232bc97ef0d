using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Summon.Core;

/// <summary>
/// Recursive-descent evaluator. Two deliberate limits beyond "no dynamic code":
/// <list type="bullet">
/// <item>Every number or named value that appears must be consumed by the parse –
/// leftovers reject, so a bare word like "hello" never becomes a result.</item>
/// <item>Expressions with no operator at all reject, so just <c>2025</c> never
/// turns a number into a result.</item>
/// </list>
/// A trailing <c>=</c> ("2+2=") is tolerated and stripped.
/// </summary>
public sealed class Calc
{
    private readonly string _s;
    private int _p;
    private int _calls;
    /// <summary>True once any operator or function has been applied – i.e. the input wasn't just a number.</summary>
    private bool _op;

    private Calc(string s) => _s = s;

    /// <summary>Null unless the whole input is a valid arithmetic expression AND it actually computes something.</summary>
    public static double? TryEval(string text)
    {
        // Lowercases and normalises typographic operators first, so every later check only has to
        // handle ASCII forms.
        var t = text.Trim().ToLowerInvariant()
            .Replace('×', '*').Replace('÷', '/').Replace('−', '-')
            .Replace("**", "^").Replace("π", "pi");
        if (t.EndsWith('=')) t = t[..^1].TrimEnd();
        if (t.Length == 0 || t.Length > 200) return null;

        bool hasName = false;
        for (int i = 0; i < t.Length;)
        {
            char c = t[i];
            if (char.IsAsciiLetter(c))
            {
                int j = i;
                while (j < t.Length && char.IsAsciiLetter(t[j])) j++;
                string word = t[i..j];
                // An "e" right after a digit and before an exponent is part of that
                // number (1e10), not a name.
                bool exp = word == "e" && i > 0 && char.IsAsciiDigit(t[i - 1]) && j < t.Length
                    && (char.IsAsciiDigit(t[j])
                        || ((t[j] == '-' || t[j] == '+') && j + 1 < t.Length && char.IsAsciiDigit(t[j + 1])));
                if (!exp && !Words.Contains(word)) return null;
                if (word is "pi" or "e" or "tau") hasName = true;
                i = j;
            }
            else if (char.IsAsciiDigit(c)) { hasName = true; i++; }
            else if ("+-*/^%!()., \t".Contains(c)) i++;
            else return null;
        }
        // Input made only of operators or of non-constant words, such as "sqrt()", is rejected
        // before parsing.
        if (!hasName) return null; // no number and no constant
        try
        {
            var p = new Calc(t);
            double v = p.Expr().Value;
            p.Space();
            // Leftover characters or a parse that applied no operator both reject. For example,
            // "(5)" parses fine but still returns null.
            if (p._p < t.Length || !p._op) return null;
            // Overflow or domain errors such as sqrt(-1) give null, not a displayable NaN or
            // infinity.
            return double.IsNaN(v) || double.IsInfinity(v) ? null : v;
        }
        catch (FormatException) { return null; }
        catch (InsufficientExecutionStackException) { return null; }
        // Math.Round takes 0 to 15 digits, so round(1234, -2) is refused rather than thrown.
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // Rounds to ten significant digits for display.
    public static string Format(double v, bool grouped = false)
    {
        if (v == 0) return "0";
        double a = Math.Abs(v);
        if (a >= 1e15 || a < 1e-9) return v.ToString("0.#########E+0", CultureInfo.InvariantCulture); // scientific, not 2.438831E+28
        // Keeps ten significant digits. For 1234.56789012 the log is 3, so it rounds to 6
        // decimals: 1234.56789.
        var r = Math.Round(v, Math.Clamp(9 - (int)Math.Floor(Math.Log10(a)), 0, 15), MidpointRounding.AwayFromZero);
        return r.ToString(grouped ? "#,0.###############" : "0.###############", CultureInfo.InvariantCulture);
    }

    private void Space() { while (_p < _s.Length && _s[_p] is ' ' or '\t') _p++; }
    private bool Eat(char c) { Space(); if (_p < _s.Length && _s[_p] == c) { _p++; return true; } return false; }
    private string PeekWord()
    {
        Space(); int j = _p;
        while (j < _s.Length && char.IsAsciiLetter(_s[j])) j++;
        // Take log's subscript with it (log10, log2).
        if (j > _p && _s[_p..j] == "log" && j < _s.Length)
            j += _s.AsSpan(j).StartsWith("10") ? 2 : _s[j] == '2' ? 1 : 0;
        return _s[_p..j];
    }

    // +, -
    private (double Value, bool Percent) Expr()
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        var (v, pct) = Term();
        for (; ; )
        {
            // A percent right operand applies to the left side: 200+10% = 220, and 200-10% = 180.
            if (Eat('+')) { var (r, p) = Term(); _op = true; v = p ? v + v * r : v + r; pct = false; }
            else if (Eat('-')) { var (r, p) = Term(); _op = true; v = p ? v - v * r : v - r; pct = false; }
            else return (v, pct);
        }
    }

    // *, /, juxtaposition (2(3+1), 2π), mod, and the percentage idiom
    // "20% of 150", "a% x".
    private (double Value, bool Percent) Term()
    {
        var (v, percent) = Unary();
        for (; ; )
        {
            Space();
            if (_p >= _s.Length) return (v, percent);
            char c = _s[_p];
            // Peeking does not consume input. Only the matching branch below advances _p.
            string word = PeekWord();

            if (c == '*')
            { _p++; v *= Unary().Value; percent = false; }
            else if (c == '/')
            { _p++; v /= Unary().Value; percent = false; }
            else if (word is "x" or "of")
            { _p += word.Length; v *= Unary().Value; percent = false; }
            else if (word == "mod")
            { _p += 3; double m = Unary().Value; v -= m * Math.Floor(v / m); percent = false; }
            else if (c == '(' || word.Length > 0)
            { v *= Unary().Value; percent = false; } // juxtaposition
            else return (v, percent);
            _op = true;
        }
    }

    // -, +, prefix functions, (), numbers, constants. Function args are full Expr()
    // so pow(2, 3+1), and nested calls like log(log(2, 5)) all work.
    private (double Value, bool Percent) Unary()
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        if (Eat('-')) { var u = Unary(); return (-u.Value, u.Percent); }
        if (Eat('+')) return Unary();
        // `^` binds tighter than unary minus: -2^2 = -4
        var (v, percent) = Postfix();
        // The exponent is parsed by Unary, which makes it right-associative (2^3^2 = 512) and
        // allows 2^-2 = 0.25.
        if (Eat('^')) { _op = true; return (Math.Pow(v, Unary().Value), false); } // right-assoc, 2^-2
        return (v, percent);
    }

    private (double Value, bool Percent) Postfix()
    {
        double v = Primary();
        bool percent = false;
        for (; ; )
        {
            if (Eat('!'))
            {
                // 170! is the largest factorial that fits in a double; 171! overflows.
                if (v < 0 || v > 170 || v != Math.Floor(v)) throw new FormatException();
                double f = 1; for (int i = 2; i <= v; i++) f *= i;
                v = f; percent = false; _op = true;
            }
            else if (Eat('%'))
            { v /= 100; percent = true; _op = true; }
            else return (v, percent);
        }
    }

    private double Primary()
    {
        Space();
        if (_p >= _s.Length) throw new FormatException();
        char c = _s[_p];
        if (c == '(')
        {
            // Inside nested parentheses the call depth resets, so "f((1,000))" reads the comma as
            // grouping. The saved depth is restored afterwards.
            _p++; int saved = _calls; _calls = 0; // grouping commas are allowed again inside parentheses
            double v = Expr().Value;
            _calls = saved;
            return Eat(')') ? v : throw new FormatException();
        }
        if (char.IsAsciiDigit(c) || c == '.') return Number();

        string w = PeekWord();
        if (w.Length == 0) throw new FormatException();
        _p += w.Length;
        switch (w)
        {
            case "pi": return Math.PI;
            case "e": return Math.E;
            case "tau": return Math.PI * 2;
            case "deg": return Math.PI / 180; // 90 deg = 1.5708
        }
        if (w is "x" or "mod" or "of") throw new FormatException(); // operators, not values
        if (!Eat('(')) throw new FormatException(); // bare "hello"

        // While _calls is above zero, Number leaves commas alone so they separate arguments:
        // max(1,000) gets two arguments, 1 and 0.
        _calls++;
        var args = new List<double> { Expr().Value };
        while (Eat(',')) args.Add(Expr().Value);
        _calls--;
        if (!Eat(')')) throw new FormatException();
        _op = true;
        double a = args[0];

        if (args.Count == 2 && w == "pow") return Math.Pow(a, args[1]);
        // Two-argument log is log base args[1]: log(8, 2) = 3.
        if (args.Count == 2 && w == "log") return Math.Log(a) / Math.Log(args[1]);
        if (args.Count == 2 && w == "round") return Math.Round(a, (int)args[1], MidpointRounding.AwayFromZero);
        // min and max take any number of arguments, including one.
        if (w == "min") return args.Min();
        if (w == "max") return args.Max();
        if (args.Count != 1) throw new FormatException();
        return w switch
        {
            "sqrt" => Math.Sqrt(a), "cbrt" => Math.Cbrt(a), "abs" => Math.Abs(a),
            "sin" => Math.Sin(a), "cos" => Math.Cos(a), "tan" => Math.Tan(a),
            "asin" => Math.Asin(a), "acos" => Math.Acos(a), "atan" => Math.Atan(a),
            "sinh" => Math.Sinh(a), "cosh" => Math.Cosh(a), "tanh" => Math.Tanh(a),
            "ln" => Math.Log(a), "log" or "log10" => Math.Log10(a), "log2" => Math.Log2(a),
            "exp" => Math.Exp(a),
            "round" => Math.Round(a, MidpointRounding.AwayFromZero), "floor" => Math.Floor(a), "ceil" => Math.Ceiling(a),
            "sign" => Math.Sign(a),
            // Non-negative integers up to 170 only.
            "fact" => a is < 0 or > 170 || a != Math.Floor(a)
                ? throw new FormatException()
                : Enumerable.Range(1, (int)a).Aggregate(1.0, (f, i) => f * i),
            _ => throw new FormatException(),
        };
    }

    // Digits and '.' as the decimal point. Outside function arguments a comma
    // followed by exactly three digits is a grouping separator ("10,000,000").
    private double Number()
    {
        int start = _p;
        var sb = new StringBuilder();
        while (_p < _s.Length)
        {
            char c = _s[_p];
            if (char.IsAsciiDigit(c) || c == '.') { sb.Append(c); _p++; continue; }
            // A comma counts as grouping only after a digit and before exactly three digits. So
            // "1,2" leaves the comma unconsumed, and the parse then rejects.
            if (c == ',' && _calls == 0 && _p > start && Digits(_p + 1) == 3) { _p++; continue; } // grouping separator, decimal is always `.`
            break;
        }
        // An "e" after the mantissa is an exponent only when digits follow. Otherwise it is left
        // for juxtaposition with the constant e, so "2e" = 2·e.
        if (_p < _s.Length && _s[_p] == 'e')
        {
            int i = _p + 1;
            if (i < _s.Length && _s[i] is '+' or '-') i++;
            if (i < _s.Length && char.IsAsciiDigit(_s[i]))
            {
                while (i < _s.Length && char.IsAsciiDigit(_s[i])) i++;
                sb.Append(_s.AsSpan(_p, i - _p));
                _p = i;
            }
        }
        // A malformed number such as "1.2.3" makes Parse throw FormatException, which TryEval
        // turns into null.
        return double.Parse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Count of ASCII digits starting at <paramref name="from"/>.</summary>
    private int Digits(int from)
    {
        int n = 0;
        while (from + n < _s.Length && char.IsAsciiDigit(_s[from + n])) n++;
        return n;
    }

    // Closed list rather than "some lowercase word" so a stray word like "area"
    // rejects the input.
    private static readonly HashSet<string> Words = new(StringComparer.Ordinal)
    {
        "pi", "e", "tau", "deg", "x", "mod", "of",
        "sqrt", "cbrt", "abs", "sin", "cos", "tan", "asin", "acos", "atan",
        "sinh", "cosh", "tanh", "ln", "log", "log10", "log2", "exp",
        "round", "floor", "ceil", "min", "max", "pow", "sign", "fact",
    };
}
