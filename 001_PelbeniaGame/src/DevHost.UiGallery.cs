using System;
using System.Collections.Concurrent;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
    // ui.* : drive PelbeniaUi directly.
    private void BindUiConsole(ConsoleRegistry r)
    {
        r.Bind("ui.cheatconsole", CheatConsoleMember);
        r.Bind("ui.interface", InterfaceCommand);
        r.Bind("ui.input", InputConsoleCommand);
        r.Bind("ui.pad", PadConsoleCommand);
        r.Bind("ui.theme", ThemeCommand);
        r.BindRead("ui.conversation", DescribeConversation);
        r.BindRead("ui.bark", DescribeBark);
        r.BindRead("ui.transit", DescribeTransit);
r.BindRead("ui.transitexit", TransitShown);
        r.BindRead("ui.gates", DescribeInputGates);
        r.BindRead("ui.overflow", OverflowCommand);
        // ui.transit TEXT... holds the destination panel with that text; off lets it go.
        r.Bind("ui.transit", TransitPreview);
        // ui.option KEY [VALUE] reads or sets an option.
        r.Bind("ui.option", CmdOption);
        r.BindRead("ui.mainmenu", CmdMainMenu);
        r.Bind("ui.mainmenupress", CmdMainMenuPress);
        r.Bind("ui.mainmenureload", CmdShowMainMenu);
        r.BindRead("ui.movies", CmdMovies);
        r.BindRead("ui.menumusic", CmdMenuMusic);
        r.BindRead("ui.chargen", CmdCharGen);
        r.Bind("ui.chargentype", CmdCharGenType);
        // ui.menu exposes the roots, rows, modal, and focus route.
        r.BindRead("ui.menu", CmdMenuPelbenia);
        r.BindRead("ui.padfocus", CmdPadFocus);
        r.BindRead("ui.padhints", PadHintsConsoleCommand);
        //   ui.tooltip             the tooltip shown now
        //   ui.tooltipsources      the same line, then every control with a tooltip
        r.BindRead("ui.tooltip", CmdTooltip);
        r.Bind("ui.tooltipsources", CmdHoverTooltip);
        // ui.party reports the party selection window.
        r.BindRead("ui.party", CmdPartyScreen);
        // ui.store reports the shop price state.
        r.BindRead("ui.store", CmdStoreScreen);
        r.Bind("ui.storeact", CmdStoreAutomate);
        r.BindRead("ui.levelup", CmdLevelUp);
        r.BindRead("ui.upgrade", CmdUpgradeWindow);
        r.BindRead("ui.hud", CmdHudDescribe);
        r.BindRead("ui.targetboxes", CmdHudTargets);
        r.BindRead("ui.barboxes", CmdHudBars);
        r.BindRead("ui.padhud", CmdHudPad);
        // Which HUD views are on screen.
        r.BindRead("ui.huddrawn", CmdHudDrawn);
        r.BindRead("ui.combatband", CmdHudCombatBand);
        r.Bind("ui.hudmouse", CmdHudButton);
        r.Bind("ui.menumouse", CmdMenuButton);
        r.Bind("ui.upgrademouse", CmdUpgradeButton);
        // ui.station reports the live station; ui.stationact applies an option; ui.stationmouse
        // drives the station with the cursor. ui.galaxymap reports the map; ui.galaxymapmouse
        // drives it with the cursor.
        r.BindRead("ui.station", CmdItemStation);
        r.Bind("ui.stationact", CmdItemStationPress);
        r.Bind("ui.stationmouse", CmdItemStationButton);
        r.BindRead("ui.galaxymap", CmdGalaxyMap);
        r.Bind("ui.galaxymapmouse", CmdGalaxyMapButton);
        // ui.pazaak reports the open table's state; ui.pazaakmouse drives it with the cursor;
        // ui.dialog reports the dialog box on top.
        r.BindRead("ui.pazaak", CmdPazaak);
        r.BindRead("ui.swoop", CmdSwoopHud);
        r.Bind("ui.pazaakmouse", CmdPazaakButton);
        r.BindRead("ui.dialog", CmdDialog);
        r.Bind("ui.optionsfile", CmdOptionsFile);
        // The loading screen.
        r.BindRead("ui.loading", CmdLoading);
        r.Bind("ui.loadingshow", CmdLoadingShow);
        r.Bind("ui.loadinghide", CmdLoadingHide);
        r.Bind("ui.loadingshot", CmdLoadingShot);
        r.Bind("ui.loadinghold", CmdLoadingHold);
    }

    /// <summary>uigallery: pin a palette, keep the gallery's screens out of the state machine.</summary>
    internal void ShowUiGallery(string arg)
    {
        string[] tokens = arg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When both "tsl" and "k1" are given, "tsl" wins. With neither, the installed game's
        // palette is used.
        GameKind game = tokens.Contains("tsl", StringComparer.OrdinalIgnoreCase) ? GameKind.TSL
            : tokens.Contains("k1", StringComparer.OrdinalIgnoreCase) ? GameKind.K1 : _main._install.Game;
        Ui.Components.UiStyle.Use(game);
        var icons = new UiIcons(_main._data.Resources);
        // The pip sheet replaces the whole gallery and returns before any backdrop or root is
        // added.
        if (tokens.Contains("pips", StringComparer.OrdinalIgnoreCase))
        {
            ShowPipSheet(icons);
            return;
        }
        // A grey field, covered by the first loading-screen art found, so the gallery is judged
        // against the game's own backdrops.
        var backdrop = new ColorRect { Color = new Color(0.22f, 0.26f, 0.28f), MouseFilter = Control.MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Order matters here: the grey field goes in first, the art over it, and the gallery root
        // last so it draws on top of both.
        _main._ui.AddChild(backdrop);
        // Names are tried in order and the first one that resolves is used. If none resolves, the
        // grey field is left showing.
        Texture2D backdropArt = FirstTexture(icons, "load_tar_m02aa", "load_end_m01aa", "load_001ebo", "load_101per", "load_m10aa");
        if (backdropArt is not null)
        {
            var art = new TextureRect { Texture = backdropArt, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore };
            art.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _main._ui.AddChild(art);
        }
        _galleryRoot = new UiRoot();
        _main._ui.AddChild(_galleryRoot);
        _galleryKit = BuildGalleryKit(icons);
        _galleryShell = BuildGalleryShell(icons);
        _galleryRoot.AddChild(_galleryKit);
        _galleryRoot.AddChild(_galleryShell);
        // The kit page is the default; "shell" opens on the shell page instead. Both pages are
        // built either way so Tab can switch between them.
        bool shell = tokens.Contains("shell", StringComparer.OrdinalIgnoreCase);
        _galleryKit.Visible = !shell;
        _galleryShell.Visible = shell;
        ConsoleLog.Print($"uigallery: {game} palette, page {(shell ? "shell" : "kit")} (Tab switches), scale {PelbeniaUi.Scale(_main.GetViewport()):0.###}");
    }

    /// <summary>Tab flips kit/shell so one showpiece carries both verdicts fairly.</summary>
    internal bool GalleryInput(InputEvent e)
    {
        // Only a fresh Tab press counts; key repeats while Tab is held are ignored. Before the
        // gallery is built both pages are null, so every event is passed on unhandled.
        if (_galleryKit is null || _galleryShell is null || !(e is InputEventKey { Pressed: true, Echo: false } key
            && key.Keycode == Key.Tab))
        {
            return false;
        }
        // The pages start with opposite visibility, so flipping both keeps exactly one page shown.
        _galleryKit.Visible = !_galleryKit.Visible;
        _galleryShell.Visible = !_galleryShell.Visible;
        return true;
    }

    private PromptGlyphs GalleryGlyphs(InputModeKind? mode, PadFamily? family = null)
    {
        // Each glyph set is kept in _galleryGlyphs, so every one this returns stays reachable
        // after the call.
        var glyphs = new PromptGlyphs(_main._data, null) { ModeOverride = mode, FamilyOverride = family };
        _galleryGlyphs.Add(glyphs);
        return glyphs;
    }

    /// <summary>
    /// Returns null when no name resolves, and callers must check for that.
    /// </summary>
    private static Texture2D FirstTexture(UiIcons icons, params string[] names)
    {
        foreach (var name in names)
        {
            if (icons.Get(name) is { } texture) { return texture; }
        }
        return null;
    }

    private static T Place<T>(Control parent, T control, float x, float y, float w, float h) where T : Control
    {
        // Size is set again after AddChild because entering the parent can change it; the second
        // assignment makes the requested size the one that holds.
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(w, h);
        parent.AddChild(control);
        control.Size = new Vector2(w, h);
        return control;
    }

    /// <summary>
    /// The 24-unit height leaves room for the 18-size body font. The default 600 width suits
    /// single-line captions.
    /// </summary>
    private static UiText Caption(Control parent, string text, float x, float y, float w = 600f)
        => Place(parent, new UiText { Text = text, FontRole = UiFontRole.Body, FontSize = 18, ColorRole = UiColorRole.BodyText }, x, y, w, 24f);
}
