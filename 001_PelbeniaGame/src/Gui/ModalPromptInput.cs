using Godot;
using Godot.Bridge;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Routes key and pad input to the top modal prompt while no text field has focus. Escape cancels and
/// Enter accepts the top prompt; the console key is never taken.
/// </summary>
public partial class ModalPromptInput : Node
{
    public ModalPromptInput()
    {
        Name = nameof(ModalPromptInput);
        // Always keeps prompts answerable while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Input(InputEvent @event)
    {
        var prompt = ModalPrompts.Top;
        // A focused LineEdit or TextEdit keeps its typing, so no prompt steals keys while the
        // player writes.
        var edit = GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit;
        if (!edit && prompt is IModalInputPrompt input)
        {
            // A prompt may claim the event first as its own pause handling; that wins over every
            // other rule here.
            if (input.PromptPause(@event))
            {
                // HeldInput still sees the event so held-key state stays consistent after it is
                // marked handled.
                HeldInput.OnEvent(@event);
                GetViewport().SetInputAsHandled();
                return;
            }

            if (input.BlocksInput && @event is InputEventJoypadButton or InputEventJoypadMotion)
            {
                // Gameplay must not move behind the modal.
                if (prompt is IModalPadPrompt pad) pad.PromptPad(@event);
                GetViewport().SetInputAsHandled();
                return;
            }
            else if (input.BlocksInput && @event is InputEventKey blockedKey && blockedKey.Pressed
                     && blockedKey.Keycode is not (Key.Quoteleft or Key.Asciitilde or Key.Escape or Key.Enter or Key.KpEnter))
            {
                // The console key, Escape and Enter fall through; everything else stays inert under an input modal.
                HeldInput.OnEvent(@event);
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // Text prompts get printable keys; the console key, Escape and Enter are left for the
        // branches below.
        if (prompt is IModalTextPrompt text && !edit && @event is InputEventKey textKey && textKey.Pressed
            && textKey.Keycode is not (Key.Quoteleft or Key.Asciitilde or Key.Escape or Key.Enter or Key.KpEnter))
        {
            if (text.PromptKey(textKey))
            {
                HeldInput.OnEvent(@event);
                GetViewport().SetInputAsHandled();
            }
        }
        else if (@event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            if (prompt is IModalPadPrompt padPrompt && padPrompt.PromptPad(@event)) GetViewport().SetInputAsHandled();
        }
        else if (@event is InputEventKey { Keycode: Key.Escape or Key.Enter or Key.KpEnter } key)
        {
            // Escape cancels and Enter accepts the top prompt.
            if (prompt != null && !edit)
            {
                // The top prompt is captured before handling, since cancel or accept may close it
                // and change ModalPrompts.Top.
                var modal = prompt;
                HeldInput.OnEvent(@event);
                GetViewport().SetInputAsHandled();
                // Release and echo events are consumed too, so a held Escape or Enter can't leak
                // to gameplay, but only a fresh press cancels or accepts.
                if (key is not { Pressed: true, Echo: false }) return;
                if (key.Keycode == Key.Escape) modal.PromptCancel();
                else modal.PromptAccept();
            }
        }
    }
}
