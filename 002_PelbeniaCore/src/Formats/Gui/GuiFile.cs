/*
 * Turns a GFF struct tree describing a GUI layout into immutable control objects, and supplies
 * tile geometry for filling areas. GuiFile.Read hands the root struct to Control, which recurses
 * into each CONTROLS list entry and into any PROTOITEM or SCROLLBAR struct. Borders, text, images
 * and move neighbourhoods come from optional sub-structs and stay null when a sub-struct is
 * absent. Lookups walk the resulting Children tree depth-first through DescendantsAndSelf.
 * GuiFillLayout splits a length into tiles or centres a texture within it.
 */
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// Read fills Color with white (Vector3.One) when the TEXT struct has no COLOR field.
/// </summary>
public sealed record GuiText(
    string Text,
    int StrRef,
    string Font,
    int Alignment,
    System.Numerics.Vector3 Color,
    bool Pulsing)
{
    /// <summary>
    /// Read produces this value when STRREF is absent, because the default 0xFFFFFFFF cast through
    /// uint to int becomes -1.
    /// </summary>
    public const int NoStrRef = -1;

    /// <summary>
    /// Alignment is a bit mask tested one flag at a time; for example, Alignment 18 (16 | 2) makes
    /// AlignCenter and AlignMiddle true and the other two false.
    /// </summary>
    public bool AlignRight => (Alignment & 4) != 0;
    public bool AlignCenter => (Alignment & 2) != 0;
    public bool AlignBottom => (Alignment & 32) != 0;
    public bool AlignMiddle => (Alignment & 16) != 0;
}

public sealed record GuiImage(
    string Image,
    int Alignment,
    int DrawStyle,
    int FlipStyle,
    float Rotate);

/// <summary>
/// Read stores -1 in each direction whose field is missing from the MOVETO struct.
/// </summary>
public readonly record struct GuiMoveTo(int Up, int Down, int Left, int Right);

/// <summary>
/// All properties are init-only, and the four marked required must be set in every object
/// initializer, including the one in CopyAs.
/// </summary>
public sealed class GuiControl
{
    public required GuiControlType Type { get; init; }
    public required string Tag { get; init; }
    public required int Id { get; init; }
    public required GuiRect Extent { get; init; }
    /// <summary>
    /// A negative value means no parent, and ParentOf returns null for it.
    /// </summary>
    public int ParentId { get; init; } = -1;

    public GuiBorder? Border { get; init; }
    public GuiBorder? Hilight { get; init; }
    public GuiBorder? Selected { get; init; }
    public GuiBorder? HilightSelected { get; init; }
    public GuiBorder? Progress { get; init; }
    public GuiText? Text { get; init; }
    public GuiImage? Thumb { get; init; }
    public GuiImage? Dir { get; init; }
    public GuiMoveTo? MoveTo { get; init; }
    /// <summary>
    /// Null when the control struct has no COLOR field, so a missing colour can be told apart from
    /// an explicit white one.
    /// </summary>
    public System.Numerics.Vector3? Color { get; init; }
    public float Alpha { get; init; } = 1f;
    public int CurrentValue { get; init; }
    public int MaxValue { get; init; }
    public int VisibleValue { get; init; }
    public int Padding { get; init; }
    public bool IsSelected { get; init; }
    /// <summary>
    /// Defaults to true, matching the LEFTSCROLLBAR default of 1 that Read uses.
    /// </summary>
    public bool LeftScrollBar { get; init; } = true;
    public int DrawMode { get; init; }
    public bool Looping { get; init; }
    public bool StartFromLeft { get; init; }
    public GuiControl? ProtoItem { get; init; }
    public GuiControl? ScrollBar { get; init; }
    /// <summary>
    /// The empty default lets DescendantsAndSelf iterate without a null check.
    /// </summary>
    public IReadOnlyList<GuiControl> Children { get; init; } = Array.Empty<GuiControl>();

    /// <summary>
    /// Walks the tree in pre-order, yielding this control and then each child's subtree in list
    /// order. It does not enter ProtoItem or ScrollBar, so Find and ParentOf never see those
    /// controls.
    /// </summary>
    public IEnumerable<GuiControl> DescendantsAndSelf()
    {
        yield return this;
        foreach (GuiControl child in Children)
            foreach (GuiControl descendant in child.DescendantsAndSelf())
                yield return descendant;
    }

    // A copy of this control under a new tag/id/extent; an omitted text or move
    // neighbourhood is carried over unchanged.
    public GuiControl CopyAs(string tag, int id, GuiRect extent, GuiText? text = null, GuiMoveTo? moveTo = null)
        => new()
        {
            Type = Type, Tag = tag, Id = id, Extent = extent, ParentId = ParentId,
            Border = Border, Hilight = Hilight, Selected = Selected,
            HilightSelected = HilightSelected, Progress = Progress,
            Text = text ?? Text, Thumb = Thumb, Dir = Dir, MoveTo = moveTo ?? MoveTo,
            Color = Color, Alpha = Alpha, CurrentValue = CurrentValue, MaxValue = MaxValue,
            VisibleValue = VisibleValue, Padding = Padding, IsSelected = IsSelected,
            LeftScrollBar = LeftScrollBar, DrawMode = DrawMode, Looping = Looping,
            StartFromLeft = StartFromLeft, ProtoItem = ProtoItem, ScrollBar = ScrollBar,
            Children = Children,
        };

    public override string ToString() => $"{Type} '{Tag}' {Extent}";
}

public sealed class GuiFile
{
    public const int DesignWidth = 640;
    public const int DesignHeight = 480;

    public required GuiControl Root { get; init; }

    /// <summary>
    /// Compares tags case-insensitively; when several tags match, the first control in pre-order
    /// wins, and null is returned if none matches.
    /// </summary>
    public GuiControl? Find(string tag)
        => Root.DescendantsAndSelf().FirstOrDefault(c => c.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds the parent by matching Id against ParentId and skips the control itself, so a control
    /// whose ParentId equals its own Id does not return itself. If several controls share that Id,
    /// the first one in pre-order is returned.
    /// </summary>
    public GuiControl? ParentOf(GuiControl control)
    {
        if (control.ParentId < 0)
            return null;
        return Root.DescendantsAndSelf()
            .FirstOrDefault(c => c.Id == control.ParentId && !ReferenceEquals(c, control));
    }

    /// <summary>
    /// The top-level GFF struct becomes the root control, and the whole tree is built eagerly in
    /// this one call.
    /// </summary>
    public static GuiFile Read(GffFile gff) => new() { Root = Control(gff.Root) };

    /// <summary>
    /// Converts the struct and its nested controls recursively. Missing fields fall back to
    /// defaults: -1 for type, id and parent, an empty tag, and a zero extent when there is no
    /// EXTENT struct.
    /// </summary>
    private static GuiControl Control(GffStruct s)
    {
        // STRREF is read as a wider integer and narrowed through uint. DRAWMODE keeps only its
        // lowest bit, so for example 3 becomes 1 and 2 becomes 0.
        var control = new GuiControl
        {
            Type = (GuiControlType)s.GetInt("CONTROLTYPE", -1),
            Tag = s.GetString("TAG", ""),
            Id = s.GetInt("ID", -1),
            Extent = s.Get<GffStruct>("EXTENT", null) is GffStruct extent
                ? new GuiRect(extent.GetInt("LEFT", 0),
                              extent.GetInt("TOP", 0),
                              extent.GetInt("WIDTH", 0),
                              extent.GetInt("HEIGHT", 0))
                : default,
            ParentId = s.GetInt("Obj_ParentID", -1),
            Border = Border(s, "BORDER"),
            Hilight = Border(s, "HILIGHT"),
            Selected = Border(s, "SELECTED"),
            HilightSelected = Border(s, "HILIGHTSELECTED"),
            Progress = Border(s, "PROGRESS"),
            Text = s.Get<GffStruct>("TEXT", null) is GffStruct text
                ? new GuiText(
                    text.GetString("TEXT", ""),
                    (int)(uint)text.GetInteger("STRREF", 0xFFFFFFFF),
                    text.GetString("FONT", ""),
                    text.GetInt("ALIGNMENT", 0),
                    text.Get<System.Numerics.Vector3>("COLOR", System.Numerics.Vector3.One),
                    text.GetInt("PULSING", 0) != 0)
                : null,
            Thumb = Image(s, "THUMB"),
            Dir = Image(s, "DIR"),
            MoveTo = s.Get<GffStruct>("MOVETO", null) is GffStruct move
                ? new GuiMoveTo(move.GetInt("UP", -1),
                                move.GetInt("DOWN", -1),
                                move.GetInt("LEFT", -1),
                                move.GetInt("RIGHT", -1))
                : null,
            Color = s.Contains("COLOR")
                ? s.Get<System.Numerics.Vector3>("COLOR", System.Numerics.Vector3.One)
                : null,
            Alpha = s.GetFloat("ALPHA", 1f),
            CurrentValue = s.GetInt("CURVALUE", 0),
            MaxValue = s.GetInt("MAXVALUE", 0),
            VisibleValue = s.GetInt("VISIBLEVALUE", 0),
            Padding = s.GetInt("PADDING", 0),
            IsSelected = s.GetInt("ISSELECTED", 0) != 0,
            LeftScrollBar = s.GetInt("LEFTSCROLLBAR", 1) != 0,
            DrawMode = s.GetInt("DRAWMODE", 0) & 1,
            Looping = s.GetInt("LOOPING", 0) != 0,
            StartFromLeft = s.GetInt("STARTFROMLEFT", 0) != 0,
            ProtoItem = s.Get<GffStruct>("PROTOITEM", null) is GffStruct proto
                ? Control(proto)
                : null,
            ScrollBar = s.Get<GffStruct>("SCROLLBAR", null) is GffStruct scroll
                ? Control(scroll)
                : null,
            Children = s.GetList("CONTROLS").Select(Control).ToList(),
        };
        return control;
    }

    /// <summary>
    /// Returns null when the labelled sub-struct is missing. Missing fields inside it become empty
    /// strings, zeros, and white for COLOR.
    /// </summary>
    private static GuiBorder? Border(GffStruct s, string label)
    {
        if (s.Get<GffStruct>(label, null) is not GffStruct border)
            return null;
        return new GuiBorder(
            border.GetString("CORNER", ""),
            border.GetString("EDGE", ""),
            border.GetString("FILL", ""),
            border.GetInt("FILLSTYLE", 0),
            border.GetInt("DIMENSION", 0),
            border.GetInt("INNEROFFSET", 0),
            border.Get<System.Numerics.Vector3>("COLOR", System.Numerics.Vector3.One),
            border.GetInt("PULSING", 0) != 0);
    }

    /// <summary>
    /// Returns null when the labelled sub-struct is missing, and a missing ROTATE field gives 0.
    /// </summary>
    private static GuiImage? Image(GffStruct s, string label)
    {
        if (s.Get<GffStruct>(label, null) is not GffStruct img)
            return null;
        return new GuiImage(
            img.GetString("IMAGE", ""),
            img.GetInt("ALIGNMENT", 0),
            img.GetInt("DRAWSTYLE", 0),
            img.GetInt("FLIPSTYLE", 0),
            img.GetFloat("ROTATE", 0f));
    }
}

// Geometry of a centred fill -- how an area wider than its texture is tiled
// across it.
public static class GuiFillLayout
{
    /// <summary>
    /// Counts how many whole textures fit, but never fewer than one when the length is positive.
    /// For example, length 100 with texture 30 gives 3, and TileStart later spreads the leftover
    /// 10. A non-positive length gives 0, and a non-positive texture gives 1.
    /// </summary>
    public static int TileCount(int length, int texture)
        => length <= 0 ? 0 : (texture <= 0 ? 1 : Math.Max(1, length / texture));

    // start offset of each tile along one axis
    public static int TileStart(int length, int count, int index)
    {
        // Prevents division by zero when there are no tiles.
        if (count <= 0)
            return 0;
        // Hands the remainder out one unit at a time to the first tiles. For length 100 and count
        // 3, basic is 33 and extra is 1, so the starts are 0, 34 and 67, and index 3 gives the end
        // at 100.
        int basic = length / count;
        int extra = length % count;
        return index * basic + Math.Min(index, extra);
    }

    // the centred offset and drawn size of a texture within a dimension
    public static (int Offset, int Size) Centred(int length, int texture)
        => length <= texture || texture <= 0
            ? (0, length)
            : ((length - texture) / 2, texture);
}

/// <summary>
/// Holds a horizontal texture span from U0 to U1, a vertical span from VTop to VBottom, and a width
/// and height.
/// </summary>
public readonly record struct GuiGlyph(float U0, float VTop, float U1, float VBottom, float Width, float Height);
