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
        r.Bind("ui.interface", ui => $"hudvisible={_main._ui.HudVisible}");
        r.Bind("ui.input", ui => InputMember(_main, ui));
        r.Bind("ui.pad", ui => PadMember(_main, ui));
        r.Bind("ui.theme", ui =>
        {
            // Bare reports; <palette> [<base>] switches the theme.
            if (!string.IsNullOrWhiteSpace(ui.Remaining))
            {
                // Only a non-blank argument changes the theme; a bare "ui.theme" just reports the
                // current one.
                ui.SkipListRest(null);
                string palette = ui.Next();
                (Game.Core.GameProduct? base_, bool clear) = ui.NextOption();
                Ui.PelbeniaUi.ApplyTheme(palette, base_, clear);
            }
            // The report comes after any switch, so it shows the theme that is now in effect.
            return $"theme={Ui.PelbeniaUi.StyleTag()} startthemewinner={Ui.PelbeniaUi.StartThemeWinner} live={Ui.PelbeniaUi.LivePaletteBase()}";
        });
        r.BindRead("ui.conversation", ui => ConversationMember(_main, ui));
        r.BindRead("ui.bark", ui => BarkMember(_main));
        r.BindRead("ui.transit", ui => TransitMember(_main, ui));
r.BindRead("ui.transitexit", ui => TransitExitMember(_main));
        r.BindRead("ui.gates", ui => GatesMember(_main));
        r.BindRead("ui.overflow", ui => OverflowMember(_main));
        // ui.transit fires a room change directly: <module> [<waypoint>] [<start>].
        r.Bind("ui.transit", ui => TransitFireMember(_main, ui));
        // ui.option [<idx>] picks the focused option.
        r.Bind("ui.option", ui => AskMember(_main, ui));
        r.BindRead("ui.mainmenu", ui => MainmenuMember(_main));
        r.Bind("ui.mainmenupress", ui => MainmenuPressMember(_main, ui));
        r.Bind("ui.mainmenureload", ui => MainmenuReloadMember(_main, ui));
        r.BindRead("ui.movies", ui => MoviesMember(_main));
        r.BindRead("ui.menumusic", ui => MenuMusicMember(_main));
        r.BindRead("ui.chargen", ui => PelbeniaUi.ChargenMember(_main._data, _main._install.Game, ui));
        r.Bind("ui.chargentype", ui => ChargenTypeMember(_main, ui));
        // ui.menu exposes the roots, rows, modal, and focus route.
        r.BindRead("ui.menu", ui => PelbeniaUi.MenuMember(_main));
        r.BindRead("ui.padfocus", ui => PelbeniaUi.PadFocusMember(ui, _main._ui.Stage));
        r.BindRead("ui.padhints", ui => PelbeniaUi.PadHintsMember(ui, _main._data, _main._install.Game));
        //   ui.tooltip <control>   current tooltip string + visibility for a focused control
        //   ui.tooltipsources      count + bad flags of pending extras
        r.BindRead("ui.tooltip", ui => TooltipMember(_main, ui));
        r.Bind("ui.tooltipsources", ui => TooltipSourcesMember());
        // ui.party reports the active party.
        r.BindRead("ui.party", ui => PartyMember(_main, ui));
        // ui.store reports the shop price state.
        r.BindRead("ui.store", ui => StoreMember(_main, ui));
        r.Bind("ui.storeact", ui => StoreActMember(_main, ui));
        r.BindRead("ui.levelup", ui => LevelupMember(_main, ui));
        r.BindRead("ui.upgrade", ui => UpgradeMember(_main));
        r.BindRead("ui.hud", ui => HudMember(_main, ui));
        r.BindRead("ui.targetboxes", ui => TargetBoxesMember(_main));
        r.BindRead("ui.barboxes", ui => BarBoxesMember(_main));
        r.BindRead("ui.padhud", ui => PadHudMember(_main, ui));
        // The HUD's emitted surface, plus the state of its panel ports.
        r.BindRead("ui.huddrawn", ui =>
            $"{Ui.PelbeniaUi.FormatHudDrawn(_main._ui.Stage.EmittedHud())} panelports={(_main._hud?.HasMenu ?? false ? "menu" : _main._hud?.PortsReady == true ? "live" : "pending")}");
        r.BindRead("ui.combatband", ui =>
        {
            CombatHint hint = _main._combat.Snapshot().Hint;
            // An invalid hint reports "none" and omits its range.
            string band = hint.Valid ? $"valid:{hint.Range}" : "none";
            return $"combatband={band} cursorx={_main._ui.Cursor.X} cursory={_main._ui.Cursor.Y}";
        });
        r.Bind("ui.hudmouse", ui => HudMouseMember(_main, ui));
        r.Bind("ui.menumouse", ui => MenuMouseMember(_main, ui));
        r.Bind("ui.upgrademouse", ui => UpgradeMouseMember(_main, ui));
        // ui.station reports the live station; ui.stationact applies an option; ui.stationmouse
        // drives the station with the cursor. ui.galaxymap reports the map; ui.galaxymapmouse
        // drives it with the cursor.
        r.BindRead("ui.station", ui => StationMember(_main, ui));
        r.Bind("ui.stationact", ui => StationActMember(_main, ui));
        r.Bind("ui.stationmouse", ui => StationMouseMember(_main, ui));
        r.BindRead("ui.galaxymap", ui => GalaxyMapMember(_main));
        r.Bind("ui.galaxymapmouse", ui => GalaxyMapMouseMember(_main, ui));
        // ui.pazaak reports the open table's state; ui.pazaakmouse drives it with the cursor;
        // ui.dialog reports the open conversation's offered choices.
        r.BindRead("ui.pazaak", ui => PazaakMember(_main));
        r.BindRead("ui.swoop", ui => SwoopMember(_main));
        r.Bind("ui.pazaakmouse", ui => PazaakMouseMember(_main, ui));
        r.BindRead("ui.dialog", ui => DialogMember(_main, ui));
        r.Bind("ui.optionsfile", ui => OptionsFileMemberReport());
        // The loading screen.
        r.BindRead("ui.loading", ui => LoadingMember(_main, ui));
        r.Bind("ui.loadingshow", ui => LoadingShowMember(_main, ui));
        r.Bind("ui.loadinghide", ui => LoadingHideMember(_main, ui));
        r.Bind("ui.loadingshot", ui => LoadingShotMember(_main, ui));
        r.Bind("ui.loadinghold", ui => LoadingHoldMember(_main, ui));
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
