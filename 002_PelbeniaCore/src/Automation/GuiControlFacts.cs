namespace Pelbenia.Core.Automation;

/// <summary>
/// What the runner's "ui.control" reads off a control: its face, whether it
/// is disabled, whether it can be selected, its rectangle and its first frame.
/// </summary>
public readonly record struct GuiControlFacts(string Text, bool Disabled, bool Selectable, ScreenRect Rect, int? First = null);

public static class GuiControlField
{
    /// <summary>
    /// The fields a runner can ask about.
    /// </summary>
    public const string Fields = "text|shown|disabled|selectable|rect|first";

    /// <summary>
    /// What a control spec reads off the open screens: its face, its disabled
    /// state, its selectability, its rectangle, its first frame, or whether its
    /// screen is shown -- the spec and the field are
    /// <c>[GUI/]TAG[#N][.text|.shown|.disabled|.selectable|.rect|.first]</c>.
    /// </summary>
    /// <param name="keys">The spec, and optionally the field as a second key.</param>
    /// <param name="topmostFirst">The screens' controls, walked topmost
    /// screen first.</param>
    /// <param name="facts">Reads a control's facts.</param>
    /// <param name="error">The spec's own diagnostic.</param>
    /// <returns>The reading; <c>null</c> with <paramref name="error"/> set when
    /// the spec does not resolve to exactly one control.</returns>
    public static string? Read<T>(
        IReadOnlyList<string> keys,
        IReadOnlyList<GuiControlEntry<T>> topmostFirst,
        Func<T, GuiControlFacts> facts,
        out string? error)
    {
        error = null;

        // Either one key (the spec) or two (spec and field); no field reads the text.
        if (keys.Count is < 1 or > 2)
        {
            error = "ui.control: expected [GUI/]TAG[#N] and at most a field (" + Fields + ")";
            return null;
        }
        var field = keys.Count == 2 ? keys[1].ToLowerInvariant() : "text";
        if (field is not ("text" or "shown" or "disabled" or "selectable" or "rect" or "first"))
        {
            error = $"ui.control: unknown field '{keys[1]}' ({Fields})";
            return null;
        }
        // Every field except "text" lets the lookup match controls on hidden screens too, so
        // "shown" can answer 0 instead of failing.
        if (GuiControlLookup.Pick(GuiControlName.Parse(keys[0]), topmostFirst,
                field != "text", out var index, out error) is not { } entry)
            return null;

        // "shown" comes from the screen entry, so it is answered without calling facts.
        if (field == "shown") return entry.Shown ? "1" : "0";

        var (text, disabled, selectable, rect, first) = facts(entry.Control);
        return field switch
        {
            "text" => text.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal),
            "disabled" => disabled ? "1" : "0",
            "selectable" => selectable ? "1" : "0",
            "first" => first?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            _ => rect.ToString()
        };
    }
}

/// <summary>
/// A control spec: <c>[GUI/]TAG[#N]</c>.
/// </summary>
public readonly record struct GuiControlName(string? Gui, string Tag, int? Index)
{
    /// <summary>
    /// The grammar's own text, for a diagnostic.
    /// </summary>
    public const string Usage = "[GUI/]TAG[#N]";

    /// <summary>
    /// Parses <paramref name="spec"/>.
    /// </summary>
    /// <exception cref="FormatException">The spec does not name a control.</exception>
    public static GuiControlName Parse(string spec)
    {
        var name = spec.Trim();
        int? index = null;
        // The topmost index is one whole number after the last '#'.
        var hash = name.LastIndexOf('#');
        if (hash >= 0)
        {
            var digits = name[(hash + 1)..];
            // NumberStyles.None accepts digits only, so a sign, spaces or an empty "#" throw
            // instead of reading as 0.
            if (!int.TryParse(digits, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                throw new FormatException($"control '{spec}': #N must be a whole number from 0 ({Usage})");
            index = n;
            name = name[..hash];
        }

        string? gui = null;
        // The first '/' splits off the GUI, so a later '/' stays in the tag: "G/a/b" is GUI "G",
        // tag "a/b".
        var slash = name.IndexOf('/');
        if (slash >= 0)
        {
            gui = name[..slash];
            name = name[(slash + 1)..];
            if (gui.Length == 0) throw new FormatException($"control '{spec}': empty GUI name before '/' ({Usage})");
        }
        // An empty tag is rejected, whether the spec was blank, only "#N", or "GUI/" with nothing
        // after it.
        if (name.Length == 0) throw new FormatException($"control '{spec}': no tag ({Usage})");

        return new GuiControlName(gui, name, index);
    }

    /// <summary>
    /// Whether a control belongs to the spec: the tag matches, and the GUI name
    /// when the spec carries one.
    /// </summary>
    /// <param name="gui">The screen's name.</param>
    /// <param name="tag">The control's tag.</param>
    public bool Matches(string gui, string tag) =>
        tag.Equals(Tag, StringComparison.OrdinalIgnoreCase)
        && (Gui == null || gui.Equals(Gui, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This writes the spec in the same grammar Parse reads, so the two round-trip.
    /// </summary>
    public override string ToString() =>
        (Gui == null ? "" : Gui + "/") + Tag + (Index is { } n ? "#" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
}

/// <summary>
/// A control on an open screen: its screen's name, its tag, whether its
/// screen is shown, and the control itself.
/// </summary>
public readonly record struct GuiControlEntry<T>(string Gui, string Tag, bool Shown, T Control);

/// <summary>
/// A rectangle on screen, in the pixels the engine's GUI manager draws in.
/// </summary>
public readonly record struct ScreenRect(float X, float Y, float Width, float Height)
{
    public float CentreX => X + Width / 2;
    public float CentreY => Y + Height / 2;

    /// <summary>
    /// Each value is rounded to a whole pixel with the invariant culture, e.g. 10.6,20,30.2,5 reads
    /// "11,20,30,5".
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{X:0},{Y:0},{Width:0},{Height:0}");
}
