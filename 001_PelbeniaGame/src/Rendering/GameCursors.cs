using System.Globalization;
using Pelbenia.Core.Formats.Pe;
using Pelbenia.Core.Game;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The game's own pointers, loaded from the install, in place of the platform's arrow. A setting
/// hands the pointer back to the platform.
/// </summary>
public sealed class GameCursors
{
    private readonly GameCursorSource? _source;
    /// <summary>
    /// A null entry caches a failed load, so a missing or broken cursor is tried only once.
    /// </summary>
    private readonly Dictionary<int, (Texture2D Texture, Vector2 Hotspot)?> _cache = [];
    private int _current = -1;
    private bool _systemArrow;

    /// <summary><see langword="true" /> hands the pointer back to the platform's arrow.</summary>
    public bool SystemArrow
    {
        get => _systemArrow;
        set
        {
            if (value == _systemArrow)
            {
                return;
            }

            _systemArrow = value;
            // Resetting forces the next Show to set the cursor again after control comes back from
            // the platform arrow.
            _current = -1;
            if (value && _source != null)
            {
                // The custom cursor is cleared only if one could have been set, meaning a source
                // exists.
                Input.SetCustomMouseCursor(null);
            }
        }
    }

    public const int Pointer = 1;
    public const int Selectable = 45;
    public const int Unavailable = 5;
    public const int OpenDoor = 23;
    public const int Unlock = 7;
    public const int Talk = 11;
    public const int Use = 25;
    public const int Attack = 51;

    /// <summary>Which pointer is up: the game's, by its number, or the platform's.</summary>
    public string Shown => !_systemArrow && _source != null && _current >= 0 ? _current.ToString(CultureInfo.InvariantCulture) : "system";

    public GameCursors(GameInstall install)
    {
        try
        {
            // If the install's cursors cannot be read, _source stays null and every call falls
            // back to the platform arrow.
            _source = GameCursorSource.Open(install);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            GD.PushWarning("Game cursors unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows cursor <paramref name="id" />. While the primary button is held, an odd cursor is
    /// replaced by the one after it, its pressed frame.
    /// </summary>
    public void Show(int id)
    {
        if (_source == null || _systemArrow)
        {
            return;
        }

        // Odd ids have their pressed frame at id + 1. For example, Pointer 1 becomes 2 while the
        // button is held.
        if (HeldInput.ButtonHeld(MouseButtons.Primary) && id % 2 == 1)
        {
            id++;
        }

        // The comparison uses the adjusted id, so pressing or releasing the button still switches
        // frames.
        if (id == _current)
        {
            return;
        }

        _current = id;
        // If loading fails, _current is still updated, so the same id is not retried on every
        // frame.
        if (Load(id) is (var texture, var hotspot))
        {
            Input.SetCustomMouseCursor(texture, hotspot: hotspot);
        }
    }

    /// <summary>
    /// Shows the plain pointer, set again even when it is already up.
    /// </summary>
    public void ShowPointer()
    {
        if (_source == null || _systemArrow)
        {
            return;
        }

        _current = Pointer;
        // If the pointer cannot be loaded, whatever cursor was last set stays in place.
        if (Load(Pointer) is not var (texture, hotspot))
        {
            return;
        }

        Input.SetCustomMouseCursor(texture, hotspot: hotspot);

        // Flip through a different shape and back so the custom cursor is applied at once.
        var current = DisplayServer.CursorGetShape();
        DisplayServer.CursorSetShape(current == DisplayServer.CursorShape.Arrow ? DisplayServer.CursorShape.Busy : DisplayServer.CursorShape.Arrow);
        DisplayServer.CursorSetShape(current);
    }

    /// <summary>Restores the platform's arrow and frees the loaded cursors.</summary>
    public void Release()
    {
        Input.SetCustomMouseCursor(null);
        foreach (var item in _cache.Values)
        {
            // Disposing first and then clearing means the textures are reloaded from the source
            // when they are next shown.
            item?.Texture.Dispose();
        }

        _cache.Clear();
        _current = -1;
    }

    private (Texture2D Texture, Vector2 Hotspot)? Load(int id)
    {
        if (_cache.TryGetValue(id, out var cached))
        {
            return cached;
        }

        (Texture2D Texture, Vector2 Hotspot)? result = null;
        try
        {
            if (_source is { } source && source.Get(id) is WindowsCursor cursor)
            {
                // The cursor's pixels are taken as tightly packed RGBA8 with no mipmaps.
                var image = Image.CreateFromData(cursor.Width, cursor.Height, false, Image.Format.Rgba8, cursor.Rgba);
                result = (ImageTexture.CreateFromImage(image), new Vector2(cursor.HotspotX, cursor.HotspotY));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentOutOfRangeException)
        {
            GD.PushWarning($"Game cursor {id} unavailable: {ex.Message}");
        }

        _cache[id] = result;
        return result;
    }
}
