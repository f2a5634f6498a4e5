using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using static Pelbenia.Core.Game.OptionsHubs;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// <c>optionsmain</c> and the option sub-hubs — screens that are their
/// button list. Each button gets its description line and opens its screen;
/// a Pelbenia button is added under the list.
/// </summary>
public abstract class OptionsHubPanel : OptionsPanel
{
    /// <summary>
    /// The Pelbenia sub-hub button every hub carries — <c>BTN_PELBENIA</c>.
    /// </summary>
    protected GuiControlNode PelbeniaButton { get; private set; }

    /// <summary>
    /// The hub's <c>BTN_<i>X</i></c> arm (<see cref="OptionsHubs.OptionButtons"/>):
    /// the button receives the description line, the screen push its arm.
    /// </summary>
    protected void BuildOptionButtons(int pelbeniaTop)
    {
        // The hub's own text lines.
        foreach (var (tag, key) in OptionButtons)
            Describe(Find(tag), key);

        // Each click pushes a fresh panel instance, so reopening a screen never reuses an old one.
        OnClick("BTN_GAMEPLAY", () => Host.Push(new GameplayOptionsPanel()));
        OnClick("BTN_FEEDBACK", () => Host.Push(new FeedbackOptionsPanel()));
        OnClick("BTN_AUTOPAUSE", () => Host.Push(new AutopauseOptionsPanel()));
        OnClick("BTN_GRAPHICS", () => Host.Push(new GraphicsOptionsPanel()));
        OnClick("BTN_SOUND", () => Host.Push(new SoundOptionsPanel()));

        // The Pelbenia button is a copy of the Sound button, placed at
        // pelbeniaTop with the next free id.
        var sound = Find("BTN_SOUND");
        // Without a Sound button to copy from, no Pelbenia button is added and PelbeniaButton stays
        // null.
        if (sound == null)
            return;
        var source = sound.Definition;
        // One above the highest id in the view, so the copied control never collides with an
        // existing id.
        var nextId = View.Controls.Max(c => c.Definition.Id) + 1;
        // A StrRef of -1 makes the caption the literal text instead of a string reference; a
        // source without text gives a caption-less copy.
        var caption = source.Text is { } text ? text with { Text = "Pelbenia", StrRef = -1 } : null;
        var definition = source.CopyAs("BTN_PELBENIA", nextId,
            source.Extent with { Top = pelbeniaTop },
            caption,
            new GuiMoveTo(source.Id, -1, -1, -1));
        PelbeniaButton = View.AddControl(definition);
        Wire(PelbeniaButton);
        // The description is built lazily on demand, so it reflects the install at the time it is
        // shown.
        Describe(PelbeniaButton, () => Fit(() => PelbeniaButtonDescription(Gui.Data.Install.Game, PelbeniaOptionsView.Original)));
        PelbeniaButton.Clicked += _ => Host.Push(new PelbeniaOptionsPanel());

        // Link the Sound button to the Pelbenia button.
        SetMoveTo(sound, null, PelbeniaButton);
    }
}

/// <summary>
/// <c>optionsmain.gui</c> — the in-game option menu.
/// </summary>
public sealed class MainOptionsHub : OptionsHubPanel
{
    protected override string GuiName => "optionsmain";
    protected override GuiControlNode InitialSelection => Find("BTN_GAMEPLAY");

    protected override void Build()
    {
        // The menu's own stack: the buttons of OptionButtons, top to bottom.
        var buttons = OptionButtons.Select(b => Find(b.Tag))
            .OfType<GuiControlNode>()
            .OrderBy(b => b.Definition.Extent.Top)
            .ToList();
        // With no known buttons the hub gets neither layout nor option or Pelbenia wiring.
        if (buttons.Count == 0) return;

        var first = buttons[0].Definition.Extent;
        var last = buttons[^1].Definition.Extent;
        // The spacing is the average gap between first and last; e.g. tops 100 and 220 over 4
        // buttons give a step of 40. A single button uses its height plus 5.
        var step = buttons.Count > 1 ? (last.Top - first.Top) / (buttons.Count - 1) : first.Height + 5;
        // Counts one more step than the buttons need, reserving room for the Pelbenia button that
        // goes below them.
        var stackHeight = buttons.Count * step + last.Height;
        // Centre the stack on the description label, when there is one.
        var descriptor = Find("LB_DESC")?.Definition.Extent;
        // The offset moves the first button so the stack's middle meets the label's middle;
        // without LB_DESC the buttons stay where they are.
        var stackTop = descriptor is { } d ? d.Top + d.Height / 2 - stackHeight / 2 - first.Top : 0;

        foreach (var node in buttons)
            View.Move(node, node.Definition.Extent with { Top = node.Definition.Extent.Top + stackTop });

        // The Pelbenia button goes one step under the moved last button, continuing the stack's
        // spacing.
        BuildOptionButtons(last.Top + stackTop + step);
    }

    public override void Back()
    {
        GuiControlNode.PlaySound(0);
        // The pop runs before saving, so Emptied has already fired when the save point is reached.
        Host.Pop(this);
        // Leaving the hub is a save point for the options.
        OptionsSavePoints.Reached(Options, OptionsEvent.HubClosed);
    }
}
