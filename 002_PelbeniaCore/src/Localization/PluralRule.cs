/*
 * Turns a gettext Plural-Forms header into a small expression tree and evaluates it for counts.
 * Parse splits the header on ';', reads the nplurals and plural keys, and hands the expression
 * text to Parser. Parser builds the tree from the Node subclasses. FormFor evaluates that tree for
 * the absolute value of a count and clamps the result into the form range. A rule never changes
 * after construction, so one instance can serve every lookup.
 */
using System;
using System.Linq;

namespace Pelbenia.Core.Localization;

/// <summary>A gettext Plural-Forms expression, parsed from a catalogue's header
/// (<c>nplurals=2; plural=(n != 1);</c>) and evaluated per number. The expression language
/// is gettext's: n, decimal constants, ! == != &lt; &gt; &lt;= &gt;= &amp;&amp; || + - * / %,
/// parentheses and ?:. An empty header gives <see cref="English"/>.</summary>
public sealed class PluralRule
{
    /// <summary>Number of plural forms (nplurals).</summary>
    public int Count { get; }

    /// <summary>Zero-based plural form for <paramref name="n"/> (clamped).</summary>
    public int FormFor(long n)
    {
        long result = _plural.Eval(Math.Abs(n));
        // The expression may yield any long, so the result is clamped to 0..Count-1. For example,
        // the Polish rule with n=5 gives 5%10=5, which is outside 2..4, so form 2 is returned; a
        // value of 7 under a two-form rule would come back as 1.
        return (int)Math.Clamp(result, 0, Count - 1);
    }

    /// <summary>Parses a "nplurals=N; plural=EXPR;" header; throws on a malformed one.</summary>
    public static PluralRule Parse(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return English;

        int? count = null;
        Node? plural = null;
        // Parts with no '=' are skipped, such as the empty piece after the trailing ';'. Keys
        // other than nplurals and plural are ignored, and a key that appears again overwrites its
        // earlier value.
        foreach (string part in header.Split(';'))
        {
            int eq = part.IndexOf('=');
            if (eq < 0)
                continue;
            string key = part[..eq].Trim();
            // Splitting at the first '=' keeps operators such as "!=" inside the value.
            string value = part[(eq + 1)..].Trim();
            if (key == "nplurals")
            {
                // Only 1 to 16 forms are accepted.
                if (!int.TryParse(value, out int n) || n is < 1 or > 16)
                    throw new System.IO.InvalidDataException($"Plural-Forms: bad nplurals '{value}'");
                count = n;
            }
            else if (key == "plural")
            {
                // Syntax errors come out of the parser as InvalidDataException, the same type the
                // other header errors use.
                plural = new Parser(value).ParseAll();
            }
        }
        // Both keys must be present, in either order.
        if (count is null || plural is null)
            throw new System.IO.InvalidDataException($"Plural-Forms: needs nplurals and plural: '{header}'");
        return new PluralRule(count.Value, plural);
    }

    /// <summary>The two-form rule: singular exactly when n == 1.</summary>
    public static PluralRule English { get; } = new(2, new Binary("!=", new Variable(), new Constant(1)));

    private readonly Node _plural;

    private PluralRule(int count, Node plural)
    {
        Count = count;
        _plural = plural;
    }

    // --- expression tree ------------------------------------------------------------------

    private abstract class Node
    {
        /// <summary>
        /// Truth values are encoded as longs: any nonzero value is true, and comparisons return 1
        /// or 0.
        /// </summary>
        public abstract long Eval(long n);
    }

    private sealed class Constant : Node
    {
        private readonly long _value;

        public Constant(long value) => _value = value;

        public override long Eval(long n) => _value;
    }

    private sealed class Variable : Node
    {
        public override long Eval(long n) => n;
    }

    private sealed class Not : Node
    {
        private readonly Node _operand;

        public Not(Node operand) => _operand = operand;

        public override long Eval(long n) => _operand.Eval(n) == 0 ? 1 : 0;
    }

    private sealed class Conditional : Node
    {
        private readonly Node _test;
        private readonly Node _then;
        private readonly Node _otherwise;

        public Conditional(Node test, Node then, Node otherwise)
        {
            _test = test;
            _then = then;
            _otherwise = otherwise;
        }

        /// <summary>
        /// Only the chosen branch is evaluated.
        /// </summary>
        public override long Eval(long n) => _test.Eval(n) != 0 ? _then.Eval(n) : _otherwise.Eval(n);
    }

    private sealed class Binary : Node
    {
        private readonly string _op;
        private readonly Node _left;
        private readonly Node _right;

        public Binary(string op, Node left, Node right)
        {
            _op = op;
            _left = left;
            _right = right;
        }

        public override long Eval(long n)
        {
            long a = _left.Eval(n);
            long b;
            switch (_op)
            {
                case "&&":
                    // Short-circuits: the right operand is not evaluated when the left is 0.
                    return a != 0 && _right.Eval(n) != 0 ? 1 : 0;
                case "||":
                    return a != 0 || _right.Eval(n) != 0 ? 1 : 0;
            }
            // Every operator except && and || evaluates both operands, left first.
            b = _right.Eval(n);
            return _op switch
            {
                // A zero divisor yields 0 instead of throwing.
                "%" => b == 0 ? 0 : a % b,
                "/" => b == 0 ? 0 : a / b,
                "*" => a * b,
                "+" => a + b,
                "-" => a - b,
                "<" => a < b ? 1 : 0,
                "<=" => a <= b ? 1 : 0,
                ">" => a > b ? 1 : 0,
                ">=" => a >= b ? 1 : 0,
                "==" => a == b ? 1 : 0,
                "!=" => a != b ? 1 : 0,
                _ => throw new InvalidOperationException(_op),
            };
        }
    }

    /// <summary>Recursive-descent parser with C-like precedence (lowest to highest):
    /// ?:  ||  &amp;&amp;  == !=  &lt; &gt; &lt;= &gt;=  + -  * / %  unary  primary.</summary>
    private sealed class Parser
    {
        /// <summary>
        /// Index 0 has the lowest precedence. Within a level the first token that matches wins, so
        /// "&lt;=" and "&gt;=" must come before "&lt;" and "&gt;". Otherwise "n&lt;=4" would be
        /// read as '&lt;' followed by "=4", and parsing would fail.
        /// </summary>
        private static readonly string[][] Levels =
        {
            new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" },
            new[] { "<=", ">=", "<", ">" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
        };

        private readonly string _text;
        /// <summary>
        /// The cursor into _text, shared and advanced by every parsing method.
        /// </summary>
        private int _at;

        public Parser(string text) => _text = text;

        public Node ParseAll()
        {
            Node node = Ternary();
            Skip();
            if (_at != _text.Length)
                throw Error("unexpected text");
            return node;
        }

        private Node Ternary()
        {
            Node test = Level(0);
            Skip();
            if (!Take("?"))
                return test;
            // Both branches are parsed with Ternary, so "a ? b : c ? d : e" groups as "a ? b : (c
            // ? d : e)". This is the shape of the Polish and Russian rules.
            Node then = Ternary();
            if (!Take(":"))
                throw Error("expected ':'");
            return new Conditional(test, then, Ternary());
        }

        private Node Level(int level)
        {
            if (level == Levels.Length)
                return Unary();
            // The loop folds operators of one level to the left, so "n-1-2" becomes "(n-1)-2".
            Node left = Level(level + 1);
            while (true)
            {
                Skip();
                string? op = Array.Find(Levels[level], s => Peek(s));
                if (op is null)
                    return left;
                _at += op.Length;
                left = new Binary(op, left, Level(level + 1));
            }
        }

        private Node Unary()
        {
            Skip();
            // A '!' is the negation operator only when it is not the start of "!=".
            if (Peek("!") && !Peek("!="))
            {
                _at += 1;
                return new Not(Unary());
            }
            if (Take("("))
            {
                // Inside parentheses, parsing restarts at the lowest level, so a conditional may
                // be nested there.
                Node inner = Ternary();
                if (!Take(")"))
                    throw Error("expected ')'");
                return inner;
            }
            if (Take("n"))
                return new Variable();
            // A decimal constant.
            int start = _at;
            // Only unsigned decimal digits are read; a negative value has to be written with
            // binary minus, such as "0-1".
            while (_at < _text.Length && char.IsAsciiDigit(_text[_at]))
                _at++;
            if (_at == start)
                throw Error("expected a number, n or '('");
            return new Constant(long.Parse(_text[start.._at]));
        }

        private void Skip()
        {
            while (_at < _text.Length && char.IsWhiteSpace(_text[_at]))
                _at++;
        }

        private bool Peek(string token)
        {
            Skip();
            // This is true only when the whole token sits at the cursor. A remainder shorter than
            // the token compares unequal.
            return string.CompareOrdinal(_text, _at, token, 0, token.Length) == 0;
        }

        private bool Take(string token)
        {
            if (!Peek(token))
                return false;
            _at += token.Length;
            return true;
        }

        /// <summary>
        /// The message carries the cursor offset and the full expression text, to help locate the
        /// error.
        /// </summary>
        private System.IO.InvalidDataException Error(string what) =>
            new($"Plural-Forms: {what} at {_at} in '{_text}'");
    }
}
