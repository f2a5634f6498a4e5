namespace Pelbenia.Core.World;

/// <summary>A lightning strike to play: the flash clip at the position.</summary>
/// <param name="Position">The random position up to 9.9 off the player in X and Y, 10 above it.</param>
/// <param name="Clip">"flash01" through "flash03".</param>
public readonly record struct WeatherFlash(int Id, System.Numerics.Vector3 Position, string Clip, int Generation);

/// <summary>
/// The area's weather (K1_AreaWeather.pas, TSL CLRAreaWeather.cs, SwkotorSharp renderer.cs
/// 5942-6348): the server roll, the fade to the sent type, the emitters, the lightning.
/// </summary>
public sealed class AreaWeather
{
    public const byte None = 0;
    public const byte Rain = 1;
    public const byte Snow = 2;
    public const byte Interior = 255;

    /// <summary>The roll interval, and so the waits.</summary>
    public const float RollIntervalMs = 300000f;
    public const float FadeMs = 6000f;

    public const string RainModel = "fx_rain";
    public const string SnowModel = "fx_snow";
    public const string LightningModel = "fx_lightning01";

    public static readonly string[] CloseThunder = ["as_wt_thundercl1", "as_wt_thundercl2"];
    public static readonly string[] DistantThunder = ["as_wt_thunderds1", "as_wt_thunderds2"];

    private readonly GameWorld? _world;
    private readonly bool _tsl;

    /// <summary>The names of the area's rooms that disable weather; under those the emitters are destroyed.</summary>
    private readonly IReadOnlyDictionary<string, bool> _disableRooms;

    /// <summary>What the server sent; where the fade is toward.</summary>
    private int _target;

    /// <summary>What the emitters blow.</summary>
    private int _current;
    private float _fadeMs;

    /// <summary>0..100, where the client draws it.</summary>
    private float _intensity;

    /// <summary>What is left of the current lightning flash and the wait after it.</summary>
    private float _flashSeconds;
    private float _waitSeconds;

    /// <summary>The count of the strikes; each flash's Id.</summary>
    private int _strikes;

    private bool _inDisabledRoom;
    private string? _room;

    /// <summary>The client's lazy probes (K1/TSL RequestWeatherModels).</summary>
    private bool? _rainLoads, _snowLoads;
    private float[]? _flashLengths;
    private Scene.WeatherParticles? _rainParticles, _snowParticles;
    private bool _rainRead, _snowRead;

    /// <summary>Milliseconds until the server rolls again; 0 until the first update.</summary>
    public float CountdownMs { get; private set; }

    /// <summary>The emitter type being drawn; 0 while no emitters exist.</summary>
    public int EmitterType { get; private set; }

    /// <summary>The creation generation; the UI reloads the particle tree when it changes (K1/TSL creation).</summary>
    public int EmitterGeneration { get; private set; }

    public bool LightningExists { get; private set; }

    public int LightningGeneration { get; private set; }

    /// <summary>The flash to play this update, if one started.</summary>
    public WeatherFlash? Flash { get; private set; }

    /// <summary>The intensity in percent.</summary>
    public float Intensity => _intensity;

    /// <summary>What the server sent and what the emitters blow (tests).</summary>
    public (int Target, int Current) ClientTypes => (_target, _current);

    public bool InDisabledRoom => _inDisabledRoom;

    /// <summary>What is left of the flash and the wait (tests).</summary>
    public (float Flash, float Wait) LightningTimers => (_flashSeconds, _waitSeconds);

    /// <summary>"Which weather can happen here?" (TSL CLRAreaWeather.WeatherStarted): not an interior, and one of the chances set.</summary>
    public bool CanStart => Starts(IsInterior, ChanceRain, ChanceSnow, ChanceLightning, _tsl);

    /// <summary>Whether to draw this update: it can start, or the fade has not finished (old_K1/new_TSL ScreenWeather).</summary>
    public bool MayDraw => CanStart || (WeatherStarted && !IsInterior);

    /// <summary>What the area's ARE says: not an interior, and one of the chances set.</summary>
    public static bool StartsWeather(Formats.Gff.GffStruct are, Game.GameKind game)
    {
        return Starts((are.GetInt("Flags", 0) & 0x01) != 0, (byte)are.GetInt("ChanceRain", 0), (byte)are.GetInt("ChanceSnow", 0), (byte)are.GetInt("ChanceLightning", 0), game == Game.GameKind.TSL);
    }

    private static bool Starts(bool interior, int rain, int snow, int lightning, bool tsl)
    {
        return !interior && (rain > 0 || snow > 0 || tsl && lightning > 0);
    }

    public int ChanceRain { get; }
    public int ChanceSnow { get; }
    public int ChanceLightning { get; }

    public bool IsInterior { get; }

    /// <summary>0 until the server sends something (new_TSL CLRAreaWeather.CurrentWeather).</summary>
    public byte CurrentWeather { get; private set; }

    public bool WeatherStarted { get; private set; }

    /// <summary>The zero value, for the creature objects no area constructs; the timers never run there.</summary>
    internal AreaWeather()
    {
        _disableRooms = new Dictionary<string, bool>();
    }

    /// <summary>An area that sets the chances (old_K1 CAreaWeather, new_TSL CLRAreaWeather).</summary>
    private AreaWeather(GameWorld world, Formats.Gff.GffStruct are)
    {
        _world = world;
        _tsl = world.IsTsl;
        IsInterior = (are.GetInt("Flags", 0) & 0x01) != 0;
        if (!IsInterior)
        {
            ChanceRain = (byte)are.GetInt("ChanceRain", 0);
            ChanceSnow = (byte)are.GetInt("ChanceSnow", 0);
            ChanceLightning = (byte)are.GetInt("ChanceLightning", 0);
        }
        var disable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in are.GetList("Rooms"))
        {
            // A repeated room name keeps its first entry; names compare without case.
            disable.TryAdd(room.GetString("RoomName", ""), room.GetInt("DisableWeather", 0) != 0);
        }
        // Only rooms that disable weather are kept, so membership alone means disabled.
        foreach (var name in disable.Where(r => !r.Value).Select(r => r.Key).ToList())
        {
            disable.Remove(name);
        }
        _disableRooms = disable;
    }

    public static AreaWeather FromAre(GameWorld world, Formats.Gff.GffStruct are) => new AreaWeather(world, are);

    /// <summary>
    /// What the area GIT carries (K1 reads DisableWeather at GIT 41772 and calls GameState.SetWeatherType;
    /// TSL LoadState.TryParse 8e0960): an interior carries none of it.
    /// </summary>
    public void Restore(Formats.Gff.GffStruct gitRoot)
    {
        // An interior ignores the GIT's values and always reads as Interior, never started.
        if (IsInterior)
        {
            CurrentWeather = Interior;
            WeatherStarted = false;
            return;
        }
        CurrentWeather = (byte)gitRoot.GetInt("CurrentWeather", 0);
        WeatherStarted = gitRoot.GetInt("WeatherStarted", 0) != 0;
    }

    /// <summary>The area arriving tells the clients what the server already knows (K1/TSL WeatherMessage).</summary>
    public void EnterArea()
    {
        if (_world == null)
        {
            return;
        }
        Message(CurrentWeather, WeatherStarted);
    }

    /// <summary>
    /// The server roll (K1_AreaWeather.UpdateGameState, TSL CLRAreaWeather.UpdateGameState): the countdown
    /// runs down by the game's elapsed milliseconds, and every 300 000 milliseconds a roll in 100 is compared
    /// against the rain chance if set, else the snow chance, else the lightning chance.
    /// </summary>
    internal void UpdateServer(float elapsedMs)
    {
        if (_world == null || IsInterior)
        {
            return;
        }
        // The first update finds the countdown at 0 and rolls at once; later rolls come every 300
        // 000 ms.
        if (CountdownMs > 0f)
        {
            // Clamped at 0 so an overshooting step leaves the roll for the next update rather than
            // a negative countdown.
            CountdownMs = Math.Max(0f, CountdownMs - elapsedMs);
            return;
        }
        CountdownMs = RollIntervalMs;
        // The countdown is reset before this test, so an area with no chances still waits a full
        // interval before testing again.
        if (ChanceRain <= 0 && ChanceSnow <= 0 && (!_tsl || ChanceLightning <= 0))
        {
            if (_world.Trace)
            {
                _world.Log($"[trace] weather: no chance of weather, no roll (CountdownMs {RollIntervalMs:0})");
            }
            return;
        }
        // A 0..99 roll shared by whichever chance is set; only one chance is ever rolled, rain
        // first, so an area with rain and snow never rolls snow.
        var r = Rand() % 100;
        if (ChanceRain > 0)
        {
            Roll(r, ChanceRain, Rain, "rain");
        }
        else if (ChanceSnow > 0)
        {
            Roll(r, ChanceSnow, Snow, "snow");
        }
        else
        {
            // A lightning-only area rolls as rain: the emitters then become the rain blow, which
            // the lightning needs to exist.
            Roll(r, ChanceLightning, Rain, "lightning");
        }
    }

    /// <summary>A roll under the chance starts the type; over it stops whatever this area's last roll ran.</summary>
    private void Roll(int r, int chance, byte type, string row)
    {
        // A chance of 100 always starts, since the roll is at most 99; a chance of 0 never reaches
        // this method.
        var start = r < chance;
        if (_world!.Trace)
        {
            _world.Log($"[trace] weather: roll {r} against {row} chance {chance}: {(start ? "start" : "stop")} {TypeName(type)} (CurrentWeather {CurrentWeather}, started {(WeatherStarted ? 1 : 0)})");
        }
        if (start)
        {
            // A start while already started sends nothing, so the fade is not restarted every
            // interval.
            if (!WeatherStarted)
            {
                CurrentWeather = type;
                WeatherStarted = true;
                if (_world.Trace)
                {
                    _world.Log($"[trace] weather: started {TypeName(type)}");
                }
                Message(type, started: true);
            }
        }
        else if (WeatherStarted)
        {
            // A stop records the type this roll checked, not the type that was running, so a stop
            // after rain started under a lightning-only roll still reads as rain.
            CurrentWeather = type;
            WeatherStarted = false;
            if (_world.Trace)
            {
                _world.Log($"[trace] weather: stopped {TypeName(type)}");
            }
            Message(type, started: false);
        }
    }

    /// <summary>
    /// What the player's client receives (K1/TSL WeatherMessage): the fade toward the type, or toward None
    /// while it stops; the fade runs either way, but the stop message fades the current type.
    /// </summary>
    private void Message(int type, bool started)
    {
        if (started)
        {
            _target = type;
            _fadeMs = FadeMs;
            return;
        }
        // A stop fades toward None; UpdateFade then ramps the current emitters down instead of the
        // target.
        _target = None;
        _fadeMs = FadeMs;
    }

    /// <summary>
    /// Every draw (K1_AreaWeather.Update, TSL CLRAreaWeather.Update): the position test against the rooms
    /// that disable weather, then the lightning step, then the fade the sent type is drawn at.
    /// </summary>
    /// <param name="dtSeconds">One render step, the fade timer's.</param>
    internal void UpdateClient(float dtSeconds)
    {
        // Nothing to do once no weather can start and every timer, emitter and fade has settled;
        // the zero-value instance always returns here because it has no world.
        if (_world == null || !(CanStart || _target != None || _current != None || EmitterType != 0 || LightningExists || _fadeMs != 0f))
        {
            return;
        }
        var leader = _world.Leader;
        if (leader != null)
        {
            RoomTest(leader.Position);
        }
        // Lightning only steps while it exists and the leader stands outside a disabled room, so
        // the timers hold their values under a disabled room.
        if (leader != null && LightningExists && !_inDisabledRoom)
        {
            UpdateLightning(dtSeconds, leader.Position);
        }
        UpdateFade(dtSeconds * 1000f);
    }

    /// <summary>
    /// The only place the screen weather reads the room - and so the only place DisableWeather gates it
    /// (K1/TSL Cls_...Update).  Under a disabled room the emitters are destroyed; out again, created fresh
    /// at the weather being blown (SwkotorSharp renderer 6001-6004).
    /// </summary>
    private void RoomTest(System.Numerics.Vector3 position)
    {
        // No disabling rooms means no walkmesh lookup at all; a missing walkmesh or a position in
        // no room counts as allowed.
        var room = _disableRooms.Count == 0 ? null : _world!.Walkmesh?.RoomAt(position);
        var disabled = room != null && _disableRooms.ContainsKey(room);
        if (_world!.Trace)
        {
            if (disabled != _inDisabledRoom || (disabled && !string.Equals(room, _room, StringComparison.OrdinalIgnoreCase)))
            {
                _world.Log(disabled ? $"[trace] weather: room {room} disables weather" : $"[trace] weather: room {room ?? "(none)"} allows weather");
            }
        }
        _inDisabledRoom = disabled;
        _room = room;
        // Entering a disabled room drops the emitters and lightning through the zero-intensity
        // path; leaving it recreates them at the fade's target and current intensity.
        if (disabled && EmitterType != None)
        {
            SetWeather(None, 0f);
        }
        else if (!disabled && EmitterType == None)
        {
            SetWeather(_target, _intensity);
        }
    }

    /// <summary>Advances the fade timer: the intensity ramps toward the target and the emitters follow it.</summary>
    private void UpdateFade(float dtMs)
    {
        if (_fadeMs == 0f)
        {
            return;
        }
        // While time remains, the intensity is the fraction elapsed: with 1 500 ms of 6 000 left,
        // a start draws at 75 and a stop at 25.
        if (dtMs < _fadeMs)
        {
            if (_target is Rain or Snow)
            {
                _intensity = (FadeMs - _fadeMs) / FadeMs * 100f;
                SetWeather(_target, _intensity);
            }
            else if (_target == None)
            {
                _intensity = _fadeMs / FadeMs * 100f;
                SetWeather(_current, _intensity);
            }
            // The intensity is computed before the timer moves, so the first frame of a start
            // draws at 0 and destroys any emitters.
            _fadeMs -= dtMs;
        }
        else
        {
            // The final step lands exactly on the target at 100; for a None target that means
            // intensity 100 with type 0, which leaves the emitters to the type test.
            _fadeMs = 0f;
            SetWeather(_target, 100f);
        }
    }

    /// <summary>
    /// The emitters for the type at the intensity (K1/TSL SetWeather): zero destroys them; a new type
    /// destroys the old blow and creates the new; the lightning exists only where chance is given and the
    /// blow is a rain or a snow (TSL CLRAreaWeather.SetWeatherType 17f8080).
    /// </summary>
    private void SetWeather(int type, float intensity)
    {
        // Zero intensity destroys both emitters and lightning and forgets the current type, so the
        // next nonzero call always recreates them.
        if (intensity == 0f)
        {
            if (_world!.Trace && (EmitterType != None || Flash != null))
            {
                _world.Log($"[trace] weather: emitters and lightning deleted ({TypeName(EmitterType)})");
            }
            EmitterType = None;
            LightningExists = false;
            Flash = null;
            _current = None;
            return;
        }
        // Under a disabled room nothing is created; leaving it recreates them in RoomTest.
        if (_inDisabledRoom)
        {
            return;
        }
        if (type != _current)
        {
            if (_world!.Trace && EmitterType != None)
            {
                _world.Log($"[trace] weather: emitters deleted ({TypeName(EmitterType)})");
            }
            EmitterType = None;
            // In TSL a rain blow needs a rain chance; a TSL lightning-only area gets no rain
            // emitters but still records Rain as current so lightning can exist.
            if (type == Rain && (ChanceRain != 0 || !_tsl))
            {
                // The model probe runs once and is cached; a missing model leaves no emitters and
                // the current type unchanged, so the creation is retried on each call.
                if (!(_rainLoads ??= ModelLoads(RainModel)))
                {
                    return;
                }
                Create(Rain);
            }
            else if (type == Snow)
            {
                if (!(_snowLoads ??= ModelLoads(SnowModel)))
                {
                    return;
                }
                Create(Snow);
            }
            _current = type;
        }
        // Lightning needs both a chance and a rain or snow blow; a fresh start bumps the
        // generation so the UI reloads it.
        if (ChanceLightning == 0 || _current is not (Rain or Snow))
        {
            LightningExists = false;
            Flash = null;
        }
        else if (!LightningExists)
        {
            LightningExists = true;
            LightningGeneration++;
            Flash = null;
        }
    }

    private void Create(int type)
    {
        EmitterType = type;
        EmitterGeneration++;
        if (_world!.Trace)
        {
            _world.Log($"[trace] weather: emitters created ({TypeName(type)}, six {(type == Rain ? RainModel : SnowModel)})");
        }
    }

    /// <summary>The flash counts down first, then the wait; at zero a new wait and a roll for the strike (K1/TSL UpdateLightning).</summary>
    private void UpdateLightning(float dt, System.Numerics.Vector3 player)
    {
        // The flash runs out first and starts a fresh wait; the wait must then run out on a later
        // step before the next check.
        if (_flashSeconds != 0f)
        {
            if (dt < _flashSeconds)
            {
                _flashSeconds -= dt;
                return;
            }
            _flashSeconds = 0f;
            ResetLightningTimer();
        }
        if (_waitSeconds != 0f)
        {
            if (dt < _waitSeconds)
            {
                _waitSeconds -= dt;
                return;
            }
            _waitSeconds = 0f;
        }
        // Every check sets a new wait, whether or not anything strikes.
        _waitSeconds = NextWait();
        var roll = Rand() % 100;
        if (roll >= ChanceLightning)
        {
            if (_world!.Trace)
            {
                _world.Log($"[trace] weather: lightning check {roll} against {ChanceLightning}: nothing (next in {_waitSeconds:0.000} s)");
            }
        }
        else if (Rand() % 2 == 0)
        {
            // The distant thunder only.
            if (_world!.Trace)
            {
                _world.Log($"[trace] weather: lightning check {roll} against {ChanceLightning}: thunder only (next in {_waitSeconds:0.000} s)");
            }
            PlayThunder(close: false);
        }
        else
        {
            // The flash, the thunder, the wait, in that order (K1/TSL UpdateLightning).
            var x = Offset();
            var y = Offset();
            var position = player + new System.Numerics.Vector3(x, y, 10f);
            // n is 1..3, matching the flash clips and the indexes filled in FlashLength.
            var n = Rand() % 3 + 1;
            var clip = $"flash0{n}";
            _flashSeconds = FlashLength(n);
            Flash = new WeatherFlash(++_strikes, position, clip, LightningGeneration);
            if (_world!.Trace)
            {
                _world.Log($"[trace] weather: lightning strike {clip} ({_flashSeconds:0.000} s) at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00})");
            }
            PlayThunder(close: true);
        }
    }

    /// <summary>The flash's wait (K1/TSL LightningReset): 5 000 + rand(5 000) milliseconds.</summary>
    private void ResetLightningTimer()
    {
        _waitSeconds = NextWait();
        Flash = null;
    }

    /// <summary>
    /// 5.000 to 9.999 seconds: for example a rand of 2 500 gives 7.5 s.
    /// </summary>
    private float NextWait() => 5f + Rand() % 5000 / 1000f;

    /// <summary>The strike's position offset: 0.0 to 9.9, either sign (K1/TSL GetFloatOffset).</summary>
    private float Offset()
    {
        // 0..99 over 10 gives 0.0 to 9.9 in steps of 0.1.
        var value = Rand() % 100 / 10f;
        return Rand() % 2 != 0 ? value : -value;
    }

    private void PlayThunder(bool close)
    {
        // Only TSL plays thunder; K1 strikes are silent.
        if (!_tsl)
        {
            return;
        }
        var sound = (close ? CloseThunder : DistantThunder)[Rand() % 2];
        if (_world!.Trace)
        {
            _world.Log($"[trace] weather: thunder {(close ? "close" : "distant")} {sound}");
        }
        _world.PlaySoundAt(sound, _world.Leader?.Position ?? System.Numerics.Vector3.Zero, Audio.SoundGroup.SingleShotGlobal, null, "thunder", true, null);
    }

    /// <summary>The flash's length: the length of the matching model animation, 0 where the model lacks it (TSL flash_lengths).</summary>
    private float FlashLength(int n)
    {
        if (_flashLengths == null)
        {
            // Index 0 is unused; clips are 1-based. A missing model or clip leaves 0, so that
            // flash ends on the next lightning step.
            _flashLengths = new float[4];
            var model = LoadModel(LightningModel);
            if (model != null)
            {
                foreach (var animation in model.Animations)
                {
                    for (var number = 1; number <= 3; number++)
                    {
                        // The first animation with a matching name wins; later duplicates are
                        // ignored.
                        if (animation.Name.Equals($"flash0{number}", StringComparison.OrdinalIgnoreCase) && _flashLengths[number] == 0f)
                        {
                            _flashLengths[number] = animation.Length;
                        }
                    }
                }
            }
        }
        return _flashLengths[n];
    }

    private bool ModelLoads(string name) => LoadModel(name) != null;

    /// <summary>The rain's and the snow's particle trees, read once and shared by the emitters (K1 MeshWeather/CLRMeshWeather ctors).</summary>
    public Scene.WeatherParticles? Particles(int type)
    {
        if (type == Rain)
        {
            // The read is remembered even when the model is missing, so a missing model is not
            // reloaded.
            if (!_rainRead)
            {
                var model = LoadModel(RainModel);
                _rainParticles = model == null ? null : Scene.WeatherParticles.From(model);
                _rainRead = true;
            }
            return _rainParticles;
        }
        if (type == Snow)
        {
            if (!_snowRead)
            {
                var model = LoadModel(SnowModel);
                _snowParticles = model == null ? null : Scene.WeatherParticles.From(model);
                _snowRead = true;
            }
            return _snowParticles;
        }
        return null;
    }

    /// <summary>A missing or unparseable model counts as not there - the weather probes never throw (GetModel's ModelCache probe, old SwkotorSharp TryLoadModel).</summary>
    private Formats.Mdl.MdlModel? LoadModel(string name)
    {
        try
        {
            return _world!.CachedModel(name);
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// 0..32767, the range all the modulo rolls above are taken from.
    /// </summary>
    private int Rand() => _world!.Random.Next(32768);

    private static string TypeName(int type) => type switch { Rain => "rain", Snow => "snow", _ => "none" };
}
