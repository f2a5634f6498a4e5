using System;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Dialogue;
using Godot;

namespace Pelbenia.Game.Gui;

//The floating speech bubble for barks. It shows the text in the original
//bark layout (barkbubble, or barkbubble_p as a fallback) or, while the Pelbenia
//interface uses its own bark screen, in the Pelbenia bark view. An unvoiced
//bark is held for (1 + 0.11*len) s; a voiced one for as long as its voice
//plays, from the speaker's 3D position.
public partial class BarkBubble : Node
{
    private const float SecondsPerCharacter = 0.11f;
    private const float MaxCountedFrame = 1.5f;

    private GameWorld _world = null!;

    private Node3D? _root;
    private GuiView? _view;
    private GuiControlNode? _text;
    private PositionalStreamPlayer? _voice; //the 3D voice
    //A bark whose speaker has no 3D point (the module) plays as a 2D stream.
    //A single slot: a bark cuts off an earlier one.
    private OneShotStreamPlayer? _voice2D;
    private bool _voice2DActive;
    private GameObject? _speaker;
    private bool _ignoreRange;
    private bool _voiceStarted;
    private float _remaining;
    private bool _shown;
    private string _barkText = "";
    private UiBarkView? _pelbeniaView;
    private bool _pelbenia;

    public SoundMixer? Mixer { get; set; }

    public void Initialize(GameWorld world, GuiResources resources, CanvasLayer ui, Node3D root)
    {
        _world = world;
        _root = root;
        //Screen space: the view is laid out in screen pixels.
        _view = GuiView.Create(resources, "barkbubble") ?? GuiView.Create(resources, "barkbubble_p");
        if (_view != null)
        {
            _view.ScreenPixels = true;
            _view.Visible = false;
            ui.AddChild(_view);
            _text = _view.Find("LBL_BARKTEXT");
            if (_text != null) _text.Clickable = false;
        }
        _pelbeniaView = GD.Load<PackedScene>("res://Ui/Dialogue/BarkView.tscn").Instantiate<UiBarkView>();
        _pelbeniaView.Name = "PelbeniaBark";
        _pelbeniaView.Visible = false;
        ui.AddChild(_pelbeniaView);

        _voice2D = new OneShotStreamPlayer { Name = "BarkVoice2D" };
        AddChild(_voice2D);
        SurroundRouting.RouteVoice(_voice2D);
        _voice2D.Finished += () =>
        {
            if (_voice2DActive && _world.Trace) ConsoleLog.Print("[trace] bark voice (2D) ended");
            _voice2DActive = false;
        };

        world.ConversationPanelShown += OnPanelShown;
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps the world from calling into a freed bubble.
        _world.ConversationPanelShown -= OnPanelShown;
        StopVoice("area unloaded");
        _view?.QueueFree();
        _pelbeniaView?.QueueFree();
    }

    public bool IsShowing => _shown;

    /// <summary>
    /// A paused 2D stream still counts as playing, so pausing does not end a voiced bark.
    /// </summary>
    public bool VoicePlaying => (_voice != null && IsInstanceValid(_voice) && _voice.Active) || (_voice2DActive && (_voice2D!.Playing || _voice2D.StreamPaused));

    public void Clear()
    {
        Hide(null);
        StopVoice("cleared");
    }

    //View snapshot: the bubble rect while shown.
    public Rect2? ShownRect => _shown ? _pelbenia && _pelbeniaView != null ? _pelbeniaView.PanelRect : _view?.Placement.Rect : null;

    //Design-space y of the bubble's bottom (the label text extends below the
    //panel).
    public int? Bottom
    {
        get
        {
            if (!_shown) return null;
            if (_pelbenia && _pelbeniaView != null)
            {
                float vpHeight = _pelbeniaView.GetViewport().GetVisibleRect().Size.Y;
                // Converts the panel bottom from viewport pixels to the 600-high design space;
                // e.g. bottom 540 in a 1080 viewport gives 300. A zero-height viewport yields null
                // rather than a division by zero.
                return vpHeight > 0 ? (int)MathF.Ceiling(_pelbeniaView.PanelRect.End.Y * 600f / vpHeight) : null;
            }
            if (_view == null) return null;
            var bounds = _view.Layout.Root.Extent;
            // RootGrowth is added because the root was stretched to hold a tall label in
            // ShowOriginal.
            return bounds.Top + bounds.Height + _view.RootGrowth;
        }
    }

    //A dedicated panel (dialogue/computer) covers the bark panel: no bark
    //stands over it.
    private void OnPanelShown(Conversation conversation)
    {
        if (_world.Trace && _shown)
            ConsoleLog.Print($"[trace] bark bubble taken down ({(conversation.IsComputer ? "computer panel" : "dialogue panel")} shown)");
        Hide(null);
        StopVoice("conversation");
    }

    internal void Show(GameObject speaker, string text, SoundFile? voice, bool ignoreRange)
    {
        // Without the classic layout or its label no bark is shown at all, even in the Pelbenia
        // view.
        if (_view == null || _text == null) return;
        // An empty text clears any bark in place and plays no voice.
        if (text.Length == 0)
        {
            if (_world.Trace)
                ConsoleLog.Print($"[trace] bark bubble cleared (empty text{(voice == null ? "" : ", voice not played")})");
            Clear();
            return;
        }
        _speaker = speaker;
        _ignoreRange = ignoreRange;
        // Example: a 20-character bark stays up for 1 + 0.11*20 = 3.2 s when unvoiced.
        _remaining = 1f + SecondsPerCharacter * text.Length;
        // The previous voice is stopped before the new one starts, so a bark never talks over an
        // earlier one; StartVoice then reports whether this bark is voiced.
        StopVoice("new bark");
        _voiceStarted = StartVoice(speaker, voice, ignoreRange);
        _barkText = text;
        _shown = true;
        UpdateView(force: true);
    }

    //The Pelbenia view is shown while the Pelbenia interface uses its bark
    //screen; the original view otherwise. Called each frame and when a bark
    //is shown.
    private void UpdateView(bool force = false)
    {
        bool bark = _pelbeniaView != null && PelbeniaUi.Uses(UiScreen.Bark);
        // Only a switch of interface redraws the view, so per-frame calls cost nothing while the
        // choice is unchanged; force redraws for a new bark.
        if (!force && bark == _pelbenia) return;
        _pelbenia = bark;
        if (bark)
        {
            _view!.Visible = false;
            _pelbeniaView!.SetText(_barkText);
            _pelbeniaView.Visible = true;
        }
        else
        {
            _pelbeniaView?.Hide();
            ShowOriginal(_barkText);
        }
    }

    private void ShowOriginal(string text)
    {
        if (_view == null || _text == null) return;
        _text.Text = text;
        //The label keeps its width and grows downward to the text's height.
        var extent = _text.Definition.Extent;
        // The scale is floored at 0.01 so the division below never divides by zero.
        float scale = Math.Max(0.01f, _view.Placement.Scale);
        // Text height is measured at on-screen width, then converted back to layout units.
        int height = (int)MathF.Ceiling(_text.TextHeight(text, extent.Width * scale) / scale);
        _view.Move(_text, extent with { Height = height });
        //The root grows with it, keeping 10 px below the label.
        _view.RootGrowth = height + 10 - _view.Layout.Root.Extent.Height;
        _view.Visible = true;
    }

    //One-line description of the bubble's state, for tracing.
    public string Describe()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append($"bark: shown={(_shown ? 1 : 0)} interface={PelbeniaUi.Interface}");
        if (_shown)
        {
            Rect2 rect = _pelbenia && _pelbeniaView != null ? _pelbeniaView.PanelRect : _view?.Placement.Rect ?? default;
            sb.Append($" view={(_pelbenia ? "pelbenia" : "original")} text=\"{_barkText.Replace("\n", "\\n")}\"" +
                $" rect={rect.Position.X.ToString("0", inv)},{rect.Position.Y.ToString("0", inv)}," +
                $"{rect.Size.X.ToString("0", inv)},{rect.Size.Y.ToString("0", inv)}" +
                $" speaker={(_speaker == null ? "none" : _speaker == _world.Module ? "module" : _speaker.Tag)}" +
                $" ignore_range={(_ignoreRange ? 1 : 0)} remaining={(_voiceStarted ? "voice" : _remaining.ToString("0.00", inv))}");
            if (_pelbenia) sb.Append($" text_role={UiColorRole.Accent}");
        }
        sb.Append($" voice_started={(_shown && _voiceStarted ? 1 : 0)} voice_playing={(VoicePlaying ? 1 : 0)}");
        return sb.ToString();
    }

    //The bark's voice plays at the speaker's position, gain 127 in the voice
    //group; PositionalStreamPlayer tracks the speaker and stops itself at
    //SilentDistance. A bark spoken by the module plays as a 2D stream
    //instead. Both return true when a voice started.
    private bool StartVoice(GameObject speaker, SoundFile? voice, bool ignoreRange)
    {
        // The module has no 3D point, so its voice goes through the shared 2D slot.
        if (speaker == _world.Module) return StartVoice2D(voice);
        var parent = _root;
        if (parent == null || !IsInstanceValid(parent)) return false;
        var stream = SoundStreams.From(voice);
        if (stream == null) return false;

        var group = Mixer?.Group(SoundGroup.BarkBubbles);
        var player = new PositionalStreamPlayer
        {
            Name = "BarkVoice",
            ReverbSend = ReverbSendKind.None,
            Stream = stream,
            Gain = Mixer?.StreamGain(SoundGroup.BarkBubbles, 127) ?? 1f,
            FullVolumeDistance = group?.FullVolumeDistance ?? 10f,
            SilentDistance = Math.Max(group?.FullVolumeDistance ?? 10f, group?.SilentDistance ?? 20f),
            Obstruction = Mixer?.Obstruction,
            Looping = false,
            Voice = Mixer == null ? null : new StreamVoiceHandle(Mixer.Voices, SoundGroup.BarkBubbles, false),
        };
        if (_world.Trace)
        {
            var label = $"[trace] bark voice {speaker.Tag} ({player.FullVolumeDistance:0}..{player.SilentDistance:0} m{(ignoreRange ? ", ignoring range" : "")})";
            player.Trace = what => ConsoleLog.Print($"{label} {what}");
        }
        parent.AddChild(player);
        // The source is set after AddChild so ToGlobal uses the parent's transform in the tree.
        player.Source = parent.ToGlobal(GameSpace.V(_world.BarkVoicePosition(speaker)));
        player.Finished += () =>
        {
            // Only clears the field if this player is still the current one; a newer bark may
            // already have replaced it, and clearing would orphan that voice.
            if (ReferenceEquals(_voice, player)) _voice = null;
            player.QueueFree();
        };
        _voice = player;
        if (Mixer != null)
            SoundModeGate.Track(player, SoundGroup.BarkBubbles, Mixer.Modes);
        player.Start();
        // A voice that fails to start, or whose Finished handler already cleared _voice during
        // Start, counts as not started, so the bark falls back to its text-length timer.
        return _voice == player && player.Active;
    }

    private bool StartVoice2D(SoundFile? voice)
    {
        var stream = SoundStreams.From(voice);
        if (stream == null) return false;
        _voice2D!.Stream = stream;
        _voice2D.VolumeDb = Mixer != null ? SoundStreams.Db(Mixer.StreamGain(SoundGroup.BarkBubbles, 127)) : 0f;
        // PlayIn may fail for lack of a free stream voice; then the bark counts as unvoiced.
        _voice2DActive = _voice2D.PlayIn(Mixer, SoundGroup.BarkBubbles);
        if (!_voice2DActive)
        {
            if (_world.Trace) ConsoleLog.Print("[trace] bark voice (2D) not started: no free stream voice");
            return false;
        }
        SoundModeGate.Started(_voice2D, SoundGroup.BarkBubbles, Mixer?.Modes);
        if (_world.Trace) ConsoleLog.Print($"[trace] bark voice (2D) started ({voice!.Duration:0.00} s, {_voice2D.VolumeDb:0.0} dB)");
        return true;
    }

    private void StopVoice(string why)
    {
        if (_voice2DActive)
        {
            // The flag is cleared before stopping so the Finished handler does not log a second
            // end.
            _voice2DActive = false;
            if (IsInstanceValid(_voice2D))
            {
                if (_world.Trace && (_voice2D.Playing || _voice2D.StreamPaused)) ConsoleLog.Print($"[trace] bark voice (2D) stopped ({why})");
                _voice2D.StopStream();
            }
        }
        var player = _voice;
        if (player == null) return;
        // The field is cleared before stopping so a Finished raised during Stop does not touch a
        // stale reference.
        _voice = null;
        // A player already freed with its parent (area unload) needs no stop.
        if (!IsInstanceValid(player)) return;
        if (_world.Trace && player.Active) ConsoleLog.Print($"[trace] bark voice stopped ({why})");
        player.Stop();
        player.QueueFree();
    }

    private void Hide(string? why)
    {
        // Repeated Hide calls are no-ops, so only the first reason is traced.
        if (!_shown) return;
        _shown = false;
        if (_view != null) _view.Visible = false;
        _pelbeniaView?.Hide();
        _speaker = null;
        if (why != null && _world.Trace)
            ConsoleLog.Print($"[trace] bark bubble taken down ({why}){(VoicePlaying ? ", voice playing on" : "")}");
    }

    public override void _Process(double delta)
    {
        using var __p = Profiler.Scope("BarkBubble");
        if (!_shown) return;
        UpdateView();
        //A bark stays up only while its speaker is in range (or range is
        //ignored); a voiced bark ends with its voice, an unvoiced one with
        //its timer.
        bool gone = _speaker == null || _speaker.Destroyed;
        // A destroyed or cleared speaker is never in range, even when range is ignored.
        bool inRange = !gone && (_ignoreRange || _world.BarkSpeakerInRange(_speaker!));
        // A voiced bark ignores _remaining entirely: it ends when the voice ends, however long
        // that is.
        if (_voiceStarted)
        {
            if (!VoicePlaying) Hide("voice ended");
            else if (!inRange) Hide(gone ? "speaker gone" : "out of range");
        }
        else
        {
            //Frames of 1.5 s or longer are not counted against the timer.
            if (delta < MaxCountedFrame) _remaining -= (float)delta;
            if (!inRange) Hide(gone ? "speaker gone" : "out of range");
            else if (_remaining <= 0f) Hide("timer");
        }
    }
}
