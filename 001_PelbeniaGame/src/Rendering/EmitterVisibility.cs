using System.Text;
using System.Text.RegularExpressions;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Which emitters the console has silenced, by node-name pattern.
///
/// <para>Rules run in order: a later matching rule overrides an earlier one, and names that
/// match none keep drawing - so "hide Fire" then "show Fire4" hides every fire but Fire4.</para>
/// </summary>
internal static class EmitterVisibility
{
    private static readonly HashSet<EmitterNode> Live = new();
    private static readonly List<(Regex Pattern, bool Hide)> Rules = new();

    internal static int Version { get; private set; }

    internal static void Join(EmitterNode emitter) => Live.Add(emitter);

    internal static void Leave(EmitterNode emitter) => Live.Remove(emitter);

    internal static bool Hides(string name)
    {
        // Names matching no rule are never hidden; the last matching rule decides.
        bool hide = false;
        foreach (var (pattern, ruleHides) in Rules)
            if (pattern.IsMatch(name)) hide = ruleHides;
        return hide;
    }

    /// <summary>view.emitter [list|hide|show] [NAME_REGEX] - "show" without a pattern clears
    /// every rule.</summary>
    internal static string Command(string action, string pattern)
    {
        // The action is compared case-insensitively; no action means "list".
        string verb = action?.ToLowerInvariant();
        switch (verb)
        {
            case null:
            case "list":
                // The pattern is a case-insensitive regex; an invalid one throws from the Regex
                // constructor before any rule is changed.
                return List(pattern == null ? null : Make(pattern));
            case "hide":
            case "show":
                if (pattern == null)
                {
                    if (action.Equals("hide", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("view.emitter hide needs a NAME_REGEX");
                    // Clearing rules shows every emitter again.
                    Rules.Clear();
                    // Version is bumped on every rule change so emitters can tell their hidden
                    // state may have changed.
                    Version++;
                    return "emitter rules cleared: " + Summary();
                }

                var regex = Make(pattern);
                var hide = action.Equals("hide", StringComparison.OrdinalIgnoreCase);
                Rules.Add((regex, hide));
                Version++;
                int matched = 0;
                // The matched count covers live emitters whose name matches this pattern, whether
                // or not a later rule overrides it.
                foreach (var emitter in Live)
                    if (GodotObject.IsInstanceValid(emitter) && regex.IsMatch(emitter.Name)) matched++;
                return $"emitter {(hide ? "hide" : "show")} /{pattern}/: matched={matched} {Summary()}";
            default:
                throw new ArgumentException("view.emitter [list|hide|show] [NAME_REGEX]");
        }
    }

    private static Regex Make(string pattern) =>
        new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The drawing and hidden emitter names, sorted. Emitters whose node has gone
    /// away count as neither drawing nor hidden.</summary>
    internal static string Property()
    {
        var drawing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var hidden = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var emitter in Live)
        {
            if (!GodotObject.IsInstanceValid(emitter)) continue;
            if (emitter.HiddenByConsole) hidden.Add(emitter.Name);
            else if (emitter.DrawingNow) drawing.Add(emitter.Name);
        }
        return $"drawing={string.Join(',', drawing)} hidden={string.Join(',', hidden)}";
    }

    private static string Summary()
    {
        int drawing = 0;
        int hidden = 0;
        foreach (var emitter in Live)
        {
            if (!GodotObject.IsInstanceValid(emitter)) continue;
            if (emitter.HiddenByConsole) hidden++;
            else if (emitter.DrawingNow) drawing++;
        }
        // emitters counts every joined node, including freed ones that the drawing and hidden
        // counts skip.
        return $"emitters={Live.Count} drawing={drawing} hidden={hidden} rules={Rules.Count}";
    }

    private static string List(Regex filter)
    {
        var lines = new List<string>();
        foreach (var emitter in Live)
        {
            if (!GodotObject.IsInstanceValid(emitter)) continue;
            if (filter != null && !filter.IsMatch(emitter.Name)) continue;

            var (category, owner) = OwnerOf(emitter);
            var data = emitter.Data;
            lines.Add($"emitter {category} {owner} {emitter.Name}: tex={data.Texture} {data.Update}/{data.Render}/{data.Blend} " +
                      $"drawing={(emitter.DrawingNow ? 1 : 0)} hidden={(emitter.HiddenByConsole ? 1 : 0)} particles={emitter.LastParticles}");
        }
        // Lines are sorted case-insensitively so the listing does not depend on HashSet order.
        lines.Sort(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        sb.Append(Summary());
        foreach (var line in lines) sb.Append('\n').Append(line);
        return sb.ToString();
    }

    /// <summary>
    /// Which object owns an emitter: the nearest ancestor tagged as a region object, else the
    /// nearest lit model above it, else its parent.
    /// </summary>
    private static (string category, string owner) OwnerOf(EmitterNode emitter)
    {
        string model = null;
        // The walk stops at the first region object or "Rooms" node, so only lit models below that
        // point are named.
        for (Node cur = emitter.GetParent(); cur != null; cur = cur.GetParent())
        {
            if (model == null && cur.HasMeta("pelbenia_lit_model"))
                model = (string)cur.Name;
            if (cur.HasMeta("region_object"))
            {
                // The category is the name's prefix up to the first underscore.
                var name = (string)cur.Name;
                int cut = name.IndexOf('_');
                // A name with no underscore, or one starting with it, falls back to the "object"
                // category; "Tree_04" gives "tree".
                return (cut > 0 ? name[..cut].ToLowerInvariant() : "object", name);
            }
            if ((string)cur.Name == "Rooms") return ("room", model ?? "?");
        }
        return ("effect", model ?? emitter.GetParent()?.Name ?? "?");
    }
}
