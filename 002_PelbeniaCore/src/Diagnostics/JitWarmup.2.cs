using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Diagnostics;

/// <summary>
/// What to compile and in which order: types whose namespace starts with a prefix in <see cref="First" />
/// go first, in list order; whatever is left follows.
/// </summary>
public sealed record JitWarmupPlan(IReadOnlyList<Assembly> Assemblies)
{
    public IReadOnlyList<string> First { get; init; } = [];

    public IReadOnlyList<Assembly> Referenced { get; init; } = [];

    public IReadOnlyList<Type> Extra { get; init; } = [];

    public bool Generics { get; init; } = true;
}

/// <summary>
/// Compiles methods ahead of their first use, so that their JIT cost doesn't land on a frame.
/// <see cref="Prepare(Assembly)" /> walks the types of an assembly and calls RuntimeHelpers.PrepareMethod
/// on each constructor and method.
/// </summary>
public static class JitWarmup
{
    private const BindingFlags AllDeclared = BindingFlags.Instance | BindingFlags.Static
                                           | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>Prepares the given assemblies on a low-priority thread, without blocking start.</summary>
    public static Thread Start(params Assembly[] assemblies) => Start(null, new JitWarmupPlan(assemblies));

    /// <summary>Prepares a plan on a low-priority thread, without blocking start.</summary>
    public static Thread Start(Action<string>? done, JitWarmupPlan plan)
    {
        var thread = new Thread(() =>
        {
            long startTime = Stopwatch.GetTimestamp();
            int count = Prepare(plan);
            done?.Invoke($"jit warm-up: {count} methods in {Stopwatch.GetElapsedTime(startTime).TotalSeconds:0.0} s");
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "JIT warm-up" };
        thread.Start();
        return thread;
    }

    /// <summary>Prepares all types of one assembly with the default plan.</summary>
    public static int Prepare(Assembly assembly) => Prepare(new JitWarmupPlan([assembly]));

    /// <summary>Returns the number of methods prepared.</summary>
    public static int Prepare(JitWarmupPlan plan)
    {
        // The index is taken before sorting, so types of equal rank keep their assembly order.
        // Open generic definitions are dropped because they can't be compiled.
        List<Type> types = plan.Assemblies.SelectMany(TypesOf).Where(t => !t.ContainsGenericParameters).ToList()
            .Select((t, i) => (Type: t, Index: i, Rank: First(t)))
            .OrderBy(t => t.Rank).ThenBy(t => t.Index)
            .Select(t => t.Type).ToList();
        var seen = new HashSet<Type>();
        var referenced = new HashSet<Assembly>(plan.Referenced);
        int prepared = 0;

        bool extraDone = plan.Extra.Count == 0;

        foreach (Type type in types)
        {
            // Extra types go in right after the last First group, that is, before the first type
            // of rank First.Count.
            if (!extraDone && First(type) == plan.First.Count)
            {
                foreach (Type extra in plan.Extra) prepared += PrepareType(extra, seen);
                extraDone = true;
            }

            prepared += PrepareType(type, seen);

            // If a real instantiation — one with a struct — appears in a field or base class, warm it up
            // too, not only PrepareType's own instantiation.
            if (plan.Generics || referenced.Count > 0)
                foreach (Type used in Used(type))
                    prepared += PrepareUsed(used, seen, referenced, plan.Generics);
        }

        // If every type matched a First prefix, or there were no types, the extra types still get
        // prepared here at the end.
        if (!extraDone)
            foreach (Type extra in plan.Extra) prepared += PrepareType(extra, seen);

        return prepared;

        // Rank is the index of the first matching prefix, so an earlier prefix wins; types that
        // match none get First.Count.
        int First(Type type)
        {
            string ns = type.Namespace ?? "";
            for (int i = 0; i < plan.First.Count; i++)
                if (ns.StartsWith(plan.First[i], StringComparison.Ordinal))
                    return i;
            return plan.First.Count;
        }
    }

    private static Type[] TypesOf(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // On a partial load, the types that did load are still warmed up; the null entries are
            // the ones that failed.
            return e.Types.Where(t => t != null).ToArray()!;
        }
    }

    /// <summary>
    /// The types a type is built from: its base classes up to object and the types of its declared fields.
    /// <see cref="PrepareUsed" /> turns them into concrete instantiations.
    /// </summary>
    private static IEnumerable<Type> Used(Type type)
    {
        for (var t = type.BaseType; t != null && t != typeof(object); t = t.BaseType)
            yield return t;

        FieldInfo[] fields;
        try
        {
            fields = type.GetFields(AllDeclared);
        }
        catch (Exception)
        {
            // If fields can't be read, the base classes already yielded still count.
            yield break;
        }

        foreach (FieldInfo field in fields)
            yield return field.FieldType;
    }

    /// <summary>
    /// Prepares the instantiations a type is used with: constructed generics with value-type arguments,
    /// together with their nested generic types, and types from referenced assemblies along with their
    /// base classes.
    /// </summary>
    private static int PrepareUsed(Type type, HashSet<Type> seen, HashSet<Assembly> referenced, bool generics)
    {
        // Open generic types can't be compiled, and by-ref and pointer types have no methods to
        // prepare.
        if (type.IsByRef || type.IsPointer || type.ContainsGenericParameters) return 0;
        if (type.HasElementType)
        {
            Type? element = type.GetElementType();
            // An array such as List<int>[] leads to its element type, here List<int>.
            return element == null ? 0 : PrepareUsed(element, seen, referenced, generics);
        }

        int n = 0;
        if (type.IsConstructedGenericType)
        {
            Type[] arguments = type.GetGenericArguments();
            if (generics && arguments.Any(HasValueType) && !seen.Contains(type))
            {
                // Only instantiations with value-type arguments get code of their own;
                // reference-type ones share it.
                n += PrepareType(type, seen);
                // A nested generic definition with the same number of parameters is instantiated
                // with the outer arguments. For example, Dictionary<int, T> gives its enumerator
                // types the same <int, T>.
                foreach (Type nested in type.GetGenericTypeDefinition().GetNestedTypes(AllDeclared))
                    if (nested.IsGenericTypeDefinition && nested.GetGenericArguments().Length == arguments.Length)
                        try { n += PrepareType(nested.MakeGenericType(arguments), seen); }
                        catch (ArgumentException) { /* constraint mismatch */ }
            }
            // Arguments are walked even when the outer type isn't prepared, so
            // List<Dictionary<int, string>> still reaches Dictionary<int, string>.
            foreach (Type argument in arguments) n += PrepareUsed(argument, seen, referenced, generics);
            return n;
        }

        // The base walk stops at the first class outside the referenced assemblies.
        if (referenced.Contains(type.Assembly) && !seen.Contains(type))
            for (Type? t = type; t != null && t != typeof(object) && referenced.Contains(t.Assembly); t = t.BaseType)
                n += PrepareType(t, seen);
        return n;
    }

    /// <summary>
    /// Recursive, so List&lt;KeyValuePair&lt;string, int&gt;&gt; counts as value-typed through its
    /// nested int.
    /// </summary>
    private static bool HasValueType(Type type) => type.IsValueType
        || (type.IsConstructedGenericType && type.GetGenericArguments().Any(HasValueType));

    private static int PrepareType(Type type, HashSet<Type> seen)
    {
        // Each type is prepared once.
        if (!seen.Add(type) || type.ContainsGenericParameters) return 0;

        // Handles of the type arguments are passed with each method so that the code for this
        // instantiation is compiled, not only the shared version.
        RuntimeTypeHandle[]? arguments = type.IsConstructedGenericType
            ? type.GetGenericArguments().Select(a => a.TypeHandle).ToArray()
            : null;

        int n = 0;
        MethodInfo[] methods;
        ConstructorInfo[] constructors;
        try
        {
            methods = type.GetMethods(AllDeclared);
            constructors = type.GetConstructors(AllDeclared);
        }
        catch (Exception)
        {
            return 0;
        }

        foreach (MethodInfo method in methods) n += TryPrepare(method, arguments) ? 1 : 0;
        // Static constructors are skipped; only instance constructors are prepared.
        foreach (ConstructorInfo constructor in constructors) if (!constructor.IsStatic) n += TryPrepare(constructor, arguments) ? 1 : 0;
        return n;
    }

    private static bool TryPrepare(MethodBase method, RuntimeTypeHandle[]? instantiation)
    {
        // Methods without IL of their own — abstract, runtime-implemented, internal calls and
        // P/Invoke — are skipped.
        const MethodImplAttributes uncompilable = MethodImplAttributes.Runtime
                                                  | MethodImplAttributes.InternalCall;
        // Generic methods are skipped because their type arguments aren't known.
        if (method.IsAbstract || method.ContainsGenericParameters
            || (method.MethodImplementationFlags & uncompilable) != 0
            || (method.Attributes & MethodAttributes.PinvokeImpl) != 0)
            return false;

        try
        {
            if (instantiation == null)
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
            else
                RuntimeHelpers.PrepareMethod(method.MethodHandle, instantiation);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
