using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// A one-time power grant on the Ebon Hawk: once the player has had control for a
/// moment, a light- or dark-side power by the player's alignment, with a message.
/// </summary>
public sealed class AlignmentPowerGrant
{
    private GameWorld _world;

    public AlignmentPowerGrant(GameWorld world)
    {
        _world = world;
    }

    /// <summary>The module the grant fires in.</summary>
    public const string Module = "ebo_m12aa";

    /// <summary>The global number that must reach <see cref="Escaped"/> for the grant.</summary>
    public const string RevealGlobal = "K_CAPTURED_LEV";

    /// <summary>The value of <see cref="RevealGlobal"/> from which the grant is due.</summary>
    public const int Escaped = 10;

    /// <summary>How long the player must have control before the grant.</summary>
    public const float SettleSeconds = 1.5f;

    /// <summary>The dark-side power's spells.2da row.</summary>
    public const int ForceCrush = 177;

    /// <summary>The light-side power's spells.2da row.</summary>
    public const int ForceEnlightenment = 180;

    /// <summary>The good-evil value from which the light-side power is granted.</summary>
    public const int LightBar = 40;

    /// <summary>The messages shown with the light- and dark-side grants.</summary>
    public const uint LightMessage = 136053, DarkMessage = 136054;

    /// <summary>The icons shown with the light- and dark-side messages.</summary>
    public const string LightIcon = "lbl_ilside", DarkIcon = "lbl_idside";

    private const string CrushLabel = "FORCE_POWER_FORCE_CRUSH";
    private const string EnlightenmentLabel = "FORCE_POWER_FORCE_ENLIGHTENMENT";

    private bool? _due;
    private double? _controlSince;

    /// <summary>Whether the grant applies: outside TSL, with TSL's power rules on.</summary>
    public static bool Applies(GameData data) => !data.IsTsl && data.Features.TslPowerRules;

    /// <summary>
    /// Force Enlightenment from <see cref="LightBar"/> up, Force Crush below it,
    /// with the message and icon whichever it is.
    /// </summary>
    public static (int Power, uint Message, string Icon) For(int goodEvil) =>
        goodEvil >= LightBar
            ? (ForceEnlightenment, LightMessage, LightIcon)
            : (ForceCrush, DarkMessage, DarkIcon);

    /// <summary>Whether the creature already knows either power.</summary>
    public static bool Given(CreatureObject creature) =>
        creature.AllKnownPowers.Any(p => p is ForceCrush or ForceEnlightenment);

    /// <summary>
    /// Whether the player has control: nothing paused, hidden, in conversation,
    /// fading, in a message box or holding off clicks.
    /// </summary>
    public static bool PlayerHasControl(GameWorld world) => !world.IsPaused
        && !world.SceneHidden && world.Conversation is null && !world.DialogState
        && !world.HoldFade && !world.MessageBox.IsOpen && !world.IsFadeRunning
        && !world.FadeLocked && world.Time >= world.NoClicksUntil;

    /// <summary>Driven once per frame.</summary>
    internal void Update()
    {
        // Worked out once per instance on the first frame and kept, so a later change of module or
        // global does not restart the grant.
        _due ??= _world.ModuleName.Equals(Module, StringComparison.OrdinalIgnoreCase)
            && _world.Globals.GetNumber(RevealGlobal) >= Escaped;
        if (!_due.GetValueOrDefault()) return;

        // Any loss of control restarts the wait; the player needs SettleSeconds of control without
        // a break.
        if (!PlayerHasControl(_world)) { _controlSince = null; return; }

        // Set on the first controlled frame, so the wait runs from there.
        _controlSince ??= _world.Time;
        if (_world.Time - _controlSince.Value >= SettleSeconds) TryGrant();
    }

    private void TryGrant()
    {
        CreatureObject? player = _world.Player;
        // Only the main character receives the grant.
        if (player is null || !LevelRules.IsMainCharacter(player)) return;
        // Cleared before the checks below, so a failed grant, a known power or a wrong table row
        // all end the grant for good rather than retrying each frame.
        _due = false;

        if (Given(player)) return;
        var (power, message, icon) = For(player.GoodEvil);
        TwoDATable rows = _world.Data.Get2DA("spells");
        string label = power == ForceCrush ? CrushLabel : EnlightenmentLabel;
        // The row must exist and carry the expected label, so a spells.2da with different rows
        // grants no other power in its place.
        if (power >= rows.RowCount || !label.Equals(rows.GetString(power, "label"),
                StringComparison.OrdinalIgnoreCase))
        {
            _world.Log($"[powers] on the Ebon Hawk: spells.2da row {power} isn't TSL's " +
                $"{label}: no grant");
            return;
        }
        if (!_world.GrantSpell(player, power))
        {
            _world.Log($"[powers] on the Ebon Hawk: {player} (GoodEvil " +
                $"{player.GoodEvil}) has no Jedi class last: no {label}");
            return;
        }

        _world.Log($"[powers] on the Ebon Hawk: {player} (GoodEvil {player.GoodEvil}) " +
            $"learns {power} {label}");
        // The message numbers belong to the other game's talk table and are mapped to this run's;
        // no mapping means the power is kept but no popup is shown.
        uint? strRef = _world.Data.OtherGameStrRef(message);
        if (strRef is uint shown) _world.MessageBox.Show((int)shown, icon);
        else _world.Log($"[powers] TSL's string {message} isn't in the run's talk table: " +
            $"no popup");
    }
}
