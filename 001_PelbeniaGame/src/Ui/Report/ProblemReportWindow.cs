/*
 * Runs a problem-report modal through the Compose, Preparing, Consent, Sending and Done steps,
 * reopening one dialog box with new title, text, content and buttons at each step. Open pauses the
 * host and shows the note editor. Submit gathers sources from the host, optionally writes a save
 * into a temp folder, and builds the package on a worker task. _Process polls that task, and later
 * the upload task, every frame to move to the consent or outcome step. Send uploads with byte
 * progress published through an interlocked counter; with no endpoint, or when the upload fails,
 * Finish writes a local copy instead. Button presses, pad and key events all end in the same step
 * methods, which check the current step and return null or a refusal text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Ui;
using Pelbenia.Core.Updates;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Report;

/// <summary>
/// The report window: a problem note (typed on the keyboard, or on the
/// on-screen keyboard with a pad), an optional save in its current state, an
/// exact consent listing, a send with visible progress, and the outcome. One
/// window, driven by mouse, keyboard, pad and the console.
///
/// Each step reopens the one <see cref="UiDialogBox"/> with its own text,
/// content and buttons.
/// </summary>
public partial class ProblemReportWindow : Node, IModalPrompt, IModalPadPrompt, IModalTextPrompt
{
    /// <summary>
    /// Forward order is Closed, Compose, Preparing, Consent, Sending, Done; Back returns Consent to
    /// Compose, and a failed build jumps from Preparing straight to Done.
    /// </summary>
    public enum Step { Closed, Compose, Preparing, Consent, Sending, Done }

    /// <summary>
    /// Used only to pick the glyph texture drawn beside the save toggle in LayCompose; nothing here
    /// binds it to an action.
    /// </summary>
    static readonly Prompt ToggleSavePrompt = new("Include save", PadButton.West, null,
        InputContexts.PCGUI, null);

    /// <summary>
    /// Without the keyboard, ShowCompose asks for 900 by NoteHeight + RowHeight + 18 = 286, so
    /// LayCompose gives the note 286 - 48 - 18 = 220 and puts the save row at 238.
    /// </summary>
    const float ContentWidth = 900f;
    const float NoteHeight = 220f;
    const float RowHeight = 48f;
    /// <summary>
    /// Content width while the on-screen keyboard is up; its height is 184 plus the keyboard height
    /// for this width.
    /// </summary>
    const float KeyboardWidth = 840f;
    const float TypingNoteHeight = 100f;
    const float ListRow = 36f;

    /// <summary>
    /// Turns raw pad events into navigation commands for PromptPad; reset each time the window
    /// opens.
    /// </summary>
    readonly UiNav _nav = new();
    IProblemReportHost _host;
    CanvasLayer _layer;
    UiRoot _root;
    UiDialogBox _box;
    PromptGlyphs _glyphs;

    Control _compose;
    UiTextField _note;
    UiToggle _toggle;
    UiText _toggleLabel;
    UiImage _toggleGlyph;
    ReportFileList _files;
    UiOnScreenKeyboard _keyboard;
    /// <summary>
    /// The note's text of record: SetNote writes it, and ShowCompose copies it into the field on
    /// every redraw, so the note survives step changes and keyboard toggling.
    /// </summary>
    string _noteText = "";
    bool _includeSave;
    /// <summary>
    /// Null when a save can be included; otherwise the host's reason, read once per Open, which
    /// disables the toggle, greys its label and hides its glyph.
    /// </summary>
    string _saveRefusal;

    /// <summary>
    /// Holds the save copy while it is a package source; DeleteTemp removes it on close, Back,
    /// Finish, a failed build and tree exit.
    /// </summary>
    string _tempFolder;
    Task<ReportPackage> _building;
    ReportPackage _package;
    Task<ReportUploadResult> _sending;
    /// <summary>
    /// Bytes uploaded so far, written from the upload's callback through Interlocked.Exchange and
    /// read in _Process through Interlocked.Read, since the two run on different threads.
    /// </summary>
    long _sent;
    /// <summary>
    /// Last percentage written to the dialog; -1 makes the first frame of a send always redraw.
    /// </summary>
    long _shownPercent = -1;
    string _sendingTo;
    string _resultId, _resultError, _copyPath;
    /// <summary>
    /// True when no upload endpoint exists: consent then offers Save instead of Send, and Finish
    /// reports the local copy.
    /// </summary>
    bool _savedOnly;
    /// <summary>
    /// Whether a pad was in use when compose was last drawn; ComposeModeChanged redraws only when
    /// this no longer matches.
    /// </summary>
    bool _composePad;

    /// The on-screen keyboard is up on the compose step; pad commands go to it
    /// first, and whatever it doesn't take goes to the dialog.
    public bool Typing => Current == Step.Compose && (_keyboard?.Visible ?? false);
    public Step Current { get; private set; }
    public bool IsOpen => Current != Step.Closed;

    /// <summary>
    /// Exposes the dialog only while the window is open, otherwise null.
    /// </summary>
    internal UiDialogBox Box => IsOpen ? _box : null;

    public ProblemReportWindow()
    {
        Name = "ProblemReportWindow";
        // Always makes this node process whatever the tree's pause state, so polling goes on while
        // the window has the host paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>
    /// Processing stays off until a build or upload is running; Submit and Send switch it on, and
    /// _Process switches it off when done.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    /// <summary>
    /// Must run before Open: without a layer EnsureBox returns null and Open refuses.
    /// </summary>
    public void Initialize(CanvasLayer layer)
    {
        _layer = layer;
    }

    /// <summary>Open the window on the compose step. Null when it opens;
    /// otherwise the reason it won't.</summary>
    public string Open(IProblemReportHost host)
    {
        if (IsOpen) return "the report window is already open";
        // EnsureBox builds the box, root and compose nodes once and reuses them on later opens.
        if (EnsureBox(host.Data) == null || _root == null || _layer == null)
            return "the report window can't be made here";
        _host = host;
        _noteText = "";
        _includeSave = false;
        _package = null;
        _resultId = _resultError = _copyPath = null;

        _saveRefusal = host.SaveRefusal();
        host.Pause(true);
        // Moving the root to the last child index draws it above its siblings in the layer.
        _layer.MoveChild(_root, -1);
        _root.Visible = true;
        GuiControlNode.PlaySound(GuiSound.Click);
        ShowCompose();
        _nav.Reset();
        ModalPrompts.Opened(this);
        // The close callback returns null on success, or a refusal while an upload is in progress.
        OpenPrompts.Opened(this, "report", "Report a problem", "report.close; dismiss report",
            _ => Close() ? null : "can't close while sending");
        ConsoleLog.Print("report: window opened (save "
            + (_saveRefusal == null ? "available" : "unavailable: " + _saveRefusal) + ")");
        return null;
    }

    /// Close the window: discard the temp copy and clear the pause. Refused
    /// while sending, because the upload still holds the copy; the report
    /// finishes and its outcome replaces the window's contents.
    public bool Close()
    {
        if (!IsOpen) return true;
        // The upload still uses the package, so closing waits for its outcome.
        if (Current == Step.Sending) return false;
        Current = Step.Closed;
        // Dropping the reference doesn't stop a build already running; its task finishes, but
        // _Process only reads _building on the Preparing step.
        _building = null;
        _package = null;
        SetProcess(false);
        DeleteTemp();
        // IsInstanceValid guards against nodes already freed along with the scene tree.
        if (_box != null && GodotObject.IsInstanceValid(_box)) _box.Visible = false;
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.Visible = false;
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        _host?.Pause(false);
        _host = null;
        ConsoleLog.Print("report: window closed");
        return true;
    }

    /// <summary>Close the window even while sending. A running upload carries
    /// on, but its outcome is no longer shown.</summary>
    public void ForceClose()
    {
        // Moving to Done lets Close pass its Sending check; the upload task continues, but with
        // processing off and the step changed, _Process never shows its result.
        if (Current == Step.Sending) Current = Step.Done;   // the done step closes it legitimately
        Close();
    }

    public override void _ExitTree()
    {
        DeleteTemp();
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        if (_glyphs != null)
        {
            // Detaches both handlers so later glyph changes no longer call into this node.
            _glyphs.Changed -= LayCompose;
            _glyphs.Changed -= ComposeModeChanged;
        }
        _glyphs?.Dispose();
        _glyphs = null;
    }

    // ---- construction ----------------------------------------------------

    UiDialogBox EnsureBox(GameData data)
    {
        // Build once; a valid box means every compose node already exists.
        if (_box != null && GodotObject.IsInstanceValid(_box)) return _box;
        if (_layer == null) return null;

        _glyphs = new PromptGlyphs(data, InputMode.Instance);

        _root = new UiRoot { Name = "ProblemReportRoot", Visible = false };
        _layer.AddChild(_root);

        var box = UiDialogBox.Create();
        box.Name = "ProblemReport";
        box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        box.FitContent = true;
        _root.AddChild(box);
        box.Glyphs = _glyphs;
        // Every press goes to Act by button index; the select sound plays only when the press is
        // flagged as a click.
        box.ButtonPressed += (index, clicked) =>
        {
            if (clicked) GuiControlNode.PlaySound(GuiSound.Select);
            Act(index);
        };
        box.ButtonHovered += _ => GuiControlNode.PlaySound(GuiSound.ButtonHover);

        _compose = new Control { Name = "Compose", MouseFilter = Control.MouseFilterEnum.Pass };
        _note = new UiTextField { Name = "Note", Multiline = true, Placeholder = Strings.T("ui.report.note_placeholder") };
        _toggle = new UiToggle { Name = "IncludeSave" };
        _toggleLabel = new UiText
        {
            Name = "IncludeSaveLabel",
            Text = Strings.T("ui.report.include_save"),
            FontRole = UiFontRole.Body, FontSize = 24,
            ColorRole = UiColorRole.BodyText, Align = HorizontalAlignment.Left,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _compose.AddChild(_note);
        _compose.AddChild(_toggle);
        _compose.AddChild(_toggleLabel);
        _toggleGlyph = new UiImage { Name = "IncludeSaveGlyph", KeepAspect = true };
        _compose.AddChild(_toggleGlyph);
        _keyboard = new UiOnScreenKeyboard { Name = "Keyboard", Visible = false, Glyphs = _glyphs };
        // The predicate is true only for character codes at or above 32, so control characters
        // fail it.
        _keyboard.Use(c => c >= 32, null, false);
        _keyboard.KeyPressed += KeyboardKey;
        _compose.AddChild(_keyboard);
        // Both handlers run on every glyph change: one relays out the compose area, the other
        // redraws the step if pad use has flipped.
        _glyphs.Changed += LayCompose;
        _glyphs.Changed += ComposeModeChanged;
        _toggle.Pressed += _ => ToggleSave(clicked: true);
        _toggleLabel.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) ToggleSave(clicked: true);
        };
        _compose.Resized += LayCompose;

        // Made once and reused as the consent step's content; ShowConsent refills its rows each
        // time.
        _files = new ReportFileList { Name = "Files" };
        return _box = box;
    }

    /// <summary>Lay the note, the save row and, when shown, the on-screen
    /// keyboard out inside the compose node.</summary>
    void LayCompose()
    {
        if (_compose == null || _note == null || _toggle == null || _toggleLabel == null) return;
        var width = _compose.Size.X;
        bool typing = _keyboard?.Visible ?? false;
        // Space reserved at the bottom for the keyboard: its height for this width plus an
        // 18-pixel gap, or 0 when hidden.
        float keyboardTop = typing
            ? UiOnScreenKeyboard.HeightFor(width) + 18f
            : 0f;
        _note.Position = Vector2.Zero;
        // The note takes what remains above the save row and gaps, but never less than 60 pixels
        // high.
        _note.Size = new Vector2(width, Math.Max(60f, _compose.Size.Y - RowHeight - 18f - keyboardTop));

        float row = _compose.Size.Y - RowHeight - keyboardTop;
        if (typing)
        {
            // The keyboard fills the bottom keyboardTop - 18 pixels, leaving the 18-pixel gap
            // between it and the save row.
            _keyboard.Position = new Vector2(0f, _compose.Size.Y - keyboardTop + 18f);
            _keyboard.Size = new Vector2(width, keyboardTop - 18f);
        }
        // The pad glyph shows only when a save can be included and the keyboard is hidden.
        var saveGlyph = _saveRefusal == null && !typing
            ? _glyphs?.Texture(ToggleSavePrompt, 80) : null;
        // x walks left to right from a 4-pixel inset: a 40-pixel glyph plus 8 gap advances 48,
        // then the 34-pixel toggle and an 18 gap; without the glyph the label starts at 56, with
        // it at 104.
        float x = 4f;
        if (_toggleGlyph != null)
        {
            _toggleGlyph.Texture = saveGlyph;
            _toggleGlyph.Visible = saveGlyph != null;
            if (saveGlyph != null)
            {
                _toggleGlyph.Position = new Vector2(x, row + 4f);
                _toggleGlyph.Size = new Vector2(40f, 40f);
                x += 48f;
            }
        }
        _toggle.Position = new Vector2(x, row + 7f);
        _toggle.Size = new Vector2(34f, 34f);
        float labelX = x + 34f + 18f;
        _toggleLabel.Position = new Vector2(labelX, row);
        _toggleLabel.Size = new Vector2(width - labelX, RowHeight);
    }

    // ---- the temp copy ----------------------------------------------------

    void DeleteTemp()
    {
        // Nothing was created since the last delete.
        if (_tempFolder == null) return;
        try
        {
            if (System.IO.Directory.Exists(_tempFolder)) System.IO.Directory.Delete(_tempFolder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print("report: couldn't delete " + _tempFolder + ": " + e.Message);
        }
        _tempFolder = null;
    }

    // ---- drawing ---------------------------------------------------------

    static UiDialogBox.ButtonSpec Ok(string key) => Action(key, PadButton.South, "RETURN");
    static UiDialogBox.ButtonSpec Cancel(string key) => Action(key, PadButton.East, "ESC");
    static UiDialogBox.ButtonSpec Ok(GameStrRef word) => Action(word, PadButton.South, "RETURN");
    static UiDialogBox.ButtonSpec Cancel(GameStrRef word) => Action(word, PadButton.East, "ESC");

    /// A button spec from a game string, carrying its English text along.
    static UiDialogBox.ButtonSpec Action(GameStrRef word, PadButton button, string keyName = null)
    {
        var text = GameStrings.Get(word);
        return new UiDialogBox.ButtonSpec(text,
            new Prompt(text, button, null, InputContexts.PCGUI, keyName, null),
            QueryLabel: word.English);
    }

    /// <summary>
    /// The English label comes from running the same lookup inside Strings.InEnglish.
    /// </summary>
    static UiDialogBox.ButtonSpec Action(string key, PadButton button, string keyName = null)
    {
        var text = Strings.T(key);
        return new UiDialogBox.ButtonSpec(text,
            new Prompt(text, button, null, InputContexts.PCGUI, keyName, null),
            QueryLabel: Strings.InEnglish(() => Strings.T(key)));
    }

    /// <summary>
    /// Every step passes through here, replacing the box's title, text, buttons and content; the
    /// title also goes along in English.
    /// </summary>
    void OpenBox(string titleKey, string text, IReadOnlyList<UiDialogBox.ButtonSpec> buttons,
        int cancelIndex = -1, Control content = null, Vector2 contentSize = default, bool oneHintRow = false) =>
        _box.Open(Strings.T(titleKey), text, null, buttons, cancelIndex,
            content, contentSize, false, oneHintRow, Strings.InEnglish(() => Strings.T(titleKey)));

    /// The opening step: the note, the save toggle and the buttons. Unless told
    /// otherwise, the on-screen keyboard comes up when a pad is in use.
    void ShowCompose(bool? keyboard = null)
    {
        // With no explicit choice, the keyboard shows exactly when a pad is in use.
        bool typing = keyboard ?? InputMode.PadInUse;
        bool wasTyping = _keyboard?.Visible ?? false;
        Current = Step.Compose;
        _note.Text = _noteText;
        _note.Focused = true;
        _toggle.On = _includeSave;
        _toggle.Disabled = _saveRefusal != null;
        _toggleLabel.Text = _saveRefusal == null
            ? Strings.T("ui.report.include_save")
            : Strings.T("ui.report.no_save", _saveRefusal);
        _toggleLabel.ColorRole = _saveRefusal == null ? UiColorRole.BodyText : UiColorRole.DisabledText;
        if (_keyboard != null)
        {
            // The keyboard resets when it newly appears or when the caller left the choice open; a
            // redraw that passes true while it is already up keeps its state.
            if (typing && (!wasTyping || keyboard == null))
                _keyboard.Reset();
            _keyboard.Visible = typing;
        }
        // While typing, Done submits and Back puts the keyboard away; on the
        // pad a third button brings the keyboard up.
        IReadOnlyList<UiDialogBox.ButtonSpec> actions = typing
            ? [Action(GameWords.Done, PadButton.Start), Cancel(GameWords.Back)]
            : InputMode.PadInUse
                ? [Ok("ui.report.submit"), Cancel(GameWords.Cancel), Action("ui.report.keyboard", PadButton.North)]
                : [Ok("ui.report.submit"), Cancel(GameWords.Cancel)];
        var size = typing
            ? new Vector2(KeyboardWidth, 184f + UiOnScreenKeyboard.HeightFor(KeyboardWidth))
            : new Vector2(ContentWidth, NoteHeight + RowHeight + 18f);
        _composePad = InputMode.PadInUse;
        // Cancel index 1 routes Escape or the East button to the Cancel or Back button.
        OpenBox("ui.report.title", typing ? "" : Strings.T("ui.report.what_went_wrong"),
            actions, cancelIndex: 1, content: _compose, contentSize: size, oneHintRow: typing);
        LayCompose();
    }

    /// Redraw the compose step when the input switches between pad and
    /// keyboard.
    void ComposeModeChanged()
    {
        // Redraws only after pad use flips. Switching to the pad while typing keeps the keyboard
        // (true); switching to the keyboard passes false and hides it; switching to the pad while
        // not typing also passes false, so the keyboard stays down.
        if (Current == Step.Compose && _composePad != InputMode.PadInUse)
            ShowCompose(InputMode.PadInUse && Typing);
    }

    /// An on-screen key reaches the field the way a physical key does.
    void KeyboardKey(OnScreenKey key)
    {
        if (Current != Step.Compose) return;
        switch (key.Kind)
        {
            case OnScreenKeyKind.Character:
                // Goes through SetNote, so the note length limit applies to on-screen typing too.
                SetNote(_noteText + key.Character);
                break;
            case OnScreenKeyKind.Space:
                SetNote(_noteText + " ");
                break;
            case OnScreenKeyKind.Delete:
                // Removes the last UTF-16 unit; an empty note is left alone.
                if (_noteText.Length > 0) SetNote(_noteText[..^1]);
                break;
        }
    }

    void ShowMessage(string titleKey, string text, IReadOnlyList<UiDialogBox.ButtonSpec> buttons, int cancel = -1) =>
        OpenBox(titleKey, text, buttons, cancelIndex: cancel);

    // ---- the flow ---------------------------------------------------------

    /// Step one to two: gather, write the save copy, build the zip off the
    /// main thread. The pause stays on throughout, so the game cannot move
    /// the sources between the two.
    public string Submit()
    {
        // Only valid on compose with a host, so a second Submit while preparing is refused.
        if (Current != Step.Compose || _host is not { } host) return "the window isn't on its first step";
        Current = Step.Preparing;
        // No buttons while preparing, so Act gets no presses and Press ignores this step.
        ShowMessage("ui.report.preparing_title", Strings.T("ui.report.preparing"),
            System.Array.Empty<UiDialogBox.ButtonSpec>());

        var (info, sources) = host.Gather();
        // The note is run through CleanNote before it goes into the report info.
        info = info with { Note = ReportBuilder.CleanNote(_noteText) };
        if (_includeSave && _saveRefusal == null)
        {
            // Removes any folder left from an earlier attempt before making a new one.
            DeleteTemp();
            _tempFolder = Path.Combine(Path.GetTempPath(),
                "pelbenia-report-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(_tempFolder);
            var refusal = host.WriteSave(_tempFolder);
            // If the host refuses, the report goes on without a save; the empty folder is removed
            // later by DeleteTemp.
            if (refusal != null) ConsoleLog.Print("report: no save in the report: " + refusal);
            else sources.Add(new ReportSource("save", _tempFolder, ReportSourceKind.Folder, ReportLimits.MaxUploadBytes));
        }

        // Made on the main thread and captured by the worker task.
        var scrubber = ReportScrubber.ForCurrentUser();
        _building = Task.Run(() =>
        {
            // Flushes the console log on the worker just before Build reads the sources.
            ConsoleLog.Flush();
            return ReportBuilder.Build(info, sources, scrubber);
        });
        // _Process now polls _building each frame until it completes.
        SetProcess(true);
        return null;
    }

    void ShowConsent()
    {
        Current = Step.Consent;
        var package = _package;
        // Whether an upload endpoint exists is decided here; Send relies on _savedOnly rather than
        // asking again.
        bool canSend = ReportUploader.EndpointFor(_host?.ReportBase) != null;
        _savedOnly = !canSend;
        var lines = ReportBuilder.ConsentLines(package);
        // Each row pairs a display name with its size, or with a cut label carrying the size when
        // the file was shortened.
        var rows = lines
            .Select(l => (
                Describe(l.Line),
                l.Cut ? Strings.T("ui.report.file_cut", ReportBuilder.FormatSize(l.Size)) : ReportBuilder.FormatSize(l.Size)))
            .ToList();
        _files.SetRows(rows, Strings.T(canSend ? "ui.report.total_to_send" : "ui.report.total", ReportBuilder.FormatSize(package.Size)));
        // Notes containing "left out" become sentences: first letter upper-cased and a period
        // added, so "log left out" shows as "Log left out.".
        var cuts = string.Join("\n", package.Notes.Where(n => n.Contains("left out", StringComparison.Ordinal))
            .Select(note => char.ToUpperInvariant(note[0]) + note[1..] + "."));
        // Index 0 sends or saves and index 1 goes back, matching Act's consent case.
        OpenBox(canSend ? "ui.report.send_title" : "ui.report.save_title", cuts,
            [canSend ? Ok("ui.report.send") : Ok(GameWords.Save), Cancel(GameWords.Back)],
            cancelIndex: 1, content: _files, contentSize: new Vector2(ContentWidth, _files.PreferredHeight),
            oneHintRow: false);
        ConsoleLog.Print($"report: consent shown ({package.Size} bytes, {string.Join(", ", lines.Select(l => $"{l.Line} {l.Size}"))})");
    }

    /// <summary>
    /// Any consent line starting with "save (" is shown under the localized game-save name.
    /// </summary>
    static string Describe(string name) => name.StartsWith("save (", StringComparison.Ordinal) ? Strings.T("ui.report.game_save") : name;

    /// Step three: upload off the main thread, with the percentage shown in
    /// the window. Without an endpoint the report is only saved locally.
    public string Send()
    {
        if (Current != Step.Consent || _package is not { } package || _host is not { } host)
            return "the window isn't on the consent step";
        // A save-only consent never uploads, even if an endpoint has appeared since.
        var endpoint = _savedOnly ? null : ReportUploader.EndpointFor(host.ReportBase);
        if (endpoint == null)
        {
            _savedOnly = true;
            // Goes straight to Finish with no id and no error.
            Finish(new ReportUploadResult(null, null));
            return "report: saving";
        }

        Current = Step.Sending;
        // Resets progress so the first _Process frame shows this send's percentage.
        _sent = 0;
        _shownPercent = -1;
        _sendingTo = endpoint.ToString();
        ShowMessage("ui.report.sending_title", SendingText(0), System.Array.Empty<UiDialogBox.ButtonSpec>());
        var uploader = new ReportUploader(endpoint);
        // Version and game name are read on the main thread before the worker captures them.
        var version = PelbeniaVersion.Full;
        var game = host.Data.Install.Game.ToString();
        _sending = Task.Run(() => uploader.SendAsync(package.Zip, version, game,
            n => Interlocked.Exchange(ref _sent, n)));
        SetProcess(true);
        ConsoleLog.Print($"report: sending {package.Size} bytes to {endpoint}");
        return $"report: sending {package.Size} bytes to {endpoint}";
    }

    string SendingText(long percent) => Strings.T("ui.report.sending",
        ReportBuilder.FormatSize(_package?.Size ?? 0), percent);

    public string Back()
    {
        if (Current != Step.Consent) return "the window isn't on the consent step";
        // Discards the package and temp copy; the note and toggle stay as they were, and the next
        // Submit rebuilds everything.
        _package = null;
        DeleteTemp();
        ShowCompose();
        return null;
    }

    void Finish(ReportUploadResult result)
    {
        Current = Step.Done;
        _resultId = result.Id;
        _resultError = result.Error;
        string copyFailure = null;
        // A local copy is written only when the report wasn't sent and a package and host exist.
        if (!result.Sent && _package is { } package && _host is { } host)
        {
            try { _copyPath = ReportBuilder.SaveCopy(package, host.CopyFolder, DateTime.Now); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { copyFailure = e.Message; }
        }
        // The upload and any local copy are finished with the package by now, so the temp save
        // folder is removed.
        DeleteTemp();

        string title, text;
        // Three outcomes: sent, saved locally only, or an upload failure with or without a local
        // copy.
        if (result.Sent)
        {
            title = "ui.report.sent_title";
            text = Strings.T("ui.report.sent");
            ConsoleLog.Print("report: sent id=" + result.Id);
        }
        else if (_savedOnly)
        {
            title = copyFailure == null ? "ui.report.saved_title" : "ui.report.not_saved_title";
            text = copyFailure == null
                ? Strings.T("ui.report.saved", _copyPath)
                : Strings.T("ui.report.not_saved", copyFailure);
            ConsoleLog.Print("report: saved to " + (_copyPath ?? "nowhere: " + copyFailure));
        }
        else
        {
            title = "ui.report.not_sent_title";
            text = copyFailure == null
                ? Strings.T("ui.report.not_sent", result.Error, _copyPath)
                : Strings.T("ui.report.not_sent_no_copy", result.Error, copyFailure);
            ConsoleLog.Print("report: not sent (" + result.Error + "); copy " + (_copyPath ?? "none: " + copyFailure));
        }
        GuiControlNode.PlaySound(GuiSound.Click);
        // A single OK at index 0 that is also the cancel index, so any accept or back on Done
        // closes the window through Act.
        ShowMessage(title, text, [Ok(GameWords.Ok)], 0);
    }

    // ---- driving ---------------------------------------------------------

    public override void _Process(double delta)
    {
        // A finished build is handled once: the reference is cleared and processing stopped before
        // the step changes.
        if (Current == Step.Preparing && _building is { IsCompleted: true } building)
        {
            _building = null;
            SetProcess(false);
            if (building.IsCompletedSuccessfully)
            {
                _package = building.Result;
                ShowConsent();
            }
            else
            {
                // GetBaseException unwraps the task's AggregateException to the underlying error.
                var error = building.Exception?.GetBaseException().Message;
                var shown = error ?? "unknown error";
                ConsoleLog.Print("report: couldn't build the report: " + shown);
                // Moving to Done lets the OK button close the window.
                Current = Step.Done;
                _resultError = shown;
                DeleteTemp();
                ShowMessage("ui.report.not_made_title", Strings.T("ui.report.not_made", error ?? Strings.T("ui.report.unknown_error")), [Ok(GameWords.Ok)], 0);
            }
            return;
        }

        if (Current != Step.Sending)
        {
            // Outside Sending, processing stays on only while a task reference remains, for
            // example after ForceClose during an upload.
            SetProcess(_building != null || _sending != null);
            return;
        }
        // Size is at least 1 so the division below can't be by zero; 2,500,000 bytes sent of
        // 10,000,000 gives 25.
        long total = Math.Max(1, _package?.Size ?? 1);
        long percent = Math.Clamp(Interlocked.Read(ref _sent) * 100 / total, 0, 100);
        // The body text is rewritten only when the whole percentage changes.
        if (percent != _shownPercent && _box?.Body is { } text)
        {
            _shownPercent = percent;
            text.Text = SendingText(percent);
        }

        if (_sending is { IsCompleted: true } sending)
        {
            _sending = null;
            SetProcess(false);
            // A faulted upload becomes a result carrying the error message, so Finish still writes
            // the local copy.
            Finish(sending.IsCompletedSuccessfully
                ? sending.Result
                : new ReportUploadResult(null, sending.Exception?.GetBaseException().Message ?? "unknown error"));
        }
    }

    void Act(int index)
    {
        switch (Current)
        {
            // On compose, index 0 always submits; the other cases depend on whether the keyboard
            // is up.
            case Step.Compose when index == 0: Submit(); break;
            case Step.Compose:
                // While typing, Cancel puts the keyboard away rather than
                // throwing the window away with what was written.
                if (Typing) ShowCompose(keyboard: false);
                else if (index == 1) Close();
                else ShowCompose(keyboard: true);   // the action on the pad slot: type
                break;
            // On consent, index 0 sends and any other index, including cancel, goes back.
            case Step.Consent when index == 0: Send(); break;
            case Step.Consent: Back(); break;
            // On Done every button closes; presses while Preparing or Sending are ignored.
            case Step.Done: Close(); break;
        }
    }

    /// Turn the save copy on or off. Null when done; otherwise why not.
    public string SetSave(bool on)
    {
        if (Current != Step.Compose) return "the window isn't on its first step";
        // Turning the save off is always allowed on compose; turning it on needs a save to be
        // possible.
        if (on && _saveRefusal != null) return "no save can be made here: " + _saveRefusal;
        _includeSave = on;
        if (_toggle != null) _toggle.On = on;
        return null;
    }

    void ToggleSave(bool clicked)
    {
        // The change sound plays only when SetSave accepted the flip.
        if (SetSave(!_includeSave) == null) GuiControlNode.PlaySound(GuiSound.SelChange);
    }

    /// Set the note, cut at 4000 characters.
    public string SetNote(string text)
    {
        if (Current != Step.Compose) return "the window isn't on its first step";
        // Text longer than ReportLimits.NoteChars keeps only its first NoteChars characters, so a
        // long paste is cut, not refused.
        _noteText = text.Length <= ReportLimits.NoteChars ? text : text[..ReportLimits.NoteChars];
        if (_note != null) _note.Text = _noteText;
        return null;
    }

    // ---- IModalPrompt ----------------------------------------------------

    bool IModalPrompt.PromptOpen => IsOpen && _box != null && GodotObject.IsInstanceValid(_box);
    void IModalPrompt.PromptAccept() => Press(UiNavCommand.Accept);
    void IModalPrompt.PromptCancel() => Press(UiNavCommand.Back);

    void Press(UiNavCommand command)
    {
        // Enter while the keyboard is up submits directly, without going through the dialog's
        // buttons.
        if (command == UiNavCommand.Accept && Typing) { Submit(); return; }   // Enter submits
        // Preparing and Sending have no buttons, so navigation is dropped there.
        if (_box != null && (Current == Step.Compose || Current == Step.Consent || Current == Step.Done))
            _box.Nav(command);
    }

    // Pad commands: while the on-screen keyboard is up it takes them first;
    // Secondary flips the save toggle on the compose step.
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        // Once open, every pad event is consumed, even when it yields no command.
        if (!IsOpen || _box == null) return false;
        var command = _nav.Feed(e);
        if (command != UiNavCommand.None)
        {
            // While typing, the keyboard gets every command except Back, and anything it doesn't
            // use goes to the dialog; Back reaches the cancel button, and Act then hides the
            // keyboard.
            if (Typing && command != UiNavCommand.Back) { if (!_keyboard.Nav(command)) Press(command); }
            else if (command == UiNavCommand.Secondary && Current == Step.Compose) ToggleSave(clicked: false);
            else Press(command);
        }
        return true;
    }

    // Physical keys on the compose step: Tab flips the save, Backspace
    // deletes, Ctrl/Cmd+V pastes and printable characters are typed.
    bool IModalTextPrompt.PromptKey(InputEventKey key)
    {
        // All keys are consumed while open, even off the compose step.
        if (Current != Step.Compose) return true;
        // Repeats from a held key are ignored, so holding Tab flips the save once.
        if (key.Keycode == Key.Tab && !key.Echo) { ToggleSave(clicked: false); return true; }
        if (key.Keycode == Key.Backspace)
        {
            if (_noteText.Length > 0) SetNote(_noteText[..^1]);
        }
        else if (key.Keycode == Key.V && (key.CtrlPressed || key.MetaPressed))
        {
            // CRLF and lone CR become LF and tabs become spaces, so "a\r\nb\tc" pastes as "a\nb
            // c"; SetNote then applies the length cut.
            var clip = DisplayServer.ClipboardGet().Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
            SetNote(_noteText + clip);
        }
        else if (key.Unicode >= 32 && !key.CtrlPressed && !key.MetaPressed)
            SetNote(_noteText + char.ConvertFromUtf32((int)key.Unicode));
        return true;
    }

    public string Describe()
    {
        // When closed, reports the last upload id, or failing that the last local copy path.
        if (!IsOpen) return "report: shown=0" + (_resultId != null ? " lastid=" + _resultId : _copyPath != null ? " lastcopy=" + _copyPath : "");
        var save = _saveRefusal != null ? "unavailable(" + _saveRefusal + ")" : _includeSave ? "on" : "off";
        var files = _package == null ? "" : " files=" + string.Join(",",
            ReportBuilder.ConsentLines(_package).Select(l => l.Line.Replace(' ', '_') + ":" + l.Size)) + " zip=" + _package.Size;
        var result = Current == Step.Done ? (_resultId != null ? " id=" + _resultId : " error=\"" + _resultError + "\"") : "";
        var copy = _copyPath == null ? "" : " copy=" + _copyPath;
        var endpoint = ReportUploader.EndpointFor(_host?.ReportBase)?.ToString() ?? "none";
        // Invariant culture keeps the numbers in this status line formatted the same on every
        // locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"report: shown=1 step={Current} note={_noteText.Length} save={save} to={endpoint}{files}{result}{copy} | {_box?.Describe() ?? "dialog: shown=0"} | {_keyboard?.Describe() ?? "keyboard: shown=0"}");
    }
}
