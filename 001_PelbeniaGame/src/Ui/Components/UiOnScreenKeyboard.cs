/*
 * Draws an on-screen keyboard model as a grid of rounded key boxes and turns pad navigation and
 * left mouse clicks into cursor moves and key presses. Use builds the model; until it runs,
 * navigation, drawing, clicks and probes do nothing. Shift and Page presses change the model here,
 * while every other key is passed to KeyPressed subscribers. A static list of instances in the
 * tree backs AnyOpen, and the bound glyph source triggers a repaint when it changes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

using Core.Input;
using Core.IO;
using Core.Ui;
using Gui;
using Gui.Prompts;

/// <summary>On-screen keyboard: five rows of keys on a 10-column grid, driven by the pad or the mouse.</summary>
[Tool, GlobalClass]
public partial class UiOnScreenKeyboard : UiControl, IUiProbeParts
{
    /// <summary>
    /// Spacing between key boxes on both axes; KeySize and HeightFor both split the width into 10
    /// columns separated by this gap.
    /// </summary>
    public const float Gap = 6f;
    public const float KeyRadius = 8f;

    /// <summary>
    /// Shared by all instances: a keyboard is added when it enters the tree and removed when it
    /// leaves.
    /// </summary>
    private static readonly List<UiOnScreenKeyboard> Live = new();
    private OnScreenKeyboard? _model;
    private PromptGlyphs? _glyphs;
    /// <summary>
    /// Created once on the first Glyphs assignment, so the handler removed from one glyph source is
    /// the same delegate that was added.
    /// </summary>
    private Action? _glyphsChanged;

    /// <summary>Raised for every key the keyboard does not handle itself (characters, backspace, random).</summary>
    public event Action<OnScreenKey>? KeyPressed;

    /// <summary>
    /// Stop makes mouse clicks reach _GuiInput instead of passing through to controls behind the
    /// keyboard.
    /// </summary>
    public UiOnScreenKeyboard() => MouseFilter = MouseFilterEnum.Stop;

    public override void _EnterTree() => Live.Add(this);

    public override void _ExitTree()
    {
        Live.Remove(this);
        // Going through the Glyphs setter unsubscribes from Changed, so the glyph source stops
        // queueing redraws on a control outside the tree.
        Glyphs = null;
    }

    /// <summary>Whether a keyboard is open (shown) right now; the deck routes the controller to it.</summary>
    public static bool AnyOpen
    {
        get
        {
            // A keyboard counts only while its object is valid and it and all its ancestors are
            // visible.
            foreach (var keyboard in Live)
                if (GodotObject.IsInstanceValid(keyboard) && keyboard.IsVisibleInTree())
                    return true;
            return false;
        }
    }

    /// <summary>Shows the keyboard for a prompt: a character is offered when the prompt accepts it, the codepage it is saved in (if any) can store it and the title font has it.</summary>
    public void Use(Func<int, bool> accepts, TextCodePage? savedIn, bool random)
    {
        var title = UiFonts.Title;
        // A character is offered only when all three checks pass; a null codepage skips the
        // storage check, and the title font is read once, when Use runs.
        _model = new OnScreenKeyboard(
            c => accepts(c) && (savedIn == null || KotorEncoding.CanStore(c, savedIn)),
            random,
            c => title.HasChar(c));
        QueueRedraw();
    }

    public OnScreenKeyboard? Model => _model;

    /// <summary>The deck binds the button glyphs here so the legends repaint with the scheme.</summary>
    // The event publisher unsubscribes first: a control closed on one scheme and reused on
    // another must not repaint for the scheme it left
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            if (_glyphs != null && _glyphsChanged != null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // The delegate is created only if missing and then reused, so -= above removes exactly
            // the delegate that += added.
            _glyphsChanged ??= QueueRedraw;
            if (_glyphs != null) _glyphs.Changed += _glyphsChanged;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Does nothing to the model before Use has run, but still queues a redraw.
    /// </summary>
    public void Reset()
    {
        _model?.Reset();
        QueueRedraw();
    }

    /// <summary>The height a panel of the given width needs for the five keyboard rows (rows stacking on 6px gaps).</summary>
    public static float HeightFor(float width) => 5f * ((width + Gap) / 10f - Gap) + 24f;

    /// <summary>
    /// Returns true when the command is consumed. Directions move the cursor. Accept presses the
    /// key under the cursor. The remaining commands press their bound key wherever the cursor is,
    /// and PrevTab is swallowed with no effect.
    /// </summary>
    public bool Nav(UiNavCommand command)
    {
        if (_model is not { } m) return false;
        switch (command)
        {
            case UiNavCommand.Up: m.Move(0, -1); break;
            case UiNavCommand.Down: m.Move(0, 1); break;
            case UiNavCommand.Left: m.Move(-1, 0); break;
            case UiNavCommand.Right: m.Move(1, 0); break;
            case UiNavCommand.Accept: Act(m.Press()); return true;
            case UiNavCommand.Secondary: return PressKey(OnScreenKeyKind.Delete);
            // Fires Random only when the model reports no random key; otherwise it returns false
            // and the command goes unhandled, matching ButtonOf, which shows the Start glyph only
            // in that case.
            case UiNavCommand.Tertiary: return !m.HasRandom && PressKey(OnScreenKeyKind.Random);
            case UiNavCommand.NextTab: return PressKey(OnScreenKeyKind.Page);
            case UiNavCommand.LeftStickPress: return PressKey(OnScreenKeyKind.Shift);
            case UiNavCommand.PrevTab: return true;
            default: return false;
        }
        // Only the four direction cases reach this point; every other case returns inside the
        // switch.
        GuiControlNode.PlaySound(GuiSound.Focus);
        QueueRedraw();
        return true;
    }

    /// <summary>Acts as if the bound button were pressed, so a button reaches the screen even while a focusing control owns the event.</summary>
    private bool PressKey(OnScreenKeyKind kind)
    {
        // Bound keys carry no character, so '\0' is passed and Act dispatches on Kind alone.
        Act(new OnScreenKey(kind, '\0'));
        return true;
    }

    private void Act(OnScreenKey key)
    {
        // A key of kind None is dropped silently, with no click sound.
        if (_model is not { } m || key.Kind == OnScreenKeyKind.None) return;
        GuiControlNode.PlaySound(GuiSound.Click);
        switch (key.Kind)
        {
            case OnScreenKeyKind.Shift: m.ToggleShift(); break;
            case OnScreenKeyKind.Page: m.SwitchPage(); break;
            // Characters, Delete, Random and any other kind go to subscribers.
            default: KeyPressed?.Invoke(key); break;
        }
        QueueRedraw();
    }

    private (float boxWidth, float rowHeight) KeySize()
    {
        // One column pitch, made of a key face plus its trailing gap; ten pitches minus the last
        // gap fill the width. For example, a width of 594 gives a pitch of 60 and a key face of
        // 54.
        var boxWidth = (Size.X + Gap) / 10f;
        // Keys stay square unless the height left after a 24px reserve, split over five rows, is
        // smaller. For example, a height of 300 gives 55.2, so the row height is min(54, 55.2) =
        // 54.
        var rowHeight = MathF.Min(boxWidth - Gap, (Size.Y - 24f) / 5f);
        return (boxWidth, MathF.Max(1f, rowHeight));
    }

    private Rect2 KeyRect(int index)
    {
        var (w, h) = KeySize();
        var slot = _model!.Keys[index];
        // Slot coordinates are in grid units, and a multi-row key also spans the gaps between its
        // rows. For example, with w=60 and h=54, slot (2,1) with width 2 and height 1 gives (120,
        // 60, 114, 54). This needs a model and an index in range.
        return new Rect2((slot.X - 0f) * w, slot.Y * (h + Gap), slot.Width * w - Gap, slot.Height * h + (slot.Height - 1) * Gap);
    }

    /// <summary>
    /// Pad button legends for the special keys; character keys get no glyph.
    /// </summary>
    private static PadButton? ButtonOf(OnScreenKeyKind kind, bool random) => kind switch
    {
        OnScreenKeyKind.Page => PadButton.RightTrigger,
        OnScreenKeyKind.Shift => PadButton.LeftStick,
        OnScreenKeyKind.Delete => PadButton.West,
        OnScreenKeyKind.Random => random ? null : PadButton.Start,
        _ => null,
    };

    /// <summary>
    /// Delete gets no word, so _Draw paints the backspace symbol in its place.
    /// </summary>
    private static string Word(OnScreenKeyboard m, OnScreenKey key) => key.Kind switch
    {
        OnScreenKeyKind.Shift or OnScreenKeyKind.Random => UiFonts.Caps(m.Label(key)),
        OnScreenKeyKind.Delete => "",
        _ => m.Label(key),
    };

    public override void _Draw()
    {
        if (_model is not { } m) return;
        var d = UiDraw.Begin(this);
        var unit = KeySize().rowHeight;
        var fontPx = d.FontPx(MathF.Round(unit * 0.5f));
        var btnPx = d.FontPx(24f);
        var glyphSize = (int)MathF.Round(d.Px(MathF.Min(40f, unit * 0.6f)));
        var pad = d.Px(8f);
        var keys = m.Keys;
        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys[i].Key;
            // Pressed state marks an active Shift, and disabled greys out any key the model does
            // not offer.
            var state = UiStyle.State(i == m.Cursor, key.Kind == OnScreenKeyKind.Shift && m.Shifted, !m.Offered(key));
            var rect = d.Rect(KeyRect(i));
            var content = UiStyle.TextColor(state, UiColorRole.TitleText);
            d.Box(rect, UiStyle.Color(UiColorRole.Panel), UiStyle.BorderColor(state),
                d.Stroke(UiStyle.StateStroke(state)), d.Px(KeyRadius));
            if (key.Kind == OnScreenKeyKind.Character)
            {
                d.Text(rect, m.Label(key), UiFonts.Title, fontPx, content, HorizontalAlignment.Center);
                continue;
            }

            var word = Word(m, key);
            // Page words start at 40% of the row height and other words at 30%, but never below
            // the 24px button size.
            var wordSize = Math.Max(btnPx, d.FontPx(MathF.Round(unit * (key.Kind == OnScreenKeyKind.Page ? 0.4f : 0.3f))));
            var glyph = ButtonOf(key.Kind, m.HasRandom) is { } button ? _glyphs?.PadTexture(button, glyphSize) : null;
            var glyphWidth = glyph == null ? 0 : glyphSize;
            // Delete reserves 1.1 glyph widths for the backspace symbol; textWidth keeps that
            // value only when there is no word.
            var wordPx = key.Kind == OnScreenKeyKind.Delete ? MathF.Round(glyphSize * 1.1f) : 0f;
            var textWidth = wordPx;
            // Shrinks the word one pixel size at a time, stopping at 8, until it fits inside the
            // key minus padding on both sides, the glyph and its gap. For example, 114 - 16 - 32 -
            // 8 leaves 58 for the word.
            for (; word.Length > 0 && wordSize > 8 && UiFonts.Title.GetStringSize(word, HorizontalAlignment.Left, -1, wordSize).X > rect.Size.X - 2 * pad - glyphWidth - (glyph == null ? 0 : pad); wordSize--) { }
            if (word.Length > 0) textWidth = UiFonts.Title.GetStringSize(word, HorizontalAlignment.Left, -1, wordSize).X;
            var gap = glyph == null ? 0f : pad;
            var contentWidth = textWidth + glyphWidth + gap;
            var left = MathF.Round(rect.Position.X + (rect.Size.X - contentWidth) / 2f);
            // Shift and Random draw the glyph first and the word after it; Page and Delete draw
            // the word or symbol first with the glyph on the right.
            var wordLeft = key.Kind is OnScreenKeyKind.Shift or OnScreenKeyKind.Random && glyph != null ? left + glyphWidth + gap : left;
            var glyphLeft = key.Kind is OnScreenKeyKind.Shift or OnScreenKeyKind.Random ? left : left + textWidth + gap;
            if (glyph != null)
                d.Art(new Rect2(glyphLeft, MathF.Round(rect.Position.Y + (rect.Size.Y - glyphSize) / 2f), glyphSize, glyphSize), glyph, Colors.White);
            if (word.Length > 0)
                d.Text(new Rect2(wordLeft, rect.Position.Y, textWidth + 1, rect.Size.Y), word, UiFonts.Title, wordSize, content, HorizontalAlignment.Left);
            else DrawBackspace(new Rect2(wordLeft, rect.Position.Y + (rect.Size.Y - glyphSize * 0.7f) / 2f, wordPx, glyphSize * 0.7f), content, MathF.Max(1.5f, d.Px(2f)));
        }
    }

    /// <summary>Draws the backspace symbol: an outline pointing left with a cross in its body.</summary>
    private void DrawBackspace(Rect2 r, Color color, float width)
    {
        float x = r.Position.X, y = r.Position.Y, w = r.Size.X, h = r.Size.Y;
        // The left tip is half the height wide, with its point at mid-height; the last point
        // repeats the first to close the outline.
        var radius = h * 0.5f;
        var points = new[]
        {
            new Vector2(x + radius, y),
            new Vector2(x + w, y),
            new Vector2(x + w, y + h),
            new Vector2(x + radius, y + h),
            new Vector2(x, y + h / 2),
            new Vector2(x + radius, y),
        };
        DrawPolyline(points, color, width, true);
        var cx = x + radius + (w - radius) / 2;
        var cy = y + h / 2;
        // For example, h=20 gives a tip width of 10 and cross arms reaching 4 from the body's
        // centre.
        var k = h * 0.2f;
        DrawLine(new Vector2(cx - k, cy - k), new Vector2(cx + k, cy + k), color, width, true);
        DrawLine(new Vector2(cx - k, cy + k), new Vector2(cx + k, cy - k), color, width, true);
    }

    public override void _GuiInput(InputEvent e)
    {
        // The first key rect containing the click wins. Focus followed by Press sends the click
        // down the same Act path as Accept, and clicks between keys are left unaccepted.
        if (_model is not { } m || e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        for (var i = 0; i < m.Keys.Count; i++)
            if (KeyRect(i).HasPoint(((InputEventMouse)e).Position))
            {
                m.Focus(i);
                Act(m.Press());
                QueueRedraw();
                AcceptEvent();
                return;
            }
    }

    // Probe kind "key": the slot rect of each key in keyboard-table order
    public (Control, Rect2)? ProbePart(string kind, int index) =>
        kind == "key" && _model is { } m && index >= 0 && index < m.Keys.Count ? (this, KeyRect(index)) : null;

    /// <summary>
    /// This is an empty range when no model exists.
    /// </summary>
    public string ProbeParts => UiProbeParts.Range("key", _model?.Keys.Count ?? 0);

    public string Describe()
    {
        // A hidden or unused keyboard reports only shown=0, and the greyed and keys counts cover
        // character keys only.
        if (_model is not { } m || !IsVisibleInTree()) return "keyboard: shown=0";
        var greyed = 0;
        var keys = 0;
        foreach (var slot in m.Keys)
            if (slot.Key.Kind == OnScreenKeyKind.Character)
            {
                keys++;
                if (!m.Offered(slot.Key)) greyed++;
            }
        return $"keyboard: shown=1 page={m.Page} shift={(m.Shifted ? 1 : 0)} key=\"{m.Label(m.Current)}\" row={m.Row} kind={m.Current.Kind} greyed={greyed} keys={keys}";
    }
}
