using System;
using System.Collections.Generic;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>
/// The notice row: what just changed, as an icon — an item arrived, gold came
/// in, alignment moved, a journal entry made. Not a history: the caller raises
/// the current notices every time, and the row shows exactly those.
/// </summary>
[Tool, GlobalClass]
public partial class HudNotices : UiControl
{
    /// <summary>
    /// Side is the icon size and Gap the space after it, so notice n starts at n * 56: 0, 56, 112
    /// and on.
    /// </summary>
    public const float Side = 48f;
    public const float Gap = 8f;
    /// <summary>
    /// One icon name per notice kind, by index; a kind without an icon is
    /// null and never shown.
    /// </summary>
    private static readonly string?[] Icons =
    [
        "journaladded",
        "credits",
        "xp",
        "xp",
        "lightdark",
        "lightdark",
        null,
        "itemadded",
        "itemremoved",
    ];
    /// <summary>
    /// _next collects the notices raised since Begin; _shown keeps the set drawn last, and End
    /// swaps it in only when the two differ.
    /// </summary>
    private readonly List<int> _shown = [], _next = [];

    /// <summary>
    /// The currently shown notice indices, in order.
    /// </summary>
    internal IReadOnlyList<int> Shown => _shown;

    /// <summary>
    /// Start collecting the notices for <see cref="End"/>. The caller raises
    /// each current notice with <see cref="Add"/>; <see cref="End"/> redraws
    /// only when the set changed.
    /// </summary>
    public void Begin()
        => _next.Clear();

    public void Add(int index)
    {
        // The unsigned cast turns a negative index into a huge one, so a single compare rejects
        // both ends; index 6 and anything past the table are dropped without error.
        if ((uint)index < (uint)Icons.Length && Icons[index] is not null)
        {
            // Duplicates are kept, so a notice raised twice shows twice.
            _next.Add(index);
        }
    }

    public void End()
    {
        // Order counts: the same notices raised in a different order count as a change and redraw.
        bool same = _next.Count == _shown.Count;
        for (int i = 0; same && i < _next.Count; i++)
        {
            same = _next[i] == _shown[i];
        }
        if (same)
        {
            return;
        }
        _shown.Clear();
        _shown.AddRange(_next);
        // Processing runs only while something is shown, since _Process exists only to keep the
        // pulse repainting.
        SetProcess(_shown.Count > 0);
        QueueRedraw();
    }

    public override void _Ready()
    {
        // A row filled before the node entered the tree starts processing here too.
        SetProcess(_shown.Count > 0);
    }

    /// <summary>
    /// Repaint while anything is shown, so the pulse keeps moving even when
    /// no notice changed — and only then: an empty row stays idle.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_shown.Count > 0 && IsVisibleInTree())
        {
            QueueRedraw();
        }
    }

    /// <summary>
    /// A notice's colour role: journal and gold read green, the two alignment
    /// notices dark and light, everything else the accent.
    /// </summary>
    private static UiColorRole Tint(int index)
    {
        return index switch
        {
            0 or 1 => UiColorRole.NoticeGreen,
            4 => UiColorRole.DarkSide,
            5 => UiColorRole.LightSide,
            _ => UiColorRole.Accent,
        };
    }

    public override void _Draw()
    {
        if (_shown.Count == 0)
        {
            return;
        }
        UiDraw d = UiDraw.Begin(this);
        // One alpha for every icon, taken from the wall clock in seconds, so all icons pulse in
        // step and the pulse continues across redraws.
        float pulse = Pelbenia.Core.Formats.Gui.ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0);
        float x = 0f;
        foreach (int index in _shown)
        {
            Rect2 local = d.Rect(new Rect2(x, 0, Side, Side));
            // The icon is requested at the on-screen pixel size after scaling, not at the 48
            // design size.
            Texture2D? icon = UiArt.Get("icons", Icons[index], (int)MathF.Round(local.Size.X));
            if (icon is not null)
            {
                Color tint = UiStyle.Color(Tint(index));
                tint.A = pulse;
                d.Texture(local, icon, tint);
            }
            // The slot advances even when the icon fails to load, so later icons keep their
            // places.
            x += Side + Gap;
        }
    }
}
