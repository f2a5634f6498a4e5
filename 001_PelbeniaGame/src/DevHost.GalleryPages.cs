/*
 * Development pages for the UI component library. The kit builder lays sample components out in
 * three fixed pixel columns, each with its own x and a y cursor that grows by caption, control
 * height and gap. The shell builder returns a menu shell and fills it with a mock equipment screen
 * once its Ready event fires. The overflow report finds visible UiRoot nodes from the scene root
 * and recurses through their Control children. While recursing it carries an inherited alpha and a
 * clipped flag, and collects counted lines into one text report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
    // Builds the component gallery kit: panels (borders, fades), band, divider,
    // item row states, slots in every state, bars, the portrait frame, the stat
    // panel and DEF badge, tab strips, prompt bar layouts, an item list with
    // the None row, and a description panel whose text overflows.
    private Control BuildGalleryKit(UiIcons icons)
    {
        // MouseFilter Ignore lets pointer events pass through this full-rect container to whatever
        // lies beneath it.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        // Textures are resolved once up front and shared by the rows, slots, list and description
        // panel below; several lookups pass more than one candidate name.
        Texture2D sword = FirstTexture(icons, "iw_vbroswrd_001", "iw_vbroshort_001");
        Texture2D lightsaber = FirstTexture(icons, "iw_lghtsbr_001");
        Texture2D blaster = FirstTexture(icons, "iw_blstrpstl_001");
        Texture2D modifier = FirstTexture(icons, "ip_affliction", "ip_aura", "ip_armor");
        Texture2D frost = FirstTexture(icons, "iw_adhsvgren_001");

        // Left column cursor: each section adds 28 below its caption, then each control's height
        // plus a gap.
        float x = 40f;
        float y = 30f;
        Caption(root, "Panel: accent (friendly target) / combat (hostile) / faded", x, y, 600f);
        y += 28f;
        foreach (UiColorRole role in new[] { UiColorRole.Accent, UiColorRole.Combat })
        {
            var panel = Place(root, new UiPanel { BorderRole = role }, x, y, 612f, 92f);
            Place(panel, new UiText { Text = "Battle Droid", FontSize = 26,
                                      ColorRole = UiColorRole.TitleText, Align = HorizontalAlignment.Center }, 0f, 10f, 612f, 34f);
            // The combat panel gets a part-drained bar (0.68) while the accent one is full, so the
            // two samples differ in more than border colour.
            Place(panel, new UiBar { Value = role == UiColorRole.Combat ? 0.68f : 1f,
                                     OutlineRole = UiColorRole.Health }, 14f, 54f, 584f, 24f);
            // 92 px panel plus a 12 px gap.
            y += 104f;
        }
        // The faded panel has no children; only its border role is on show.
        Place(root, new UiPanel { BorderRole = UiColorRole.FadedBorder }, x, y, 612f, 50f);
        y += 66f;

        Caption(root, "Header band, divider", x, y, 600f);
        y += 28f;
        Place(root, new UiHeaderBand { Title = "Left Weapon" }, x, y, 612f, 46f);
        y += 58f;
        Place(root, new UiDivider(), x, y, 612f, 6f);
        y += 20f;

        Caption(root, "Item row: rest / focused / new / can't use", x, y, 600f);
        y += 28f;
        (Texture2D Icon, string Name, string Note, UiItemRowState State, bool Focused)[] rows = new (Texture2D, string, string, UiItemRowState, bool)[]
        {
            (sword, "Prototype Vibroblade", "(Equipped)", UiItemRowState.Rest, false),
            (sword, "Prototype Vibroblade", "", UiItemRowState.Rest, true),
            (blaster, "Blaster Pistol", "", UiItemRowState.New, false),
            (lightsaber, "Lightsaber", "", UiItemRowState.CantUse, false),
        };
        foreach ((Texture2D icon, string name, string note, UiItemRowState state, bool focused) in rows)
        {
            // Rows come from UiItemRow.Create rather than a constructor, and are placed before
            // Show is given their data.
            var row = UiItemRow.Create();
            Place(root, row, x, y, 610f, 84f);
            row.Show(new UiItemRowData(icon, name, note, state));
            row.Focused = focused;
            // FocusMode None keeps these rows out of real keyboard or pad focus, so the focused
            // look comes only from the Focused flag set above.
            row.FocusMode = Control.FocusModeEnum.None;
            // 84 px row plus a 14 px gap.
            y += 98f;
        }

        // Second column starts at x 700 with its own y cursor reset to the top.
        x = 700f;
        y = 30f;
        Caption(root, "Slot (oval): rest / focused + arrows / rest + arrows / disabled / empty", x, y, 560f);
        // This section leaves 64 px under its caption, not the usual 28, since two of its slots
        // turn on ArrowUp and ArrowDown.
        y += 64f;
        (UiSlotState State, bool Arrows, Texture2D Picture)[] ovals =
        {
            (UiSlotState.Rest, false, modifier),
            (UiSlotState.Focused, true, modifier),
            (UiSlotState.Rest, true, frost),
            (UiSlotState.Disabled, false, frost),
            (UiSlotState.Empty, false, null),
        };
        for (int i = 0; i < ovals.Length; i++)
        {
            var (slotState, arrows, picture) = ovals[i];
            // Slot i sits at x + i * 92: 76 px wide plus a 16 px gap, so the five slots span 4 *
            // 92 + 76 = 444 px.
            Place(root, new UiSlot { State = slotState, ArrowUp = arrows, ArrowDown = arrows, Picture = picture },
                x + i * 92f, y, 76f, 66f);
        }
        y += 116f;
        Caption(root, "Slot (rounded, empty-slot art): rest / focused / disabled / selected / item", x, y, 560f);
        // The first four rounded slots show empty-slot art fetched by name through icons.Get; the
        // fifth shows a real item, the sword texture.
        y += 30f;
        (UiSlotState State, Texture2D Item)[] rounded =
        {
            (UiSlotState.Rest, icons.Get("iweap_l")),
            (UiSlotState.Focused, icons.Get("iarmor")),
            (UiSlotState.Disabled, icons.Get("ihead")),
            (UiSlotState.Selected, icons.Get("ibelt")),
            (UiSlotState.Rest, sword),
        };
        // Step is 116 for 100 px slots, so five span 4 * 116 + 100 = 564 px.
        for (int i = 0; i < rounded.Length; i++)
        {
            var (slotState, item) = rounded[i];
            Place(root, new UiSlot { Shape = UiSlotShape.Rounded, RestRole = UiColorRole.FadedBorder,
                                    GrowWhenFocused = false, State = slotState, Picture = item },
                x + i * 116f, y, 100f, 100f);
        }
        y += 116f;

        Caption(root, "Bar: health (outline) / Force / vertical", x, y, 560f);
        y += 30f;
        // Horizontal bars differ by role: the first sets only an outline role, the second only a
        // fill role; the two vertical bars sit to the right at x + 430 and x + 460.
        Place(root, new UiBar { Value = 0.72f, OutlineRole = UiColorRole.Health }, x, y, 400f, 24f);
        Place(root, new UiBar { Value = 0.4f, FillRole = UiColorRole.Force }, x, y + 38f, 400f, 16f);
        Place(root, new UiBar { Value = 0.6f, Vertical = true, Radius = 4f }, x + 430f, y, 16f, 100f);
        Place(root, new UiBar { Value = 0.85f, Vertical = true, FillRole = UiColorRole.Force, Radius = 4f }, x + 460f, y, 16f, 100f);
        y += 116f;

        Caption(root, "Portrait frame: large (leader) / small (followers) / small without bars", x, y, 560f);
        y += 30f;
        // The same three portrait lookups are repeated in FillGalleryShell.
        Texture2D p1 = FirstTexture(icons, "po_pcarth", "po_patton");
        Texture2D p2 = FirstTexture(icons, "po_pbastila", "po_pkreia");
        Texture2D p3 = FirstTexture(icons, "po_pmission", "po_pmira");
        // Large frame with both health and Force values; the smaller frames switch bars off one at
        // a time, and their lower y offsets line up their bottoms at y + 136.
        Place(root, new UiPortraitFrame { Portrait = p2, Health = 0.45f, Force = 0.7f }, x, y, 176f, 136f);
        Place(root, new UiPortraitFrame { Portrait = p1, Health = 0.8f, ShowForce = false, BarWidth = 12f },
            x + 196f, y + 40f, 130f, 96f);
        Place(root, new UiPortraitFrame { Portrait = p3, ShowHealth = false, ShowForce = false, Radius = 10f },
            x + 346f, y + 60f, 76f, 76f);
        y += 150f;

        Caption(root, "Stat panel, DEF badge", x, y, 560f);
        y += 30f;
        // The first stat panel has only a label and the second also a value, so both forms are on
        // show.
        Place(root, new UiStatPanel { Label = "Attack Modifier" }, x, y, 200f, 54f);
        Place(root, new UiStatPanel { Label = "Damage", Value = "4-9" }, x + 216f, y, 170f, 76f);
        // The badge starts 6 px above the row and is 110 px tall, taller than the stat panels
        // beside it.
        Place(root, new UiDefBadge { Value = "12" }, x + 404f, y - 6f, 84f, 110f);

        // Third column at x 1290, y cursor reset again.
        x = 1290f;
        y = 30f;
        // The same icon order feeds both strips here and the shell's tab strip.
        IReadOnlyList<string> tabIcons = UiTabIcons.Order;
        Caption(root, "Tab strip: Pad (bumper glyphs) / mouse and keyboard", x, y, 600f);
        y += 28f;
        // The strips highlight different tabs (0 and 2), and differ in glyph source: pad with the
        // Xbox family versus mouse and keyboard.
        var padStrip = Place(root, new UiTabStrip { Current = 0,
                                                    Glyphs = GalleryGlyphs(InputModeKind.Pad, PadFamily.Xbox) }, x, y, 600f, 72f);
        // Tabs are set after placement, so the strip already has its Current and Glyphs values
        // when they arrive.
        padStrip.SetTabs(tabIcons);
        y += 80f;
        var mouseStrip = Place(root, new UiTabStrip { Current = 2,
                                                      Glyphs = GalleryGlyphs(InputModeKind.MouseKeyboard, null) }, x, y, 600f, 72f);
        mouseStrip.SetTabs(tabIcons);
        y += 96f;

        Caption(root, "Prompt bar: Xbox / PlayStation / keyboard and mouse / live (greyed: disabled)", x, y, 600f);
        y += 28f;
        // One disabled prompt and one with an explicit key, so greyed and keyed prompts show in
        // every layout below.
        Prompt[] prompts =
        {
            new("Equip", PadButton.South, "DefaultAction", InputContexts.PC) { Disabled = true },
            new("Exit", PadButton.Start, Context: InputContexts.PCGUI, Key: "ESC"),
        };
        (InputModeKind? Mode, PadFamily? Family)[] modes =
        {
            (InputModeKind.Pad, PadFamily.Xbox),
            (InputModeKind.Pad, PadFamily.PlayStation),
            (InputModeKind.MouseKeyboard, null),
            (null, null),
        };
        // Four glyph modes; the (null, null) entry is the one the caption calls live.
        foreach ((InputModeKind? mode, PadFamily? family) in modes)
        {
            // Every bar receives the same prompts array, so the rows differ only in glyph mode.
            var bar = Place(root, new UiPromptBar { Vertical = false, Glyphs = GalleryGlyphs(mode, family) }, x, y, 600f, 44f);
            bar.SetPrompts(prompts);
            y += 50f;
        }
        // An extra 6 px after the last 50 px step separates the prompt rows from the next caption.
        y += 6f;

        Caption(root, "Item list: None row, rows, scroll indicator", x, y, 600f);
        y += 28f;
        var list = Place(root, new UiItemList(), x, y, 600f, 300f);
        // Same four samples as the item rows above, passed to the list along with a noneLabel.
        list.SetRows(new[]
        {
            new UiItemRowData(sword, "Prototype Vibroblade", "(Equipped)", UiItemRowState.Rest),
            new UiItemRowData(sword, "Prototype Vibroblade", "", UiItemRowState.Rest),
            new UiItemRowData(blaster, "Blaster Pistol", "", UiItemRowState.New),
            new UiItemRowData(lightsaber, "Lightsaber", "", UiItemRowState.CantUse),
        }, noneLabel: "None");
        // Focus and selection point at different indices so both looks show at once.
        list.FocusedIndex = 2;
        list.SelectedIndex = 1;
        y += 316f;

        Caption(root, "Description panel (overlay scroll indicator; Pad glyph while more text below)", x, y, 600f);
        y += 28f;
        // The text is long enough to run past the 180 px panel height, which is what brings up the
        // scroll prompt.
        Place(root, new UiDescriptionPanel
        {
            Title = "Prototype Vibroblade",
            Text = "A vibroblade uses ultrasonic vibrations to increase its cutting power. "
                 + "This prototype was built by a Czerka engineer who never saw it finished; "
                 + "its balance is poor but the edge holds. Damage 4-9, slashing. "
                 + "Upgrades: an energy cell and an edge. The text continues past the panel's " +
                   "bottom so the scroll prompt shows.",
            Glyphs = GalleryGlyphs(InputModeKind.Pad, PadFamily.Xbox),
        }, x, y, 600f, 180f);

        return root;
    }

    // The menu shell filled with sample equipment content: tabs, the weapon
    // list on the left, the slots around the DEF badge on the right, the stat
    // panels, and the party strip in the footer.
    private Control BuildGalleryShell(UiIcons icons)
    {
        // Fill once the shell is ready.
        var shell = UiMenuShell.Create();
        shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Godot raises Ready when the shell first enters the scene tree, so the returned shell
        // shows no content until a caller adds it to the tree.
        shell.Ready += () => FillGalleryShell(shell, icons);
        return shell;
    }

    private void FillGalleryShell(UiMenuShell shell, UiIcons icons)
    {
        // Glyphs are handed to the shell before its tabs and prompts are set.
        shell.UseGlyphs(GalleryGlyphs(InputModeKind.Pad, PadFamily.Xbox));
        shell.TabName.Text = "EQUIP";
        shell.Header.Title = "Left Weapon";
        shell.Tabs.SetTabs(UiTabIcons.Order);
        shell.Tabs.Current = 0;
        // Mirrors the kit's prompt row: a disabled Equip prompt next to an enabled Exit prompt.
        shell.Prompts.SetPrompts(new[] { new Prompt("Equip", PadButton.South, Context: InputContexts.PCGUI) { Disabled = true },
                                         new Prompt("Exit", PadButton.Start, Context: InputContexts.PCGUI) });

        Texture2D p1 = FirstTexture(icons, "po_pcarth", "po_patton");
        Texture2D p2 = FirstTexture(icons, "po_pbastila", "po_pkreia");
        Texture2D p3 = FirstTexture(icons, "po_pmission", "po_pmira");
        // Three party members built from the portraits looked up just above.
        shell.Footer.Show("Carth Onasi", new[] { "Soldier 15" },
            new[] { new UiPartyMember(p1, 0.9f, 0f), new UiPartyMember(p2, 1f, 1f),
                    new UiPartyMember(p3, 1f, 0f) });

        // Everything below is positioned in shell.Content's own coordinates, not the window's.
        Control content = shell.Content;
        Texture2D sword = FirstTexture(icons, "iw_vbroswrd_001", "iw_vbroshort_001");

        // The weapon list on the left, then the six slots around the DEF badge
        // on the right.
        var list = Place(content, new UiItemList(), 124f, 14f, 610f, 680f);
        list.SetRows(new[]
        {
            new UiItemRowData(sword, "Prototype Vibroblade", "(Equipped)", UiItemRowState.Rest),
            new UiItemRowData(sword, "Prototype Vibroblade", "", UiItemRowState.Rest),
        }, noneLabel: "None");

        // Anchor for the right-hand cluster: slots sit on a grid with 128 px columns and 120 px
        // rows from (ax, ay).
        float ax = 1000f;
        float ay = 22f;
        AssocSlot(content, ax + 0f, ay, "iimplant", UiSlotState.Rest, null, icons);
        AssocSlot(content, ax + 128f, ay, "ihead", UiSlotState.Rest, null, icons);
        AssocSlot(content, ax + 256f, ay, "ihands", UiSlotState.Rest, null, icons);
        AssocSlot(content, ax + 0f, ay + 120f, "iforearm_l", UiSlotState.Rest, null, icons);
        AssocSlot(content, ax + 128f, ay + 120f, "iarmor", UiSlotState.Rest, null, icons);
        AssocSlot(content, ax + 256f, ay + 120f, "iforearm_r", UiSlotState.Rest, null, icons);
        // The badge sits to the right of the slot grid at ax + 380, level with the second slot
        // row.
        Place(content, new UiDefBadge { Value = "12" }, ax + 380f, ay + 104f, 90f, 116f);

        // Attack modifier panel, the belt slot, and the damage panel on one line.
        Place(content, new UiStatPanel { Label = "Attack Modifier" }, ax - 130f, ay + 248f, 250f, 56f);
        // The belt slot starts 8 px above the two stat panels (ay + 240 versus ay + 248) and sits
        // between them.
        AssocSlot(content, ax + 128f, ay + 240f, "ibelt", UiSlotState.Rest, null, icons);
        Place(content, new UiStatPanel { Label = "Damage" }, ax + 250f, ay + 248f, 240f, 56f);

        // The weapon stats panel below all of that.
        Place(content, new UiStatPanel { Label = "" }, ax - 130f, ay + 318f, 620f, 44f);

        // Weapon slot L, the config name, weapon slot R, then the damage range
        // and attack bonus to their right.
        AssocSlot(content, ax + 0f, ay + 360f, "iweap_l", UiSlotState.Focused, sword, icons);
        // The config label fills the gap between the two weapon slots: it starts at ax + 104, just
        // past the left slot's 100 px width.
        Place(content, new UiText { Text = "Config 1", AllCaps = true, FontSize = 26,
                                  Align = HorizontalAlignment.Center }, ax + 104f, ay + 376f, 152f, 60f);
        AssocSlot(content, ax + 256f, ay + 360f, "iweap_r", UiSlotState.Rest, null, icons);
        // The range and bonus are stacked 40 px apart in the column that the DEF badge uses above.
        Place(content, new UiText { Text = "4-9", FontSize = 26, ColorRole = UiColorRole.BodyText }, ax + 380f, ay + 370f, 110f, 34f);
        Place(content, new UiText { Text = "+3", FontSize = 26, ColorRole = UiColorRole.BodyText }, ax + 380f, ay + 410f, 110f, 34f);

        // The prompt bar, bottom.
        var prompt = Place(content, new UiPromptBar { Vertical = false, Glyphs = GalleryGlyphs(InputModeKind.Pad, PadFamily.Xbox) }, ax + 40f, ay + 500f, 400f, 44f);
        // A single prompt, so the bar shows one entry at the bottom of the content.
        prompt.SetPrompts(new[] { new Prompt("Switch Weapons", PadButton.West, Context: InputContexts.PCGUI) });
    }

    /// <summary>One equipment slot of the gallery's equip screen: the item where one is given, else the slot's
    /// empty-slot art.</summary>
    private static UiSlot AssocSlot(Control parent, float x, float y, string empty, UiSlotState state, Texture2D item, UiIcons icons)
        => Place(parent, new UiSlot { Shape = UiSlotShape.Rounded, RestRole = UiColorRole.FadedBorder, GrowWhenFocused = false,
                                      State = state, Picture = item ?? icons.Get(empty) }, x, y, 100f, 100f);

    // Checks for overflow: walks every visible UiRoot for controls that stick
    // past the window edge - clip scopes hide their descendants' overflow -
    // and UiText whose text overflows. Returns the count, the roots with their
    // scale, the noted lines, then how many more there were.
    private string DescribeOverflow()
    {
        // Each root is listed with its scale, and only the Controls beneath it are walked.
        var roots = new List<UiRoot>();
        FindRoots(_main.GetTree().Root, roots);
        // The viewport's visible rect is the bounds every control is measured against in Walk.
        Rect2 window = _main.GetViewport().GetVisibleRect();
        var lines = new List<string>();
        var rootsText = new StringBuilder();
        int count = 0;
        foreach (UiRoot root in roots)
        {
            // Comma-separates roots after the first.
            if (rootsText.Length > 0)
            {
                rootsText.Append(',');
            }
            rootsText.Append(root.Name).Append('@').Append(root.UiScaleFactor.ToString("0.###", CultureInfo.InvariantCulture));
            // The walk starts with the root's own alpha; the root itself is not tested, only its
            // descendants.
            Walk(root, root, window, clipped: false, root.Modulate.A, lines, ref count);
        }
        var report = new StringBuilder($"overflow: count={count} roots={rootsText}");
        foreach (string line in lines)
        {
            report.Append('\n').Append(line);
        }
        // The count can exceed the noted lines; the remainder becomes one summary line, e.g. count
        // 25 with 20 lines adds "... 5 more".
        if (count > lines.Count)
        {
            report.Append($"\n  ... {count - lines.Count} more");
        }
        return report.ToString();
    }

    // Visible roots; doesn't descend into a root or into a hidden canvas layer.
    private static void FindRoots(Node node, List<UiRoot> roots)
    {
        // A UiRoot is never descended into, visible or not, so roots nested inside another root
        // are never listed on their own.
        if (node is UiRoot root)
        {
            if (root.IsVisibleInTree())
            {
                roots.Add(root);
            }
            return;
        }
        // The whole subtree under a hidden CanvasLayer is skipped, including any roots inside it.
        if (node is CanvasLayer layer && !layer.Visible)
        {
            return;
        }
        foreach (Node child in node.GetChildren())
        {
            FindRoots(child, roots);
        }
    }

    // Where the control is on screen, through its whole transform, scale included.
    private static Rect2 ScreenRect(Control c)
    {
        Transform2D t = c.GetGlobalTransformWithCanvas();
        // Size is scaled by the lengths of the transform's X and Y axes; a 100x40 control at scale
        // 1.5 gives a 150x60 rect at the global origin.
        return new Rect2(t.Origin, c.Size * new Vector2(t.X.Length(), t.Y.Length()));
    }

    /// <summary>
    /// Recursively checks every visible Control under control, passing down the combined alpha and
    /// whether an ancestor clips; each hit goes to Report, which keeps the running count.
    /// </summary>
    private static void Walk(UiRoot root, Control control, Rect2 window, bool clipped, float alpha, List<string> lines, ref int count)
    {
        foreach (Node child in control.GetChildren())
        {
            // Hidden controls and non-Control nodes are skipped together with their whole subtree,
            // since continue also skips the recursive call.
            if (child is not Control c || !c.Visible)
            {
                continue;
            }
            // Alpha multiplies down the tree: a parent at 0.5 with a child at 0.01 gives 0.005, so
            // that child and everything under it is skipped.
            float visible = alpha * c.Modulate.A;
            if (visible < 0.01f)
            {
                continue;
            }
            Rect2 rect = ScreenRect(c);
            // Rects under half a pixel on either axis count as not rendered; such controls are not
            // tested and cannot start a clip scope.
            bool rendered = rect.Size.X > 0.5f && rect.Size.Y > 0.5f;
            // SelfModulate only affects the control itself, so a transparent control skips its own
            // checks but its children are still walked.
            if (rendered && c.SelfModulate.A >= 0.01f)
            {
                // Inside a clip scope the window check is skipped, but UiText overflow is still
                // checked.
                if (!clipped)
                {
                    // Past is positive only when some edge is outside, and only amounts above
                    // OverflowTolerance are reported.
                    float past = Past(rect, window);
                    if (past > OverflowTolerance)
                    {
                        Report(root, c, "window", past, rect, lines, ref count);
                    }
                }
                if (c is UiText text)
                {
                    // OverflowPixels is UiText's own measure of how far its text runs over.
                    float wrapOver = text.OverflowPixels();
                    if (wrapOver > OverflowTolerance)
                    {
                        Report(root, c, "text", wrapOver, rect, lines, ref count);
                    }
                }
            }
            // A control with ClipContents and a nonzero size hides its
            // descendants' overflow.
            Walk(root, c, window, clipped || (c.ClipContents && rendered), visible, lines, ref count);
        }
    }

    // How far the rect sticks out past the bounds, in screen pixels, on the
    // side that sticks out most; zero or negative when it all fits.
    private static float Past(Rect2 r, Rect2 box)
    {
        // Takes the largest of the four edge overhangs. With a box from 0 to 1920, a rect from x
        // 1900 to 1950 gives 0 - 1900 = -1900 on the left and 1950 - 1920 = 30 on the right, so
        // the result is 30.
        return MathF.Max(MathF.Max(box.Position.X - r.Position.X, r.End.X - box.End.X),
                         MathF.Max(box.Position.Y - r.Position.Y, r.End.Y - box.End.Y));
    }
}
