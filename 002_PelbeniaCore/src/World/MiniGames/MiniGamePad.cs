/*
 * Turns a stick position and pressed buttons into the steering and action flags of a
 * MiniGameInput. Stick handling depends only on the mini-game type, while the button mapping first
 * splits on the game kind and then on the type. ActionOf picks one action per button, and Press
 * records it on the input passed by reference.
 */
using System;
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.MiniGames;

// Converts stick positions into steering input.
public static class MiniGamePad
{
    // Adds the stick position to the direction.
    public static MiniGameInput AddStick(MiniGameInput input, int type, Vector2 stick)
    {
        // The turret adds both stick axes onto what keys already gave, then clamps: key steer 1
        // plus stick 0.5 gives 1.5, held at 1.
        if (type is (int)MiniGameType.TSL)
        {
            input.Steer = Math.Clamp(input.Steer + stick.X, -1, 1);
            input.Vertical = Math.Clamp(input.Vertical + stick.Y, -1, 1);
        }
        else if (stick.X != 0)
        {
            input.Steer = Math.Clamp(stick.X, -1, 1);
            input.StickSteer = input.Steer;
        }
        return input;
    }
}

// Maps mouse buttons and the gun keyboard key to mini game actions.
public static class MiniGameButtons
{
    // Action notified for a pressed mouse button or keyboard key.
    public static MiniGameAction ActionOf(GameKind game, int type, MiniGameButton button)
    {
        if (game != GameKind.TSL)
        {
            // Here the shoulder and trigger fire only in the turret type; the `when` guards both
            // of them.
            return button switch
            {
                MiniGameButton.MouseLeft or MiniGameButton.MGshoot or MiniGameButton.PadA => MiniGameAction.Fire,
                MiniGameButton.PadRightShoulder or MiniGameButton.PadTrigger when type == (int)MiniGameType.TSL => MiniGameAction.Fire,
                _ => MiniGameAction.None,
            };
        }

        if (type == (int)MiniGameType.TSL)
        {
            return button switch
            {
                MiniGameButton.MouseLeft or MiniGameButton.MouseRight or MiniGameButton.MGshoot or MiniGameButton.PadA
                    or MiniGameButton.PadRightShoulder or MiniGameButton.PadTrigger => MiniGameAction.Fire,
                _ => MiniGameAction.None,
            };
        }

        // The race maps the shoot key and right mouse button to Brake, not Fire.
        return button switch
        {
            MiniGameButton.MouseLeft or MiniGameButton.AccelerateKey => MiniGameAction.Accelerate,
            MiniGameButton.MouseRight or MiniGameButton.MGshoot => MiniGameAction.Brake,
            MiniGameButton.PadA => MiniGameAction.Accelerate,
            MiniGameButton.PadB => MiniGameAction.Brake,
            _ => MiniGameAction.None,
        };
    }

    // Applies the button's target state.
    public static void Press(ref MiniGameInput input, MiniGameAction action)
    {
        // Press sets flags only and never clears one; None leaves the input as it was.
        switch (action)
        {
            case MiniGameAction.Fire: input.Fire = true; break;
            case MiniGameAction.Accelerate: input.Accelerate = true; break;
            case MiniGameAction.Brake: input.Brake = true; break;
        }
    }
}
