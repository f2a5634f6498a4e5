using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

// The state the other pieces of the screen share.
public sealed partial class LauncherScreen : Control
{
    /// <summary>Whether Play builds the mods with the patcher before the game starts.</summary>
    public bool BuildModsAtPlay { get; set; } = true;

    private LauncherSettings _settings = null!;
    private bool _detect;
    private readonly Dictionary<GameKind, GamePanel> _panels = new();
    private readonly Dictionary<string, Control> _named = new(StringComparer.Ordinal);
    private string _status = "";

    // Art on the cards: the cached file each card shows, and the games whose art is loading.
    private readonly Dictionary<(GameKind, LauncherArtCache.Kind), string> _artShown = new();
    private readonly HashSet<GameKind> _artLoading = new();

    // Installations: those detected, the folders picked by hand, each folder's check (keys ignore
    // case, as the detection's own do) and the rows the setup window shows.
    private IReadOnlyList<DetectedInstall> _detected = [];
    private readonly List<string> _picked = new();
    private readonly Dictionary<string, InstallCheck> _checks = new(StringComparer.OrdinalIgnoreCase);
    private List<(DetectedInstall Install, InstallCheck? Check)> _shownInstalls = new();
    private readonly ProgressSink _progress = new();

    // Modals fading in or out, each with its running tween.
    private readonly Dictionary<Control, Tween> _fades = new();

    private readonly List<InterfaceLanguage> _translateLanguages = new();

    // The mods window: what its scan and its rows found, and the rows in the order drawn ("|" for
    // a divider).
    private IReadOnlyCollection<BlockedFix> _blocked = [];
    private IReadOnlyList<ModIncompatibility> _incompatible = [];
    private readonly List<(string Kind, string Tooltip)> _shownRows = new();
    private readonly Dictionary<string, RecommendedModRow> _shownRecommended = new();
    private IReadOnlyList<WorkshopRow> _shownWorkshop = [];
    private string? _tslrcmItem;
    private readonly Queue<string> _toInstall = new();
    private readonly Queue<GameKind> _gamesToOffer = new();
    private readonly List<(ModEntry Entry, CheckButton Toggle)> _offerRows = new();

    // Updates and their notes.
    private string _updateState = "";
    private string _downloadFailure = "";
    private readonly object _downloadGate = new();
    private ReleaseNotes _notes = ReleaseNotes.Empty;
    private string _notesSource = "none";
}
