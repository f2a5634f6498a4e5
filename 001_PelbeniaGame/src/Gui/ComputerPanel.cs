/*
 * Hosts the computer-terminal dialogue screen, which has two interchangeable renderings: the
 * UiComputerView chooser, and the "computer" GUI layout with its own backdrop, message box, reply
 * list, counters and animated static. Initialize builds both trees once, and Open binds a
 * Conversation, lays out, forces a view choice and fills content. Refresh refills whichever view
 * is active, and Close hides the panel and drops the conversation. Each frame, _Process re-checks
 * which view owns the screen and advances the static animation. Picks from either view leave
 * through ReplyClicked, and a live camera feed swaps in the camera layout and stops the ambient
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Dialogue;
using Godot;
using AudioStreamPlayer = Godot.AudioStreamPlayer;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The computer dialogue panel: the Pelbenia chooser while Pelbenia's UI owns the screen,
/// the game's own `computer` panel otherwise.
/// </summary>
public partial class ComputerPanel : Control
{
    /// <summary>
    /// Alpha given to each static overlay's Modulate, so its frames draw at 40% opacity over the
    /// label.
    /// </summary>
    private const float StaticAlpha = 0.4f;

    /// <summary>
    /// Gap from the bottom edge to the top of the return label, in 800x600 units; PlaceReturn
    /// multiplies it by the screen scale.
    /// </summary>
    private const int ReturnFromBottom = 75;

    /// <summary>
    /// Text colour for the message and for unhovered replies; HoverYellow is the hover colour
    /// handed to ReplyListView.
    /// </summary>
    public static readonly Color TextLavender = new(0.6706f, 0.5608f, 0.8706f);

    public static readonly Color HoverYellow = new(0.98f, 1f, 0f);

    private GuiResources _gui;

    /// <summary>
    /// Null when GuiView.Create returns null; then the lists and counter labels stay null and every
    /// use of them is skipped.
    /// </summary>
    private GuiView _view;
    private GuiView _feedView;
    private GuiListBox _message;
    private GuiListBox _replies;
    private GuiControlNode _computerSkill;
    private GuiControlNode _spikes;
    private GuiControlNode _repairSkill;
    private GuiControlNode _parts;
    private GuiControlNode _return;
    /// <summary>
    /// One cycle shared by all static fills so they change frame together; null when no static
    /// texture loaded.
    /// </summary>
    private FixedRateCycle _staticCycle;
    private readonly List<ComputerStaticFill> _statics = new();
    private ReplyListView _replyList;
    /// <summary>
    /// Strings used as counter names for the chooser view, beside the two skill names.
    /// </summary>
    private const int SpikesStrRef = 42414;
    private const int PartsStrRef = 42415;
    /// <summary>
    /// Parent of everything in the original rendering, shown and hidden as one against
    /// _pelbeniaView.
    /// </summary>
    private Control _original;
    private UiComputerView _pelbeniaView;
    /// <summary>
    /// Which rendering is currently shown; only UpdateView changes it.
    /// </summary>
    private bool _pelbenia;
    /// <summary>
    /// The open conversation, or null after Close.
    /// </summary>
    private Conversation _conversation;
    /// <summary>
    /// Whether replies are listed; when false both views get an empty reply array.
    /// </summary>
    private bool _choosing;

    public const string LoopSample = "computer_lp_04";
    private const int LoopVolume = 30;
    /// <summary>
    /// Non-null while the loop player exists; UpdateLoop compares this against whether a loop is
    /// wanted.
    /// </summary>
    private AudioStreamPlayer _loop;
    private SoundFile _loopSound;
    /// <summary>
    /// Set on the first read attempt so a missing sample is not looked up again.
    /// </summary>
    private bool _loopRead;
    private int _computerType;
    /// <summary>
    /// Name of the backdrop texture last loaded; Arrange reloads only when the name changes, and
    /// Open resets it.
    /// </summary>
    private string _backdropName;
    private Control _panelBox;
    private ColorRect _backdropFill;
    private TextureRect _backdrop;
    /// <summary>
    /// Message text last written to the list box; null forces the next ShowOriginal to rewrite it.
    /// </summary>
    private string _shownText;

    /// <summary>
    /// Mixer passed to Samples.Play2D when the loop starts.
    /// </summary>
    public Pelbenia.Core.Audio.SoundMixer Mixer { get; set; }

    public ComputerPanel()
    {
    }

    /// <summary>
    /// Raised with the reply index picked in either rendering.
    /// </summary>
    public event Action<int> ReplyClicked;

    /// <summary>
    /// Builds the whole child tree and must run once before Open; children are added in draw order,
    /// so black fill, then backdrop texture, then the panel box sit on top of each other.
    /// </summary>
    public void Initialize(GuiResources gui)
    {
        _gui = gui;
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // `Original` is everything the Pelbenia view swaps out.
        _original = new Control { Name = "Original", MouseFilter = MouseFilterEnum.Ignore };
        _original.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_original);
        _backdropFill = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        _backdropFill.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _original.AddChild(_backdropFill);
        _backdrop = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        _original.AddChild(_backdrop);
        _panelBox = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _original.AddChild(_panelBox);

        // If the layout loads, its labels are looked up by tag once here and reused by
        // ShowOriginal.
        _view = GuiView.Create(gui, "computer");
        if (_view != null)
        {
            _panelBox.AddChild(_view);
            _view.SetAnchorsPreset(LayoutPreset.TopLeft);
            foreach (GuiControlNode control in _view.Controls)
            {
                control.TextScaleBase = 1f;
            }

            _message = _view.Find("LB_MESSAGE") as GuiListBox;
            _replies = _view.Find("LB_REPLIES") as GuiListBox;
            _computerSkill = _view.Find("LBL_COMP_SKILL_VAL");
            _spikes = _view.Find("LBL_COMP_SPIKES_VAL");
            _repairSkill = _view.Find("LBL_REP_SKILL_VAL");
            _parts = _view.Find("LBL_REP_UNITS_VAL");
            if (_replies != null)
            {
                _replyList = new ReplyListView(_replies, TextLavender, HoverYellow);
                _replyList.Picked += index => ReplyClicked?.Invoke(index);
            }

            BuildStatics(_view);
            NameSkillLabels(_view);
            // Raised to the end of its parent so it draws over both lists.
            GuiControlNode obscure = _view.Find("LBL_OBSCURE");
            obscure?.GetParent().MoveChild(obscure, -1);
        }

        // The camera layout stays hidden until UpdateFeed sees a live feed.
        _feedView = GuiView.Create(gui, "computercamera");
        if (_feedView != null)
        {
            _feedView.Visible = false;
            _feedView.HideRootFill = true;
            _original.AddChild(_feedView);
            _return = _feedView.Find("LBL_RETURN");
        }

        _pelbeniaView = new UiComputerView
        {
            Name = "PelbeniaComputer",
            Visible = false,
            GlyphData = gui.Data,
        };
        AddChild(_pelbeniaView);
        _pelbeniaView.Picked += index => ReplyClicked?.Invoke(index);

        // Counter names for the chooser: skill names from the skills 2DA, with fallback StrRefs
        // when the table read fails.
        _pelbeniaView.SetCounterNames(
            SkillName(Skill.ComputerUse, 323), _gui.String(SpikesStrRef),
            SkillName(Skill.Repair, 328), _gui.String(PartsStrRef));
        // Under TSL the return label's own text is used if it is non-empty; otherwise the StrRef
        // from ComputerDialogue is looked up.
        _pelbeniaView.SetReturnText(_gui.Data.Install.Game == Core.Game.GameKind.TSL
            && _return?.Text is { Length: > 0 } tslBack
            ? tslBack
            : _gui.String(ComputerDialogue.ReturnStrRef));

        // Layout depends on panel size, so every resize recomputes placement.
        Resized += Arrange;
    }

    // The skills 2DA's `name`; a read failure falls back to the given StrRef.
    private string SkillName(Skill skill, int fallback)
    {
        // Only file-missing, missing-key and bad-data errors are swallowed; any other exception
        // propagates. An empty cell also ends at the fallback.
        try
        {
            int? strRef = _gui.Data.Get2DA("skills").GetInt((int)skill, "name");
            if (strRef.HasValue)
            {
                return _gui.String(strRef.Value);
            }
        }
        catch (Exception exc) when (exc is System.IO.FileNotFoundException
            or KeyNotFoundException or System.IO.InvalidDataException)
        {
        }

        return _gui.String(fallback);
    }

    /// <summary>Whether Pelbenia's UI draws this computer.</summary>
    public bool Pelbenia => _pelbenia;

    /// <summary>The chooser under Pelbenia.</summary>
    public UiComputerView PelbeniaView => _pelbeniaView;

    /// <summary>
    /// Picks the screen: Pelbenia's while it owns the computer screen, the original panel
    /// otherwise, and carries the selected reply across the swap.
    /// </summary>
    private void UpdateView(bool force = false)
    {
        // Returns early unless the owner of the screen changed or the caller forces a refill.
        bool pelbenia = PelbeniaUi.Uses(UiScreen.ComputerPanel);
        if (pelbenia == _pelbenia && !force)
        {
            return;
        }

        // Read before `_pelbenia` flips, because SelectedReply asks whichever view is current;
        // read after the flip, it would ask the view being swapped in and lose the highlighted
        // reply.
        int selected = SelectedReply;
        _pelbenia = pelbenia;
        _original.Visible = !pelbenia;
        _pelbeniaView.Visible = pelbenia;
        // With no live conversation only visibility swaps; there is nothing to fill.
        Conversation conversation = _conversation;
        if (conversation == null || conversation.Ended)
        {
            return;
        }

        if (pelbenia)
        {
            // The chooser is cleared and re-headed before filling, so it carries nothing over from
            // its last use.
            _pelbeniaView.Forget();
            _pelbeniaView.SetHeader(conversation.Owner.DisplayName);
            ShowPelbenia(conversation, selected);
        }
        else
        {
            // Clearing the cached text and list makes ShowOriginal rewrite both even when the text
            // matches what was shown before the swap.
            _shownText = null;
            _replyList?.Clear();
            ShowOriginal(conversation);
        }

        _pelbeniaView.SetFeed(conversation.LiveFeed != null);
    }

    /// <summary>
    /// Loads the static texture, turns each frame into a Godot texture, and attaches one
    /// shared-frame overlay to every control whose tag starts with LBL_STATIC; a caught load error
    /// leaves _staticCycle null, which stops animation in _Process.
    /// </summary>
    private void BuildStatics(GuiView view)
    {
        const string candidate = "lbl_static";
        TextureData data = null;
        try
        {
            data = TextureLoader.Load(_gui.Data.Resources, candidate);
        }
        catch (Exception exc) when (exc is System.IO.InvalidDataException or NotSupportedException)
        {
            GD.PushWarning($"computer panel: {candidate}: {exc.Message}");
        }

        if (data == null)
        {
            return;
        }

        // A multi-frame texture yields one frame per layer; any other layout yields a single frame
        // from layer 0.
        int count = data.Layout == TextureLayout.Frames ? data.Layers.Count : 1;
        Texture2D[] frames = new Texture2D[count];
        for (int layer = 0; layer < count; layer++)
        {
            Image image = Image.CreateFromData(data.Width, data.Height, false,
                Image.Format.Rgba8, data.ToRgba8(layer));
            // Rows are flipped vertically before the texture is made.
            image.FlipY();
            frames[layer] = ImageTexture.CreateFromImage(image);
        }

        // Frame rate comes from the TXI "fps" value, 0 when there is no TXI or no key.
        _staticCycle = new FixedRateCycle(count, data.Txi?.GetFloat("fps") ?? 0f);
        // Additive blending is used only when the TXI blending value equals "additive", ignoring
        // case.
        bool additive = data.Txi?.GetString("blending")?.Equals(
            "additive", StringComparison.OrdinalIgnoreCase) ?? false;
        foreach (GuiControlNode label in view.Controls)
        {
            if (!label.Definition.Tag.StartsWith("LBL_STATIC", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The label's own fill is hidden so only the static overlay draws there.
            label.HideFill = true;
            var fill = new ComputerStaticFill
            {
                Frames = frames,
                Cycle = _staticCycle,
                Label = label,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            if (additive)
            {
                fill.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            }

            fill.Modulate = new Color(1f, 1f, 1f, StaticAlpha);
            fill.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            label.AddChild(fill);
            _statics.Add(fill);
        }
    }

    /// <summary>The computer coming up.</summary>
    public void Open(Conversation conversation)
    {
        // The root fill depends on the computer type, so it is set per conversation.
        if (_view != null)
        {
            _view.RootFill = ComputerDialogue.Background(_gui.Data, conversation.ComputerType);
        }

        // Per-conversation state is reset so nothing from the previous terminal survives.
        _computerType = conversation.ComputerType;
        _backdropName = null;
        _shownText = null;
        _replyList?.Clear();
        _conversation = conversation;
        _choosing = false;
        _pelbeniaView.Forget();
        _pelbeniaView.SetHeader(conversation.Owner.DisplayName);
        Visible = true;
        Arrange();
        // Forced so the chosen view is filled with this conversation even when `_pelbenia` already
        // matches the last open. Arrange runs first so sizes and backdrop are set before any
        // content.
        UpdateView(force: true);
        // Refresh starts with choosing false, so no replies are listed until a caller refreshes
        // with choosing true.
        Refresh(conversation, choosing: false);
        UpdateFeed(conversation);
    }

    /// <summary>The computer leaving.</summary>
    public void Close()
    {
        Visible = false;
        _shownText = null;
        _replyList?.Clear();
        _conversation = null;
        _pelbeniaView.Forget();
        // Runs after the conversation is cleared and the panel hidden, so the loop is no longer
        // wanted and is stopped.
        UpdateLoop();
    }

    /// <summary>
    /// On while a computer is open and its feed isn't: the `computer_lp_04` loop.
    /// </summary>
    private void UpdateLoop()
    {
        // Wanted only while visible, with a conversation and no camera feed; when the wish already
        // matches whether a player exists, nothing changes.
        bool want = Visible && _conversation != null && !FeedShown;
        if (want == (_loop != null))
        {
            return;
        }

        if (!want)
        {
            // Guards against the player node having been freed elsewhere before stopping it.
            if (GodotObject.IsInstanceValid(_loop))
            {
                _loop.Stop();
                _loop.QueueFree();
            }

            _loop = null;
            return;
        }

        if (!_loopRead)
        {
            // Read once, cached after.
            _loopRead = true;
            _loopSound = _gui.Data.TryReadSample(LoopSample);
            ConsoleLog.Print("computer panel: " + LoopSample + " "
                + (_loopSound == null ? "missing, no loop" : "found"));
        }

        // A missing sample leaves _loop null, so each later call with the loop wanted returns here
        // without playing.
        if (_loopSound != null)
        {
            _loop = Samples.Play2D(this, _loopSound, Mixer, SoundGroup.Gui, LoopVolume, LoopSample, true);
            if (_loop != null)
            {
                ConsoleLog.Print("computer panel: " + LoopSample + " loop started");
            }
        }
    }

    public string Backdrop => _backdropName;

    private void Arrange()
    {
        // Before the first layout the size can be zero; the Resized hook calls this again once it
        // is real.
        if (Size.X <= 0f || Size.Y <= 0f)
        {
            return;
        }

        // Placement gives x, y, width, height tuples for the backdrop and the panel; the first
        // result is not used.
        var (_, backdrop, panel) = ComputerDialogue.Placement(Size.X, Size.Y);
        _backdrop.Position = new Vector2(backdrop.Item1, backdrop.Item2);
        _backdrop.Size = new Vector2(backdrop.Item3, backdrop.Item4);
        _panelBox.Position = new Vector2(panel.Item1, panel.Item2);
        _panelBox.Size = new Vector2(panel.Item3, panel.Item4);
        if (_view != null)
        {
            _view.Position = Vector2.Zero;
            _view.Size = _panelBox.Size;
        }

        // Recomputed each time because Open changes the computer type; the texture is fetched only
        // on a change.
        string backdropName = ComputerDialogue.BackdropName(_gui.Data, _computerType);
        if (backdropName != _backdropName)
        {
            _backdropName = backdropName;
            _backdrop.Texture = _gui.Texture(backdropName);
        }

        PlaceReturn();
    }

    /// <summary>
    /// Stores the conversation and choosing flag, then fills only the active rendering; the chooser
    /// gets -1 as its selection.
    /// </summary>
    public void Refresh(Conversation conversation, bool choosing)
    {
        _conversation = conversation;
        _choosing = choosing;
        if (_pelbenia)
        {
            ShowPelbenia(conversation, -1);
            return;
        }

        ShowOriginal(conversation);
    }

    private void ShowPelbenia(Conversation conversation, int select)
    {
        _pelbeniaView.SetMessage(conversation.ShowsText ? conversation.Text : "");
        // Replies appear only while choosing; select is the index to highlight, carried over from
        // a view swap.
        _pelbeniaView.Show(_choosing ? conversation.Replies : Array.Empty<ConversationReply>(), select);
        // Counters are applied only when the conversation has them; otherwise earlier values stay.
        if (conversation.Counters is { } counters)
        {
            _pelbeniaView.SetCounters(counters);
        }
    }

    private void ShowOriginal(Conversation conversation)
    {
        bool choosing = _choosing;
        string text = conversation.ShowsText ? conversation.Text : "";
        // The message box is rewritten only when the text differs from what it already shows.
        if (_message != null && text != _shownText)
        {
            _shownText = text;
            _message.SetRows([new GuiRow(text, null, TextLavender)], false);
        }

        _replyList?.Show(choosing ? conversation.Replies : Array.Empty<ConversationReply>());
        if (conversation.Counters is { } counters)
        {
            SetValue(_computerSkill, counters.ComputerSkill);
            SetValue(_spikes, counters.Spikes);
            SetValue(_repairSkill, counters.RepairSkill);
            SetValue(_parts, counters.Parts);
        }
    }

    /// <summary>
    /// Skips absent labels and redraws only on change; invariant culture keeps digits plain, e.g.
    /// 1234 becomes "1234" with no group separator.
    /// </summary>
    private static void SetValue(GuiControlNode node, int value)
    {
        if (node == null)
        {
            return;
        }

        string text = value.ToString(CultureInfo.InvariantCulture);
        if (node.Text != text)
        {
            node.Text = text;
            node.QueueRedraw();
        }
    }

    /// <summary>
    /// Parsed as `_pelbenia ? view : (list ?? -1)`. The original layout without a reply list gives
    /// -1.
    /// </summary>
    public int SelectedReply => _pelbenia ? _pelbeniaView.Selected : _replyList?.Selected ?? -1;

    /// <summary>
    /// Passes a number key to the active rendering; with the original layout and no reply list the
    /// result is -1.
    /// </summary>
    public int NumberKey(int number)
    {
        return _pelbenia ? _pelbeniaView.NumberKey(number) : _replyList?.NumberKey(number) ?? -1;
    }

    /// <summary>
    /// Moves the highlight in the active rendering; false with no reply list.
    /// </summary>
    public bool MoveSelection(int delta)
    {
        return _pelbenia ? _pelbeniaView.Move(delta) : _replyList?.Move(delta) ?? false;
    }

    public void RefreshNumbers()
    {
        if (_pelbenia)
        {
            _pelbeniaView.RefreshNumbers();
            return;
        }

        _replyList?.RefreshNumbers();
    }

    public ReplyListView Replies => _replyList;

    /// <summary>
    /// Overwrites the two skill caption labels with names from the skills 2DA; on a caught read
    /// error the layout's own captions stay.
    /// </summary>
    private void NameSkillLabels(GuiView view)
    {
        try
        {
            TwoDATable skills = _gui.Data.Get2DA("skills");
            GuiControlNode computerLabel = view.Find("LBL_COMP_SKILL");
            if (computerLabel != null)
            {
                int? strRef = skills.GetInt((int)Skill.ComputerUse, "name");
                if (strRef.HasValue)
                {
                    computerLabel.Text = _gui.String(strRef.Value);
                }
            }

            GuiControlNode repairLabel = view.Find("LBL_REP_SKILL");
            if (repairLabel != null)
            {
                int? strRef = skills.GetInt((int)Skill.Repair, "name");
                if (strRef.HasValue)
                {
                    repairLabel.Text = _gui.String(strRef.Value);
                }
            }
        }
        catch (Exception exc) when (exc is System.IO.FileNotFoundException
            or KeyNotFoundException or System.IO.InvalidDataException)
        {
        }
    }

    /// <summary>
    /// True while the conversation has a live camera feed; set only in UpdateFeed.
    /// </summary>
    public bool FeedShown { get; private set; }

    /// <summary>
    /// A live feed hides the computer layout and both backdrop layers and shows the camera layout;
    /// the return label is placed only when the feed newly appears, and the loop is re-evaluated
    /// every time.
    /// </summary>
    public void UpdateFeed(Conversation conversation)
    {
        bool shown = conversation.LiveFeed != null;
        bool changed = shown != FeedShown;
        FeedShown = shown;
        _pelbeniaView.SetFeed(shown);
        if (_view != null)
        {
            _view.Visible = !shown;
        }

        _backdropFill.Visible = !shown;
        _backdrop.Visible = !shown;
        if (_feedView != null)
        {
            _feedView.Visible = shown;
        }

        if (shown && changed)
        {
            PlaceReturn();
        }

        UpdateLoop();
    }

    /// <summary>
    /// Scales by the tighter of width/800 and height/600 and centres the return label horizontally.
    /// E.g. at 1280x720 the scale is 1.2, a 100x20 label becomes 120x24 at x 580, y 720 - 90 = 630.
    /// </summary>
    private void PlaceReturn()
    {
        if (_feedView == null || _return == null || Size.X <= 0f || Size.Y <= 0f)
        {
            return;
        }

        float scale = Mathf.Min(Size.X / 800f, Size.Y / 600f);
        GuiRect extent = _return.Definition.Extent;
        Vector2 size = new Vector2(extent.Width, extent.Height) * scale;
        _feedView.PlaceOnScreen(_return,
            new Rect2(new Vector2((Size.X - size.X) / 2f, Size.Y - ReturnFromBottom * scale), size),
            scale);
    }

    /// <summary>
    /// Runs only while the panel is shown.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }

        UpdateView();
        // UpdateView polls each frame so the screen swaps as soon as PelbeniaUi changes. The
        // static only animates on the original layout.
        if (_pelbenia || _staticCycle == null)
        {
            return;
        }

        // Overlays redraw only on frames where the cycle actually advanced.
        if (_staticCycle.Advance(delta))
        {
            foreach (ComputerStaticFill fill in _statics)
            {
                fill.QueueRedraw();
            }
        }
    }
}
