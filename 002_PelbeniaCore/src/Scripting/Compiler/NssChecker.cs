/*
 * Type-checks parsed NWScript-style items and records what it finds on the syntax nodes: each name
 * gets its symbol, each expression gets its type, and calls get bound argument lists, with errors
 * going to the diagnostics. ReadNwScript builds the engine catalogue from constants and bodiless
 * prototypes, numbering engine functions by the order they are accepted. CheckScript first
 * collects non-constant file globals so function bodies can read globals declared later, then
 * checks items in source order and chooses "main" or "StartingConditional" as the entry point.
 * Names resolve through a stack of scopes, then file-scope symbols, then the outer catalogue
 * lookup. The scope, breakable and switch stacks are pushed and popped around nested statements,
 * and CheckBody sets the current function and callee list for one body and restores them
 * afterwards.
 */
namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>Name resolution, type checking, and (for nwscript.nss) declaration of the engine's own functions and constants.</summary>
internal sealed class NssChecker
{
    private readonly NssDiagnostics _diagnostics;
    private readonly IReadOnlyList<NssType> _engineTypes;
    /// <summary>
    /// Fallback lookup for names absent from the scopes and from _globals; it returns nothing while
    /// reading nwscript.nss and is the catalogue's Find while checking a script.
    /// </summary>
    private readonly Func<string, NssSymbol?> _outer;
    /// <summary>
    /// True only while reading nwscript.nss; it allows "action" parameters and the invalid-object
    /// substitution for object parameter defaults.
    /// </summary>
    private readonly bool _nwscript;
    /// <summary>
    /// File-scope symbols; in ReadNwScript this is the caller's own dictionary, so declarations
    /// land directly in it.
    /// </summary>
    private readonly Dictionary<string, NssSymbol> _globals;
    private readonly Dictionary<string, NssStruct> _structs = new(StringComparer.Ordinal);
    /// <summary>
    /// Stack of open scopes, innermost last; an empty stack means the checker is at file scope,
    /// which Declare and InCurrentScope rely on.
    /// </summary>
    private readonly List<Scope> _scopes = new();
    /// <summary>
    /// Enclosing loops and switches, innermost last: break binds to the last entry, continue to the
    /// last entry that is not a switch.
    /// </summary>
    private readonly List<NssStmt> _breakables = new();
    /// <summary>
    /// Enclosing switches, innermost last, so a case label attaches to the nearest switch.
    /// </summary>
    private readonly List<NssSwitchStmt> _switches = new();
    private readonly List<NssVariable> _globalVariables = new();
    private readonly List<NssDeclarationStmt> _globalDeclarations = new();
    private readonly List<NssFunction> _scriptFunctions = new();
    /// <summary>
    /// Script functions called from outside any function body, such as from a global initializer.
    /// </summary>
    private readonly List<NssFunction> _globalCallees = new();

    // File-scope variable declarations, for function bodies that read a global declared after them.
    private readonly Dictionary<string, (NssDeclarationStmt Declaration, NssDeclarator Declarator)> _fileGlobals = new(StringComparer.Ordinal);
    /// <summary>
    /// Variables that LaterGlobal created before their declaration was checked, keyed by declarator
    /// so CheckVariableDeclaration can adopt the same object.
    /// </summary>
    private readonly Dictionary<NssDeclarator, NssVariable> _earlyGlobals = new();
    private NssFunction? _function;
    /// <summary>
    /// The list that CheckCall records script callees into: the current function's list during a
    /// body, otherwise _globalCallees.
    /// </summary>
    private List<NssFunction> _callees;
    /// <summary>
    /// Set by any struct declaration, even one whose members fail to resolve.
    /// </summary>
    private bool _definesStruct;

    private NssChecker(NssDiagnostics diagnostics, IReadOnlyList<NssType> engineTypes, Func<string, NssSymbol?> outer, bool nwscript,
        Dictionary<string, NssSymbol> globals)
    {
        _diagnostics = diagnostics;
        _engineTypes = engineTypes;
        _outer = outer;
        _nwscript = nwscript;
        _globals = globals;
        // Code checked outside a function body records its calls in the global callee list until
        // CheckBody switches the list.
        _callees = _globalCallees;
    }

    /// <summary>
    /// The object value given to an object parameter of nwscript.nss whose default value is not an object.
    /// </summary>
    internal const int NwScriptInvalidObjectDefault = 0x7F000000;

    /// <summary>
    /// Checks the engine's own <c>nwscript.nss</c>, recording its engine functions and constants.
    /// </summary>
    /// <param name="items">The parsed items of the file.</param>
    /// <param name="engineTypes">The engine's own type-name types, in order.</param>
    /// <param name="symbols">The destination of the file's global symbols.</param>
    /// <param name="functions">Receives the engine functions, in engine order.</param>
    /// <param name="diagnostics">Receives the diagnostics.</param>
    public static void ReadNwScript(List<NssStmt> items, IReadOnlyList<NssType> engineTypes, Dictionary<string, NssSymbol> symbols,
        List<NssFunction> functions, NssDiagnostics diagnostics)
    {
        // Nothing lies beneath nwscript.nss, so the outer lookup always answers null, and the
        // symbols dictionary is written directly.
        NssChecker checker = new(diagnostics, engineTypes, _ => null, nwscript: true, symbols);
        foreach (NssStmt item in items)
        {
            switch (item)
            {
                case NssDeclarationStmt declaration:
                    checker.DeclareConstants(declaration, fromNwScript: true);
                    break;
                // Only prototypes without a body are accepted; a function with a body falls to the
                // default error.
                case NssFunctionDeclaration { Body: null } prototype:
                    // The engine index passed in is the current count, so the n-th accepted
                    // prototype gets index n; a rejected prototype adds nothing, and the next one
                    // reuses that number, which keeps the indexes dense.
                    NssFunction? function = checker.DeclareFunction(prototype, functions.Count);
                    // A matching redeclaration returns the earlier function, whose index is below
                    // the count, so it is not appended again; for example, a repeat of the first
                    // prototype comes back with index 0 while the count is already 5.
                    if (function?.EngineIndex == functions.Count)
                        functions.Add(function);
                    break;
                default:
                    diagnostics.Error(item.File, item.Line, "Only constants and engine function prototypes are allowed in nwscript.nss");
                    break;
            }
        }
    }

    /// <summary>Checks a script file of top-level items against the engine's catalogue.</summary>
    /// <param name="fileName">The display file name.</param>
    /// <param name="items">The parsed items.</param>
    /// <param name="nwscript">The engine catalogue.</param>
    /// <param name="diagnostics">Receives the diagnostics.</param>
    public static NssProgram? CheckScript(string fileName, List<NssStmt> items, NwScriptDefinitions nwscript, NssDiagnostics diagnostics)
    {
        // Each script gets its own ordinal symbol table, with the catalogue as the outer lookup,
        // so script symbols are found before engine ones.
        NssChecker checker = new(diagnostics, nwscript.EngineTypes, nwscript.Find, nwscript: false, new Dictionary<string, NssSymbol>(StringComparer.Ordinal));
        // Collect file-scope global declarators so a function body may read a global declared later.
        foreach (NssStmt item in items)
            if (item is NssDeclarationStmt { IsConst: false } declaration)
                foreach (NssDeclarator declarator in declaration.Declarators)
                    checker._fileGlobals.TryAdd(declarator.Name, (declaration, declarator));
        // Items are checked in source order, so everything except non-constant globals must be
        // declared before it is used.
        foreach (NssStmt item in items)
            checker.CheckTopLevel(item);
        // "main" wins when both are defined; Script accepts only a script function that has a
        // definition, so a prototype on its own does not count.
        NssFunction? entry = checker.Script("main") ?? checker.Script("StartingConditional");
        // The program is built only when the diagnostics hold no error and an entry point exists.
        if (diagnostics.HasErrors || entry == null)
            return null;
        return new NssProgram(fileName, items, nwscript, entry, entry.Name == "StartingConditional", checker._globalVariables,
            checker._globalDeclarations, checker._scriptFunctions, checker._globalCallees, checker._definesStruct);
    }

    /// <summary>
    /// Searches the file's own symbols only, never the outer catalogue, and ignores engine
    /// functions and bodiless prototypes.
    /// </summary>
    private NssFunction? Script(string name)
    {
        NssSymbol? symbol = _globals.GetValueOrDefault(name);
        return symbol is NssFunction { IsEngine: false, Definition: not null } function ? function : null;
    }

    /// <summary>
    /// The innermost scope is searched first, so a local hides a parameter, a parameter hides a
    /// global, and a global hides an engine name.
    /// </summary>
    private NssSymbol? Lookup(string name)
    {
        for (int scope = _scopes.Count - 1; scope >= 0; scope--)
            if (_scopes[scope].Names.TryGetValue(name, out NssSymbol? symbol))
                return symbol;
        return _globals.GetValueOrDefault(name) ?? _outer(name);
    }

    /// <summary>Returns the variable of a file-scope global that a function reads before its declaration, creating it on first use.</summary>
    private NssVariable? LaterGlobal(string name)
    {
        // Applies only inside a function (a non-empty scope stack), so a global initializer cannot
        // read a later global; a declarator that already has its variable has been declared and is
        // found by Lookup instead.
        if (_scopes.Count == 0 || !_fileGlobals.TryGetValue(name, out (NssDeclarationStmt Declaration, NssDeclarator Declarator) entry) || entry.Declarator.Variable != null)
            return null;
        // Cached per declarator, so every read before the declaration shares one variable.
        if (_earlyGlobals.TryGetValue(entry.Declarator, out NssVariable? early))
            return early;
        // KnownType reports nothing here; the declaration reports its own type errors when it is
        // checked in order.
        NssType? type = KnownType(entry.Declaration.TypeSyntax);
        if (type == null || type.Size == 0)
            return null;
        NssVariable variable = new(name, type, NssVariableKind.Global, entry.Declarator.File, entry.Declarator.Line);
        _earlyGlobals[entry.Declarator] = variable;
        return variable;
    }

    /// <summary>Resolves a type-name without reporting errors, or null for anything that names no variable type.</summary>
    private NssType? KnownType(NssTypeSyntax syntax) => syntax.Keyword switch
    {
        NssTokenKind.Int => NssType.Int,
        NssTokenKind.Float => NssType.Float,
        NssTokenKind.String => NssType.String,
        NssTokenKind.Object => NssType.Object,
        NssTokenKind.Vector => NssType.Vector,
        NssTokenKind.Struct => _structs.GetValueOrDefault(syntax.Name)?.Type,
        NssTokenKind.Void or NssTokenKind.Action => null,
        _ => _engineTypes.FirstOrDefault(t => t.Name == syntax.Name),
    };

    /// <summary>Looks a name up in the current scope only, for declarations.</summary>
    private NssSymbol? InCurrentScope(string name) =>
        _scopes.Count > 0 ? _scopes[^1].Names.GetValueOrDefault(name) : _globals.GetValueOrDefault(name) ?? _outer(name);

    /// <summary>
    /// Overwrites without checking; callers test InCurrentScope first and report a redeclaration.
    /// </summary>
    private void Declare(NssSymbol symbol)
    {
        if (_scopes.Count > 0)
            _scopes[^1].Names[symbol.Name] = symbol;
        else
            _globals[symbol.Name] = symbol;
    }

    /// <summary>Returns the innermost block (function body included) of the current scopes, if any.</summary>
    private NssBlock? CurrentBlock
    {
        // Skips the parameter scope, whose owner is null, so a declaration always belongs to a
        // real block.
        get
        {
            for (int i = _scopes.Count - 1; i >= 0; i--)
                if (_scopes[i].Owner is NssBlock owner)
                    return owner;
            return null;
        }
    }

    /// <summary>
    /// With parameter set, "action" is accepted, but only in nwscript.nss; every failure is
    /// reported and yields null.
    /// </summary>
    private NssType? Resolve(NssTypeSyntax syntax, bool parameter = false) => syntax.Keyword switch
    {
        NssTokenKind.Void => NssType.Void,
        NssTokenKind.Int => NssType.Int,
        NssTokenKind.Float => NssType.Float,
        NssTokenKind.String => NssType.String,
        NssTokenKind.Object => NssType.Object,
        NssTokenKind.Vector => NssType.Vector,
        NssTokenKind.Action when _nwscript && parameter => NssType.Action,
        NssTokenKind.Action => Reject(syntax, "\"action\" identifier only valid in the context of \"nwscript.nss\""),
        NssTokenKind.Struct => _structs.TryGetValue(syntax.Name, out NssStruct? declared) ? declared.Type
            : Reject(syntax, $"Structure \"{syntax.Name}\" is undefined"),
        _ => _engineTypes.FirstOrDefault(t => t.Name == syntax.Name) is { } engine ? engine : Reject(syntax, $"Syntax error at \"{syntax.Name}\""),
    };

    private NssType? Reject(NssTypeSyntax syntax, string message)
    {
        // Returns null so it can serve as an arm of the switch expressions in Resolve.
        _diagnostics.Error(syntax.File, syntax.Line, message);
        return null;
    }

    private void CheckTopLevel(NssStmt item)
    {
        switch (item)
        {
            case NssStructDeclaration structure:
                DeclareStruct(structure);
                break;
            case NssDeclarationStmt { IsConst: true } constants:
                DeclareConstants(constants, fromNwScript: false);
                break;
            case NssDeclarationStmt { IsConst: false } globals:
                // Recorded before checking, so the declaration is kept in the program's list even
                // if its check reports errors.
                _globalDeclarations.Add(globals);
                CheckVariableDeclaration(globals, NssVariableKind.Global);
                break;
            case NssFunctionDeclaration function:
                CheckFunction(function);
                break;
        }
    }

    /// <summary>
    /// Members are laid out back to back; with member sizes 1 and 3, the offsets are 0 and 1, and a
    /// member whose type fails to resolve is dropped without advancing the offset.
    /// </summary>
    private void DeclareStruct(NssStructDeclaration declaration)
    {
        _definesStruct = true;
        List<NssStructMember> members = new();
        int offset = 0;
        foreach ((NssTypeSyntax memberType, string memberName, _) in declaration.Members)
        {
            // The struct is not yet registered while its members resolve, so a member of the
            // struct's own type is reported as undefined.
            NssType? type = Resolve(memberType);
            if (type != null)
            {
                if (type.Size == 0)
                    _diagnostics.Error(memberType.File, memberType.Line, "Internal compiler error, invalid declaration type");
                else
                {
                    members.Add(new NssStructMember(memberName, type, offset));
                    offset += type.Size;
                }
            }
        }
        // Registered even after member errors, so later uses of the name still resolve and do not
        // add errors of their own.
        NssStruct structure = declaration.Struct = new NssStruct(declaration.Name, members);
        _structs[declaration.Name] = structure;
    }

    /// <summary>Declares the constants of a constant declaration statement.</summary>
    private void DeclareConstants(NssDeclarationStmt declaration, bool fromNwScript)
    {
        // A failed type is stored as null on the declaration, and its declarators are then left
        // undeclared.
        NssType? type = Resolve(declaration.TypeSyntax);
        declaration.Type = type;
        if (type == null)
            return;
        if (type.Size == 0)
        {
            _diagnostics.Error(declaration.File, declaration.Line, "Internal compiler error, invalid declaration type");
            return;
        }
        foreach (NssDeclarator declarator in declaration.Declarators)
        {
            // Only initializers that TryConstant folds are accepted: literals, names of constants
            // and negations of those.
            if (declarator.Initializer == null || !TryConstant(declarator.Initializer, out NssValue value))
                _diagnostics.Error(declarator.File, declarator.Line, $"Non-constant value specified for constant \"{declarator.Name}\"");
            else if (value.Type != type)
                _diagnostics.Error(declarator.File, declarator.Line, $"Declaration and initialial value type mismatch for variable \"{declarator.Name}\"");
            else
            {
                declarator.Initializer.Type = type;
                if (InCurrentScope(declarator.Name) is { } existing)
                    RedeclarationError(declarator, existing);
                else
                    Declare(declarator.Constant = new NssConstant(declarator.Name, value, fromNwScript, declarator.File, declarator.Line));
            }
        }
    }

    private void RedeclarationError(NssDeclarator declarator, NssSymbol existing) => _diagnostics.Error(declarator.File,
        declarator.Line,
        existing is NssFunction
            ? $"Function \"{declarator.Name}\"'s prototype doesn't match the declaration"
            : $"Variable \"{declarator.Name}\" defined multiple times in the same scope");

    /// <summary>Declares the variables of a local or a global variable declaration statement.</summary>
    private void CheckVariableDeclaration(NssDeclarationStmt declaration, NssVariableKind kind)
    {
        // Unlike DeclareConstants, initializers are still checked when the type fails, so errors
        // inside them are reported.
        NssType? type = Resolve(declaration.TypeSyntax);
        declaration.Type = type;
        if (type != null && type.Size == 0)
        {
            _diagnostics.Error(declaration.File, declaration.Line, "Internal compiler error, invalid declaration type");
            // Clearing the type skips declaring every declarator, while the loop still checks the
            // initializers.
            type = null;
        }
        foreach (NssDeclarator declarator in declaration.Declarators)
        {
            if (declarator.Initializer != null)
            {
                // The initializer is checked before the name is declared, so it cannot refer to
                // the variable being declared.
                NssType? value = CheckExpression(declarator.Initializer);
                if (type != null && value != type)
                    _diagnostics.Error(declarator.File, declarator.Line, $"Declaration and initialial value type mismatch for variable \"{declarator.Name}\"");
            }
            if (type == null)
                continue;
            if (InCurrentScope(declarator.Name) is { } existing)
            {
                RedeclarationError(declarator, existing);
                continue;
            }
            // A global read early through LaterGlobal keeps that same variable object when the
            // types agree, so the earlier reads and the declaration share it.
            NssVariable variable = kind == NssVariableKind.Global && _earlyGlobals.TryGetValue(declarator, out NssVariable? earlier) && earlier.Type == type
                ? earlier : new NssVariable(declarator.Name, type, kind, declarator.File, declarator.Line);
            declarator.Variable = variable;
            Declare(variable);
            if (kind == NssVariableKind.Global)
                _globalVariables.Add(variable);
            else if (CurrentBlock is { } block)
            {
                variable.Block = block;
                // A declaration that is a statement nested directly under an if or loop, with no
                // braces, gets the enclosing block but is not added to its locals, because it is
                // not one of the block's own statements.
                if (block.Statements.Contains(declaration))
                    block._locals.Add(variable);
            }
        }
    }

    /// <summary>Declares a function prototype, checking it against any earlier declaration. Returns null on a type mismatch.</summary>
    private NssFunction? DeclareFunction(NssFunctionDeclaration declaration, int engineIndex)
        => DeclareFunction(declaration, engineIndex, out _);

    /// <summary>
    /// Returns the new or earlier function. When the signature differs from an earlier declaration,
    /// it returns null and gives the parsed parameters through mismatched; when a type fails, both
    /// are null.
    /// </summary>
    private NssFunction? DeclareFunction(NssFunctionDeclaration declaration, int engineIndex, out List<NssParameter>? mismatched)
    {
        mismatched = null;
        NssType? type = Resolve(declaration.ReturnTypeSyntax);
        List<NssParameter> parameters = new();
        // An action return type is rejected.
        bool valid = type != null && type.Kind != NssTypeKind.Action;
        foreach (NssParameterSyntax parameter in declaration.Parameters)
        {
            NssType? parameterType = Resolve(parameter.Type, true);
            if (parameterType == null)
                valid = false;
            else if (parameterType.Size == 0 && parameterType.Kind != NssTypeKind.Action)
            {
                _diagnostics.Error(parameter.File, parameter.Line, "Internal compiler error, invalid declaration type");
                valid = false;
            }
            else
            {
                NssValue? defaultValue = null;
                if (parameter.Default != null)
                {
                    if (!TryConstant(parameter.Default, out NssValue constant))
                    {
                        _diagnostics.Error(parameter.File, parameter.Line, $"Non-constant default value specified for function prototype parameter \"{parameter.Name}\"");
                        valid = false;
                        // The parameter is not added, but valid is already false, so no function
                        // is created from the shortened list.
                        continue;
                    }
                    // In nwscript.nss, an object parameter whose default is not an object defaults to the invalid object value.
                    if (_nwscript && parameterType == NssType.Object && constant.Type != NssType.Object)
                        constant = NssValue.OfObject(NwScriptInvalidObjectDefault);
                    else if (constant.Type != parameterType)
                    {
                        _diagnostics.Error(parameter.File, parameter.Line, $"Type mismatch in the declaration of the function parameter \"{parameter.Name}\"");
                        valid = false;
                        continue;
                    }
                    parameter.Default.Type = parameterType;
                    defaultValue = constant;
                }
                parameters.Add(new NssParameter(parameter.Name, parameterType, defaultValue));
            }
        }
        if (!valid)
            return null;
        // Functions live only at file scope, so scopes are not searched; an engine function with
        // the same name counts as an earlier declaration.
        NssSymbol? existing = _globals.GetValueOrDefault(declaration.Name) ?? _outer(declaration.Name);
        if (existing == null)
        {
            NssFunction created = new(declaration.Name, type!, parameters, engineIndex, declaration.File, declaration.Line);
            // Written to _globals directly rather than through Declare, because functions are
            // declared only at file scope.
            _globals[declaration.Name] = created;
            if (!created.IsEngine)
                _scriptFunctions.Add(created);
            return declaration.Function = created;
        }
        // A non-function symbol with the same name, such as a global variable, is reported as a
        // prototype mismatch.
        if (existing is not NssFunction function || !SameSignature(function, type!, parameters))
        {
            _diagnostics.Error(declaration.File, declaration.Line, $"Function \"{declaration.Name}\"'s prototype doesn't match the declaration");
            mismatched = parameters;
            return null;
        }
        return declaration.Function = function;
    }

    /// <summary>
    /// Compares only the return type and the parameter types; parameter names and defaults are
    /// ignored, so a matching redeclaration keeps the first declaration's parameters and defaults.
    /// </summary>
    private static bool SameSignature(NssFunction function, NssType returnType, List<NssParameter> parameters)
    {
        if (function.ReturnType != returnType || function.Parameters.Count != parameters.Count)
            return false;
        for (int i = 0; i < parameters.Count; i++)
            if (function.Parameters[i].Type != parameters[i].Type)
                return false;
        return true;
    }

    /// <summary>Declares a function, links its definition to the prototype, and checks its body.</summary>
    private void CheckFunction(NssFunctionDeclaration declaration)
    {
        // Script functions pass -1 as the engine index.
        NssFunction? function = DeclareFunction(declaration, -1, out List<NssParameter>? parameters);
        // Reached only on a signature mismatch; a failed type leaves parameters null, and the body
        // is then skipped entirely.
        if (function == null && parameters != null && declaration.Body != null)
        {
            // Checked anyway against its own signature, to smooth out following errors.
            CheckBody(declaration, null, parameters);
            return;
        }
        if (function == null || declaration.Body == null)
            return; // A prototype on its own is a forward declaration.
        // A wrong return type for an entry point is reported, but the body is still checked.
        if (declaration.Name == "main" && function.ReturnType != NssType.Void)
            _diagnostics.Error(declaration.File, declaration.Line, "The \"main\" function must return a void");
        else if (declaration.Name == "StartingConditional" && function.ReturnType != NssType.Int)
            _diagnostics.Error(declaration.File, declaration.Line, "The \"StartingConditional\" function must return an int");
        CheckBody(declaration, function, function.Parameters);
        // Checked after the body so that any errors inside it are reported first.
        if (function.ReturnType != NssType.Void && !Returns(declaration.Body))
            _diagnostics.Error(declaration.File, LastLine(declaration.Body), "Not all paths return a value");
        // A script definition whose signature matches an engine function resolves to that engine
        // function, so its body is checked but never stored.
        if (function.IsEngine)
            return; // Engine functions keep no script definition.
        // A definition with an empty body is replaced by a later non-empty one; a second non-empty
        // body is an error, and an empty body after a definition is ignored.
        if (function.Definition == null || function.Definition.HasEmptyBody && !declaration.HasEmptyBody)
            function.Definition = declaration;
        else if (!declaration.HasEmptyBody)
            _diagnostics.Error(declaration.File, declaration.Line, $"Function \"{declaration.Name}\" already has a body defined");
    }

    private static int LastLine(NssStmt statement) => statement switch
    {
        NssBlock { Statements.Count: > 0 } block => Math.Max(block.Line, LastLine(block.Statements[^1])),
        NssIfStmt { Else: { } else_ } => LastLine(else_),
        NssIfStmt { Else: null } if_ => LastLine(if_.Then),
        _ => statement.Line,
    };

    /// <summary>
    /// A block counts as returning if any of its statements returns; an if counts only when both
    /// branches return, and loops and switches never count, so a body ending in while (1) { return
    /// 1; } is still reported.
    /// </summary>
    private static bool Returns(NssStmt statement) => statement switch
    {
        NssReturnStmt => true,
        NssBlock block => block.Statements.Any(Returns),
        NssIfStmt { Else: { } else_ } if_ => Returns(if_.Then) && Returns(else_),
        _ => false,
    };

    /// <summary>
    /// When function is null (a mismatched prototype), calls go into a throwaway list and are not
    /// recorded against any function.
    /// </summary>
    private void CheckBody(NssFunctionDeclaration declaration, NssFunction? function, IReadOnlyList<NssParameter> parameters)
    {
        _function = function;
        _callees = function?._callees ?? new List<NssFunction>();
        Scope scope = new(null);
        _scopes.Add(scope);
        // SameSignature ensures the prototype's parameter count equals this declaration's, so
        // parameters[i] lines up with the i-th parameter syntax.
        for (int i = 0; i < declaration.Parameters.Count; i++)
        {
            NssParameterSyntax parameter = declaration.Parameters[i];
            NssVariable variable = new(parameter.Name, parameters[i].Type, NssVariableKind.Parameter, parameter.File, parameter.Line);
            parameter.Variable = variable;
            scope.Names[parameter.Name] = variable;
        }
        // The body block opens its own scope above the parameter scope.
        CheckBlock(declaration.Body!);
        // Resets the scope stack and restores the file-scope state, so a following global
        // initializer records its calls in _globalCallees.
        _scopes.Clear();
        _function = null;
        _callees = _globalCallees;
    }

    private void CheckBlock(NssBlock block)
    {
        // Names declared in the block disappear when its scope is popped.
        _scopes.Add(new Scope(block));
        foreach (NssStmt statement in block.Statements)
            CheckStatement(statement);
        _scopes.RemoveAt(_scopes.Count - 1);
    }

    private void CheckStatement(NssStmt statement)
    {
        switch (statement)
        {
            case NssBlock block:
                CheckBlock(block);
                break;
            case NssEmptyStmt:
                break;
            case NssExprStmt expression:
                CheckExpression(expression.Expression);
                break;
            case NssDeclarationStmt { IsConst: true } constants:
                DeclareConstants(constants, fromNwScript: false);
                break;
            case NssDeclarationStmt declaration:
                CheckVariableDeclaration(declaration, NssVariableKind.Local);
                break;
            case NssIfStmt if_:
                CheckCondition(if_.Condition, "if");
                CheckStatement(if_.Then);
                if (if_.Else != null)
                    CheckStatement(if_.Else);
                break;
            case NssWhileStmt while_:
                CheckCondition(while_.Condition, "while");
                CheckLoopBody(while_, while_.Body);
                break;
            case NssDoWhileStmt doWhile:
                CheckLoopBody(doWhile, doWhile.Body);
                // The condition is checked after the body's scope is closed, so it cannot see
                // names declared in the body.
                CheckCondition(doWhile.Condition, "do");
                break;
            case NssForStmt for_:
                if (for_.Init != null)
                    CheckExpression(for_.Init);
                if (for_.Condition != null)
                    CheckCondition(for_.Condition, "for");
                if (for_.Step != null)
                    CheckExpression(for_.Step);
                CheckLoopBody(for_, for_.Body);
                break;
            case NssSwitchStmt switch_:
                CheckCondition(switch_.Selector, "switch");
                // A switch is pushed on both stacks: break binds to it, and its case labels attach
                // to it.
                _breakables.Add(switch_);
                _switches.Add(switch_);
                CheckStatement(switch_.Body);
                _switches.RemoveAt(_switches.Count - 1);
                _breakables.RemoveAt(_breakables.Count - 1);
                break;
            case NssCaseLabel label:
                CheckCaseLabel(label);
                break;
            case NssBreakStmt { Line: var line, File: var file } breakStmt:
                if (_breakables.Count == 0)
                    _diagnostics.Error(file, line, "\"break\" statement only allowed in \"switch\", \"do\", \"while\", and \"for\" statements");
                else
                    breakStmt.Target = _breakables[^1];
                break;
            case NssContinueStmt { Line: var line, File: var file } continueStmt:
                // Switches are skipped, so a continue inside a switch inside a while binds to the
                // while.
                continueStmt.Target = _breakables.LastOrDefault(b => b is not NssSwitchStmt);
                if (continueStmt.Target == null)
                    _diagnostics.Error(file, line, "\"continue\" statement only allowed in \"do\", \"while\", and \"for\" statements");
                break;
            case NssReturnStmt ret:
                CheckReturn(ret);
                break;
            default:
                // Any other statement type is reported as a syntax error naming its node type.
                _diagnostics.Error(statement.File, statement.Line, $"Syntax error at \"{statement.GetType().Name}\"");
                break;
        }
    }

    private void CheckLoopBody(NssStmt loop, NssStmt body)
    {
        _breakables.Add(loop);
        CheckStatement(body);
        _breakables.RemoveAt(_breakables.Count - 1);
    }

    private void CheckCondition(NssExpr condition, string statement)
    {
        if (CheckExpression(condition) != NssType.Int)
            _diagnostics.Error(condition.File, condition.Line, $"\"{statement}\" requires integer expression as the conditional");
    }

    /// <summary>
    /// A label with no value expression is a default label.
    /// </summary>
    private void CheckCaseLabel(NssCaseLabel label)
    {
        if (_switches.Count == 0)
        {
            // Only a warning, and the label is left attached to no switch.
            _diagnostics.Warning(label.File, label.Line, "\"case\" and \"default\" statements should be specified inside a \"switch\" statement");
            return;
        }
        NssSwitchStmt switch_ = _switches[^1];
        if (label.ValueExpression == null)
        {
            if (switch_.Default != null)
            {
                _diagnostics.Error(label.File, label.Line, "Multiple default statements specified");
                return;
            }
        }
        else
        {
            // Case values must fold to int constants, with the same folding rules as constant
            // declarations.
            if (!TryConstant(label.ValueExpression, out NssValue value))
            {
                _diagnostics.Error(label.File, label.Line, "Non-constant value specified for \"case\" statement");
                return;
            }
            if (value.Type != NssType.Int)
            {
                _diagnostics.Error(label.File, label.Line, "\"case\" requires integer expression as the conditional");
                return;
            }
            label.Value = value.Int;
            label.ValueExpression.Type = NssType.Int;
        }
        // Every accepted label, default included, is attached to the innermost switch.
        label.Switch = switch_;
        switch_._labels.Add(label);
    }

    private void CheckReturn(NssReturnStmt ret)
    {
        // _function is null outside a body and while a mismatched prototype's body is checked.
        if (_function == null)
        {
            _diagnostics.Error(ret.File, ret.Line, "Return statement outside the scope of a function");
            return;
        }
        ret.Function = _function;
        NssType returnType = _function.ReturnType;
        if (ret.Value == null)
        {
            if (returnType != NssType.Void)
                _diagnostics.Error(ret.File, ret.Line, "Return value expected");
            return;
        }
        // The value is checked even in a void function, so errors inside it are still reported.
        NssType? value = CheckExpression(ret.Value);
        if (returnType == NssType.Void)
            _diagnostics.Error(ret.File, ret.Line, "Return value specified for a \"void\" function");
        else if (value != returnType)
            _diagnostics.Error(ret.File, ret.Line, "Type mismatch on return");
    }

    /// <summary>Folds a compile-time constant expression.</summary>
    private bool TryConstant(NssExpr expression, out NssValue value)
    {
        switch (expression)
        {
            case NssLiteral literal:
                value = literal.Value;
                literal.Type = value.Type;
                return true;
            // Found through Lookup, so a local variable that hides a constant's name is not
            // folded.
            case NssNameExpr { Name: var name } constant when Lookup(name) is NssConstant referenced:
                constant.Symbol = referenced;
                constant.Type = referenced.Type;
                value = referenced.Value;
                return true;
            // Only a negation applied directly to a literal or a name folds, for example -5 or
            // -LIMIT; a binary operation is never folded.
            case NssUnaryExpr { Op: NssUnaryOp.Negate, Operand: NssLiteral or NssNameExpr } negation:
                if (TryConstant(negation.Operand, out NssValue operand))
                    if (operand.Negated() is { } negated)
                    {
                        negation.Type = negated.Type;
                        value = negated;
                        return true;
                    }
                break;
        }
        // On failure the out value is the default and must not be read.
        value = default;
        return false;
    }

    private NssType? CheckExpression(NssExpr expression)
    {
        NssType? type = Check(expression);
        // Every checked expression keeps its type, which later stages and IsVariable read.
        expression.Type = type;
        return type;
    }

    private NssType? Check(NssExpr expression)
    {
        switch (expression)
        {
            // Errors yield Void rather than null; callers treat Void as already reported, for
            // instance CheckMember and CheckAssignment add no second error.
            case NssLiteral literal:
                return literal.Value.Type;
            case NssNameExpr name:
            {
                NssSymbol? symbol = Lookup(name.Name);
                if (symbol is NssVariable variable)
                {
                    name.Symbol = variable;
                    return variable.Type;
                }
                if (symbol is NssConstant constant)
                {
                    name.Symbol = constant;
                    return constant.Type;
                }
                // Only a name with no symbol at all may be a later global; a name bound to a
                // function falls through to the undeclared-identifier error.
                if (symbol == null && LaterGlobal(name.Name) is { } later)
                {
                    name.Symbol = later;
                    return later.Type;
                }
                _diagnostics.Error(name.File, name.Line, $"Undeclared identifier \"{name.Name}\"");
                return NssType.Void;
            }
            case NssMemberExpr member:
                return CheckMember(member);
            case NssUnaryExpr unary:
            {
                NssType? operand = CheckExpression(unary.Operand);
                // Negation takes int or float; the other unary operators take int only, and the
                // result keeps the operand's type.
                if (unary.Op == NssUnaryOp.Negate ? operand == NssType.Int || operand == NssType.Float : operand == NssType.Int)
                    return operand;
                OperatorError(unary, unary.Op switch { NssUnaryOp.Negate => "-", NssUnaryOp.Not => "!", _ => "~" });
                return NssType.Void;
            }
            case NssIncDecExpr incDec:
                // The target is checked first, so its symbol is set before IsVariable reads it.
                if (CheckExpression(incDec.Target) == NssType.Int && IsVariable(incDec.Target))
                    return NssType.Int;
                OperatorError(incDec, incDec.Increment ? "++" : "--");
                return NssType.Void;
            case NssBinaryExpr binary:
            {
                // Both operands are checked before the result is chosen, so errors on both sides
                // are reported.
                NssType? left = CheckExpression(binary.Left), right = CheckExpression(binary.Right);
                if (BinaryResult(binary.Op, left, right) is { } result)
                    return result;
                OperatorError(binary, NssBinaryExpr.Symbol(binary.Op));
                return NssType.Void;
            }
            case NssConditionalExpr conditional:
            {
                if (CheckExpression(conditional.Condition) != NssType.Int)
                    _diagnostics.Error(conditional.File, conditional.Line, "Conditional requires integer expression for selector");
                NssType? trueResult = CheckExpression(conditional.WhenTrue), falseResult = CheckExpression(conditional.WhenFalse);
                // The branch types must be identical; an int branch with a float branch is
                // rejected.
                if (trueResult == falseResult)
                    return trueResult;
                _diagnostics.Error(conditional.File, conditional.Line, "Resulting values for in a conditional must match");
                return NssType.Void;
            }
            case NssAssignExpr assign:
                return CheckAssignment(assign);
            case NssCallExpr call:
                return CheckCall(call);
            default:
                _diagnostics.Error(expression.File, expression.Line, $"Syntax error at \"{expression.GetType().Name}\"");
                return NssType.Void;
        }
    }

    private void OperatorError(NssExpr at, string symbol) => _diagnostics.Error(at.File, at.Line, $"Operator ({symbol}) not valid for specified types");

    /// <summary>
    /// Reads the symbols set by an earlier check. A member access counts only if its base is a
    /// variable, so v.x is assignable when v is a local but a member of a call's result is not.
    /// </summary>
    private static bool IsVariable(NssExpr expression) => expression switch
    {
        NssNameExpr name => name.Symbol is NssVariable,
        NssMemberExpr member => member.Member != null && IsVariable(member.Target),
        _ => false,
    };

    private NssType? CheckMember(NssMemberExpr member)
    {
        NssType? targetType = CheckExpression(member.Target);
        // Target types that are neither vector nor struct, Void included, give no member list.
        IReadOnlyList<NssStructMember>? members = targetType!.Kind switch
        {
            NssTypeKind.Vector => NssStructMember.VectorMembers,
            NssTypeKind.Struct => targetType.Struct!.Members,
            _ => null,
        };
        if (members == null)
        {
            if (targetType != NssType.Void)
                _diagnostics.Error(member.File, member.Line, "Invalid access of a value as a structure");
            return NssType.Void;
        }
        foreach (NssStructMember candidate in members)
            if (candidate.Name == member.MemberName && candidate.Type.Kind != NssTypeKind.Struct)
            {
                member.Member = candidate;
                return candidate.Type;
            }
        _diagnostics.Error(member.File, member.Line, $"Element \"{member.MemberName}\" is not a member of the structure");
        return NssType.Void;
    }

    /// <summary>Returns the result type of a binary operation on two operand types, or null if they are incompatible.</summary>
    internal static NssType? BinaryResult(NssBinaryOp op, NssType? left, NssType? right)
    {
        // Mixed int and float operands give float for arithmetic: 1 + 2 is Int, and 1 + 2.0 is
        // Float.
        bool ints = left == NssType.Int && right == NssType.Int;
        bool numbers = (left == NssType.Int || left == NssType.Float) && (right == NssType.Int || right == NssType.Float);
        NssType number = ints ? NssType.Int : NssType.Float;
        switch (op)
        {
            case NssBinaryOp.Add:
                if (numbers)
                    return number;
                // Beyond numbers, addition accepts string + string and vector + vector.
                if (left == right && (left == NssType.String || left == NssType.Vector))
                    return left;
                return null;
            case NssBinaryOp.Subtract:
                if (numbers)
                    return number;
                return left == NssType.Vector && right == NssType.Vector ? NssType.Vector : null;
            case NssBinaryOp.Multiply:
                if (numbers)
                    return number;
                // Vector scaling works with the float on either side for multiplication, but only
                // as vector / float for division.
                return left == NssType.Vector && right == NssType.Float || left == NssType.Float && right == NssType.Vector ? NssType.Vector : null;
            case NssBinaryOp.Divide:
                if (numbers)
                    return number;
                return left == NssType.Vector && right == NssType.Float ? NssType.Vector : null;
            case NssBinaryOp.Modulus:
            case NssBinaryOp.ShiftLeft:
            case NssBinaryOp.ShiftRight:
            case NssBinaryOp.UnsignedShiftRight:
            case NssBinaryOp.BitAnd:
            case NssBinaryOp.BitOr:
            case NssBinaryOp.BitXor:
            case NssBinaryOp.LogicalAnd:
            case NssBinaryOp.LogicalOr:
                // Logical && and || are typed like the bitwise operators and accept int operands
                // only.
                return ints ? NssType.Int : null;
            case NssBinaryOp.Less:
            case NssBinaryOp.LessEqual:
            case NssBinaryOp.Greater:
            case NssBinaryOp.GreaterEqual:
                // Comparisons need both sides of the same type, so 1 < 2.0 is rejected even though
                // 1 + 2.0 is accepted.
                return left == right && (left == NssType.Int || left == NssType.Float) ? NssType.Int : null;
            case NssBinaryOp.Equal:
            case NssBinaryOp.NotEqual:
                // Equality accepts any two operands of the same type with non-zero size, which
                // excludes void and action.
                return left == right && left!.Size > 0 ? NssType.Int : null;
            default:
                return null;
        }
    }

    private NssType? CheckAssignment(NssAssignExpr assign)
    {
        NssType? target = CheckExpression(assign.Target), value = CheckExpression(assign.Value);
        // A Void target means an error was already reported while checking it.
        if (target == NssType.Void)
            return NssType.Void;
        if (!IsVariable(assign.Target))
        {
            _diagnostics.Error(assign.File, assign.Line, "Left hand side of assignment not a variable");
            return NssType.Void;
        }
        if (assign.Op is not { } compound)
        {
            // Plain assignment needs identical types, so assigning an int to a float variable is
            // rejected.
            if (target == value)
                return target;
            OperatorError(assign, "=");
            return NssType.Void;
        }
        // The operation's result must equal the target type: with a float f, f += 1 gives Float
        // and is accepted; with an int i, i += 1.5 gives Float and is rejected; with a vector v, v
        // *= 2.0 is accepted.
        if (BinaryResult(compound, target, value) == target)
            return target;
        OperatorError(assign, $"{NssBinaryExpr.Symbol(compound)}=");
        return NssType.Void;
    }

    private NssType? CheckCall(NssCallExpr call)
    {
        NssSymbol? symbol = Lookup(call.Name);
        if (symbol is not NssFunction function)
        {
            _diagnostics.Error(call.File, call.Line, symbol == null ? $"Undeclared identifier \"{call.Name}\"" : $"Can't invoke \"{call.Name}\" as a function");
            // The arguments are still checked, so errors inside them are reported.
            foreach (NssExpr argument in call.Arguments)
                CheckExpression(argument);
            return NssType.Void;
        }
        call.Function = function;
        List<NssExpr> bound = new(function.Parameters.Count);
        bool surplus = false;
        // Arguments are bound in parameter order; surplus arguments are checked but not bound, and
        // only one surplus error is reported per call.
        for (int i = 0; i < call.Arguments.Count; i++)
        {
            NssExpr argument = call.Arguments[i];
            NssType? type = CheckExpression(argument);
            if (i >= function.Parameters.Count)
            {
                if (!surplus)
                    _diagnostics.Error(call.File, call.Line, $"Too many arguments specified in call to \"{call.Name}\"");
                surplus = true;
            }
            else
            {
                NssType parameterType = function.Parameters[i].Type;
                // An action parameter takes a void call to a resolved function; the argument's own
                // check, done just above, sets its Function, and the call is wrapped so it is
                // bound as an action value rather than called in place.
                if (parameterType == NssType.Action && argument is NssCallExpr { Function: not null } delayed && type == NssType.Void)
                    bound.Add(new NssActionExpr(delayed) { Type = NssType.Action });
                else if (parameterType != NssType.Action && type == parameterType)
                    bound.Add(argument);
                else
                {
                    _diagnostics.Error(call.File, call.Line, $"Type mismatch in parameter {i + 1} in call to \"{call.Name}\"");
                    // A mismatched argument is still bound, so the bound list keeps one entry for
                    // each parameter that was given an argument.
                    bound.Add(argument);
                }
            }
        }
        // Trailing parameters are filled from their defaults as literals; for f(int a, int b = 3,
        // int c = 4), the call f(1) binds 1, 3 and 4. The first parameter without a default stops
        // the filling with one error.
        for (int i = call.Arguments.Count; i < function.Parameters.Count; i++)
        {
            if (function.Parameters[i].Default is not { } defaultValue)
            {
                _diagnostics.Error(call.File, call.Line, $"Required argument missing in call to \"{call.Name}\"");
                break;
            }
            bound.Add(new NssLiteral(defaultValue, call.File, call.Line) { IsDefaultArgument = true, Type = defaultValue.Type });
        }
        call.BoundArguments = bound;
        // Each script callee is recorded once per list; engine functions are not recorded.
        if (!function.IsEngine && !_callees.Contains(function))
            _callees.Add(function);
        // The function's return type is returned even when arguments are wrong, so errors do not
        // spread to the surrounding expression.
        return function.ReturnType;
    }

    /// <summary>A scope: a block, or (with no block) the function's own parameters.</summary>
    private sealed class Scope
    {
        /// <summary>
        /// Names are compared ordinally, so case matters.
        /// </summary>
        public readonly Dictionary<string, NssSymbol> Names = new(StringComparer.Ordinal);

        /// <summary>
        /// A null owner marks the parameter scope that CheckBody creates.
        /// </summary>
        public Scope(NssBlock? owner) => Owner = owner;

        public NssBlock? Owner { get; }
    }
}
