using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Diagnostics;

/// <summary>
/// Assemblies are warmed in the order given. First holds namespace prefixes to warm before
/// everything else, and Extra types follow right after those. Referenced assemblies are warmed only
/// where a base class or field reaches them, and Generics enables value-type generic
/// instantiations.
/// </summary>
public sealed record JitWarmupPlan(IReadOnlyList<Assembly> Assemblies)
{
    public IReadOnlyList<string> First { get; init; } = [];
    public IReadOnlyList<Assembly> Referenced { get; init; } = [];
    public IReadOnlyList<Type> Extra { get; init; } = [];
    public bool Generics { get; init; } = true;
}

[RequiresUnreferencedCode("JitWarmup reflects over whole assemblies; JIT builds only.")]
[RequiresDynamicCode("JitWarmup compiles methods at run time; JIT builds only.")]
public static class JitWarmup
{
    private const BindingFlags AllDeclared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static System.Threading.Thread Start(params Assembly[] assemblies) =>
        Start(done: null, new JitWarmupPlan(assemblies));

    /// <summary>
    /// Being a background thread, it never holds the process open, and its lower priority lets the
    /// UI thread go first. done runs on the warm-up thread, not the caller's.
    /// </summary>
    public static System.Threading.Thread Start(Action<string>? done, JitWarmupPlan plan)
    {
        var thread = new Thread(() =>
        {
            var startedAt = Stopwatch.GetTimestamp();
            var count = Prepare(plan);
            done?.Invoke($"jit warm-up: {count} methods in {Stopwatch.GetElapsedTime(startedAt).TotalSeconds:0.0} s");
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "JIT warm-up" };
        thread.Start();
        return thread;
    }

    public static int Prepare(Assembly assembly) => Prepare(new JitWarmupPlan([assembly]));

    public static int Prepare(JitWarmupPlan plan)
    {
        // Rank is the index of the first First prefix the namespace starts with, or First.Count
        // when none match; ties keep reflection order. With First = ["App.Ui", "App"],
        // App.Ui.Shell ranks 0, App.Data 1, Lib.X 2. Open generic definitions cannot be prepared
        // without arguments.
        var order = plan.Assemblies
            .SelectMany(TypesOf)
            .Where(t => !t.ContainsGenericParameters)
            .Select((type, index) => (type, index, rank: RankOf(type)))
            .OrderBy(t => t.rank)
            .ThenBy(t => t.index)
            .Select(t => t.type)
            .ToList();
        // Shared by every step, so each type is prepared at most once however many routes reach
        // it.
        var visited = new HashSet<Type>();
        var referenced = new HashSet<Assembly>(plan.Referenced);
        var count = 0;
        var extraDone = plan.Extra.Count == 0;
        foreach (var type in order)
        {
            // Extra goes in just before the first type matching no prefix; the check after the
            // loop covers every type matching one, or no types at all.
            if (!extraDone && RankOf(type) == plan.First.Count)
            {
                foreach (var extra in plan.Extra) count += PrepareType(extra, visited);
                extraDone = true;
            }
            count += PrepareType(type, visited);
            if (plan.Generics || referenced.Count > 0)
                foreach (var used in Used(type))
                    count += PrepareUsed(used, visited, referenced, plan.Generics);
        }
        if (!extraDone)
            foreach (var extra in plan.Extra) count += PrepareType(extra, visited);
        return count;

        int RankOf(Type type)
        {
            var space = type.Namespace ?? "";
            // Matching is ordinal and ignores dot boundaries, so "App" also matches "Apparatus".
            for (var i = 0; i < plan.First.Count; i++)
                if (space.StartsWith(plan.First[i], StringComparison.Ordinal))
                    return i;
            return plan.First.Count;
        }
    }

    private static Type[] TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        // An assembly with a type it cannot load is still worth warming; the loadable part is enough.
        catch (ReflectionTypeLoadException exception) { return exception.Types.Where(t => t is not null).ToArray()!; }
    }

    // What a type makes the caller do: its base class, and the type of every field it holds.
    // Execution enters a type's code through these.
    private static IEnumerable<Type> Used(Type type)
    {
        for (var b = type.BaseType; b is not null && b != typeof(object); b = b.BaseType)
            yield return b;
        FieldInfo[] fields;
        try { fields = type.GetFields(AllDeclared); }
        catch (Exception) { yield break; }
        foreach (var field in fields) yield return field.FieldType;
    }

    // Prepares a type reached through a base class or a field. A constructed generic type that closes
    // over a value type is prepared under its arguments, together with the generic types nested in its
    // definition that take the same number of arguments; its arguments are followed in turn. Any other
    // type is prepared, with its base classes, only when it lives in one of the referenced assemblies.
    private static int PrepareUsed(Type type, HashSet<Type> seen, HashSet<Assembly> referenced, bool generics)
    {
        if (type.IsByRef || type.IsPointer || type.ContainsGenericParameters) return 0;
        if (type.HasElementType)
        {
            var element = type.GetElementType();
            return element is null ? 0 : PrepareUsed(element, seen, referenced, generics);
        }
        var count = 0;
        if (type.IsConstructedGenericType)
        {
            var arguments = type.GetGenericArguments();
            // Reference-type arguments share one compiled body, so only instantiations with a
            // value type somewhere gain from this.
            if (generics && arguments.Any(HasValueType) && !seen.Contains(type))
            {
                count += PrepareType(type, seen);
                // Nested generics of equal arity are what List<int> needs for List<T>.Enumerator.
                // MakeGenericType throws ArgumentException when constraints are not met; that
                // nested type is left out.
                foreach (var other in type.GetGenericTypeDefinition().GetNestedTypes(AllDeclared))
                    if (other.IsGenericTypeDefinition && other.GetGenericArguments().Length == arguments.Length)
                        try { count += PrepareType(other.MakeGenericType(arguments), seen); }
                        catch (ArgumentException _) { }
            }
            foreach (var argument in arguments)
                count += PrepareUsed(argument, seen, referenced, generics);
        }
        else if (referenced.Contains(type.Assembly) && !seen.Contains(type))
            for (var t = type; t is not null && t != typeof(object) && referenced.Contains(t.Assembly); t = t.BaseType)
                count += PrepareType(t, seen);
        return count;
    }

    // Whether a type is a value type or a constructed generic type with a value type among its arguments.
    private static bool HasValueType(Type type) => type.IsValueType || type.IsConstructedGenericType && type.GetGenericArguments().Any(HasValueType);

    private static int PrepareType(Type type, HashSet<Type> seen)
    {
        // Marked seen before anything can fail, so a type that throws is not tried again.
        if (!seen.Add(type) || type.ContainsGenericParameters) return 0;
        // A constructed generic type is prepared under its own type arguments.
        var instantiation = type.IsConstructedGenericType ? type.GetGenericArguments().Select(a => a.TypeHandle).ToArray() : null;
        var count = 0;
        MethodInfo[] methods;
        ConstructorInfo[] constructors;
        try
        {
            methods = type.GetMethods(AllDeclared);
            constructors = type.GetConstructors(AllDeclared);
        }
        catch (Exception _) { return 0; }
        foreach (var method in methods)
            count += TryPrepare(method, instantiation) ? 1 : 0;
        foreach (var constructor in constructors)
            if (!constructor.IsStatic) count += TryPrepare(constructor, instantiation) ? 1 : 0;
        return count;
    }

    // Abstract, open generic, runtime-implemented, internal-call and P/Invoke methods are skipped.
    private static bool TryPrepare(MethodBase method, RuntimeTypeHandle[]? instantiation)
    {
        // None of these has IL of its own to compile.
        if (method.IsAbstract
            || method.ContainsGenericParameters
            || (method.MethodImplementationFlags & (MethodImplAttributes.Runtime | MethodImplAttributes.InternalCall)) != 0
            || (method.Attributes & MethodAttributes.PinvokeImpl) != 0) return false;
        try
        {
            if (instantiation is null) RuntimeHelpers.PrepareMethod(method.MethodHandle);
            else RuntimeHelpers.PrepareMethod(method.MethodHandle, instantiation);
            return true;
        }
        catch (Exception _) { return false; }
    }
}
