/*
 * Dev console command handlers on the partial DevHost class, each taking a ConsoleCall and
 * returning a one-line text reply. Most of them reach a screen or layer through null-conditional
 * chains on Main's fields and fall back to a fixed "shown=0" style string when that screen isn't
 * built. The button commands ask a screen for the centre of a named control and hand that point,
 * with a mouse button letter and a hold time, to PressMouse. The option commands read and write
 * GameOptions and the options file on disk, and the loading commands build and drive the shared
 * LoadingScreen. Three nested types support focus lookups and control-line replies.
 */
using System.Globalization;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// Everything the dev console exposes.
///
/// Main stays the owner of the wiring - this reads its fields and calls its methods.
/// </summary>
internal sealed partial class DevHost
{
    /// <summary>
    /// Reads one option, or sets it first when a second argument is given; the reply always shows
    /// the value after any change.
    /// </summary>
    private string CmdOption(ConsoleCall c)
    {
        // Throws when there is no game data or it has no options, so nothing below runs without a
        // GameOptions.
        GameOptions options = _main._data?.Options
            ?? throw new ConsoleException("option: no options open");
        // Underscores stand for spaces so a multi-word key fits in one console word, e.g.
        // "auto_save" looks up "auto save".
        string name = c.Arg(0).Replace('_', ' ');
        // Lookup order decides which key wins when several sections share a name: the [Pelbenia]
        // section first, then the Pelbenia, extended and TSL main menu key lists, and only then
        // any [Game Options] key. Matches after the first are case-insensitive.
        OptionKey key = OptionsSchema.Find("Pelbenia", name)
            ?? OptionsSchema.PelbeniaKeys.FirstOrDefault(k =>
                string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase))
            ?? OptionsSchema.ExtendedKeys.FirstOrDefault(k =>
                string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase))
            ?? OptionsSchema.TslMainMenuKeys.FirstOrDefault(k =>
                string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase))
            ?? OptionsSchema.All.FirstOrDefault(k => k.Section == "Game Options"
                && string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ConsoleException($"option: no [Pelbenia], extended, TSL main menu or [Game Options] key '{name}'");
        if (c.Has(1))
        {
            // Case is folded first, so "ON" and "True" work. "on"/"true" become 1 and
            // "off"/"false" become 0; anything else must parse as an invariant-culture number.
            // "0.5" gives 0.5, while "0,5" fails with the usage error and nothing is stored.
            string text = c.Arg(1).ToLowerInvariant();
            double v = text switch
            {
                "on" or "true" => 1,
                "off" or "false" => 0,
                _ => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    ? d : throw c.Usage(),
            };
            options.Set(key, v);
        }
        // When Get has no stored value, the key's default is shown instead; the key formats either
        // value.
        return $"option: [{key.Section}] {key.Key}="
               + key.Format(options.Get(key) ?? options.DefaultOf(key));
    }

    private string CmdMainMenu(ConsoleCall _)
        => _main._mainMenu?.DescribePelbenia() ?? "mainmenu: shown=0";

    /// <summary>
    /// Presses one main menu entry named by a lowercase word.
    /// </summary>
    private string CmdMainMenuPress(ConsoleCall c)
    {
        if (_main._mainMenu is null) return "mainmenu: shown=0";
        // An unknown word throws the usage error before anything is pressed.
        MainMenuEntry entry = c.Arg(0).ToLowerInvariant() switch
        {
            "newgame" => MainMenuEntry.NewGame,
            "loadgame" => MainMenuEntry.LoadGame,
            "movies" => MainMenuEntry.Movies,
            "options" => MainMenuEntry.Options,
            "exit" => MainMenuEntry.Exit,
            _ => throw c.Usage(),
        };
        return _main._mainMenu.PressPelbenia(entry);
    }

    /// <summary>
    /// Puts the main menu screen up and describes it.
    /// </summary>
    private string CmdShowMainMenu(ConsoleCall _)
    {
        if (_main._mainMenu is null) return "mainmenu: shown=0";
        // The null check above keeps ShowMainMenu from running when no main menu exists; the
        // describe below checks again after the show.
        _main.ShowMainMenu();
        return _main._mainMenu?.DescribeScene() ?? "mainmenu: shown=0";
    }

    private string CmdMovies(ConsoleCall _)
        => _main._mainMenu?.DescribeMovies() ?? "movies: closed";

    private string CmdMenuMusic(ConsoleCall _)
        => $"menumusic: {_main._menuMusic?.Describe() ?? "none"}";

    private string CmdCharGen(ConsoleCall _)
        => _main._charGen?.Describe() ?? "chargen: shown=0";

    private string CmdCharGenType(ConsoleCall c)
    {
        // "-c" counts only as the first argument. It sets keepTabs and is left out of the name, so
        // "-c Big_Name" types "Big Name" with keepTabs true.
        bool keepTabs = c.Has(0) && c.Arg(0) == "-c";
        IEnumerable<string> words = c.Args.Skip(keepTabs ? 1 : 0).Select(w => w.Replace('_', ' '));
        return _main._charGen?.TypeName(string.Join(" ", words), keepTabs)
               ?? "chargen: shown=0";
    }

    private string CmdMenuPelbenia(ConsoleCall _)
        => _main._screens?.Menu?.Pelbenia?.Describe() ?? "pelbenia menu: shown=0 (not built)";

    /// <summary>
    /// The first host whose PadDescribe gives non-null wins, in this order. An open confirm box
    /// reports ahead of character generation, and so on down to the in-game menu.
    /// </summary>
    private string CmdPadFocus(ConsoleCall _)
        => _main._screens?.Confirm?.PadDescribe()
           ?? _main._charGen?.PadDescribe()
           ?? _main._mainMenu?.PadDescribe()
           ?? _main._screens?.Menu?.LevelUp?.PadDescribe()
           ?? _main._screens?.Container?.PadDescribe()
           ?? _main._screens?.Party?.PadDescribe()
           ?? _main._screens?.Menu?.PadDescribe()
           ?? "padfocus: host=none";

    /// <summary>
    /// Tooltips without their sources; the hover command below is the same call with sources
    /// included.
    /// </summary>
    private string CmdTooltip(ConsoleCall _)
        => _main._tooltips?.Describe(sources: false)
           ?? "tooltip: shown=0 (no tooltip layer)";

    private string CmdHoverTooltip(ConsoleCall _)
        => _main._tooltips?.Describe(sources: true)
           ?? "tooltip: shown=0 (no tooltip layer)";

    private string CmdPartyScreen(ConsoleCall _)
        => _main._screens?.Party?.DescribePelbenia() ?? "party: shown=0";

    private string CmdStoreScreen(ConsoleCall _)
        => _main._screens?.Store?.DescribePelbenia() ?? "store: shown=0";

    /// <summary>
    /// Automation steps run only while the store is open; otherwise nothing is driven and the reply
    /// is "store: shown=0".
    /// </summary>
    private string CmdStoreAutomate(ConsoleCall c)
    {
        StoreScreen? s = _main._screens?.Store;
        return s is null || !s.IsOpen
            ? "store: shown=0"
            : $"store {c.Arg(0)}: {s.Automate(c.Arg(0))}";
    }

    private string CmdLevelUp(ConsoleCall _)
        => _main._screens?.Menu?.LevelUp?.DescribePelbenia() ?? "levelup: shown=0";

    private string CmdUpgradeWindow(ConsoleCall _)
        => _main._screens?.Upgrade?.DescribePelbenia() ?? "upgrade: shown=0";

    private string CmdHudDescribe(ConsoleCall _)
        => _main._screens?.Hud?.DescribePelbenia() ?? "hud: shown=0";

    /// <summary>The HUD's target-box rows.</summary>
    private string CmdHudTargets(ConsoleCall _)
        => _main._screens?.Hud?.DescribeTargetBoxes() ?? "targetboxes: none";

    /// <summary>The HUD's own-group bar rows.</summary>
    private string CmdHudBars(ConsoleCall _)
        => _main._screens?.Hud?.DescribeBarBoxes() ?? "barboxes: none";

    /// <summary>The gamepad cursor over the HUD.</summary>
    private string CmdHudPad(ConsoleCall _)
        => _main._screens?.Hud?.DescribePadHud() ?? "padhud: shown=0";

    /// <summary>How the HUD is drawn, given whether floating text is visible and
    /// whether the pause screen is shown.</summary>
    private string CmdHudDrawn(ConsoleCall _)
    {
        AreaScreens? s = _main._screens;
        // A missing floating-text or pause layer counts as not visible and not shown.
        return s?.Hud is null
            ? "huddrawn: up=0"
            : s.Hud.DescribeDrawn(s.FloatingText?.Visible == true, s.Pause?.Shown == true);
    }

    /// <summary>The HUD's combat readout.</summary>
    private string CmdHudCombatBand(ConsoleCall _)
        => _main._screens?.Hud?.DescribeCombatBand() ?? "combatband: shown=0";

    /// <summary>Moves the mouse to the HUD's named art button at its centre and
    /// hands the given mouse button to the press.</summary>
    private string CmdHudButton(ConsoleCall c)
    {
        // The HUD press defaults to the "-" button and prints one decimal place; the other button
        // commands default to "l" and print whole numbers.
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "-";
        // A tag with no point on the HUD throws, so no press happens.
        Vector2 at = _main._screens?.Hud?.PelbeniaPoint(tag)
            ?? throw new ConsoleException($"hudmouse: no {tag} shown on Pelbenia's HUD");
        // Every button command here uses a 0.05 hold, except the pazaak one, which takes its hold
        // from an argument.
        PressMouse(button, 0.05f, at: at);
        return FormattableString.Invariant($"hudmouse: {tag} at {at.X:0.0},{at.Y:0.0}");
    }

    /// <summary>Presses the in-game menu's named control at its centre the way a
    /// click does.</summary>
    private string CmdMenuButton(ConsoleCall c)
    {
        // Same pattern as the HUD press, but against the in-game menu's controls.
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "l";
        Vector2 at = _main._screens?.Menu?.Pelbenia?.Point(tag)
            ?? throw new ConsoleException($"menumouse: no {tag} shown in Pelbenia's in-game menu");
        PressMouse(button, 0.05f, at: at);
        return FormattableString.Invariant($"menumouse: {tag} at {at.X:0},{at.Y:0}");
    }

    /// <summary>Presses one of the open workbench window's named controls at its
    /// centre; fails when the named control isn't up.</summary>
    private string CmdUpgradeButton(ConsoleCall c)
    {
        // Uses the upgrade screen's PelbeniaPoint; an absent control throws before any press.
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "l";
        Vector2 at = _main._screens?.Upgrade?.PelbeniaPoint(tag)
            ?? throw new ConsoleException($"upgrademouse: no {tag} shown in Pelbenia's workbench window");
        PressMouse(button, 0.05f, at: at);
        return FormattableString.Invariant($"upgrademouse: {tag} at {at.X:0},{at.Y:0}");
    }

    /// <summary>What the workbench / lab station window shows.</summary>
    private string CmdItemStation(ConsoleCall _)
        => _main._screens?.ItemStation?.Describe() ?? "station: shown=0";

    /// <summary>Drives the station window by a named automation step.</summary>
    private string CmdItemStationPress(ConsoleCall c)
    {
        // Like the store automation, the step runs only while the station window is open.
        ItemStationScreen? s = _main._screens?.ItemStation;
        return s is null || !s.IsOpen
            ? "station: shown=0"
            : $"station {c.Arg(0)}: {s.Automate(c.Arg(0))}";
    }

    /// <summary>Presses the station window's named control at its centre the way a
    /// click does.</summary>
    private string CmdItemStationButton(ConsoleCall c)
    {
        // Same press pattern, using the item station's Point lookup.
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "l";
        Vector2 at = _main._screens?.ItemStation?.Point(tag)
            ?? throw new ConsoleException(
                $"stationmouse: no {tag} shown in the workbench / lab station window");
        PressMouse(button, 0.05f, at: at);
        return FormattableString.Invariant($"stationmouse: {tag} at {at.X:0},{at.Y:0}");
    }

    /// <summary>The galaxy map window in Pelbenia's own controls.</summary>
    private string CmdGalaxyMap(ConsoleCall _)
        => _main._screens?.GalaxyMap?.DescribePelbenia() ?? "galaxymap: shown=0";

    /// <summary>Presses one of the galaxy map window's named controls at its centre.</summary>
    private string CmdGalaxyMapButton(ConsoleCall c)
    {
        // Same press pattern, using the galaxy map's PelbeniaPoint lookup.
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "l";
        Vector2 at = _main._screens?.GalaxyMap?.PelbeniaPoint(tag)
            ?? throw new ConsoleException($"galaxymapmouse: no {tag} shown in Pelbenia's galaxy map window");
        PressMouse(button, 0.05f, at: at);
        return FormattableString.Invariant($"galaxymapmouse: {tag} at {at.X:0},{at.Y:0}");
    }

    /// <summary>The pazaak side-game window's own screen.</summary>
    private string CmdPazaak(ConsoleCall _)
        => _main._screens?.Pazaak?.DescribePelbenia() ?? "pazaak: shown=0";

    /// <summary>The swoop mini-game's HUD state and whether its 3D HUD is showing.</summary>
    private string CmdSwoopHud(ConsoleCall _)
    {
        // A null SwoopHudState means the swoop HUD isn't up.
        string? hud = _main.SwoopHudState;
        // The 3d_hud flag treats a missing mini-game differently in the two branches. With no HUD
        // state it reads 1 only when HudHidden is exactly false, so no mini-game gives 0. With a
        // HUD state it reads 0 only when HudHidden is exactly true, so no mini-game gives 1.
        return hud is null
            ? $"swoop: shown=0 3d_hud={(_main._area?.MiniGame?.HudHidden == false ? 1 : 0)}"
            : $"swoop: shown=1 3d_hud={(_main._area?.MiniGame?.HudHidden == true ? 0 : 1)} {hud}";
    }

    /// <summary>Presses one of the pazaak window's named controls at its centre the way a
    /// click does.</summary>
    private string CmdPazaakButton(ConsoleCall c)
    {
        string tag = c.Arg(0);
        string button = c.Has(1) ? c.Arg(1) : "l";
        // The optional third argument is the press's hold in seconds; a missing or unparsable
        // value falls back to 0.05.
        float frac = c.Has(2) && float.TryParse(c.Arg(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0.05f;
        // The point is looked up after the hold is parsed, so a bad hold value never fails the
        // command; only a missing tag does.
        Vector2 at = _main._screens?.Pazaak?.PelbeniaPoint(tag)
            ?? throw new ConsoleException($"pazaakmouse: no {tag} shown in Pelbenia's pazaak screen");
        PressMouse(button, frac, at: at);
        return FormattableString.Invariant($"pazaakmouse: {tag} at {at.X:0},{at.Y:0}");
    }

    /// <summary>The topmost modal prompt in Pelbenia's own controls, or which of the
    /// original's windows is up instead.</summary>
    private string CmdDialog(ConsoleCall _)
        => ModalPrompts.Top switch
        {
            ConfirmDialog { PelbeniaBox: { } box } => box.Describe(),
            SkillInfoPopup { PelbeniaBox: not null } popup => popup.DescribePelbenia(),
            ContainerScreen container => container.DescribePelbenia(),
            StatusSummaryWindow { PelbeniaBox: not null } summary => summary.DescribePelbenia(),
            StatusSummaryWindow { IsOpen: true } => "dialog: shown=0 (the original's status summary is up)",
            ConfirmDialog { IsOpen: true } => "dialog: shown=0 (the original's box is up)",
            _ => _main._screens?.Container?.IsOpen == true
                ? "dialog: shown=0 (the original's container window is up)"
                : "dialog: shown=0",
        };

    /// <summary>One key as the options file on disk holds it.</summary>
    private string CmdOptionsFile(ConsoleCall c)
    {
        // A null path covers both no game data and an options file with no path set.
        string? path = _main._data?.Options.Path;
        if (path is null || !System.IO.File.Exists(path))
        {
            throw new ConsoleException("optionsfile: no options file");
        }

        // Section and key both take underscores for spaces, e.g. "Game_Options" becomes [Game
        // Options].
        string section = c.Arg(0).Replace('_', ' ');
        string key = c.Arg(1).Replace('_', ' ');
        // The file is loaded from disk on each call, so the reply shows the saved value rather
        // than what GameOptions holds in memory.
        string? value = IniFile.Load(path).Get(section, key);
        return $"optionsfile: [{section}] {key}={value ?? "(absent)"}";
    }

    private string CmdLoading(ConsoleCall _)
        => _main._loadingScreen?.Describe() ?? "loading: shown=0 (not made yet)";

    /// <summary>Shows the loading screen for a module (the loaded one by default),
    /// as saving or loading, at a progress percentage.</summary>
    private string CmdLoadingShow(ConsoleCall c)
    {
        // A missing first argument or "-" falls back to the loaded area's module; with neither,
        // the command throws.
        string module = c.Has(0) && c.Arg(0) != "-"
            ? c.Arg(0)
            : _main._area?.ModuleName ?? throw new ConsoleException("loadingshow: no module given or loaded");
        // No second argument means loading. Only "saving" or "loading" are accepted, in any case.
        bool saving = c.Has(1) && (c.Arg(1).ToLowerInvariant() switch
        {
            "saving" => true,
            "loading" => false,
            _ => throw c.Usage(),
        });
        // The percent defaults to 30 and is clamped, so 150 shows 100 and -5 shows 0; a
        // non-integer throws the usage error.
        int percent = !c.Has(2)
            ? 30
            : int.TryParse(c.Arg(2), out int p) ? Math.Clamp(p, 0, 100) : throw c.Usage();
        // Arguments are checked before game data, so a bad argument reports usage even when no
        // data is loaded.
        if (_main._data is null)
        {
            throw new ConsoleException("loadingshow: no game data");
        }

        Texture2D? texture = _main.LoadScreenTexture(module, out string? source);
        LoadingScreen screen = _main.EnsureLoadingScreen()
            ?? throw new ConsoleException("loadingshow: no loading screen");
        // The loaded world's campaign is preferred; Main's own campaign is used only when no area
        // is up.
        Campaign? campaign = _main._area?.World.Campaign ?? _main._campaign;
        TwoDATable hints = _main._data.Get2DA("loadscreenhints");
        TwoDATable storyHints = LoadScreen.TslStoryHints(_main._data);
        // The story hint is tried first, and only when a campaign is known.
        int? hint = campaign is null ? null : LoadScreen.PeekStoryHint(hints, campaign, storyHints, module);
        // Without a story hint, row 0's gameplayhint is used when it parses as a positive integer.
        // For example, "12" gives hint 12, while "0" or blank leaves no hint.
        if (hint is null && hints.RowCount > 0
            && int.TryParse(hints.GetString(0, "gameplayhint"), out int gameplay) && gameplay > 0)
        {
            hint = gameplay;
        }

        // The screen gets a closure so it can peek the story hint again for this module.
        screen.PeekStoryHint = campaign is null
            ? null
            : () => LoadScreen.PeekStoryHint(hints, campaign, storyHints, module);
        // Only peeking is wired for this console-driven show; the take handler is cleared.
        screen.TakeStoryHint = null;
        screen.Show(texture, null, hint, null, null, saving, source);
        // Progress is set after Show, so the given percent is what the description reports.
        screen.SetProgress(percent, false);
        return screen.Describe();
    }

    private string CmdLoadingHide(ConsoleCall _)
    {
        // Hide is called only when a screen exists and is showing; otherwise the reply says
        // nothing is shown.
        LoadingScreen? screen = _main._loadingScreen;
        if (screen is null || !screen.Showing)
        {
            return "loading: shown=0";
        }

        screen.Hide();
        return "loading: hidden";
    }

    /// <summary>Arms a capture of the next load at the given progress.</summary>
    private string CmdLoadingShot(ConsoleCall c)
    {
        // The first argument must be an integer progress point; there is no default.
        if (!int.TryParse(c.Arg(0), out int at))
        {
            throw c.Usage();
        }

        // All remaining words are joined with spaces to form the target. For example, "50 a b"
        // arms progress 50 with target "a b". An empty target throws.
        string target = string.Join(" ", c.Args.Skip(1));
        if (target.Length == 0)
        {
            throw c.Usage();
        }

        LoadingScreen screen = _main.EnsureLoadingScreen()
            ?? throw new ConsoleException("loadingshot: no loading screen");
        // Arming replaces any earlier Shot; the reply echoes the progress and target.
        screen.Shot = (at, target);
        return $"loadingshot: next load at {at}: {target}";
    }

    private string CmdLoadingHold(ConsoleCall c)
    {
        if (c.Has(0))
        {
            // With no argument this only reports. An unparsable value throws the usage error and
            // leaves the previous hold unchanged.
            _main.LoadHoldSeconds = float.TryParse(c.Arg(0), NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                ? seconds
                : throw c.Usage();
        }

        // "0.##" trims trailing zeros, so 1.5 prints "1.5 s" and 2 prints "2 s".
        return "loadinghold: " + _main.LoadHoldSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// Focus queries for the console go through Main's interaction controller. Each method answers
    /// only for the world of the loaded area, so any other world gets null or an error.
    /// </summary>
    private sealed class ConsoleFocus(Main main) : IConsoleFocus
    {
        public GameObject? Focused(GameWorld world)
            => main._area?.World != world ? null : main._interaction?.Focused?.Core;

        public GameObject? Hovered(GameWorld world)
            => main._area?.World != world ? null : main._interaction?.Hovered?.Core;

        /// <summary>
        /// Returns null on success and an error message otherwise; a null target clears the focus
        /// instead.
        /// </summary>
        public string? Focus(GameWorld world, GameObject? target)
        {
            InteractionController? interaction = main._interaction;
            if (interaction is null || main._area?.World != world)
            {
                return "no module loaded";
            }

            if (target is null)
            {
                interaction.ClearFocus();
                return null;
            }

            // Only valid interactables whose Core is the target can be focused.
            Interactable? hit = main._area.Interactables.FirstOrDefault(i => i.Core == target && i.Valid);
            if (hit is null)
            {
                return $"{target} isn't something a click focuses";
            }

            interaction.Focus(hit);
            // Focused is checked after the call because Focus can leave a different object
            // focused, and that case is reported as an error.
            return interaction.Focused != hit ? $"the leader can't focus {target}" : null;
        }
    }

    /// <summary>
    /// Collects the output of one control command: reply lines, an optional error and a Done flag.
    /// Async and Poll are set by whoever runs the command.
    /// </summary>
    private sealed class ControlReply
    {
        public readonly List<string> Lines = [];

        public string? Error { get; private set; }

        public bool Done { get; private set; }

        public bool Async { get; set; }

        public Action<double>? Poll { get; set; }

        public void Add(string line) => Lines.Add(line);

        /// <summary>
        /// Failing sets the error and finishes in one step, so a failed reply is always Done.
        /// </summary>
        public void Fail(string message)
        {
            Error = message;
            Done = true;
        }

        /// <summary>
        /// Finishing sets Done only; Error stays null.
        /// </summary>
        public void Finish() => Done = true;
    }

    private sealed partial record ControlCommand(
        string Usage,
        string Help,
        Action<ControlLine, ControlReply> Run);
}
