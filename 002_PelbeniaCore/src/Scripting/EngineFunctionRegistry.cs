namespace Pelbenia.Core.Scripting;

/// <summary>
/// An overridable engine-function surface keyed by name: our implementations register first,
/// anything unregistered answers the fallback or <see cref="EngineResult.Void"/> and is counted
/// in <see cref="MissingCalls"/>, the coverage metric.
/// </summary>
public sealed class EngineFunctionRegistry : IScriptEngine
{
    /// <summary>
    /// Names are case-sensitive, so "Random" and "random" are separate functions.
    /// </summary>
    private readonly Dictionary<string, EngineHandler> _handlers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _missing = new(StringComparer.Ordinal);
    private TableBindings[] _tables = [];

    /// <summary>How often each unimplemented function was called.</summary>
    public IReadOnlyDictionary<string, int> MissingCalls => _missing;

    public IEnumerable<string> Implemented => _handlers.Keys;

    /// <summary>Answers a call with no registered handler; null falls back to <see cref="EngineResult.Void"/>.</summary>
    public Func<EngineCall, EngineResult?>? Fallback { get; set; }

    public EngineFunctionRegistry Register(string name, EngineHandler handler)
    {
        // A duplicate name throws so an unintended override is caught at registration.
        if (!_handlers.TryAdd(name, handler))
            throw new InvalidOperationException($"Engine function {name} is already registered (use Replace for an intended override).");
        // Any cached binding may now point to a stale handler, so every table's cache is emptied.
        ClearBindings();
        return this;
    }

    public EngineFunctionRegistry Replace(string name, EngineHandler handler)
    {
        _handlers[name] = handler;
        ClearBindings();
        return this;
    }

    public bool IsImplemented(string name) => _handlers.ContainsKey(name);

    /// <summary>Per-call instrumentation, invoked with the call before dispatch.</summary>
    public Action<EngineCall>? Tracer { get; set; }

    public EngineResult Call(EngineCall call)
    {
        Tracer?.Invoke(call);
        // Bindings are cached so repeated calls skip the name lookup.
        var binding = Bind(call.Function);
        var handler = binding.Handler;
        if (handler is not null)
        {
            using (Diagnostics.Profiler.Scope(binding.ProfileName))
                return handler(call);
        }
        // Only calls without a handler are counted, even when the fallback answers them.
        _missing[call.Function.Name] = _missing.GetValueOrDefault(call.Function.Name) + 1;
        return Fallback?.Invoke(call) ?? EngineResult.Void;
    }

    private void ClearBindings()
    {
        // Clears slots but keeps arrays and tables, so their sizes survive re-registration.
        foreach (var set in _tables) Array.Clear(set.Bindings);
    }

    /// <summary>
    /// The cached binding for <paramref name="function"/>, kept per table and index; a slot
    /// holding another row of the same index is resolved again.
    /// </summary>
    private Binding Bind(EngineFunction function)
    {
        int index = function.Index;
        var table = function.Table;
        foreach (var set in _tables)
        {
            // Tables are matched by reference, so two equal rows from different tables cache
            // apart.
            if (!ReferenceEquals(set.Table, table)) continue;
            var bindings = set.Bindings;
            if ((uint)index < (uint)bindings.Length)
            {
                var cached = bindings[index];
                // Compared by reference: another row reusing the index is re-resolved and
                // overwrites the slot.
                if (cached is not null && ReferenceEquals(cached.Function, function))
                    return cached;
            }
            return Resolve(function, set);
        }
        return Resolve(function, null);
    }

    private Binding Resolve(EngineFunction function, TableBindings? set)
    {
        var binding = new Binding(function, _handlers.GetValueOrDefault(function.Name));
        int index = function.Index;
        // Negative indices are resolved each call and never cached.
        if (index < 0) return binding;
        if (set is null)
        {
            set = new TableBindings(function.Table);
            // A new array is built rather than grown in place, so the loop in Bind never sees a
            // changing array.
            _tables = [.. _tables, set];
        }
        if (index >= set.Bindings.Length)
            Array.Resize(ref set.Bindings, Math.Max(index + 1, Math.Max(1024, set.Bindings.Length * 2)));
        set.Bindings[index] = binding;
        return binding;
    }

    private sealed class Binding
    {
        public readonly EngineFunction Function;
        public readonly EngineHandler? Handler;
        public readonly string ProfileName;

        public Binding(EngineFunction function, EngineHandler? handler)
        {
            Function = function;
            Handler = handler;
            // Built once per binding so profiling allocates no string per call.
            ProfileName = "Fn:" + function.Name;
        }
    }

    private sealed class TableBindings
    {
        public readonly EngineFunctionTable? Table;
        public Binding?[] Bindings;

        public TableBindings(EngineFunctionTable? table)
        {
            Table = table;
            Bindings = [];
        }
    }
}
