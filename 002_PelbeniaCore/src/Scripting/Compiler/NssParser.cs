/*
 * Turns a lexed token list into a syntax tree of top-level struct definitions, functions and
 * declarations by recursive descent, looking at most three tokens ahead. Parse calls ParseTopLevel
 * until it reaches the end-of-file token. Statements go through ParseStatement. Expressions
 * descend from assignment to conditional, then through the ten binary levels in Levels, then to
 * unary, postfix and primary. Every method shares the one cursor _position, and only Advance moves
 * it forward. The set of engine type names decides whether an identifier starts a type or an
 * expression, and the first unexpected token throws a SyntaxError that Parse turns into one
 * diagnostic.
 */
using Pelbenia.Core.Scripting.Compiler;
using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// Recursive-descent parser for NWScript.
/// </summary>
public sealed class NssParser
{
    /// <summary>
    /// Must end with an EndOfFile token. Advance never moves past that kind and Peek clamps to the
    /// last index, so reads at the end keep returning that token.
    /// </summary>
    private readonly List<NssToken> _tokens;
    /// <summary>
    /// An identifier in this set is read as a type name. It therefore starts a declaration, and
    /// ParsePrimary refuses it as a variable or call.
    /// </summary>
    private readonly IReadOnlySet<string> _engineTypes;
    private int _position;

    private NssParser(List<NssToken> tokens, IReadOnlySet<string> engineTypes)
    {
        _tokens = tokens;
        _engineTypes = engineTypes;
    }

    /// <summary>
    /// Parses a token stream into top-level NWScript items. A failure is reported through
    /// <paramref name="diagnostics"/> and yields <c>null</c> — there is no recovery.
    /// </summary>
    public static List<NssStmt>? Parse(List<NssToken> tokens, IReadOnlySet<string> engineTypes, NssDiagnostics diagnostics)
    {
        NssParser parser = new NssParser(tokens, engineTypes);
        List<NssStmt> items = new List<NssStmt>();
        try
        {
            while (parser.Current.Kind != NssTokenKind.EndOfFile)
                items.Add(parser.ParseTopLevel());
            return items;
        }
        catch (SyntaxError error)
        {
            // The end-of-file case gets its own message. For example, a missing '}' reaches
            // ParsePrimary at the end-of-file token and is reported as an unexpected end of file.
            diagnostics.Error(error.At, error.At.Kind == NssTokenKind.EndOfFile
                ? "Unexpected end of file"
                : $"Syntax error at \"{error.At.SyntaxName}\"");
            return null;
        }
    }

    private NssToken Current => _tokens[_position];
    /// <summary>
    /// Clamped to the last token, so looking ahead near the end yields the final token instead of
    /// an index error.
    /// </summary>
    private NssToken Peek(int ahead) => _tokens[Math.Min(_position + ahead, _tokens.Count - 1)];

    private NssToken Advance()
    {
        NssToken token = _tokens[_position];
        // The cursor stays on the end-of-file token, so Current stays valid and the next Expect
        // reports that token.
        if (token.Kind != NssTokenKind.EndOfFile)
            _position++;
        return token;
    }

    private bool Accept(NssTokenKind kind)
    {
        if (Current.Kind != kind)
            return false;
        Advance();
        return true;
    }

    /// <summary>
    /// Returns the consumed token so callers keep its text, file and line. A mismatch throws at the
    /// current token without consuming it.
    /// </summary>
    private NssToken Expect(NssTokenKind kind)
    {
        if (Current.Kind != kind)
            throw new SyntaxError(Current);
        return Advance();
    }

    /// <summary>
    /// Besides the type keywords and struct, an identifier starts a type only if it is in the
    /// engine type set. Any other identifier starts a name or a call.
    /// </summary>
    private bool IsTypeStart(NssToken token) => token.Kind switch
    {
        NssTokenKind.Void or NssTokenKind.Int or NssTokenKind.Float or NssTokenKind.String
            or NssTokenKind.Object or NssTokenKind.Vector or NssTokenKind.Action or NssTokenKind.Struct => true,
        NssTokenKind.Identifier => _engineTypes.Contains(token.Text),
        _ => false,
    };

    private NssTypeSyntax ParseType()
    {
        NssToken start = Current;
        if (!IsTypeStart(start))
            throw new SyntaxError(start);
        Advance();
        // A struct type needs its name: 'struct Foo' becomes a Struct type named Foo, while a bare
        // 'struct' throws at the next token.
        if (start.Kind == NssTokenKind.Struct)
        {
            NssToken name = Expect(NssTokenKind.Identifier);
            return new NssTypeSyntax(NssTokenKind.Struct, name.Text, start.File, start.Line);
        }
        // An engine type keeps Identifier as its kind and its own spelling as its name. A keyword
        // type gets its lower-case spelling from KeywordName.
        return new NssTypeSyntax(start.Kind,
            start.Kind == NssTokenKind.Identifier ? start.Text : KeywordName(start.Kind),
            start.File, start.Line);
    }

    private static string KeywordName(NssTokenKind kind) => kind switch
    {
        NssTokenKind.Void => "void",
        NssTokenKind.Int => "int",
        NssTokenKind.Float => "float",
        NssTokenKind.String => "string",
        NssTokenKind.Object => "object",
        NssTokenKind.Vector => "vector",
        NssTokenKind.Action => "action",
        _ => kind.ToString(),
    };

    private NssStmt ParseTopLevel()
    {
        NssToken first = Current;
        // Three tokens tell a definition 'struct S {' apart from a declaration or function of type
        // 'struct S', where an identifier, not '{', follows the name.
        if (first.Kind == NssTokenKind.Struct
            && Peek(1).Kind == NssTokenKind.Identifier
            && Peek(2).Kind == NssTokenKind.LeftBrace)
        {
            return ParseStructDeclaration();
        }

        bool isConst = Accept(NssTokenKind.Const);
        NssTypeSyntax type = ParseType();
        // A const prefix rules out the function path, so 'const int F();' goes to
        // ParseDeclarationRest and fails at '(' where ';' is expected.
        if (!isConst && Current.Kind == NssTokenKind.Identifier && Peek(1).Kind == NssTokenKind.LeftParen)
            return ParseFunction(type);
        // first is the const or type token, so the declaration is located at the start of the
        // statement.
        return ParseDeclarationRest(type, isConst, first);
    }

    private NssStructDeclaration ParseStructDeclaration()
    {
        NssToken start = Expect(NssTokenKind.Struct);
        NssToken name = Expect(NssTokenKind.Identifier);
        Expect(NssTokenKind.LeftBrace);
        List<(NssTypeSyntax Type, string Name, int Line)> members = new List<(NssTypeSyntax, string, int)>();
        // Each member line is a type followed by comma-separated names, each stored with that
        // type, so 'int a, b;' adds two int members. An empty body is accepted.
        while (!Accept(NssTokenKind.RightBrace))
        {
            NssTypeSyntax type = ParseType();
            do
            {
                NssToken member = Expect(NssTokenKind.Identifier);
                members.Add((type, member.Text, member.Line));
            }
            while (Accept(NssTokenKind.Comma));
            Expect(NssTokenKind.Semicolon);
        }
        // The definition must end with ';' after its closing brace.
        Expect(NssTokenKind.Semicolon);
        return new NssStructDeclaration(name.Text, members, start.File, start.Line);
    }

    private NssFunctionDeclaration ParseFunction(NssTypeSyntax returnType)
    {
        NssToken name = Expect(NssTokenKind.Identifier);
        Expect(NssTokenKind.LeftParen);
        List<NssParameterSyntax> parameters = new List<NssParameterSyntax>();
        if (Current.Kind != NssTokenKind.RightParen)
        {
            do
            {
                NssTypeSyntax type = ParseType();
                NssToken parameter = Expect(NssTokenKind.Identifier);
                // A default value is a conditional expression, so it stops at the ',' or ')' that
                // ends the parameter and cannot hold an assignment.
                NssExpr? defaultValue = Accept(NssTokenKind.Assign) ? ParseConditional() : null;
                parameters.Add(new NssParameterSyntax(type, parameter.Text, defaultValue, parameter.File, parameter.Line));
            }
            while (Accept(NssTokenKind.Comma));
        }
        Expect(NssTokenKind.RightParen);
        // A ';' after the parameter list makes a prototype with a null body. Otherwise a braced
        // block must follow.
        NssBlock? body = Accept(NssTokenKind.Semicolon) ? null : ParseBlock();
        return new NssFunctionDeclaration(returnType, name.Text, parameters, body, name.File, name.Line);
    }

    private NssDeclarationStmt ParseDeclarationRest(NssTypeSyntax type, bool isConst, NssToken start)
    {
        List<NssDeclarator> declarators = new List<NssDeclarator>();
        do
        {
            NssToken name = Expect(NssTokenKind.Identifier);
            // Initializers go through ParseAssignment, so 'int a = b = 3;' becomes a = (b = 3). A
            // ',' splits declarators because no expression level consumes it.
            NssExpr? initializer = Accept(NssTokenKind.Assign) ? ParseAssignment() : null;
            declarators.Add(new NssDeclarator(name.Text, initializer, name.File, name.Line));
        }
        while (Accept(NssTokenKind.Comma));
        Expect(NssTokenKind.Semicolon);
        return new NssDeclarationStmt(type, isConst, declarators, start.File, start.Line);
    }

    private NssBlock ParseBlock()
    {
        NssToken start = Expect(NssTokenKind.LeftBrace);
        List<NssStmt> statements = new List<NssStmt>();
        // Reaching end of file before the '}' fails inside ParseStatement, because the end-of-file
        // token starts neither a statement nor an expression.
        while (!Accept(NssTokenKind.RightBrace))
            statements.Add(ParseStatement());
        return new NssBlock(statements, start.File, start.Line);
    }

    private NssStmt ParseStatement()
    {
        NssToken token = Current;
        // Keywords are checked first. Only after them does a type start mean a declaration, and
        // anything else is an expression statement ending in ';'.
        switch (token.Kind)
        {
            case NssTokenKind.LeftBrace:
                return ParseBlock();
            case NssTokenKind.Semicolon:
                Advance();
                return new NssEmptyStmt(token.File, token.Line);
            case NssTokenKind.If:
            {
                Advance();
                Expect(NssTokenKind.LeftParen);
                NssExpr condition = ParseExpression();
                Expect(NssTokenKind.RightParen);
                NssStmt thenBranch = ParseStatement();
                // The inner ParseStatement takes an else first, so in 'if (a) if (b) x; else y;'
                // the else belongs to the inner if.
                NssStmt? elseBranch = Accept(NssTokenKind.Else) ? ParseStatement() : null;
                return new NssIfStmt(condition, thenBranch, elseBranch, token.File, token.Line);
            }
            case NssTokenKind.While:
            {
                Advance();
                Expect(NssTokenKind.LeftParen);
                NssExpr condition = ParseExpression();
                Expect(NssTokenKind.RightParen);
                return new NssWhileStmt(condition, ParseStatement(), token.File, token.Line);
            }
            case NssTokenKind.Do:
            {
                Advance();
                NssStmt body = ParseStatement();
                Expect(NssTokenKind.While);
                Expect(NssTokenKind.LeftParen);
                NssExpr condition = ParseExpression();
                Expect(NssTokenKind.RightParen);
                Expect(NssTokenKind.Semicolon);
                return new NssDoWhileStmt(body, condition, token.File, token.Line);
            }
            case NssTokenKind.For:
            {
                Advance();
                Expect(NssTokenKind.LeftParen);
                // The initializer is an expression only, so 'for (int i = 0; ...)' fails at int.
                // Any of the three parts may be empty and is then stored as null.
                NssExpr? initializer = Current.Kind == NssTokenKind.Semicolon ? null : ParseExpression();
                Expect(NssTokenKind.Semicolon);
                NssExpr? condition = Current.Kind == NssTokenKind.Semicolon ? null : ParseExpression();
                Expect(NssTokenKind.Semicolon);
                NssExpr? increment = Current.Kind == NssTokenKind.RightParen ? null : ParseExpression();
                Expect(NssTokenKind.RightParen);
                return new NssForStmt(initializer, condition, increment, ParseStatement(), token.File, token.Line);
            }
            case NssTokenKind.Switch:
            {
                Advance();
                Expect(NssTokenKind.LeftParen);
                NssExpr value = ParseExpression();
                Expect(NssTokenKind.RightParen);
                // The body may be any statement. Case and default labels inside it are parsed as
                // statements of their own, with no check here that they sit inside a switch.
                return new NssSwitchStmt(value, ParseStatement(), token.File, token.Line);
            }
            case NssTokenKind.Case:
            {
                Advance();
                // The value is a conditional expression, so the ':' after it ends the label.
                NssExpr value = ParseConditional();
                Expect(NssTokenKind.Colon);
                return new NssCaseLabel(value, token.File, token.Line);
            }
            case NssTokenKind.Default:
                Advance();
                Expect(NssTokenKind.Colon);
                return new NssCaseLabel(null, token.File, token.Line);
            case NssTokenKind.Break:
                Advance();
                Expect(NssTokenKind.Semicolon);
                return new NssBreakStmt(token.File, token.Line);
            case NssTokenKind.Continue:
                Advance();
                Expect(NssTokenKind.Semicolon);
                return new NssContinueStmt(token.File, token.Line);
            case NssTokenKind.Return:
            {
                Advance();
                // A bare 'return;' stores a null value.
                NssExpr? value = Current.Kind == NssTokenKind.Semicolon ? null : ParseExpression();
                Expect(NssTokenKind.Semicolon);
                return new NssReturnStmt(value, token.File, token.Line);
            }
            case NssTokenKind.Const:
            {
                Advance();
                // token is the const keyword, so the declaration starts there.
                return ParseDeclarationRest(ParseType(), true, token);
            }
        }

        // Covers keyword, struct and engine types. A 'struct S { ... }' inside a function is not a
        // definition here and fails at '{', where a variable name is expected.
        if (IsTypeStart(token))
            return ParseDeclarationRest(ParseType(), false, token);

        NssExpr expression = ParseExpression();
        Expect(NssTokenKind.Semicolon);
        return new NssExprStmt(expression, token.File, token.Line);
    }

    private NssExpr ParseExpression() => ParseAssignment();

    private NssExpr ParseAssignment()
    {
        // The target is parsed as any conditional expression, and nothing here checks that it can
        // be assigned.
        NssExpr left = ParseConditional();
        NssToken op = Current;
        NssBinaryOp? compound = op.Kind switch
        {
            NssTokenKind.Assign => null,
            NssTokenKind.PlusAssign => NssBinaryOp.Add,
            NssTokenKind.MinusAssign => NssBinaryOp.Subtract,
            NssTokenKind.StarAssign => NssBinaryOp.Multiply,
            NssTokenKind.SlashAssign => NssBinaryOp.Divide,
            NssTokenKind.PercentAssign => NssBinaryOp.Modulus,
            NssTokenKind.AndAssign => NssBinaryOp.BitAnd,
            NssTokenKind.OrAssign => NssBinaryOp.BitOr,
            NssTokenKind.XorAssign => NssBinaryOp.BitXor,
            NssTokenKind.ShiftLeftAssign => NssBinaryOp.ShiftLeft,
            NssTokenKind.ShiftRightAssign => NssBinaryOp.ShiftRight,
            NssTokenKind.UnsignedShiftRightAssign => NssBinaryOp.UnsignedShiftRight,
            _ => null,
        };
        // Both a plain '=' and a non-assignment token map to null, so the kind check tells them
        // apart. A plain '=' leaves compound as null in the node.
        if (compound == null && op.Kind != NssTokenKind.Assign)
            return left;
        Advance();
        // The recursion makes assignment right-associative, so 'a = b += 2' becomes a = (b += 2).
        NssExpr right = ParseAssignment();
        return new NssAssignExpr(compound, left, right, op.File, op.Line);
    }

    private NssExpr ParseConditional()
    {
        NssExpr condition = ParseBinary(0);
        if (Current.Kind != NssTokenKind.Question)
            return condition;
        NssToken question = Advance();
        // The true branch allows a full expression, assignments included. The false branch
        // recurses into ParseConditional, so 'a ? b : c ? d : e' groups as a ? b : (c ? d : e).
        NssExpr whenTrue = ParseExpression();
        Expect(NssTokenKind.Colon);
        NssExpr whenFalse = ParseConditional();
        return new NssConditionalExpr(condition, whenTrue, whenFalse, question.File, question.Line);
    }

    // Left-associative precedence levels, weakest first.
    private static readonly (NssTokenKind Token, NssBinaryOp Op)[][] Levels =
    {
        new[] { (NssTokenKind.OrOr, NssBinaryOp.LogicalOr) },
        new[] { (NssTokenKind.AndAnd, NssBinaryOp.LogicalAnd) },
        new[] { (NssTokenKind.Pipe, NssBinaryOp.BitOr) },
        new[] { (NssTokenKind.Caret, NssBinaryOp.BitXor) },
        new[] { (NssTokenKind.Ampersand, NssBinaryOp.BitAnd) },
        new[] { (NssTokenKind.EqualEqual, NssBinaryOp.Equal), (NssTokenKind.NotEqual, NssBinaryOp.NotEqual) },
        new[] { (NssTokenKind.Less, NssBinaryOp.Less), (NssTokenKind.LessEqual, NssBinaryOp.LessEqual),
                (NssTokenKind.Greater, NssBinaryOp.Greater), (NssTokenKind.GreaterEqual, NssBinaryOp.GreaterEqual) },
        new[] { (NssTokenKind.ShiftLeft, NssBinaryOp.ShiftLeft), (NssTokenKind.ShiftRight, NssBinaryOp.ShiftRight),
                (NssTokenKind.UnsignedShiftRight, NssBinaryOp.UnsignedShiftRight) },
        new[] { (NssTokenKind.Plus, NssBinaryOp.Add), (NssTokenKind.Minus, NssBinaryOp.Subtract) },
        new[] { (NssTokenKind.Star, NssBinaryOp.Multiply), (NssTokenKind.Slash, NssBinaryOp.Divide),
                (NssTokenKind.Percent, NssBinaryOp.Modulus) },
    };

    /// <summary>
    /// Each level parses operands at the next tighter level and loops over its own operators, which
    /// makes them left-associative. Past the last level it hands off to ParseUnary. For '8 - 3 * 2
    /// - 1', the additive level reads 8, then 3 * 2 from the multiplicative level, then 1, building
    /// (8 - (3 * 2)) - 1.
    /// </summary>
    private NssExpr ParseBinary(int level)
    {
        if (level == Levels.Length)
            return ParseUnary();
        NssExpr left = ParseBinary(level + 1);
        while (true)
        {
            NssToken op = Current;
            NssBinaryOp? matched = null;
            // Within a level the tokens differ, so at most one entry matches.
            foreach ((NssTokenKind symbol, NssBinaryOp operatorKind) in Levels[level])
            {
                if (op.Kind == symbol)
                    matched = operatorKind;
            }
            if (matched == null)
                return left;
            Advance();
            NssExpr right = ParseBinary(level + 1);
            left = new NssBinaryExpr(matched.Value, left, right, op.File, op.Line);
        }
    }

    private NssExpr ParseUnary()
    {
        NssToken token = Current;
        // Prefix operators recurse into ParseUnary, so '- -x' and '!~x' nest. Their operand comes
        // through ParsePostfix, so '-a.b' negates the member a.b.
        switch (token.Kind)
        {
            case NssTokenKind.Minus:
                Advance();
                return new NssUnaryExpr(NssUnaryOp.Negate, ParseUnary(), token.File, token.Line);
            case NssTokenKind.Bang:
                Advance();
                return new NssUnaryExpr(NssUnaryOp.Not, ParseUnary(), token.File, token.Line);
            case NssTokenKind.Tilde:
                Advance();
                return new NssUnaryExpr(NssUnaryOp.Complement, ParseUnary(), token.File, token.Line);
            case NssTokenKind.PlusPlus:
            case NssTokenKind.MinusMinus:
                Advance();
                // A second argument of true marks the prefix form; ParsePostfix passes false.
                return new NssIncDecExpr(token.Kind == NssTokenKind.PlusPlus, true, ParseUnary(), token.File, token.Line);
            default:
                return ParsePostfix();
        }
    }

    private NssExpr ParsePostfix()
    {
        NssExpr operand = ParsePrimary();
        // Member access and postfix ++ and -- chain from left to right, so 'a.b.c' is a member of
        // a member.
        while (true)
        {
            NssToken token = Current;
            if (token.Kind == NssTokenKind.Dot)
            {
                Advance();
                NssToken member = Expect(NssTokenKind.Identifier);
                operand = new NssMemberExpr(operand, member.Text, member.File, member.Line);
            }
            else if (token.Kind == NssTokenKind.PlusPlus || token.Kind == NssTokenKind.MinusMinus)
            {
                Advance();
                operand = new NssIncDecExpr(token.Kind == NssTokenKind.PlusPlus, false, operand, token.File, token.Line);
            }
            else
            {
                break;
            }
        }
        return operand;
    }

    private NssExpr ParsePrimary()
    {
        NssToken token = Current;
        switch (token.Kind)
        {
            case NssTokenKind.IntLiteral:
                Advance();
                return new NssLiteral(NssValue.OfInt(token.IntValue), token.File, token.Line);
            case NssTokenKind.FloatLiteral:
                Advance();
                return new NssLiteral(NssValue.OfFloat(token.FloatValue), token.File, token.Line);
            case NssTokenKind.StringLiteral:
                Advance();
                return new NssLiteral(NssValue.OfString(token.StringValue!), token.File, token.Line);
            case NssTokenKind.ObjectSelf:
                Advance();
                // The self and invalid object tokens become object literals holding the
                // ScriptObjects constants as ints.
                return new NssLiteral(NssValue.OfObject((int)ScriptObjects.Self), token.File, token.Line);
            case NssTokenKind.ObjectInvalid:
                Advance();
                return new NssLiteral(NssValue.OfObject((int)ScriptObjects.Invalid), token.File, token.Line);
            case NssTokenKind.LeftBracket:
                return ParseVectorLiteral();
            case NssTokenKind.LeftParen:
            {
                // Parentheses only group: the inner expression is returned with no node of its
                // own.
                Advance();
                NssExpr inner = ParseExpression();
                Expect(NssTokenKind.RightParen);
                return inner;
            }
            // Engine type names are excluded, so such a name in expression position falls to the
            // default case and throws. A name followed by '(' is a call by that name, with
            // arguments parsed by ParseAssignment and separated by ','.
            case NssTokenKind.Identifier when !_engineTypes.Contains(token.Text):
            {
                Advance();
                if (!Accept(NssTokenKind.LeftParen))
                    return new NssNameExpr(token.Text, token.File, token.Line);
                List<NssExpr> arguments = new List<NssExpr>();
                if (Current.Kind != NssTokenKind.RightParen)
                {
                    do arguments.Add(ParseAssignment()); while (Accept(NssTokenKind.Comma));
                }
                Expect(NssTokenKind.RightParen);
                return new NssCallExpr(token.Text, arguments, token.File, token.Line);
            }
            default:
                // Any other token, end of file included, cannot start an expression.
                throw new SyntaxError(token);
        }
    }

    /// <summary>
    /// Accepts zero to three comma-separated float literal tokens between brackets; an int literal
    /// or any other expression inside is a syntax error. For '[1.0, 2.0, 3.0, 4.0]', the comma
    /// after 3.0 is accepted and the count check then throws at 4.0.
    /// </summary>
    private NssLiteral ParseVectorLiteral()
    {
        NssToken start = Expect(NssTokenKind.LeftBracket);
        Span<float> components = stackalloc float[3];
        int count = 0;
        if (Current.Kind != NssTokenKind.RightBracket)
        {
            do
            {
                if (count == 3)
                    throw new SyntaxError(Current);
                components[count++] = Expect(NssTokenKind.FloatLiteral).FloatValue;
            }
            while (Accept(NssTokenKind.Comma));
        }
        Expect(NssTokenKind.RightBracket);
        return new NssLiteral(NssValue.OfVector(components[0], components[1], components[2]), start.File, start.Line);
    }

    /// <summary>
    /// Carries only the offending token. Parse catches it and builds the message, so the first
    /// error unwinds the whole parse.
    /// </summary>
    private sealed class SyntaxError : Exception
    {
        public SyntaxError(NssToken at) => At = at;
        public NssToken At { get; }
    }
}
