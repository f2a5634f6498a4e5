/*
 * Shows one button and one 3-D figure per class slot of the installed game, keeping the highlight
 * and the draw in the shared CharGenSession so they survive closing and reopening. The constructor
 * wires hover and click on each slot, builds the previews and records each slot's resting rects.
 * Open then fills the previews with bodies and idle animations from the session's portraits.
 * Update, run each frame while the screen is open, steps the idle drivers and eases each slot's
 * growth toward 1 for the highlighted class and 0 for the rest. ApplyGrowth then moves the
 * controls to match, and a click raises Selected with the slot index.
 */
namespace Pelbenia.Game.Gui.CharGen;

using Pelbenia.Core.World;
using Godot;

// The class selection screen: hovering highlights a class, a click reports it.
public sealed class ClassSelectionScreen
{
    /// <summary>
    /// Pixels added on each side at full growth, reached over GrowSeconds.
    /// </summary>
    private const int Growth = 10;
    private const float GrowSeconds = 0.25f;

    private readonly CharGenContext _context;
    private readonly GuiView _view;
    private readonly CharGenSession _session;
    private readonly CharacterPreview[] _previews = new CharacterPreview[6];
    private readonly IdleDriver[] _idles = new IdleDriver[6];
    private readonly float[] _grow = new float[6];
    /// <summary>
    /// Resting button and model rects per slot, which ApplyGrowth grows from.
    /// </summary>
    private readonly (Core.Formats.Gui.GuiRect, Core.Formats.Gui.GuiRect)[] _small =
        new (Core.Formats.Gui.GuiRect, Core.Formats.Gui.GuiRect)[6];

    public int[] Portraits => _session.ClassPortraits;

    public ClassSelectionScreen(CharGenContext context, CharGenSession session)
    {
        _context = context;
        _session = session;
        _view = context.View("classsel");
        if (_view == null)
        {
            return;
        }
        for (int i = 0; i < Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game).Count; i++)
        {
            ClassSlot slot = Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game)[i];
            // The lambdas capture this per-iteration copy; capturing i would give every handler
            // the loop's final value.
            int index = i;
            CharGenContext.OnHover(_view, $"BTN_SEL{slot.Slot}", () => Highlight(index));
            CharGenContext.OnClick(_view, $"BTN_SEL{slot.Slot}", () => Selected?.Invoke(index));
            _previews[i] = context.Preview(_view, $"3D_MODEL{slot.Slot}", "cgbody_light");
            // A missing control gives a default rect, so the growth still has something to apply
            // to.
            Core.Formats.Gui.GuiRect button = _view.Find($"BTN_SEL{slot.Slot}")?.Definition.Extent ?? default;
            Core.Formats.Gui.GuiRect box = _view.Find($"3D_MODEL{slot.Slot}")?.Definition.Extent ?? default;
            // The first slot is designed grown; the others rest at their
            // designed extents.
            _small[i] = i == 0 ? (Grown(button, -Growth), Grown(box, -Growth)) : (button, box);
        }
        CharGenContext.OnClick(_view, "BTN_BACK", () => Cancelled?.Invoke());
        CharGenContext.OnHover(_view, "BTN_BACK", () => Highlight(-1));
    }

    public event System.Action<int> Selected;

    public event System.Action Cancelled;

    public void Open()
    {
        if (_view == null)
        {
            return;
        }
        System.Random random = _context.Random;
        // Remembering the draw lets Show skip the rebuild until the session draws again.
        _builtDraw = _session.ClassDraw;
        for (int i = 0; i < Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game).Count; i++)
        {
            int slot = Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game)[i].ClassId;
            // A negative portrait gives appearance -1, so Body returns null and that slot gets no
            // idle driver.
            int appearance = Portraits[i] >= 0
                ? Core.Game.ObjectAppearance.PlayerAppearance(_context.Data, Portraits[i], slot) : -1;
            World.Creature figure = _context.Body(appearance, slot);
            _previews[i]?.Show(figure, "pause1", null, "camerahook", 0f);
            // Idle poses alternate at random between pause1 and pause2, and fidgets come from
            // Fidgets. The last value is (Rand % 201 + 100) * 0.1, which ranges from 10.0 to 30.0.
            _idles[i] = figure == null ? null : new IdleDriver(figure, random,
                _ => (IdleDriver.Rand(_) % 2) == 0 ? "pause1" : "pause2",
                _ => Fidgets[IdleDriver.Rand(_) % Fidgets.Length],
                _ => (IdleDriver.Rand(_) % 201 + 100) * 0.1f);
            _idles[i]?.Start(true, true);
        }
        ShowHighlight();
        // The highlighted class starts grown.
        for (int i = 0; i < _grow.Length; i++)
        {
            // Growth is set outright rather than eased, so the highlighted class is already full
            // size when the screen appears.
            _grow[i] = i == _session.HighlightedClass ? 1 : 0;
        }
        ApplyGrowth();
        _view.Visible = true;
    }

    // The screen goes away and comes back without its 3-D views being
    // rebuilt; they are rebuilt only when the draw changes.
    public void Show()
    {
        if (_builtDraw != _session.ClassDraw)
        {
            Open();
            return;
        }
        if (_view != null)
        {
            ShowHighlight();
            _view.Visible = true;
        }
    }

    internal GuiView View => _view;

    // The left and right arrows move the highlight; all four arrows are
    // consumed.
    public bool HandleKey(InputEventKey key)
    {
        // Keys are handled only while the screen is visible and OriginalPadInput is dispatching;
        // otherwise they pass through.
        if (!IsOpen || !OriginalPadInput.Dispatching)
        {
            return false;
        }
        if (key.Keycode is Key.Left or Key.Right)
        {
            int count = Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game).Count;
            int current = _session.HighlightedClass;
            // With no highlight the first class is chosen. Otherwise the step wraps: with 6 slots,
            // Left from 0 gives (0 + 5) % 6 = 5, and Right from 5 gives 0.
            int previous = current < 0 ? 0
                : (current + (key.Keycode == Key.Left ? count - 1 : 1)) % count;
            GuiControlNode.PlaySound(1);
            Highlight(previous);
        }
        // Up and Down are reported as handled even though they change nothing, so no other handler
        // acts on them.
        return key.Keycode is Key.Down or Key.Left or Key.Up or Key.Right;
    }

    // The pad's A clicks the highlighted class.
    internal bool PadChoose()
    {
        int current = _session.HighlightedClass;
        // Buttons are numbered from 1, so highlighted index 0 clicks BTN_SEL1.
        GuiControlNode button = IsOpen && current >= 0 ? _view?.Find($"BTN_SEL{current + 1}") : null;
        if (button == null)
        {
            return false;
        }
        button.Click();
        return true;
    }

    // The highlighted class's button.
    internal string PadSelected
    {
        get
        {
            int current = _session.HighlightedClass;
            // Names the same control PadChoose clicks, or null when nothing is highlighted.
            return current < 0 ? null : "BTN_SEL" + (current + 1);
        }
    }

    public void Close()
    {
        if (_view != null)
        {
            _view.Visible = false;
        }
    }

    public bool IsOpen => _view?.Visible == true;

    public void Update(float delta)
    {
        if (!IsOpen)
        {
            return;
        }
        foreach (IdleDriver idle in _idles)
        {
            idle?.Update(delta);
        }
        bool changed = false;
        for (int i = 0; i < _grow.Length; i++)
        {
            float target = i == _session.HighlightedClass ? 1 : 0;
            // The exact comparison settles because MoveToward lands exactly on the target. At a
            // delta of 0.05 the step is 0.2, so growth goes 0 → 1 in five frames.
            if (_grow[i] != target)
            {
                _grow[i] = Mathf.MoveToward(_grow[i], target, delta / GrowSeconds);
                changed = true;
            }
        }
        if (changed)
        {
            // Controls are moved only on frames where some growth changed.
            ApplyGrowth();
        }
    }

    // Every button and model grows by its share of the growth; class one
    // rests at its designed rect shrunk by the growth.
    private void ApplyGrowth()
    {
        if (_view == null)
        {
            return;
        }
        for (int i = 0; i < _grow.Length; i++)
        {
            // Half growth rounds to 5 pixels on each side.
            int size = Mathf.RoundToInt(Growth * _grow[i]);
            if (_view.Find($"BTN_SEL{i + 1}") is { } button)
            {
                _view.Move(button, Grown(_small[i].Item1, size));
            }
            if (_view.Find($"3D_MODEL{i + 1}") is { } model)
            {
                _view.Move(model, Grown(_small[i].Item2, size));
            }
        }
    }

    private static Core.Formats.Gui.GuiRect Grown(Core.Formats.Gui.GuiRect r, int by)
    {
        // `by` may be negative: the first slot's resting rect is shrunk.
        return new Core.Formats.Gui.GuiRect(r.Left - by, r.Top - by,
                                            r.Width + 2 * by, r.Height + 2 * by);
    }

    private void Highlight(int index)
    {
        // Labels are refreshed only when the session's call returns true.
        if (_session.HighlightClass(index))
        {
            ShowHighlight();
        }
    }

    private void ShowHighlight()
    {
        int selected = _session.HighlightedClass;
        for (int i = 0; i < Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game).Count; i++)
        {
            if (_view?.Find($"BTN_SEL{i + 1}") is { } button)
            {
                button.ForceHilight = i == selected;
            }
        }
        // The labels follow the session's described class, which is read separately from the
        // highlighted one. The gender label is chosen by whether the slot's Gender is 0.
        ClassSlot slot = Core.World.CharacterCreation.SlotsFor(_context.Data.Install.Game)[_session.DescribedClass];
        string gender = _context.String(slot.Gender == 0 ? 646 : 647);
        CharGenContext.SetText(_view, "LBL_CLASS", gender + " " + _context.ClassName(slot.ClassId));
        CharGenContext.SetText(_view, "LBL_DESC", _context.String(slot.DescriptionStrRef));
    }

    private static readonly string[] Fidgets = { "greeting", "hturnl", "hturnr", "pausebrd", "pausesh", "pause3" };

    /// <summary>
    /// Because this starts at -1, the first Show runs Open unless the session's draw is also -1.
    /// </summary>
    private int _builtDraw = -1;
}
