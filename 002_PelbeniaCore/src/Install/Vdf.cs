using System.Text;

namespace Pelbenia.Core.Install;

/// <summary>
/// The Valve serialisation format: Steam’s own configuration and listings are written in it
/// (<c>libraryfolders.vdf</c>, <c>appmanifest_*.acf</c>).
/// </summary>
/// <remarks>
/// Quotes, braces, whitespace, and comments are all that the format has; there are no numbers,
/// booleans, or lists, so a value stays a string until it is read as a number.
/// </remarks>
public static class Vdf
{
    /// <summary>
    /// Parses a whole document into its root node.
    /// </summary>
    /// <exception cref="System.IO.InvalidDataException">Throws if the text is unbalanced or has an unterminated string.</exception>
    public static VdfNode Parse(string text)
    {
        // Parsing starts at the first character and the whole text is one implicit block, closed
        // by the end of the text rather than by a brace.
        var position = 0;
        var root = new VdfNode();
        ParseBlock(text, ref position, root, topLevel: true);
        return root;
    }

    /// <summary>
    /// Reads key/value pairs until the block closes (or the text ends, at the top level).
    /// </summary>
    private static void ParseBlock(string text, ref int position, VdfNode block, bool topLevel)
    {
        // Each pass reads one key and one value; the loop ends only at a closing brace or the end
        // of the text.
        while (true)
        {
            var key = NextToken(text, ref position, out var keyWasQuoted);
            if (key is null)
            {
                if (!topLevel)
                {
                    throw new System.IO.InvalidDataException("VDF: unexpected end of text in a block.");
                }

                return;
            }

            // A quoted "}" is an ordinary key, so only a bare brace closes the block.
            if (key == "}" && !keyWasQuoted)
            {
                if (topLevel)
                {
                    // At the top level there is no open block, so a bare closing brace has nothing
                    // to close.
                    throw new System.IO.InvalidDataException("VDF: unbalanced '}'.");
                }

                return;
            }

            if (key == "{" && !keyWasQuoted)
            {
                throw new System.IO.InvalidDataException("VDF: '{' without a key.");
            }

            // The value may be a plain string or an opening brace that starts a nested block.
            var value = NextToken(text, ref position, out var valueWasQuoted);
            if (value is null)
            {
                throw new System.IO.InvalidDataException($"VDF: key '{key}' has no value.");
            }

            if (value == "{" && !valueWasQuoted)
            {
                var child = new VdfNode();
                // The child block consumes text up to and including its own closing brace, so the
                // parent carries on after it.
                ParseBlock(text, ref position, child, topLevel: false);
                // Keys are added in document order; what Add does with a repeated key is left to
                // VdfNode.
                block.Add(key, child);
            }
            else if (value == "}" && !valueWasQuoted)
            {
                // A bare closing brace where a value belongs means the key was the last word
                // before the block closed.
                throw new System.IO.InvalidDataException($"VDF: key '{key}' has no value.");
            }
            else
            {
                block.Add(key, new VdfNode(value));
            }
        }
    }

    /// <summary>
    /// The next word or quoted string, or <c>null</c> at the end of the text.
    /// </summary>
    /// <remarks>
    /// Braces stand alone; any other unquoted word runs until whitespace, a quote or a brace.
    /// </remarks>
    private static string NextToken(string text, ref int position, out bool quoted)
    {
        quoted = false;
        while (position < text.Length)
        {
            var ch = text[position];
            if (char.IsWhiteSpace(ch))
            {
                position++;
            }

            // Comments run to the end of the line; keeping them out of the tree is the point.
            else if (ch == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                while (position < text.Length && text[position] != '\n')
                {
                    position++;
                }
            }

            // Bracketed tokens are platform conditionals ([$WINDOWS] and the like); they are skipped.
            else if (ch == '[')
            {
                // An unclosed bracket scans to the end of the text, and the step past the ']' then
                // leaves the position past the end, which still reads as end of text.
                while (position < text.Length && text[position] != ']')
                {
                    position++;
                }

                position++;
            }
            else
            {
                break;
            }
        }

        // Whitespace, comments and conditionals may run to the end of the text, so the end can be
        // reached here.
        if (position >= text.Length)
        {
            return null;
        }

        var first = text[position];
        if (first is '{' or '}')
        {
            position++;
            return first.ToString();
        }

        var token = new StringBuilder();
        if (first == '"')
        {
            quoted = true;
            position++;
            // A backslash escapes the next character, so an escaped quote does not end the string.
            while (position < text.Length && text[position] != '"')
            {
                var ch = text[position++];

                // Escapes: \n and \t; any other escaped character stands for itself.
                if (ch == '\\' && position < text.Length)
                {
                    var escaped = text[position++];
                    token.Append(escaped switch
                    {
                        'n' => '\n',
                        't' => '\t',
                        _ => escaped,
                    });
                }
                else
                {
                    token.Append(ch);
                }
            }

            // Leaving the loop without reaching a closing quote means the text ended inside the
            // string.
            if (position >= text.Length)
            {
                throw new System.IO.InvalidDataException("VDF: unterminated string.");
            }

            // Step past the closing quote so the next token starts after it.
            position++;
            return token.ToString();
        }

        // An unquoted word stops at a quote or brace without consuming it, so the stopper becomes
        // the next token.
        while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not '"' and not '{' and not '}')
        {
            token.Append(text[position++]);
        }

        return token.ToString();
    }
}
