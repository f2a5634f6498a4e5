using System.Collections.Generic;
using System.IO;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Which viewport a rendered frame came from: the scene tree's main window is the root; other viewports
/// register their pass here. Unregistered viewports report as "other:{type}".
/// </summary>
public static class PipelineViews
{
    public const string Root = "root";

    /// <summary>
    /// The registered pass names.
    /// </summary>
    public const string WaterReflection = "water-reflection";
    public const string AoObjectMask = "ao-object";
    public const string AoLightMask = "ao-light";
    public const string ShellSum = "shell-sum";
    public const string GhostAura = "ghost-aura";
    public const string CharacterPreview = "character-preview";
    public const string UpgradePreview = "upgrade-preview";

    /// <summary>Whether the root viewport renders motion vectors.</summary>
    public static bool RootMotionVectors { get; set; }

    /// <summary>
    /// Keyed by instance id and holding only a weak reference, so a registration never keeps a
    /// viewport alive; registering the same viewport again replaces its pass.
    /// </summary>
    private static readonly Dictionary<ulong, (WeakRef Ref, string Kind)> Views = new();

    public static void Register(Viewport viewport, string kind)
    {
        Views[viewport.GetInstanceId()] = (GodotObject.WeakRef(viewport), kind);
        PipelineRecorder.Instance?.Track(viewport);
    }

    /// <summary>A registered viewport's pass; an unregistered window without a parent is the root;
    /// anything else is "other:" plus its type name.</summary>
    public static string KindOf(Viewport viewport) =>
        Views.TryGetValue(viewport.GetInstanceId(), out var v) ? v.Kind
        : viewport is Window && viewport.GetParent() == null ? Root
        : $"other:{viewport.GetType().Name}";

    /// <summary>Registered viewports that are still alive; registrations of freed viewports are dropped.</summary>
    internal static IEnumerable<Viewport> Live()
    {
        // Ids are collected and removed after the loop because removing from the dictionary while
        // enumerating it would throw.
        List<ulong>? dead = null;
        foreach (var (id, v) in Views)
        {
            // A freed viewport can leave a reference that resolves to nothing or to an invalid
            // instance; both count as dead.
            if (v.Ref.GetRef().AsGodotObject() is Viewport live && GodotObject.IsInstanceValid(live))
            {
                yield return live;
                continue;
            }
            (dead ??= new()).Add(id);
        }
        // Pruning runs only once the caller enumerates to the end; stopping early leaves dead
        // entries for a later pass.
        if (dead != null)
        {
            foreach (var id in dead)
            {
                Views.Remove(id);
            }
        }
    }
}

/// <summary>
/// The shipped seed pipeline list, embedded per game as rendering/pipelines/pipelines-{game}.txt;
/// empty when the game ships none.
/// </summary>
public static class PipelineSeedLists
{
    public static IReadOnlyList<Core.Scene.PipelineKey> For(string game)
    {
        // The resource name lowercases the game, so "Alpha" and "alpha" load the same list.
        using var stream = typeof(PipelineSeedLists).Assembly
            .GetManifestResourceStream($"rendering/pipelines/pipelines-{game.ToLowerInvariant()}.txt");
        if (stream == null)
        {
            // A game without an embedded list gets an empty seed rather than an error.
            return [];
        }
        using var reader = new StreamReader(stream);
        return Core.Scene.PipelineSeedList.Read(reader);
    }
}
