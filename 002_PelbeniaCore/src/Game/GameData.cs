using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.IO;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Game;

/// <summary>A loaded game: install layout, resources, dialog.tlk and cross-file lookups.</summary>
public sealed class GameData
{
    /// <summary>
    /// This is a static hook, so replacing it changes the default options for every GameData
    /// created afterwards.
    /// </summary>
    internal static Func<GameInstall, GameOptions> DefaultOptions = GameOptions.FromInstall;

    private GameOptions _options;
    private EngineFeatures _features;
    private KeyMap _keyMap;
    private TlkFile _tlk;
    private volatile int _talkGender;
    private volatile FemaleView _femaleView;
    private readonly Lazy<TlkFile> _femaleFile;
    private TlkFile _modsTlk;
    private Task<Dictionary<string, string>> _streamedSounds, _voiceFiles;
    private Dictionary<string, string> _sampleFolders, _music;
    private Task<Dictionary<string, LipEntry>> _lipIndex;

    /// <summary>Base-item cost multipliers, by base item number. Missing entries cost 1.0.</summary>
    public Dictionary<int, float> BaseItemCostMultipliers { get; } = [];

    /// <summary>Faults the TLK overlays were found to have. Not cleared: the TLK is
    /// built once, and a console lists these whenever asked for.</summary>
    public List<string> TlkProblems { get; } = [];

    private readonly HashSet<string> _loggedOnce = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TwoDATable> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TwoDATable> _tslTables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RandomAccessFile> _lipFiles = new(StringComparer.OrdinalIgnoreCase);

    public GameData(GameInstall install, ResourceManager resources)
    {
        Install = install;
        Resources = resources;
        _femaleFile = new Lazy<TlkFile>(LoadFemaleTlk);
        // A talk table already set on the resources is kept. Otherwise the resources get the base
        // table with mod overlays, without the TSL strings.
        resources.TalkTable ??= () => ModsTlk;
        // The constructor only mounts. With unmount false, a TSL layer already on the resources
        // stays mounted even when the features don't ask for it.
        SyncTslLayer(resources.Patcher?.Features ?? EngineFeatures.None, unmount: false);
    }

    public GameInstall Install { get; }
    public bool IsTsl => Install.Game == GameKind.TSL;
    public ResourceManager Resources { get; }
    /// <summary>The encoding the game's text is read in.</summary>
    public TextCodePage TextPage => Resources.TextPage;

    /// <summary>The encoding dialog.tlk is read in: the installation's once its language or text page is known, or <c>null</c> to leave the reader's default.</summary>
    private TextCodePage TalkTablePage => Resources.TalkTableLanguage != null || Resources.HasInstallTextPage ? TextPage : null;

    /// <summary>Your choices: defaults from where the game is installed, unless set.</summary>
    public GameOptions Options
    {
        // The defaults are computed on first read. Setting Options to null brings them back.
        get => _options ??= DefaultOptions(Install);
        // The key map is reloaded only if it was already loaded. An unloaded one picks up the new
        // options when it is first used.
        set { _options = value; _keyMap?.Reload(); }
    }

    /// <summary>What the mods' engine features ask for: the patcher's unless set. Setting it mounts or unmounts the TSL layer.</summary>
    public EngineFeatures Features
    {
        // A null from the patcher falls back to None. Setting Features to null is overwritten
        // again on the next read.
        get => _features ??= Resources.Patcher?.Features ?? EngineFeatures.None;
        // Unlike the constructor, an explicit setting also unmounts the layer when the new
        // features no longer want it.
        set { _features = value; SyncTslLayer(value, unmount: true); }
    }

    /// <summary>Mounts the TSL installation's data when the features ask for it, and takes it back when they don't;
    /// a change drops the cached 2DAs and TLK.</summary>
    private void SyncTslLayer(EngineFeatures features, bool unmount)
    {
        // TSL itself never mounts a TSL layer, and without a known TSL path there is nothing to
        // open.
        bool want = features.TslLayer && !IsTsl && Install.TslInstallPath != null;
        TslLayer before = Resources.TslLayer;
        if (want && Resources.TslLayer == null)
        {
            try
            {
                Resources.MountTslLayer(TslLayer.Open(Install.TslInstallPath));
                TslLayerProblem = null;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { TslLayerProblem = $"TSL layer: can't read the TSL installation '{Install.TslInstallPath}': {e.Message}"; }
        }
        else if (!want && unmount && Resources.TslLayer != null) Resources.UnmountTslLayer();

        // Only a change in which layer is mounted drops the caches. A failed mount, or a call that
        // leaves the layer as it was, keeps the cached 2DAs and the built TLK.
        if (!ReferenceEquals(before, Resources.TslLayer))
        {
            // 2DAs cached with the TSL layer disabled won't have TSL's values in them.
            _tables.Clear();
            _tslTables.Clear();
            // Only the merged male table is dropped. _modsTlk keeps the base table and the mod
            // overlays, and the next read of Tlk lays the other game's strings over it again.
            _tlk = null;
        }

        // This runs after the mount attempt, so a read failure message stays. It is cleared only
        // when the layer is not asked for at all.
        if (!features.TslLayer || IsTsl) TslLayerProblem = null;
        else if (Install.TslInstallPath == null) TslLayerProblem = "TSL layer: off, this run knows no TSL installation";
    }

    /// <summary>Why the TSL data layer could not be mounted once the mods have asked for it, or <c>null</c>.</summary>
    public string TslLayerProblem { get; private set; }

    /// <summary>The controls in place, loaded on first use. Setting <see cref="Options"/> reloads it.</summary>
    public KeyMap KeyMap => _keyMap ??= KeyMap.Load(this);

    /// <summary>The gold factor an item's base type carries.</summary>
    public float CostMultiplier(int baseItem) => BaseItemCostMultipliers.GetValueOrDefault(baseItem, 1.0f);

    /// <summary>Whether a mini-game is decided in the player's favour at once — a test hook.</summary>
    public bool DebugMiniGameAutoWin { get; set; }

    /// <summary>
    /// Installation TLK, with mod overlays merged in, in the game-table character encoding;
    /// the female table when the talk gender is female and one exists. Built once.
    /// </summary>
    public TlkFile Tlk => _talkGender == 1 ? FemaleTlk ?? MaleTlk : MaleTlk;
    private TlkFile MaleTlk => _tlk ??= WithOtherGameStrings(ModsTlk);

    /// <summary>The sex the talk table speaks to: 1 for female, 0 for male.</summary>
    public int TalkGender => _talkGender;

    public bool SetTalkGender(int gender)
    {
        // Any value but 1 counts as male, so 2 or -1 select dialog.tlk.
        int normalised = gender == 1 ? 1 : 0;
        if (_talkGender == normalised) return false;
        _talkGender = normalised;
        // The gender is still recorded when there is no female table, so one that appears later is
        // used at once. The version only moves when the text read through Tlk can actually change.
        if (!HasFemaleTable) return false;
        TalkTableVersion++;
        Log?.Invoke($"talk table: {(normalised == 1 ? "female (dialogf.tlk)" : "male (dialog.tlk)")}");
        return true;
    }

    /// <summary>Moves on once per change of <see cref="TalkGender"/> while a female writing is on offer, so a cached name re-reads.</summary>
    public int TalkTableVersion { get; private set; }

    public bool HasFemaleTable => FemaleFile != null;

    /// <summary>The female TLK wearing the male one as backdrop - built on demand and kept, so every string not rewritten answers as it always did.</summary>
    private TlkFile FemaleTlk
    {
        get
        {
            var file = FemaleFile;
            if (file == null) return null;
            var male = MaleTlk;
            var view = _femaleView;
            // The female view is rebuilt whenever MaleTlk has become a different object, for
            // example after the TSL layer changed. That way a female string never falls back onto
            // a stale male backdrop.
            if (view?.Male == male) return view.Table;
            // Two threads can both build a view here. The last write wins, and either view is
            // built over the same male table.
            return (_femaleView = new FemaleView(male, TlkFile.Gendered(file, male))).Table;
        }
    }

    private TlkFile FemaleFile => _femaleFile.Value;

    /// <remarks>
    /// Read off the installation's <c>dialogf.tlk</c>; left out when it can't be read or its language
    /// differs from <c>dialog.tlk</c>'s.
    /// </remarks>
    private TlkFile LoadFemaleTlk()
    {
        string path = Install.FemaleDialogTlkPath;
        if (path == null) return null;
        TlkFile file;
        try { file = TlkFile.Read(path, TalkTablePage); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            LogOnce($"talk table: {Path.GetFileName(path)} left out: {e.Message}");
            return null;
        }
        // Reading MaleTlk here builds the male table first, if it was not built yet.
        int male = MaleTlk.LanguageId;
        if (file.LanguageId != male)
        {
            LogOnce($"talk table: {Path.GetFileName(path)} left out: its language is {file.LanguageId}, dialog.tlk's {male}");
            return null;
        }
        return file;
    }

    private TlkFile ModsTlk => _modsTlk ??= LoadTlk();

    /// <summary>What a TSL <c>StrRef</c> becomes in this game's table: itself in TSL, else the patcher's mapping while the TSL layer is mounted.</summary>
    /// <remarks><c>null</c> when there is no patcher or no TSL layer.</remarks>
    public uint? OtherGameStrRef(uint tslStrRef)
    {
        if (IsTsl) return tslStrRef;
        // Touching Tlk builds the male table and its TSL overlay first. Any faults the patcher's
        // strings have reach TlkProblems before a mapping is handed out.
        _ = Tlk;
        return Resources.Patcher is { } patcher && Resources.TslLayer != null
            ? patcher.OtherGameStrRef(Resources.ModContext, tslStrRef) : null;
    }

    /// <remarks>
    /// Lays the other game's strings the patcher supplies over the table while the TSL layer is mounted;
    /// their faults go to <see cref="TlkProblems"/>.
    /// </remarks>
    private TlkFile WithOtherGameStrings(TlkFile tlk)
    {
        if (Resources.Patcher is not { } patcher || Resources.TslLayer == null) return tlk;
        var overlay = patcher.OtherGameStrings(Resources.ModContext);
        return overlay == null ? tlk : tlk.WithOverlays([overlay],
            (_, result) => { foreach (string problem in result.Problems) TlkProblem($"mods: TSL's strings: {problem}"); }, false);
    }

    /// <summary>Where this build's one line of output per event goes - a diagnostic console's, or nowhere at all.</summary>
    public Action<string> Log { get; set; }

    /// <summary>Base <c>dialog.tlk</c>, then each mod's <c>dialog.tlk.json</c> in mod order, overlay by overlay.</summary>
    private TlkFile LoadTlk()
    {
        TlkFile b = TlkFile.Read(Install.DialogTlkPath, TalkTablePage);
        List<TlkOverlay> overlays = [];
        List<string> owners = [];
        foreach (string folder in Install.ModFolders)
        {
            string json = PathUtil.ResolveCaseInsensitive(folder, "dialog.tlk.json");
            if (json == null || !File.Exists(json)) continue;
            // The overlay and its owner are added together, so owners[i] names the mod of
            // overlays[i] in the callback below. A mod whose overlay fails to parse is left out of
            // both lists.
            try { overlays.Add(TlkOverlay.Parse(File.ReadAllText(json))); owners.Add(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))); }
            // One mod's broken overlay is its own.
            catch (Exception e) when (e is InvalidDataException or IOException) { TlkProblem($"mod {Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))}: dialog.tlk: left out: {e.Message}"); }
        }
        // With no overlays the base table itself is returned. Mod order decides which overlay
        // applies last.
        return overlays.Count == 0 ? b : b.WithOverlays(overlays,
            (i, result) => { foreach (string problem in result.Problems) TlkProblem($"mod {owners[i]}: dialog.tlk: {problem}"); }, true);
    }

    /// <summary>Logs a line the first time it is seen.</summary>
    public void LogOnce(string line)
    {
        // The lock only guards the set. Logging happens outside it, so concurrent callers can log
        // different lines in any order.
        lock (_loggedOnce) { if (!_loggedOnce.Add(line)) return; }
        Log?.Invoke(line);
    }

    /// <remarks>A problem is kept whether or not anyone is logging, since the TLK is built once and read by the console's listing later.</remarks>
    private void TlkProblem(string line) { TlkProblems.Add(line); Log?.Invoke(line); }

    /// <summary>2DA by name; first lookup parses and caches it.</summary>
    public TwoDATable Get2DA(string name)
    {
        // The _tables dictionary has no lock. Get2DA is meant for one thread at a time.
        if (!_tables.TryGetValue(name, out var t))
        {
            using (Profiler.Scope("2DA", name))
                _tables[name] = t = TwoDATable.Read(Resources.Read(name, ResourceType.TwoDA), Install.Game, TextPage);
        }
        return t;
    }

    /// <summary>The TSL installation's own copy of a <c>.2da</c> while the TSL layer is mounted; <c>null</c> otherwise or when it has none. Cached.</summary>
    public TwoDATable TslBase2DA(string name)
    {
        if (IsTsl || Resources.TslLayer is not { } layer) return null;
        if (!_tslTables.TryGetValue(name, out var t))
            _tslTables[name] = t = layer.BaseData.TryRead(new ResourceId(name, ResourceType.TwoDA)) is { } bytes
                ? TwoDATable.Read(bytes, GameKind.TSL) : null;
        return t;
    }

    public TwoDATable TryGet2DA(string name)
        => (_tables.ContainsKey(name) || Resources.Contains(new ResourceId(name, ResourceType.TwoDA))) ? Get2DA(name) : null;

    public GffFile TryReadGff(string resRef, ResourceType type)
    {
        // An empty reference means no resource, and it never reaches the resource manager.
        if (resRef.Length == 0) return null;
        byte[] bytes = Resources.TryRead(new ResourceId(resRef, type));
        return bytes == null ? null : GffFile.Read(bytes, TextPage);
    }

    /// <summary>A texture by reference name: encoded (<c>.tpc</c>, <c>.tga</c>) or in a mod's loaded pack (<c>.dds</c>).</summary>
    public bool TextureExists(string resRef)
        => Resources.Contains(new ResourceId(resRef, ResourceType.Tpc))
        || Resources.Contains(new ResourceId(resRef, ResourceType.Tga))
        || (Resources.ModAssets?.Contains(new ResourceId(resRef, ResourceType.Dds)) == true);

    /// <summary>
    /// Kicks off the streamed-sound, voice and lip indexes on background threads, so something else
    /// loading at the same time is not waiting behind them. Each reads only folders on disk.
    /// </summary>
    public void PrepareIndexes()
    {
        // Each ??= starts an index only once. A lookup before PrepareIndexes builds that index on
        // the calling thread instead, and later calls reuse it.
        _streamedSounds ??= Task.Run(IndexStreamedSounds);
        _voiceFiles     ??= Task.Run(IndexVoiceFiles);
        _lipIndex       ??= Task.Run(IndexLips);
    }

    /// <summary>
    /// Files in <c>streamwaves</c>, <c>streamvoice</c> and <c>streamsounds</c>, by bare name.
    /// </summary>
    private Dictionary<string, string> IndexStreamedSounds()
        => IndexFolders("streamwaves", "streamvoice", "streamsounds");

    /// <summary>A <c>.wav</c> by resource name: from the streamed sound folders if a file there carries that name, else out of the resources.</summary>
    public SoundFile TryReadSound(string resRef)
        => resRef.Length == 0 ? null : Decode((_streamedSounds ??= Task.FromResult(IndexStreamedSounds())).Result.TryGetValue(resRef, out string path)
            ? File.ReadAllBytes(path) : Resources.TryRead(new ResourceId(resRef, ResourceType.Wav)), resRef);

    /// <summary>Whether <see cref="TryReadSound"/> would find a sound for this reference.</summary>
    public bool SoundExists(string resRef)
        => resRef.Length > 0 && ((_streamedSounds ??= Task.FromResult(IndexStreamedSounds())).Result.ContainsKey(resRef)
            || Resources.Contains(new ResourceId(resRef, ResourceType.Wav)));

    /// <summary>A spoken line by resource name, from a file in the voice folder.</summary>
    public SoundFile TryReadVoice(string resRef) => Decode(VoiceFile(resRef) is { } path ? File.ReadAllBytes(path) : null, resRef);

    /// <summary>Whether <see cref="TryReadVoice"/> would find bytes for this reference.</summary>
    public bool VoiceExists(string resRef) => VoiceFile(resRef) != null;

    /// <summary>
    /// The key is the voice path for this game, not the bare reference. It matches the relative,
    /// extension-less, slash-separated keys that IndexVoiceFiles stores.
    /// </summary>
    private string VoiceFile(string resRef) => resRef.Length == 0 ? null : (_voiceFiles ??= Task.FromResult(IndexVoiceFiles())).Result.GetValueOrDefault(VoicePath.Of(resRef, Install.Game));

    /// <summary>Voice lines by their path under the voice folder, extension dropped: mods' folders first, then the installation's.</summary>
    private Dictionary<string, string> IndexVoiceFiles()
    {
        Dictionary<string, string> index = new(StringComparer.OrdinalIgnoreCase);
        void Add(string dir, bool installed)
            => StreamFiles.AddFolder(index, dir, SearchOption.AllDirectories, mp3: true,
                keyOf: file => Path.ChangeExtension(Path.GetRelativePath(dir, file), null).Replace(Path.DirectorySeparatorChar, '/'),
                // Only the installation's visible files count.
                installed ? Install.IsVisible : null);
        string folder = VoicePath.Folder(Install.Game);
        // Mod folders are added first, so whatever AddFolder keeps for a duplicate name decides
        // the precedence between mods and the installation.
        foreach (string dir in Install.ModDataFolders(folder)) Add(dir, installed: false);
        string installedFolder = Install.Resolve(folder);
        if (installedFolder != null && Directory.Exists(installedFolder)) Add(installedFolder, installed: true);
        return index;
    }

    /// <summary>A <c>.wav</c> for a playlist cursor: a file in <c>streammusic</c> or <c>streamwaves</c> (not in TSL), else the resource <see cref="ResourceType.Wav"/>.</summary>
    public SoundFile TryReadSample(string resRef)
    {
        if (resRef.Length == 0) return null;
        byte[] bytes = null;
        // TSL reads samples from resources only. The sample folders are indexed only for other
        // games, and only at the top level.
        if (!IsTsl)
        {
            _sampleFolders ??= IndexFolders(SearchOption.TopDirectoryOnly, mp3: false, "streammusic", "streamwaves");
            if (_sampleFolders.TryGetValue(resRef, out string path)) bytes = File.ReadAllBytes(path);
        }
        return Decode(bytes ?? Resources.TryRead(new ResourceId(resRef, ResourceType.Wav)), resRef);
    }

    /// <summary>Where <see cref="TryReadSample"/> found this sample: a file's path, or the priority of the resource that holds it.</summary>
    public string SampleSource(string resRef)
    {
        if (!IsTsl)
        {
            _sampleFolders ??= IndexFolders(SearchOption.TopDirectoryOnly, mp3: false, "streammusic", "streamwaves");
            if (_sampleFolders.TryGetValue(resRef, out string path)) return path;
        }
        // Item2 of the found tuple is the priority of the resource holding the sample. This is
        // null when no resource has it.
        return Resources.Find(new ResourceId(resRef, ResourceType.Wav))?.Item2.ToString();
    }

    /// <summary>Decodes sound bytes, or <c>null</c> when they aren't a sound the decoder can read.</summary>
    private static SoundFile Decode(byte[] bytes, string name)
    {
        if (bytes == null) return null;
        try { var sound = SoundFile.Read(bytes); sound.Name = name; return sound; }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException) { return null; }
    }

    /// <summary>A playlist track (<c>&lt;name&gt;.mp3</c>) from <c>streammusic</c>, in the game folder or any of a mod's.</summary>
    public SoundFile TryReadMusic(string resRef)
    {
        string path = MusicFile(resRef);
        if (path == null) return null;
        try { return SoundFile.Read(File.ReadAllBytes(path)); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>Which <c>streammusic</c> file holds the track, for <see cref="TryReadMusic"/>: mods' folders first, then the installation's.</summary>
    internal string MusicFile(string resRef)
    {
        if (resRef.Length == 0) return null;
        _music ??= IndexFolders(SearchOption.AllDirectories, mp3: true, "streammusic");
        return _music.GetValueOrDefault(resRef);
    }

    /// <summary>Lipsync for a spoken line: from a <c>.mod</c> under the install's <c>Lips</c> folder, else the resource <see cref="ResourceType.Lip"/>.</summary>
    public LipFile TryReadLip(string resRef)
    {
        if (resRef.Length == 0) return null;
        bool found = (_lipIndex ??= Task.FromResult(IndexLips())).Result.TryGetValue(resRef, out LipEntry entry);
        // The archive's name, the only thing to blame when one of its resources is unreadable.
        string source = found ? Path.GetFileName(entry.Path) : "the resources";
        try
        {
            byte[] bytes;
            if (found)
            {
                // Archives stay open in _lipFiles for the life of this object, so each .mod is
                // opened once no matter how many lines it holds.
                if (!_lipFiles.TryGetValue(entry.Path, out var archive))
                    _lipFiles[entry.Path] = archive = new RandomAccessFile(entry.Path);
                // This reads Size bytes at Offset straight from the archive, using the entry
                // recorded when the index was built.
                bytes = archive.ReadAt(entry.Offset, entry.Size);
            }
            else bytes = Resources.TryRead(new ResourceId(resRef, ResourceType.Lip));
            return bytes == null ? null : LipFile.Read(bytes);
        }
        // One unreadable lip leaves only its own line without lip sync.
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            LogOnce($"lip: {resRef}.lip in {source} left out ({e.Message}); its line plays without lip sync");
            return null;
        }
    }

    /// <remarks>
    /// Every <c>.mod</c> in the mods' <c>lips</c> folders, then the installation's visible ones;
    /// the <b>first</b> archive to name a lip keeps it, so a mod's copy wins over the installation's.
    /// </remarks>
    private Dictionary<string, LipEntry> IndexLips()
    {
        Dictionary<string, LipEntry> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in Install.ModDataFolders("lips"))
            foreach (string file in Directory.EnumerateFiles(folder, "*.mod"))
                IndexLipArchive(index, file);
        string installed = Install.Resolve("lips");
        if (installed != null && Directory.Exists(installed))
            foreach (string file in Directory.EnumerateFiles(installed, "*.mod"))
                if (Install.IsVisible(file)) IndexLipArchive(index, file);
        return index;
    }

    private static void IndexLipArchive(Dictionary<string, LipEntry> index, string path)
    {
        // One unreadable archive leaves only its own lines without lip sync.
        try
        {
            using var archive = ErfFile.Open(path);
            foreach (var (id, offset, size) in archive.Entries)
                if (id.Type == ResourceType.Lip) index.TryAdd(id.ResRef, new LipEntry(path, offset, size));
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Where each file's bare name lives, for every folder given: a mod's own folders first, then the installation's.</summary>
    private Dictionary<string, string> IndexFolders(params string[] folders) => IndexFolders(SearchOption.AllDirectories, mp3: false, folders);

    /// <param name="mp3">Whether <c>.mp3</c> files count as well as <c>.wav</c>.</param>
    private Dictionary<string, string> IndexFolders(SearchOption depth, bool mp3, params string[] folders)
    {
        Dictionary<string, string> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in folders)
        foreach (string root in Install.ModDataFolders(folder))
            StreamFiles.AddFolder(index, root, depth, mp3, Path.GetFileNameWithoutExtension, null);
        foreach (string folder in folders)
        {
            // Only the installation's visible files count.
            string path = Install.Resolve(folder);
            if (path != null && Directory.Exists(path)) StreamFiles.AddFolder(index, path, depth, mp3, Path.GetFileNameWithoutExtension, Install.IsVisible);
        }
        return index;
    }

    /// <summary>The female table built over a given male one.</summary>
    private sealed record FemaleView(TlkFile Male, TlkFile Table);

    /// <summary>A region of a <c>.mod</c> on disk - where a lipsync's own file lies, archive and all.</summary>
    private readonly record struct LipEntry(string Path, long Offset, int Size);
}
