namespace Pelbenia.Core.World;

/// <summary>
/// What the weapon-visibility decision is given this poll: the combat flag, the weapon
/// clip's draw/stow times and the behaviour's own readiness inputs. `Suppressed` is a
/// feature being turned off (setting, cutscene, inventory); the weapon belongs in the hand.
///
/// `Conversation` and `ReadyStance` are the non-combat readiness layer: together, outside
/// combat, they keep or bring the weapon into the hand.
///
/// `DeflectionArrivesAt` is the arrival time of the nearest detected deflection, or NaN
/// when there is none. Before it arrives a holstered hand reaches for the weapon; a
/// drawn weapon stays drawn until a trailing window after it has passed.
///
/// `EnemySeen` keeps the weapon drawn while a hostile is in sight.
/// </summary>
public readonly record struct HolsterInput(
    bool Eligible,
    bool Combat,
    bool WeaponClip,
    float? DrawClipTime,
    float DrawEventTime,
    float SheathSeconds,
    bool BladeLit,
    bool Casting = false,
    bool Conversation = false,
    bool ReadyStance = false,
    bool Suppressed = false,
    bool Using = false,
    bool ScriptPose = false,
    bool EnemySeen = false,
    double DeflectionArrivesAt = double.NaN);

/// <summary>
/// Whether the active weapon is drawn or holstered this frame, with draw, sheath and
/// grab transitions in between.
/// </summary>
public sealed class HolsterState
{
    private enum Phase { InHand, Holstered, Drawing, Sheathing, Grabbing }

    private Phase _phase;
    private double _since;
    private bool _placed;
    private double _grabStart;
    private double _grabEnd;
    private double _combatSince = double.NaN;

    // Grabbing is the hand's transit toward the hilt ahead of an arriving deflection.
    public bool Holstered => _phase is Phase.Holstered or Phase.Drawing or Phase.Grabbing;
    public bool Grabbing => _phase == Phase.Grabbing;

    public HolsterStep Update(in HolsterInput input, double now)
    {
        if (input.Combat)
        {
            if (double.IsNaN(_combatSince)) _combatSince = now;
        }
        else _combatSince = double.NaN;

        if (input.Suppressed)
        {
            bool wasSheathing = _phase == Phase.Sheathing, wasDrawing = _phase == Phase.Drawing;
            ToHand();
            return new(true, false, false, wasSheathing, false, wasDrawing, 0, false, 0);
        }

        // Outside combat, a ready stance during conversation keeps the weapon in hand.
        bool restAway = !input.Combat && input.ReadyStance && input.Conversation;

        if (!input.Eligible) { bool wasSheathing = _phase == Phase.Sheathing; Reset(Phase.InHand); return new(true, false, false, wasSheathing, false, false, 0, false, 0); }

        if (!_placed)
        {
            _placed = true;
            // On the first poll after construction or ItemsChanged, placement depends only on
            // current inputs; a weapon clip, combat or ready conversation put it in hand,
            // otherwise a draw clip in progress decides.
            _phase = input.Combat || input.WeaponClip || restAway
                         ? Phase.InHand
                         : input.DrawClipTime is null ? Phase.Holstered : Phase.InHand;
        }

        double arrives = input.DeflectionArrivesAt;
        // A deflection still to arrive draws a holstered hand; the drawn weapon then stays
        // out through a trailing window after the arrival.
        bool parrying = !double.IsNaN(arrives) && now < arrives;
        bool armingParry = !double.IsNaN(arrives) && now < arrives + 4.0;
        // Only a holstered or drawing hand reaches for the weapon; casting, using or a script pose
        // block the reach, and an in-hand weapon is left as is.
        if (parrying && _phase is Phase.Holstered or Phase.Drawing &&
            !input.Casting && !input.Using && !input.ScriptPose)
        {
            bool fromHolster = _phase == Phase.Drawing;
            // The weapon must be ready 0.111 s before arrival; if that point has already passed,
            // the weapon goes straight to the hand with no grab.
            double ready = arrives - 0.111f;
            float ignite = IgniteSeconds(arrives, now);
            if (ready <= now)
            {
                _phase = Phase.InHand;
                return new(true, false, false, false, false, fromHolster, 0, !input.BladeLit, ignite);
            }
            // The grab ends at the ready point, or after 0.15 s if that comes first.
            _phase = Phase.Grabbing;
            _grabStart = now;
            // Example: arrival 0.5 s away gives ready at 0.389 s, so the grab ends after 0.15 s;
            // arrival 0.2 s away ends it at 0.089 s.
            _grabEnd = System.Math.Min(ready, now + 0.15);
            return new HolsterStep(false, false, false, false, false, fromHolster, 0, !input.BladeLit, ignite);
        }

        switch (_phase)
        {
            case Phase.Grabbing:
                // A weapon clip or the deadline ends the transit in the hand.
                _phase = input.WeaponClip || now >= _grabEnd
                             ? Phase.InHand
                             : Phase.Grabbing;
                return _phase == Phase.Grabbing
                    ? new(false, false, false, false, false, false, (float)System.Math.Clamp((now - _grabStart) / (_grabEnd - _grabStart), 0, 1), false, 0)
                    : new(true, false, false, false, false, false, 0, false, 0);
            case Phase.Holstered:
                if (input.DrawClipTime is { } drawTime)
                {
                    // A draw clip already playing counts as drawn once it passes the draw event
                    // time; before then the phase stays holstered.
                    if (drawTime >= input.DrawEventTime) _phase = Phase.InHand;
                }
                else if (input.WeaponClip || restAway)
                {
                    _phase = Phase.InHand;
                }
                else if (input.Combat && !input.Casting && !input.Using && !input.ScriptPose
                         && now - _combatSince >= 0.10)
                {
                    // Combat held for 0.10 s triggers the draw; shorter flickers are ignored.
                    _phase = Phase.Drawing;
                    _since = now;
                    return new(false, true, false, false, false, false, 0, false, 0);
                }
                break;
            case Phase.Drawing:
                // Without a clip, the draw finishes 0.12 s after the draw event time has elapsed
                // since it began.
                if (input.WeaponClip || restAway || now - _since >= 0.12f + input.DrawEventTime
                    || input.DrawClipTime is { } drawn && drawn >= input.DrawEventTime)
                {
                    _phase = Phase.InHand;
                }
                else if (input.Casting || input.Using || input.ScriptPose)
                {
                    // Casting, using or a script pose cancels a draw that has not finished,
                    // returning the weapon to the holster.
                    _phase = Phase.Holstered;
                }
                break;
            case Phase.Sheathing:
                // Any reason to hold the weapon aborts the sheath back into the hand, igniting the
                // blade only for a pending deflection.
                if (input.Combat || input.WeaponClip || restAway
                    || input.DrawClipTime is not null || input.ScriptPose
                    || input.EnemySeen || parrying)
                {
                    Reset(Phase.InHand);
                    return new(true, false, false, true, false, false, 0,
                        parrying && !input.BladeLit, IgniteSeconds(arrives, now));
                }
                if (input.Using)
                {
                    _phase = Phase.Holstered;
                    return new(false, false, false, true, false, false, 0, false, 0);
                }

                // Example: with SheathSeconds 0.8, a sheath begun at t=10 completes on the first
                // poll at or after t=10.8.
                if (now - _since >= input.SheathSeconds) _phase = Phase.Holstered;
                break;
            case Phase.InHand:
                if (!(input.Combat || input.WeaponClip || restAway
                      || input.DrawClipTime is not null || input.ScriptPose || input.EnemySeen || armingParry))
                {
                    // Using an item skips the sheath animation and holsters at once.
                    if (input.Using) { _phase = Phase.Holstered; return new(false, false, false, false, input.BladeLit, false, 0, false, 0); }
                    else { _phase = Phase.Sheathing; _since = now; return new(true, false, true, false, input.BladeLit, false, 0, false, 0); }
                }
                break;
        }
        return new(!Holstered, false, false, false, false, false, 0, false, 0);
    }

    private void Reset(Phase phase)
    {
        _phase = phase;
    }

    /// Time left until the deflection arrives, clamped to 0.08–0.8 s; 0 when there is none.
    private static float IgniteSeconds(double arrives, double now)
    {
        if (double.IsNaN(arrives)) return 0f;
        // Example: arrival 1.2 s away gives 0.8; 0.03 s away, or already passed, gives 0.08.
        return (float)System.Math.Clamp(arrives - now, 0.08, 0.8f);
    }

    /// <summary>
    /// Puts the weapon in the hand at once. Returns whether a draw or sheath was in flight.
    /// </summary>
    public bool ToHand()
    {
        bool busy = _phase is Phase.Drawing or Phase.Sheathing;
        _placed = true;
        Reset(Phase.InHand);
        return busy;
    }

    /// <summary>
    /// Aborts an in-flight sheath, leaving the weapon in the hand. Returns whether one was in
    /// flight.
    /// </summary>
    public bool StopSheath()
    {
        if (_phase != Phase.Sheathing) return false;
        Reset(Phase.InHand);
        return true;
    }

    /// <summary>
    /// Forgets the cached placement after the items changed, so the next update places the
    /// weapon anew.
    /// </summary>
    public void ItemsChanged() { _placed = false; _phase = Phase.InHand; }
}
