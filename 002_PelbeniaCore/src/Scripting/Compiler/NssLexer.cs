/*
 * Turns NWScript source into a flat token list in one forward pass. Lex moves a single index
 * through the text, skipping white space and comments while counting lines. It hands numbers and
 * string literals to ReadNumber and ReadString, which advance that same index by ref. Words and
 * operators are looked up in two static tables, and any word not in the keyword table becomes an
 * identifier. Each token carries the file and the line it started on. Errors go to the caller's
 * diagnostics without stopping the pass, so one call can report several.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// Splits NWScript source text into tokens. Comments and white space are dropped; a <c>#</c> line
/// becomes one Directive token whose text is the directive's name and whose string value is the
/// rest of the line. The list always ends with one end-of-file token.
/// </summary>
public static class NssLexer
{
    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "Int" or "VOID" lex as identifiers. OBJECT_SELF
    /// and OBJECT_INVALID are reserved here just like the type names.
    /// </summary>
    private static readonly Dictionary<string, NssTokenKind> Keywords = new(StringComparer.Ordinal)
    {
        ["void"] = NssTokenKind.Void,
        ["int"] = NssTokenKind.Int,
        ["float"] = NssTokenKind.Float,
        ["string"] = NssTokenKind.String,
        ["object"] = NssTokenKind.Object,
        ["vector"] = NssTokenKind.Vector,
        ["struct"] = NssTokenKind.Struct,
        ["action"] = NssTokenKind.Action,
        ["if"] = NssTokenKind.If,
        ["else"] = NssTokenKind.Else,
        ["while"] = NssTokenKind.While,
        ["do"] = NssTokenKind.Do,
        ["for"] = NssTokenKind.For,
        ["switch"] = NssTokenKind.Switch,
        ["case"] = NssTokenKind.Case,
        ["default"] = NssTokenKind.Default,
        ["break"] = NssTokenKind.Break,
        ["continue"] = NssTokenKind.Continue,
        ["return"] = NssTokenKind.Return,
        ["const"] = NssTokenKind.Const,
        ["OBJECT_SELF"] = NssTokenKind.ObjectSelf,
        ["OBJECT_INVALID"] = NssTokenKind.ObjectInvalid,
    };

    /// <summary>
    /// Longest first, so that the first spelling that matches is the whole operator.
    /// </summary>
    private static readonly (string Text, NssTokenKind Kind)[] Operators =
    {
        (">>>=", NssTokenKind.UnsignedShiftRightAssign),
        (">>>", NssTokenKind.UnsignedShiftRight),
        (">>=", NssTokenKind.ShiftRightAssign),
        ("<<=", NssTokenKind.ShiftLeftAssign),
        (">>", NssTokenKind.ShiftRight),
        ("<<", NssTokenKind.ShiftLeft),
        ("<=", NssTokenKind.LessEqual),
        (">=", NssTokenKind.GreaterEqual),
        ("==", NssTokenKind.EqualEqual),
        ("!=", NssTokenKind.NotEqual),
        ("&&", NssTokenKind.AndAnd),
        ("||", NssTokenKind.OrOr),
        ("++", NssTokenKind.PlusPlus),
        ("--", NssTokenKind.MinusMinus),
        ("+=", NssTokenKind.PlusAssign),
        ("-=", NssTokenKind.MinusAssign),
        ("*=", NssTokenKind.StarAssign),
        ("/=", NssTokenKind.SlashAssign),
        ("%=", NssTokenKind.PercentAssign),
        ("&=", NssTokenKind.AndAssign),
        ("|=", NssTokenKind.OrAssign),
        ("^=", NssTokenKind.XorAssign),
        ("{", NssTokenKind.LeftBrace),
        ("}", NssTokenKind.RightBrace),
        ("(", NssTokenKind.LeftParen),
        (")", NssTokenKind.RightParen),
        ("[", NssTokenKind.LeftBracket),
        ("]", NssTokenKind.RightBracket),
        (";", NssTokenKind.Semicolon),
        (",", NssTokenKind.Comma),
        (".", NssTokenKind.Dot),
        ("?", NssTokenKind.Question),
        (":", NssTokenKind.Colon),
        ("+", NssTokenKind.Plus),
        ("-", NssTokenKind.Minus),
        ("*", NssTokenKind.Star),
        ("/", NssTokenKind.Slash),
        ("%", NssTokenKind.Percent),
        ("<", NssTokenKind.Less),
        (">", NssTokenKind.Greater),
        ("&", NssTokenKind.Ampersand),
        ("|", NssTokenKind.Pipe),
        ("^", NssTokenKind.Caret),
        ("~", NssTokenKind.Tilde),
        ("!", NssTokenKind.Bang),
        ("=", NssTokenKind.Assign),
    };

    /// <summary>
    /// A character that fits nowhere and an unterminated string are reported and skipped; lexing
    /// goes on, and the caller stops at the reported error.
    /// </summary>
    public static List<NssToken> Lex(string text, string file, NssDiagnostics diagnostics)
    {
        List<NssToken> tokens = new();
        // line starts at 1 and rises only when the newline branch meets a '\n'.
        int line = 1;
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // Newlines are tested before the general white-space check so that they get counted; a
            // "\r\n" pair counts once, because '\r' falls to the next test.
            if (c == '\n')
            {
                line++;
                i++;
                continue;
            }
            // Space and every control character up to code 32 are skipped, including tab and '\r'.
            if (c <= ' ')
            {
                i++;
                continue;
            }

            // The loop stops before the '\n', which leaves that character for the newline branch
            // to count.
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n')
                    i++;
                continue;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // An unterminated block comment runs to the end of the file.
                int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                int end = close < 0 ? text.Length : close + 2;
                for (int at = i; at < end; at++)
                    if (text[at] == '\n')
                        line++;
                i = end;
                continue;
            }

            // start marks the token's first character; the identifier branch and the directive's
            // i++ both work from it.
            int start = i;
            if (c == '#')
            {
                // "#include "x"" gives Text "include" and StringValue "\"x\"".
                i++;
                // Spaces and tabs may sit between '#' and the name, so "# define X" gives the name
                // "define".
                while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
                    i++;
                int nameStart = i;
                while (i < text.Length && IsIdentifierPart(text[i]))
                    i++;
                // If no identifier character follows the '#', the name is empty and the whole rest
                // of the line becomes the argument.
                string name = text.Substring(nameStart, i - nameStart);
                int lineEnd = text.IndexOf('\n', i);
                if (lineEnd < 0)
                    lineEnd = text.Length;
                // Trim also removes a trailing '\r' from a CRLF line.
                string argument = text.Substring(i, lineEnd - i).Trim();
                tokens.Add(new NssToken(NssTokenKind.Directive, name, file, line, StringValue: argument));
                // i stops on the '\n' itself, so the next pass through the loop counts that line.
                i = lineEnd;
                continue;
            }

            // A digit can't start an identifier, so "2abc" lexes as the int 2 followed by the
            // identifier "abc".
            if (IsIdentifierStart(c))
            {
                while (i < text.Length && IsIdentifierPart(text[i]))
                    i++;
                string word = text.Substring(start, i - start);
                tokens.Add(new NssToken(Keywords.TryGetValue(word, out NssTokenKind keyword) ? keyword : NssTokenKind.Identifier, word, file, line));
                continue;
            }

            // A '.' starts a number only when a digit follows it, so ".5" is a float while "a.b"
            // yields a Dot token.
            if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1])))
            {
                tokens.Add(ReadNumber(text, ref i, file, line));
                continue;
            }

            if (c == '"')
            {
                // On an unterminated string ReadString has already reported the error and left i
                // at the newline or the end, so nothing is added and lexing resumes there.
                NssToken? literal = ReadString(text, ref i, file, line, diagnostics);
                if (literal != null)
                    tokens.Add(literal.Value);
                continue;
            }

            bool matched = false;
            // The table is tried in order, so at the same spot ">>>=" wins over ">>" and ">". A
            // spelling longer than the remaining text compares unequal and is passed over.
            foreach ((string spelling, NssTokenKind kind) in Operators)
            {
                if (string.CompareOrdinal(text, i, spelling, 0, spelling.Length) == 0)
                {
                    tokens.Add(new NssToken(kind, spelling, file, line));
                    i += spelling.Length;
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                // Only the one character is dropped, so each stray character in a run gets its own
                // error.
                diagnostics.Error(file, line, $"Syntax error at \"{c}\"");
                i++;
            }
        }

        // The end token has empty text and the last counted line. It is added even after errors or
        // for empty text, so the list is never empty.
        tokens.Add(new NssToken(NssTokenKind.EndOfFile, "", file, line));
        return tokens;
    }

    private static bool IsIdentifierStart(char c) => char.IsAsciiLetter(c) || c == '_';

    private static bool IsIdentifierPart(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    /// <summary>
    /// "12" and "0x1F" are ints; "1.5", "1.5f", ".5", "2f" and "1e3" are floats. An int wider than
    /// 32 bits keeps its low 32 bits, so "0xFFFFFFFF" is -1.
    /// </summary>
    private static NssToken ReadNumber(string text, ref int i, string file, int line)
    {
        int start = i;
        // The hex branch needs a hex digit after the "0x". "0x" alone reads as the int 0 and
        // leaves "x…" for the identifier branch.
        if (text[i] == '0' && i + 2 < text.Length && (text[i + 1] == 'x' || text[i + 1] == 'X') && char.IsAsciiHexDigit(text[i + 2]))
        {
            i += 2;
            // Each digit is parsed on its own and the value is multiplied by 16 with wrap-around;
            // "0x1F" gives 1*16 + 15 = 31.
            ulong hex = 0;
            while (i < text.Length && char.IsAsciiHexDigit(text[i]))
                hex = unchecked(hex * 16 + (ulong)int.Parse(text.AsSpan(i++, 1), NumberStyles.AllowHexSpecifier));
            // The token's text keeps the "0x" prefix, and the cast keeps only the low 32 bits.
            return new NssToken(NssTokenKind.IntLiteral, text.Substring(start, i - start), file, line, IntValue: unchecked((int)hex));
        }

        bool isFloat = false;
        // The decimal form is read as integer digits, then an optional '.' with its digits, then
        // an optional exponent, then an optional 'f'.
        while (i < text.Length && char.IsAsciiDigit(text[i]))
            i++;
        if (i < text.Length && text[i] == '.')
        {
            isFloat = true;
            i++;
            while (i < text.Length && char.IsAsciiDigit(text[i]))
                i++;
        }
        // An 'e' counts as an exponent only when a digit, or a sign and then a digit, follows it.
        // "1e" and "1e+" stop before the 'e', leaving it for the identifier branch.
        if (i + 1 < text.Length && (text[i] == 'e' || text[i] == 'E')
            && (char.IsAsciiDigit(text[i + 1]) || ((text[i + 1] == '+' || text[i + 1] == '-') && i + 2 < text.Length && char.IsAsciiDigit(text[i + 2]))))
        {
            isFloat = true;
            i += 2;
            while (i < text.Length && char.IsAsciiDigit(text[i]))
                i++;
        }
        // digits leaves out the 'f' suffix so float.Parse gets plain numeric text, while the
        // token's text below keeps the suffix.
        string digits = text.Substring(start, i - start);
        if (i < text.Length && (text[i] == 'f' || text[i] == 'F'))
        {
            isFloat = true;
            i++;
        }
        string spelling = text.Substring(start, i - start);
        // The invariant culture keeps '.' as the decimal mark whatever the machine's locale.
        if (isFloat)
            return new NssToken(NssTokenKind.FloatLiteral, spelling, file, line,
                FloatValue: float.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture));

        // Decimal ints wrap the same way as hex ones: "2147483648" becomes int.MinValue and
        // "4294967296" becomes 0.
        ulong value = 0;
        foreach (char digit in digits)
            value = unchecked(value * 10 + (ulong)(digit - '0'));
        return new NssToken(NssTokenKind.IntLiteral, spelling, file, line, IntValue: unchecked((int)value));
    }

    /// <summary>
    /// "\n" is a new line; any other escaped character stands for itself, so "\"" is a quote and
    /// "\\" a backslash. A string must end on its own line.
    /// </summary>
    private static NssToken? ReadString(string text, ref int i, string file, int line, NssDiagnostics diagnostics)
    {
        // start is on the opening quote, so the token's text keeps both quotes while StringValue
        // holds the decoded characters.
        int start = i;
        StringBuilder value = new();
        i++;
        // The loop stops at the closing quote, at a newline or at the end of the text.
        while (i < text.Length && text[i] != '"' && text[i] != '\n')
        {
            // A backslash just before a newline or at the very end is not an escape. It is kept as
            // a plain character, and the loop then ends without a closing quote.
            if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] != '\n')
            {
                // Only 'n' is translated, so the source "a\tb" decodes to the three characters a,
                // t, b.
                value.Append(text[i + 1] == 'n' ? '\n' : text[i + 1]);
                i += 2;
                continue;
            }
            value.Append(text[i++]);
        }
        // i is left on the newline or at the end, so Lex still counts that line.
        if (i >= text.Length || text[i] != '"')
        {
            diagnostics.Error(file, line, "Unterminated string constant");
            return null;
        }
        // Step past the closing quote so the token's text includes it.
        i++;
        return new NssToken(NssTokenKind.StringLiteral, text.Substring(start, i - start), file, line, StringValue: value.ToString());
    }
}
