using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>The art the launcher puts behind a game: each game's logo and background, kept as
/// PNG files in a folder, with an index (<see cref="LauncherArtIndex"/>) naming the file each
/// piece currently uses.</summary>
internal sealed class LauncherArtCache
{
    public enum Kind { Logo, Background }

    /// <summary>The folder the pieces are kept in.</summary>
    private readonly string _directory;
    /// <summary>The index of the pieces, opened on first use.</summary>
    private LauncherArtIndex _index;
    /// <summary>Godot's image loading and decoding are not thread-safe, so the pieces are
    /// loaded one at a time.</summary>
    private readonly object _godotGate;
    /// <summary>
    /// Set under the gate, so a load that holds the gate sees it before it starts any image work.
    /// </summary>
    private bool _closed;

    public LauncherArtCache (string directory)
    {
        _directory = directory;
        _godotGate = new object();
    }

    /// <summary>Stops any load that has not yet reached its image work.</summary>
    public void Close ()
    {
        lock (_godotGate)
            _closed = true;
    }

    /// <summary>
    /// Opened lazily and not locked; an unusable index is kept, and it turns off reading and
    /// writing cached files for the rest of the run.
    /// </summary>
    private LauncherArtIndex Index
    {
        get
        {
            if (_index is not null)
                return _index;
            _index = LauncherArtIndex.Open(_directory);
            if (!_index.Usable)
                ConsoleLog.Print("launcher: the art cache " + _directory + " is a newer build's; not used this run");
            return _index;
        }
    }

    /// <summary>
    /// For example "Foo.Logo"; the index is keyed by game and kind together.
    /// </summary>
    private static string Key (GameKind game, Kind kind) => $"{game}.{kind}";

    private static LauncherArtPiece Piece (GameKind game, Kind kind) => kind == Kind.Logo ? LauncherArt.Logo(game) : LauncherArt.Background(game);

    /// <summary>The file the index has this piece pointing at, possibly absent; null when
    /// there is no binding.</summary>
    public string ShownName (GameKind game, Kind kind)
    {
        return Index.Get(Key(game, kind));
    }

    /// <summary>The texture for whatever the index has this piece pointing at, or null when
    /// it's absent or unreadable.</summary>
    public Texture2D Shown (GameKind game, Kind kind)
    {
        var name = ShownName(game, kind);
        if (name is null)
            return null;
        var path = System.IO.Path.Combine(_directory, name);
        if (!System.IO.File.Exists(path))
            return null;
        Image image;
        lock (_godotGate)
            image = Image.LoadFromFile(path);
        return image is not null && !image.IsEmpty() ? ImageTexture.CreateFromImage(image) : null;
    }

    /// <summary>The cache file name a piece has when built from this folder.</summary>
    public static string NameFor (GameKind game, Kind kind, string folder) => Piece(game, kind).CacheName(game, folder);

    /// <summary>Loads a piece from its cached PNG, or builds it from the game's folder and
    /// caches it, falling back to the fallback background where there is one.</summary>
    /// <returns>The texture, or null when nothing could be loaded, and the file name the
    /// index now names.</returns>
    public async System.Threading.Tasks.Task<(Texture2D shown, string name)> LoadAsync (GameKind game, Kind kind, string folder, System.Func<string, bool> filter)
    {
        // The game's own piece is tried first, then the fallback background, and the first one
        // that yields pixels wins.
        var pieces = new List<LauncherArtPiece> { Piece(game, kind) };
        if (kind == Kind.Background && LauncherArt.FallbackBackground(game) is { } fallback)
            pieces.Add(fallback);
        // Read once on the calling thread, so the pool task never opens the index itself.
        var usable = Index.Usable;
        var (image, name) = await System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var piece in pieces)
            {
                var want = piece.CacheName(game, folder);
                var match = System.IO.Path.Combine(_directory, want);
                // A cached file that is missing, empty or undecodable falls through to a rebuild
                // from the game's folder.
                if (usable && System.IO.File.Exists(match))
                {
                    lock (_godotGate)
                    {
                        // Returning the name with a null image leaves the index unchanged, because
                        // the caller returns before Set.
                        if (_closed)
                            return (null, want);
                        var cached = Image.LoadFromFile(match);
                        if (cached is not null && !cached.IsEmpty())
                            return (cached, want);
                    }
                }
                // Read from the game's folder outside the gate, so only the Godot calls are
                // serialised.
                var pixels = LauncherArt.Read(folder, piece, filter, MovieFrame);
                if (pixels is null)
                    continue;
                lock (_godotGate)
                {
                    if (_closed)
                        return (null, want);
                    var decoded = Image.CreateFromData(pixels.Width, pixels.Height, false, Image.Format.Rgba8, pixels.Pixels);
                    if (usable)
                    {
                        System.IO.Directory.CreateDirectory(_directory);
                        // The PNG is written before the index is pointed at it, so the index never
                        // names a file this run failed to write.
                        decoded.SavePng(match);
                    }
                    return (decoded, want);
                }
            }
            // When nothing yields pixels, the name reported is the primary piece's, not the
            // fallback's.
            return ((Image)null, pieces[0].CacheName(game, folder));
        });
        if (image is null)
            return (null, name);
        try
        {
            // The index is only updated once an image exists; a failed write is logged, and the
            // texture is still returned.
            Index.Set(Key(game, kind), name);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"launcher: couldn't write {Index.IndexFile}: {exception.Message}");
        }
        return (ImageTexture.CreateFromImage(image), name);
    }

    /// <summary>A movie's frame at a time, decoded by <see cref="LauncherArt.BinkFrame"/>.</summary>
    private static RgbaImage MovieFrame(string path, double at) => LauncherArt.BinkFrame(path, at);
}
