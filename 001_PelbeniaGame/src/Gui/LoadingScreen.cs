using System;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

// The loading screen: a full-screen layer showing the backdrop picture and the original
// LOADSCREEN.GUI panel read through GuiView (hint, loading caption and progress bar), or
// the Pelbenia loading layout in its place. It also plays the screen's music and fades out
// the track handed over from the previous screen.
public partial class LoadingScreen : Node
{
    private GameData _data;
    private GuiResources _resources;
    // Layer 100, above the game, so nothing in the game shows while the screen is up.
    private CanvasLayer _layer;
    private TextureRect _image;          // the backdrop, drawn behind the panel
    private TextureRect _fill;           // the progress bar's fill, scaled left to right
    // The panel is the GUI file instantiated (GuiView), reached by name for the
    // controls the screen sets.
    private GuiView _view;
    private GuiControlNode _hint;
    private GuiControlNode _nextHint;
    private GuiControlNode _loading;
    // The hint that replaces the shown one when the swap is due, peeked from the story
    // and shown behind the first. Null while saving: a save deals no second hint.
    private int? _nextHintStrRef;
    private AudioStreamPlayer _music, _fading;  // the screen's track plus the ending one being faded out
    private string _musicName;                  // the track the music player is playing
    private float _fadingGain;           // the ending track's volume before the fade, so the fade is linear
    private SoundMixer _mixer;
    private UiRoot _pelbeniaRoot;          // the Pelbenia layout's root
    private Pelbenia.Game.Ui.Loading.UiLoadingScreen _pelbenia;
    private bool _usesPelbenia;
    private string _textureName;
    private Texture2D _texture;
    private Rect2 _region = new(0f, 0f, 1f, 1f);
    // The last percentage drawn.
    private int _progress = -1;
    private readonly System.Diagnostics.Stopwatch _fadeClock = new();
    private readonly System.Diagnostics.Stopwatch _hintClock = new();

    /// <summary>The percentage at which one frame of the loading screen is captured,
    /// and the path it is saved to.</summary>
    public (int, string)? Shot { get; set; }
    public (int, string)? SaveShot { get; set; }

    public bool Saving { get; private set; }

    /// <summary>The hint the story would deal next, without taking it. Null when there
    /// is no hint.</summary>
    public Func<int?> PeekStoryHint { get; set; }

    /// <summary>Takes the peeked hint from the story when the swap shows it. Only fires
    /// while loading, never while saving.</summary>
    public Action TakeStoryHint { get; set; }

    public string HintText { get; private set; } = "";

    /// <summary>Whether the screen is up.</summary>
    public bool Showing => _layer.Visible;

    public void Rebind(GameData data, GuiResources resources)
    {
        _data = data;
        _resources = resources;
    }

    public void Initialize(GameData data, GuiResources resources)
    {
        _data = data;
        _resources = resources;
        _layer = new CanvasLayer { Name = "LoadScreen", Layer = 100, Visible = false };
        AddChild(_layer);
        // The window's clear: black behind everything the screen draws.
        var clear = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Stop };
        clear.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(clear);
        _image = Stretched();
        _layer.AddChild(_image);
        _view = GuiView.Create(resources, "loadscreen");
        // Without the panel, _hint, _nextHint, _loading and _fill stay null, and every later use
        // checks for null.
        if (_view == null) return;   // no original asset shipped: no panel
        _view.HideRootFill = true;
        _layer.AddChild(_view);
        // The backdrop follows the panel whenever it resizes, and it is also placed on every Show.
        _view.Resized += PlaceImage;
        _hint = _view.Find("LBL_HINT");
        _loading = _view.Find("LBL_LOADING");
        // The twin label for the next hint, configured from the same definition and kept
        // transparent until the swap.
        if (_hint != null)
        {
            // The twin shares the hint's definition, so a swap changes only which label is opaque
            // and never the layout.
            _nextHint = _view.AddControl(_hint.Definition);
            _nextHint.Modulate = Colors.Transparent;
        }
        var bar = _view.Find("PB_PROGRESS");
        if (bar != null)
        {
            bar.Value = 0;   // the idle state: the empty frame
            GuiBorder progress = bar.Definition.Progress;
            // The fill exists only when the bar names a fill texture and it resolves. Otherwise
            // the bar shows only its empty frame.
            if (progress?.Fill is { Length: > 0 } fillName && _resources.Texture(progress.Fill) is { } fillTexture)
            {
                _fill = Stretched();
                _fill.Texture = fillTexture;
                _fill.Material = _resources.BlendMaterial(fillTexture);
                _fill.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                bar.AddChild(_fill);
                SetFill(0f);
            }
        }
        // The panel is not clickable.
        foreach (var control in _view.Controls)
            control.Clickable = false;
    }

    private static TextureRect Stretched() => new()
    {
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Scale,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    // The backdrop takes the panel's rectangle.
    private void PlaceImage()
    {
        if (_view == null) return;
        Rect2 placement = _view.Placement.Item1;
        _image.Position = placement.Position;
        _image.Size = placement.Size;
    }

    // The fill is scaled on the x axis only; the transform is also pushed to the
    // renderer directly so the frame drawn now shows it.
    private void SetFill(float value)
    {
        _pelbenia?.SetProgressNow(value);
        if (_fill == null) return;
        // The scale is clamped to a tiny positive value so 0% never gives a zero-width transform.
        // 37% gives an x scale of 0.37.
        var scale = new Vector2(Math.Max(value, 0.0001f), 1f);
        _fill.Scale = scale;
        RenderingServer.CanvasItemSetTransform(_fill.GetCanvasItem(),
            new Transform2D(0f, scale, 0f, _fill.Position));
    }

    // The backdrop for a resolution: the "<W>x<H>load" picture for the known sizes,
    // "800x600load" for any other.
    public static string BackdropName(Vector2I size) => (size.X, size.Y) switch
    {
        (1024, 768) => "1024x768load",
        (1280, 960) => "1280x960load",
        (1280, 1024) => "1280x1024load",
        (1600, 1200) => "1600x1200load",
        _ => "800x600load",
    };

    public void Show(Texture2D image, string music, int? hint,
        SoundMixer mixer, AudioStreamPlayer previousMusic, bool saving = false,
        string imageName = null, bool? pushSoundMode = null)
    {
        _mixer = mixer;
        Saving = saving;
        _texture = image;
        _textureName = imageName;
        // The layout choice is made only when the screen is raised. A Show while it is up keeps
        // the current layout, so one load never switches between the two.
        if (!_layer.Visible)
            _usesPelbenia = PelbeniaUi.Uses(UiScreen.LoadingScreen) && EnsurePelbenia();
        _image.Visible = !_usesPelbenia;
        if (_view != null) _view.Visible = !_usesPelbenia;
        if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = _usesPelbenia;
        _image.Texture = _usesPelbenia ? null : image;
        // The material is set even when the Pelbenia layout hides this picture.
        _image.Material = _resources.BlendMaterial(image);
        // The caption reads one string while saving and another while loading.
        if (_loading != null) _loading.Text = _resources.String(saving ? LoadScreen.SavingStrRef : LoadScreen.LoadingStrRef);
        HintText = hint is int h ? HintString(h) : "";
        if (_hint != null)
        {
            _hint.Text = HintText;
            _hint.Modulate = Colors.White;   // the hint appears instantly
        }
        // The next hint, transparent behind the first. A save has none. The story it is
        // peeked from is not taken until the swap shows it.
        _nextHintStrRef = HintText.Length > 0 && !saving ? PeekStoryHint?.Invoke() : null;
        if (_nextHint != null)
        {
            _nextHint.Text = _nextHintStrRef is int nn ? HintString(nn) : "";
            _nextHint.Modulate = Colors.Transparent;
        }
        // The Pelbenia loading layout gets the same screen: the image with its crop, the
        // caption, both hints and the bar.
        if (_usesPelbenia && _pelbenia != null)
        {
            // A null image gets the whole-image crop. Otherwise the crop comes from the game and
            // the image size.
            UiRect crop = image == null
                ? new UiRect(0, 0, 1, 1)
                : Pelbenia.Core.Ui.LoadScreenArt.Crop(_data.Install.Game, image.GetWidth(), image.GetHeight(), 2.5f);
            _region = new Rect2(crop.X, crop.Y, crop.Width, crop.Height);
            _pelbenia.Fill(image, _region, _resources.String(saving ? LoadScreen.SavingStrRef : LoadScreen.LoadingStrRef),
                HintText, _nextHintStrRef is int nh ? HintString(nh) : "");
        }
        PlaceImage();
        if (!_layer.Visible)
        {
            _layer.Visible = true;
            // Resetting to -1 lets the first percentage, even 0, pass the change check.
            _progress = -1;   // a screen being raised inherits no percentage
            SetFill(0f);
            _hintClock.Restart();
            // The loading sound mode is pushed once per raise and released by
            // ReleaseSoundMode, so nested loads push and release in order.
            if (pushSoundMode ?? !saving)
                mixer?.Modes.Push(SoundMode.Loading, this);
        }
        // A track handed over from the previous screen fades out under this one.
        if (previousMusic != null)
        {
            // A second handed-over track replaces one still fading, and the earlier one is freed
            // at once.
            _fading?.QueueFree();
            _fading = previousMusic;
            AddChild(previousMusic);
            // The gain is captured once in linear terms, so each step scales the same starting
            // volume rather than the already faded one.
            _fadingGain = Mathf.DbToLinear(previousMusic.VolumeDb);
            _fadeClock.Restart();
        }
        if (music != null)
            PlayMusic(music);
    }

    private void PlayMusic(string resRef)
    {
        // An already playing track is not replaced. The requested name is ignored and _musicName
        // keeps the playing one.
        if (_music is { Playing: true }) return;   // a track already playing carries on
        var stream = SoundStreams.From(_data.TryReadMusic(resRef), LoadMusicHandover.SurvivesHide(_data.Install.Game));
        if (stream == null) return;
        // With ProcessMode Always, the player keeps processing while the scene tree is paused.
        _music ??= new AudioStreamPlayer { Name = "LoadMusic", ProcessMode = ProcessModeEnum.Always };
        // A fresh player is created after FreeMusic, because that sets _music to null. The check
        // only skips adding a player that is already parented.
        if (_music.GetParent() == null) AddChild(_music);
        _music.Stream = stream;
        // The starting volume follows the mixer's music gain, or full gain without a mixer.
        _music.VolumeDb = SoundStreams.Db(_mixer?.StreamGain(SoundGroup.Music) ?? 1f);
        _music.Play();
        _musicName = resRef;
        ConsoleLog.Print("[audio] LoadMusic: " + resRef);
    }

    public void SetProgress(int percent) => SetProgress(percent, draw: true);

    public void SetProgress(int percent, bool draw)
    {
        // Repeated or unchanged percentages return here, so the hint swap, the music fade and the
        // capture only run when the percentage moves, and only while the screen is up.
        if (!_layer.Visible || percent == _progress) return;
        _progress = percent;
        ConsoleLog.Print(Saving ? $"save bar = {percent}" : $"load bar = {percent}");
        SetFill(percent / 100f);
        if (!Saving && HintText.Length > 0 && LoadScreen.HintSwapDue(percent, _hintClock.ElapsedMilliseconds))
            SwapHint();
        FadeMusic();
        if (!draw) return;
        // The frame is forced here because the load blocks the main loop. This is why the fill and
        // the hint modulates are also pushed straight to the renderer.
        using (Profiler.Scope("Load.Bar.Draw")) RenderingServer.ForceDraw();   // the bar's own frame
        // The capture fires at the first drawn percentage at or above the set one. With a shot at
        // 50, percentages 40 then 60 capture at 60. Calls with draw false never capture.
        if ((Saving ? SaveShot : Shot) is { } shot && percent >= shot.Item1)
        {
            // The setting is cleared before the file is written, so each setting captures at most
            // one frame.
            if (Saving) SaveShot = null; else Shot = null;
            GetViewport().GetTexture().GetImage().SavePng(shot.Item2);
            ConsoleLog.Print($"{(Saving ? "save" : "load")} shot at {percent}: {shot.Item2}");
        }
    }

    /// <summary>A hint's text with the key names substituted.</summary>
    private string HintString(int strRef) => _data.KeyMap.SubstituteKeys(_resources.String(strRef));

    // The pending hint takes the place of the shown one: the old label goes transparent,
    // the new one white, and the two swap roles.
    private void SwapHint()
    {
        // The clock restarts even with no hint pending, so the next due check counts from this
        // swap attempt.
        _hintClock.Restart();
        if (_nextHintStrRef is not int strRef) return;
        // The story's hint is taken only here. A peeked hint that the swap never shows stays with
        // the story.
        TakeStoryHint?.Invoke();   // the hint's one deal
        HintText = HintString(strRef);
        if (_nextHint != null && _hint != null)
        {
            Modulate(_hint, Colors.Transparent);
            Modulate(_nextHint, Colors.White);
            (_hint, _nextHint) = (_nextHint, _hint);   // the new control is the visible one
        }
        if (_usesPelbenia) _pelbenia?.SwapHintNow();
        // Clearing the pending hint makes this the only swap for the raise.
        _nextHintStrRef = null;
        ConsoleLog.Print("loading hint swapped: " + HintText);
    }

    // Sets the modulate on the item and directly on its canvas item in the renderer,
    // so the frame forced next shows it.
    private static void Modulate(CanvasItem item, Color color)
    {
        item.Modulate = color;
        RenderingServer.CanvasItemSetModulate(item.GetCanvasItem(), color);
    }

    /// <summary>The handed-over track's fade: linear over half a second, then the
    /// player is stopped and freed.</summary>
    private void FadeMusic()
    {
        if (_fading == null) return;
        // The fade runs from 1 at the restart to 0 after 0.5 s. At 0.25 s it is 0.5, so the track
        // plays at half its starting linear gain.
        float over = 1f - (float)_fadeClock.Elapsed.TotalSeconds / 0.5f;
        // The fade only advances when this runs, from _Process or a percentage change. The player
        // is freed once the half second has passed.
        if (over <= 0f) { _fading.Stop(); _fading.QueueFree(); _fading = null; return; }
        _fading.VolumeDb = SoundStreams.Db(_fadingGain * over);
    }

    public override void _Process(double delta)
    {
        FadeMusic();
        // Once the screen is down, a track that plays on follows the mixer's mode and
        // music volume every frame.
        if (_music is { } track && _mixer != null && !_layer.Visible && (track.Playing || track.StreamPaused))
        {
            // Pausing rather than stopping keeps the playback position that SurvivingMusic
            // reports.
            track.StreamPaused = !_mixer.Modes.Plays(SoundGroup.Music);
            track.VolumeDb = SoundStreams.Db(_mixer.StreamGain(SoundGroup.Music));
        }
    }

    /// <summary>The screen is going down: the picture and bar are cleared and the
    /// music stops unless the handover lets it play on.</summary>
    public void Hide()
    {
        // Hiding twice does nothing, so the music and fading state are cleared only once.
        if (!_layer.Visible) return;
        _layer.Visible = false;
        SetFill(0f);
        _image.Texture = null;          // the picture does not outlive the screen
        // The Pelbenia layout is emptied with the whole-image region, the same default Show uses for
        // a null image.
        _pelbenia?.Fill(null, new Rect2(0, 0, 1, 1), "", "", "");
        _texture = null;
        // A playing track survives the hide only when LoadMusicHandover says so for
        // this game; every other track stops here.
        if (LoadMusicHandover.SurvivesHide(_data.Install.Game) && _music is { Playing: true })
        {
            ConsoleLog.Print("[audio] LoadMusic: " + _musicName + " plays on after the hide");
        }
        else FreeMusic();
        // A fading track never outlives the screen, even when the main track plays on.
        _fading?.QueueFree();
        _fading = null;
        // The next raise starts the bar from an unset percentage.
        _progress = -1;   // the next load's percentages restart
        ConsoleLog.Print("loading screen down");
    }

    /// <summary>The track still playing after the screen went down, and its playback
    /// position.</summary>
    public (string ResRef, float Position)? SurvivingMusic =>
        !_layer.Visible && _music is { } m && (m.Playing || m.StreamPaused) && _musicName != null
            ? (_musicName, (float)m.GetPlaybackPosition())
            : null;

    public void ReleaseSoundMode() => _mixer?.Modes.Release(this);

    public void StopMusic()
    {
        if (_music is { } m && (m.Playing || m.StreamPaused))
            ConsoleLog.Print("[audio] LoadMusic: " + _musicName + " stopped");
        FreeMusic();
    }

    private void FreeMusic()
    {
        _music?.Stop();
        _music?.QueueFree();
        _music = null;
        _musicName = null;
    }

    private bool EnsurePelbenia()
    {
        // The layout is built once and reused on later raises. A missing scene means the panel is
        // used instead.
        if (_pelbenia != null) return true;
        var scene = ResourceLoader.Load<PackedScene>("res://Ui/Loading/LoadingScreen.tscn");
        if (scene == null) return false;
        _pelbeniaRoot = new UiRoot { Name = "PelbeniaLoadingScreen", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        _pelbenia = scene.Instantiate<Pelbenia.Game.Ui.Loading.UiLoadingScreen>();
        _pelbeniaRoot.AddChild(_pelbenia);
        // The root is fitted to the scene's "Band" control.
        _pelbeniaRoot.FitTo(0f, _pelbenia.GetNode<Control>("Band"));
        bool kotor2 = _data.Install.Game == GameKind.TSL;
        // Kotor2 tries the "loadscreen_p" layout first and falls back to "loadscreen".
        GuiFile layout = kotor2 ? _resources.Layout("loadscreen_p") : null;
        layout ??= _resources.Layout("loadscreen");
        string logoName = layout?.Find("LBL_LOGO")?.Border?.Fill;
        // When the layout names no logo, a fixed texture name for each game is used.
        string logo = !string.IsNullOrEmpty(logoName) ? logoName : kotor2 ? "kotor2logo" : "logo_sw_02";
        _pelbenia.SetLogo(_resources.Texture(logo));
        return true;
    }

    // A one-line summary of the screen's state for diagnostics.
    public string Describe()
    {
        var sb = new System.Text.StringBuilder("loading: shown=").Append(Showing ? 1 : 0);
        sb.Append(" interface=").Append(PelbeniaUi.Interface).Append(" view=").Append(_usesPelbenia ? "pelbenia" : "original");
        sb.Append(" mode=").Append(Saving ? "Saving" : "Loading").Append(" progress=").Append(_progress);
        // A shown texture with no name prints "?".
        sb.Append(" texture=").Append(_textureName ?? (_texture == null ? "none" : "?"));
        if (_texture != null)
            sb.Append(" texture_size=").Append(_texture.GetWidth()).Append('x').Append(_texture.GetHeight());
        sb.Append(" hint=\"").Append(HintText.Replace("\n", "\\n")).Append('"');
        // This is the pending hint's string reference, not its text.
        sb.Append(" next_hint=").Append(_nextHintStrRef?.ToString() ?? "none");
        if (_usesPelbenia && _pelbenia != null)
            _pelbenia.Describe(sb);
        else if (_view is { } view)
        {
            Rect2 r = view.Placement.Item1;
            sb.Append(" panel=").Append(Mathf.RoundToInt(r.Position.X)).Append(',').Append(Mathf.RoundToInt(r.Position.Y)).Append(',')
              .Append(Mathf.RoundToInt(r.Size.X)).Append(',').Append(Mathf.RoundToInt(r.Size.Y));
        }
        return sb.ToString();
    }
}
