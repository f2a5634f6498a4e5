using System.Numerics;

namespace Pelbenia.Core.Game;

/// <summary>The result of <see cref="AreaWalkmeshBuilder.AddDoor"/>: the object index per door state, the use points and each state's use points.</summary>
public sealed record DoorWalkmeshes(
    int Closed,
    int Open1,
    int Open2,
    IReadOnlyList<Vector3> UsePoints,
    IReadOnlyList<Vector3>[]? StateHooks = null);
