using System;
using System.Collections.Generic;
using System.Reflection;
using Godot;

namespace Pelbenia.Game.Automation;

/// <summary>
/// Memory-leak diagnostic: finds how objects of type `typeName` are
/// reachable. Walks from Main over object fields, statics of our
/// two assemblies, and managed wrappers of live Godot objects; each
/// chain shown ends at the object of the requested type.
/// </summary>
internal static class LeakPath
{
    public static string Find(object main, string typeName)
    {
        // Keys compare by reference, so objects that override Equals are still visited once each;
        // the map also serves as the visited set.
        var parent = new Dictionary<object, (object? From, string Field)>(
            ReferenceEqualityComparer.Instance);
        var queue = new Queue<object>();
        void Root(object obj, string name)
        {
            // TryAdd keeps the first route to an object, which is also the one Describe reports.
            if (parent.TryAdd(obj, (null, name)))
                queue.Enqueue(obj);
        }
        Root(main, "Main");

        // Statics of our own assemblies. Best-effort: reading a
        // static can throw, such fields are skipped.
        var asms = new[] { typeof(Main).Assembly,
                           typeof(Pelbenia.Core.World.GameWorld).Assembly };
        foreach (var asm in asms)
        {
            foreach (var t in asm.GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                foreach (var f in t.GetFields(
                    BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic))
                {
                    // Constants and primitive statics cannot hold references to objects.
                    if (f.IsLiteral || f.FieldType.IsPrimitive) continue;
                    object? v;
                    try { v = f.GetValue(null); }
                    catch { continue; }
                    if (v != null)
                        Root(v, "static " + t.Name + "." + f.Name);
                }
            }
        }

        // Managed wrappers tracked by GodotSharp. Only live ones are
        // roots: nodes inside the tree, and RefCounted objects that
        // have more than one reference.
        Type? trackerType = typeof(GodotObject).Assembly
            .GetType("Godot.DisposablesTracker");
        var instances = trackerType?.GetProperty("GodotObjectInstances",
            BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as System.Collections.IEnumerable;
        if (instances != null)
        {
            foreach (object entry in instances)
            {
                var key = entry.GetType().GetProperty("Key")?.GetValue(entry)
                    as WeakReference<GodotObject>;
                if (key == null) continue;
                if (!key.TryGetTarget(out GodotObject? go)
                    || !GodotObject.IsInstanceValid(go)) continue;
                // A wrapper counts as live only when its node is inside the tree, or its
                // RefCounted object has more than one reference. Any other GodotObject always
                // counts.
                bool live = go is Node n
                    ? n.IsInsideTree()
                    : go is not RefCounted rc || rc.GetReferenceCount() > 1;
                if (live)
                    Root(go, "wrapper " + go.GetType().Name);
            }
        }

        // Breadth-first walk, stopping after three routes to the
        // requested type: a leaked object often sits in several
        // containers, and the first route found is not always the
        // one that matters.
        var found = new List<string>();
        // Stops after three matches or when nothing is left to visit.
        while (queue.Count > 0 && found.Count < 3)
        {
            var obj = queue.Dequeue();
            var t = obj.GetType();

            if (t.Name == typeName)
            {
                found.Add(Describe(parent, obj));
                // The match is not expanded, so objects reachable only through it are never
                // reported.
                continue; // Don't scan the found object itself
            }
            if (t == typeof(string) || t.IsPrimitive || t.IsPointer)
                continue;

            // Arrays have no fields that describe their elements, so their items are walked by
            // index instead.
            if (obj is Array arr)
            {
                Type? elem = t.GetElementType();
                // Skip primitive/string arrays — no references.
                if (elem != null && (elem.IsPrimitive
                    || elem == typeof(string))) continue;
                int i = 0;
                foreach (object? e in arr)
                {
                    // Boxed primitives hold no references, so they are not queued.
                    if (e != null && !e.GetType().IsPrimitive
                        && parent.TryAdd(e, (obj, $"[{i}]")))
                        queue.Enqueue(e);
                    i++;
                }
                continue;
            }

            // Walks each class in the hierarchy with DeclaredOnly, so private fields of base
            // classes are also read.
            for (Type? c = t; c != null && c != typeof(object);
                c = c.BaseType)
            {
                // Weak references hold nothing strongly; stop here.
                string cn = c.FullName ?? "";
                if (cn.StartsWith("System.WeakReference",
                        StringComparison.Ordinal)
                    || cn.StartsWith(
                        "System.Runtime.CompilerServices."
                        + "ConditionalWeakTable",
                        StringComparison.Ordinal))
                    break;
                foreach (var f in c.GetFields(
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Pointers and nint are raw addresses, not object references, so they are not
                    // followed.
                    if (f.FieldType.IsPrimitive || f.FieldType.IsPointer
                        || f.FieldType == typeof(nint)) continue;
                    object? v;
                    try { v = f.GetValue(obj); }
                    catch { continue; }
                    if (v != null && !v.GetType().IsPrimitive
                        && parent.TryAdd(v, (obj, f.Name)))
                        queue.Enqueue(v);
                }
            }
        }

        // When nothing is found, the count of visited objects shows how wide the search was.
        return found.Count == 0
            ? "none (" + parent.Count + " objects walked)"
            : string.Join(" | ", found);
    }

    private static string Describe(
        Dictionary<object, (object? From, string Field)> parent,
        object obj)
    {
        var chain = new List<string>();
        // Walks back through the parents until it reaches a root, whose From is null. Every object
        // on the chain is in the map because it was added before it was queued.
        for (object? current = obj; current != null; current = parent[current].From)
        {
            var (_, field) = parent[current];
            chain.Add(field + ":" + current.GetType().Name);
        }
        chain.Reverse();
        return string.Join(" -> ", chain);
    }
}
