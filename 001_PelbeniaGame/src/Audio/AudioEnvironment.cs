using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// The area's sound environment where the listener is: the room it stands in (by the walkmesh), that room's
/// <c>EnvAudio</c> selecting the environment reverb's room, and its <c>AmbientScale</c> ramped onto the mixer's
/// ambient scale. Both come from the area's .are <c>Rooms</c> list.
/// </summary>
public partial class AudioEnvironment : Node
{
    /// <summary>The obstruction at or below which the trace calls a sound muted by the game rather than filtered.</summary>
    public const float GameMutedCutoff = 0f;

    private readonly Dictionary<string, int> _envAudio = new(StringComparer.OrdinalIgnoreCase);
    private LoadedArea _area = null!;
    private SoundMixer _mixer = null!;
    private RoomAmbience _ambience = null!;

    /// <summary>The room the listener was last found in; null before it has been in one.</summary>
    public string? Room { get; private set; }

    public void Initialize(LoadedArea area, SoundMixer mixer)
    {
        _area = area;
        _mixer = mixer;
        ProcessMode = ProcessModeEnum.Always;
        var scales = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        if (area.World.AreaAreBytes is { } bytes)
        {
            foreach (var room in GffFile.Read(bytes, area.World.Data.TextPage).Root.GetList("Rooms"))
            {
                var name = room.GetString("RoomName");
                _envAudio.TryAdd(name, room.GetInt("EnvAudio"));
                scales.TryAdd(name, room.GetFloat("AmbientScale", 1f));
            }
        }
        _ambience = new RoomAmbience(scales, mixer.AmbientRamp);
    }

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope(nameof(AudioEnvironment));
        // Off the walkmesh the listener keeps the room it was last in.
        if (AudioListener.TryGet(this, out _, out var ear) && _area.World.Walkmesh?.RoomAt(GameSpace.ToGame(ear)) is { } room)
            Room = room;
        if (Room is { } current && _envAudio.TryGetValue(current, out var envAudio))
            _mixer.Reverb.SetEnvAudio(envAudio);
        _mixer.AmbientScale = _ambience.Update(Room, (float)delta);
    }
}
