using System.Collections.Generic;

namespace Pelbenia.Core.Game;

/// <summary>
/// Swallows keys pressed while Alt is held, together with their echoes,
/// until they are released.
/// </summary>
public sealed class AltChords
{
    /// <summary>
    /// Key ids for the left and right Alt keys.
    /// </summary>
    public const int LeftAlt = 26;
    public const int RightAlt = 27;

    private readonly HashSet<int> _heldBack = new();

    /// <summary>
    /// Decides whether a key event should be let through.
    ///
    /// - Alt itself: let it through.
    /// - Release: forget it, let it through.
    /// - Press while alt is held: remember it, swallow it.
    /// - Echo of a remembered key: swallow it.
    /// - Anything else: forget it, let it through.
    /// </summary>
    public bool Allows(int keyId, bool pressed, bool echo, bool altHeld)
    {
        // Alt keys are never held back, so their own releases always pass.
        if (keyId is LeftAlt or RightAlt)
        {
            return true;
        }

        // A release clears the key even if it was never swallowed; removing an absent id does
        // nothing.
        if (!pressed)
        {
            _heldBack.Remove(keyId);
            return true;
        }

        if (altHeld)
        {
            // Adding a key already held back is harmless; the set keeps one entry.
            _heldBack.Add(keyId);
            return false;
        }

        // An echo for a key swallowed earlier keeps being swallowed until
        // the key is released.
        if (echo)
        {
            return !_heldBack.Contains(keyId);
        }

        // A fresh press without Alt clears any stale entry, so its later echoes pass.
        _heldBack.Remove(keyId);
        return true;
    }
}
