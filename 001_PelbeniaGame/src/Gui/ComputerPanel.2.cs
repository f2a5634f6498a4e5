using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Dialogue;
using Godot;

namespace Pelbenia.Game.Gui;

// The computer conversation panel. It shows the desktop backdrop with the
// message, the replies and the skill counters over it. When the UI setting
// asks for it, the program's own console is shown in its place. While the
// conversation has a live feed, the camera view replaces the desktop.
public partial class ComputerPanel : Control
{
    // The static's opacity over the screen.
    private const float StaticAlpha = 0.4f;
    // The return label's offset from the bottom while the feed shows.
    private const int ReturnFromBottom = 75;

    private GuiResources _gui;
    private GuiView? _view;
    private GuiView? _feedView;
    private GuiListBox? _message;
    private GuiListBox? _replies;
    private GuiControlNode? _computerSkill;
    private GuiControlNode? _spikes;
    private GuiControlNode? _repairSkill;
    private GuiControlNode? _parts;
    private GuiControlNode? _return;
    private FixedRateCycle? _staticCycle;
    private readonly List<ComputerStaticFill> _statics = new();
    private ReplyListView? _replyList;

    // The captions of the spike and part counters.
    private const int SpikesStrRef = 42414;
    private const int PartsStrRef = 42415;

    private Control? _original;
    private UiComputerView? _pelbeniaView;
    private bool _pelbenia;
    private Conversation? _conversation;
    /// <summary>
    /// Replies are shown only while this is set. Otherwise both views get an empty reply list.
    /// </summary>
    private bool _choosing;
    private int _computerType;
    private string? _backdropName;
    private Control _panelBox;
    private ColorRect _backdropFill;
    private TextureRect _backdrop;
    private string? _shownText;

    public event Action<int>? ReplyClicked;

    public void Initialize(GuiResources gui)
    {
        _gui = gui;
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Everything the panel draws - the backdrop, the conversation panel and
        // the camera feed - groups here, so the whole desktop can step aside
        // for the program's console.
        _original = new Control { Name = "Original", MouseFilter = MouseFilterEnum.Ignore };
        _original.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_original);

        // A black fill under the desktop backdrop, which is placed in `Arrange`.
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

        // The `_p` layout is used only when `computer` is missing. If neither exists, the panel
        // shows no desktop controls and the counters stay null.
        _view = GuiView.Create(gui, "computer") ?? GuiView.Create(gui, "computer_p");
        if (_view is not null)
        {
            _panelBox.AddChild(_view);
            _view.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
            foreach (GuiControlNode node in _view.Controls)
                node.TextScaleBase = 1f;

            // The message, the replies and the four counters, by tag.
            _message = _view.Find("LB_MESSAGE") as GuiListBox;
            _replies = _view.Find("LB_REPLIES") as GuiListBox;
            _computerSkill = _view.Find("LBL_COMP_SKILL_VAL");
            _spikes = _view.Find("LBL_COMP_SPIKES_VAL");
            _repairSkill = _view.Find("LBL_REP_SKILL_VAL");
            _parts = _view.Find("LBL_REP_UNITS_VAL");
            if (_replies is not null)
            {
                _replyList = new ReplyListView(_replies, TextLavender, HoverYellow);
                _replyList.Picked += i => ReplyClicked?.Invoke(i);
            }
            BuildStatics(_view);
            // The two skill captions, named from skills.2da.
            NameSkillLabels(_view);
            // `LBL_OBSCURE` draws over its siblings.
            GuiControlNode? obscure = _view.Find("LBL_OBSCURE");
            // Index -1 moves the control to the end of its parent's children, so it draws last,
            // over its siblings.
            if (obscure is not null)
                obscure.GetParent().MoveChild(obscure, -1);
        }

        // The same fallback applies to the feed layout. Without it, `_return` stays null and
        // `PlaceReturn` does nothing.
        _feedView = GuiView.Create(gui, "computercamera") ?? GuiView.Create(gui, "computercam_p");
        if (_feedView is not null)
        {
            _feedView.Visible = false;
            // The feed draws no fill of its own over the desktop.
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
        // A pick in the console answers like a pick in the reply list.
        _pelbeniaView.Picked += i => ReplyClicked?.Invoke(i);
        _pelbeniaView.SetCounterNames(
            SkillName(Skill.Computer, 323), gui.String(SpikesStrRef),
            SkillName(Skill.Repair, 328), gui.String(PartsStrRef));
        // On KotOR2 the console uses the feed layout's own `LBL_RETURN` text when it has one.
        // Otherwise, and on other games, it uses string 48226. `_return` is null when no feed
        // layout loaded, which also falls through to 48226.
        _pelbeniaView.SetReturnText(gui.Data.Install.Game == GameKind.KotOR2
            && _return?.Text is { Length: > 0 } returnText
                ? returnText
                : gui.String(48226));

        Resized += Arrange;
    }

    // The skill's name from skills.2da, or the fallback string when the
    // table or the row is missing.
    private string SkillName(Skill skill, int fallback)
    {
        try
        {
            // A null name cell also uses the fallback. Exceptions other than the three caught
            // types propagate to the caller.
            if (_gui.Data.Get2DA("skills").GetInt((int)skill, "name") is { } strRef)
                return _gui.String(strRef);
        }
        catch (Exception e) when (e is System.IO.FileNotFoundException
            or KeyNotFoundException or System.IO.InvalidDataException)
        {
            // Missing table or row: the fallback below.
        }
        return _gui.String(fallback);
    }

    // Which console is up: the program's own, or the classic desktop it replaces.
    public bool Pelbenia => _pelbenia;
    public UiComputerView PelbeniaView => _pelbeniaView!;

    // Swaps between the program's console and the classic desktop when the
    // UI setting changes, or always when forced.
    private void UpdateView(bool force = false)
    {
        bool pelbenia = PelbeniaUi.Uses(UiScreen.Computer);
        if (pelbenia == _pelbenia && !force)
            return;
        // Read before `_pelbenia` flips, because `SelectedReply` asks whichever view is current.
        // Read after the flip, it would ask the view being switched to, not the one the player was
        // using.
        int selected = SelectedReply;

        _pelbenia = pelbenia;
        _original!.Visible = !pelbenia;
        _pelbeniaView!.Visible = pelbenia;
        // An open conversation redraws into the console now shown.
        if (_conversation is { Ended: false } conversation)
        {
            if (pelbenia)
            {
                // The console drops its old state before being refilled. The reply the player was
                // on carries over through `selected`.
                _pelbeniaView.Forget();
                // The header names the conversation's owner.
                _pelbeniaView.SetHeader(conversation.Owner.DisplayName);
                ShowPelbenia(conversation, selected);
            }
            else
            {
                // While the console was up, the desktop's message and reply list were not kept
                // current. Clearing the cached text forces `ShowOriginal` to rewrite them.
                _shownText = null;
                _replyList?.Clear();
                ShowOriginal(conversation);
            }
            // The console's feed state is set in both branches, so it matches the conversation
            // whichever view is now up.
            _pelbeniaView.SetFeed(conversation.LiveFeed is not null);
        }
    }

    private void BuildStatics(GuiView view)
    {
        // The animated static texture laid over the `LBL_STATIC` controls.
        const string filename = "lbl_static";
        TextureData? data = null;
        try
        {
            data = global::Pelbenia.Core.Formats.Textures.TextureLoader.Load(_gui.Data.Resources, filename);
        }
        catch (Exception e) when (e is System.IO.InvalidDataException or NotSupportedException)
        {
            GD.PushWarning($"computer panel: {filename}: {e.Message}");
        }
        if (data is null)
            return;
        // Only an array-of-textures layout animates, one frame per layer. Any other layout gives a
        // single still frame.
        int frames = data.Layout == TextureLayout.ArrayOfTextures ? data.Layers.Count : 1;
        Texture2D[] textures = new Texture2D[frames];
        for (int f = 0; f < frames; f++)
        {
            var image = Image.CreateFromData(data.Width, data.Height, false,
                Image.Format.Rgba8, data.ToRgba8(f));
            image.FlipY();
            textures[f] = ImageTexture.CreateFromImage(image);
        }

        // The frame rate comes from the texture's TXI.
        _staticCycle = new FixedRateCycle(frames, data.Txi?.GetFloat("fps") ?? 0);
        // Additive blending applies only when the TXI names `additive`, in any letter case.
        // Otherwise the fill uses the default blend.
        bool additive = data.Txi?.GetString("blending")
            ?.Equals("additive", StringComparison.OrdinalIgnoreCase) == true;
        // Every `LBL_STATIC*` control gets a static fill in place of its own.
        foreach (GuiControlNode node in view.Controls)
        {
            if (!node.Definition.Tag.StartsWith("LBL_STATIC", StringComparison.OrdinalIgnoreCase))
                continue;
            node.HideFill = true;
            var fill = new ComputerStaticFill
            {
                Frames = textures,
                Cycle = _staticCycle,
                Label = node,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            if (additive)
                fill.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            // Every static fill shares the frames and one cycle, so all static controls animate in
            // step.
            fill.Modulate = new Color(1, 1, 1, StaticAlpha);
            fill.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            node.AddChild(fill);
            _statics.Add(fill);
        }
    }

    // ---- showing a conversation ----

    public void Open(Conversation conversation)
    {
        // The panel's fill and the backdrop follow the computer type.
        if (_view is not null)
            _view.RootFill = ComputerDialogue.Background(_gui.Data, conversation.ComputerType);
        _computerType = conversation.ComputerType;
        // Force the next arrange to repaint the backdrop.
        _backdropName = null;
        // The message cache is reset so the first `ShowOriginal` always writes the new message,
        // even if it matches the last one's text.
        _shownText = null;
        _replyList?.Clear();
        _conversation = conversation;
        _choosing = false;
        _pelbeniaView!.Forget();
        _pelbeniaView.SetHeader(conversation.Owner.DisplayName);
        Visible = true;
        Arrange();
        // Pick the console before the first refresh.
        UpdateView(force: true);
        Refresh(conversation, false);
        UpdateFeed(conversation);
    }

    public void Close()
    {
        Visible = false;
        _shownText = null;
        // The reply list is cleared on close, so a later `Open` does not show old replies before
        // its refresh.
        _replyList?.Clear();
        _conversation = null;
        _pelbeniaView!.Forget();
    }

    // The name of the desktop's current backdrop texture.
    public string? Backdrop => _backdropName;

    private void Arrange()
    {
        // Skipped until the panel has a size. `Resized` calls this again once it has one.
        if (Size.X <= 0 || Size.Y <= 0)
            return;
        (float scale, (float, float, float, float) backdrop, (float, float, float, float) box) =
            ComputerDialogue.Placement(Size.X, Size.Y);
        _backdrop.Position = new Vector2(backdrop.Item1, backdrop.Item2);
        _backdrop.Size = new Vector2(backdrop.Item3, backdrop.Item4);
        _panelBox.Position = new Vector2(box.Item1, box.Item2);
        _panelBox.Size = new Vector2(box.Item3, box.Item4);
        if (_view is not null)
        {
            _view.Position = Vector2.Zero;
            _view.Size = _panelBox.Size;
        }
        string name = ComputerDialogue.BackdropName(_gui.Data, _computerType);
        if (name != _backdropName)
        {
            _backdropName = name;
            // The texture loads only when the backdrop name changes, not on every resize.
            _backdrop.Texture = _gui.Texture(name);
        }
        PlaceReturn();
    }

    // ---- per-state refresh ----

    public void Refresh(Conversation conversation, bool choosing)
    {
        _conversation = conversation;
        _choosing = choosing;
        if (_pelbenia)
            ShowPelbenia(conversation, -1);
        else
            ShowOriginal(conversation);
    }

    // The program's console: the message and, while choosing, the replies.
    private void ShowPelbenia(Conversation conversation, int select)
    {
        _pelbeniaView!.SetMessage(conversation.ShowsText ? conversation.Text : "");
        _pelbeniaView.Show(_choosing ? conversation.Replies : Array.Empty<ConversationReply>(), select);
        // The counters, when the conversation has them.
        if (conversation.Counters is { } counters)
            _pelbeniaView.SetCounters(counters);
    }

    private void ShowOriginal(Conversation conversation)
    {
        // The message list is rewritten only when the message changes. The
        // backdrop is drawn in `Arrange`.
        bool choosing = _choosing;
        string message = conversation.ShowsText ? conversation.Text : "";
        // `_shownText` caches the last message written. It must be nulled wherever the list is
        // cleared or the view swapped, or a repeated message would stay blank.
        if (_message is not null && message != _shownText)
        {
            _shownText = message;
            _message.SetRows(
                [
                    new GuiRow(message, null, TextLavender)
                ],
                false);
        }

        _replyList?.Show(choosing ? conversation.Replies : Array.Empty<ConversationReply>());

        // The four counters, when the conversation has them.
        if (conversation.Counters is { } counts)
        {
            SetValue(_computerSkill, counts.ComputerSkill);
            SetValue(_spikes, counts.Spikes);
            SetValue(_repairSkill, counts.RepairSkill);
            SetValue(_parts, counts.Parts);
        }
    }

    private static void SetValue(GuiControlNode? node, int value)
    {
        if (node is null)
            return;
        // Invariant culture keeps the digits unlocalised. The redraw is queued only when the text
        // actually changes.
        string text = value.ToString(CultureInfo.InvariantCulture);
        if (node.Text != text)
        {
            node.Text = text;
            node.QueueRedraw();
        }
    }

    // ---- controller ----

    // The reply the player is on, or -1 without a reply list.
    public int SelectedReply
        => _pelbenia ? _pelbeniaView!.Selected : _replyList?.Selected ?? -1;

    // Returns the reply a number key picks, or -1 when it does nothing.
    public int NumberKey(int number)
        => _pelbenia ? _pelbeniaView!.NumberKey(number) : _replyList?.NumberKey(number) ?? -1;

    public bool MoveSelection(int delta)
        => _pelbenia ? _pelbeniaView!.Move(delta) : _replyList?.Move(delta) ?? false;

    // Repaints the reply numbers.
    public void RefreshNumbers()
    {
        if (_pelbenia)
            _pelbeniaView!.RefreshNumbers();
        else
            _replyList?.RefreshNumbers();
    }

    public ReplyListView? Replies => _replyList;

    // The two skills by name, from skills.2da.
    private void NameSkillLabels(GuiView view)
    {
        try
        {
            TwoDATable skills = _gui.Data.Get2DA("skills");
            // Rows 0 and 5 of skills.2da give the computer and repair captions. Either caption is
            // skipped when its control or name cell is absent.
            if (view.Find("LBL_COMP_SKILL") is { } computer && skills.GetInt(0, "name") is { } computerRef)
                computer.Text = _gui.String(computerRef);
            if (view.Find("LBL_REP_SKILL") is { } repair && skills.GetInt(5, "name") is { } repairRef)
                repair.Text = _gui.String(repairRef);
        }
        catch (Exception e) when (e is System.IO.FileNotFoundException
            or KeyNotFoundException or System.IO.InvalidDataException)
        {
            // Without the table the captions stay as they are.
        }
    }

    // ---- camera feed ----

    public bool FeedShown { get; private set; }

    // Shows the live feed in the desktop's place while the conversation has one.
    public void UpdateFeed(Conversation conversation)
    {
        bool shown = conversation.LiveFeed is not null;
        bool changed = shown != FeedShown;
        FeedShown = shown;
        // The console learns of the feed even while the desktop is shown, so a later swap finds it
        // current.
        _pelbeniaView!.SetFeed(shown);
        if (_view is not null)
            _view.Visible = !shown;
        // The black fill and the backdrop hide with the desktop, so nothing of it shows behind the
        // feed.
        _backdropFill.Visible = !shown;
        _backdrop.Visible = !shown;
        if (_feedView is not null)
            _feedView.Visible = shown;
        // The label is placed only when the feed first appears. Afterwards `Arrange` moves it on
        // each resize.
        if (shown && changed)
            PlaceReturn();
    }

    private void PlaceReturn()
    {
        // Before the first layout the size can be zero, which would give a zero scale.
        if (_feedView is null || _return is null || Size.X <= 0 || Size.Y <= 0)
            return;
        // The scale fits an 800x600 layout into the panel. For example, at 1600x900 the scale is
        // min(2, 1.5) = 1.5. The label's extent grows by 1.5, is centred across, and sits 75 * 1.5
        // = 112.5 up from the bottom edge.
        float scale = Mathf.Min(Size.X / 800f, Size.Y / 600f);
        GuiRect extent = _return.Definition.Extent;
        Vector2 size = new(extent.Width, extent.Height);
        size *= scale;
        _feedView.PlaceOnScreen(_return, new Rect2(new Vector2((Size.X - size.X) / 2, Size.Y - ReturnFromBottom * scale), size), scale);
    }

    public override void _Process(double delta)
    {
        // A hidden panel neither follows the UI setting nor animates. The swap catches up on the
        // first visible frame or through `Open`.
        if (!Visible)
            return;
        // Follows the UI setting.
        UpdateView();
        // The static animates only on the classic desktop.
        if (_pelbenia || _staticCycle is null)
            return;
        // The fills redraw only when the cycle reports an advance, not every frame.
        if (_staticCycle.Advance(delta))
            foreach (ComputerStaticFill fill in _statics)
                fill.QueueRedraw();
    }

    // The message and reply colour, and the hovered reply's.
    public static readonly Color TextLavender = new(0.6706f, 0.5608f, 0.8706f);
    public static readonly Color HoverYellow = new(0.98f, 1.00f, 0.00f);
}
