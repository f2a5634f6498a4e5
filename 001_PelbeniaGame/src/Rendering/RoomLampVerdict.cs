using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// One lamp candidate's verdict from the room lamp estimates: how much of its light the room surfaces take
/// (<see cref="RoomLampUse"/>), whether a glowing mesh stands by it, and the bake estimate it rests on (null
/// where none was made). The default is an unused lamp away from any glow.
/// </summary>
public readonly record struct RoomLampVerdict(RoomLampUse Use, bool NearGlow, BakedLightResult? Result);
