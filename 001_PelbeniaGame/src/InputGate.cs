using System;

namespace Pelbenia.Game;

// What an entry of InputGates takes away while it is up; a request names the kinds it asks about.
[Flags]
public enum InputGate
{
    None = 0,
    // held input: movement keys, held buttons
    Held = 1 << 0,
    // all game input
    Blocked = 1 << 1,
    // the free look
    Look = 1 << 2,
    // the HUD's buttons and pointer
    Hud = 1 << 3,
    // the keys that open the menu screens
    MenuKey = 1 << 4,
    // the party switching keys
    Party = 1 << 5,
    // the status summary
    Summary = 1 << 6,
    // the area transition panel
    TransitPanel = 1 << 7,
    // panning the view at the screen's edges
    EdgePan = 1 << 8,
    // the camera's look and zoom
    Camera = 1 << 9,
    // holding the fade
    FadeHold = 1 << 10,
    // the quick save and quick load keys
    QuickSave = 1 << 11,
    // input reaching the world over an open menu
    OverMenu = 1 << 12,
    // activating objects
    Activate = 1 << 13,
}
