using System.Numerics;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>A title screen's 3D scene: the background model and its figure hook,
/// whether the live player figure is shown with the <c>evil</c> animation
/// (TSL's chapter 5), and an optional rim.</summary>
public sealed record MainMenuScene(string Model, string? FigureHook,
    bool PlayerFigure = false, string? Rim = null)
{
    public const string PlayerAnimation = "evil";
    public const string PlayerNode = "cutscenedummy", Animation = "default";

    /// <summary>The campaign's scene: K1's is fixed; TSL's <c>curSithLord</c>
    /// (1-4) picks one of the four lords' scenes, anything else the first.</summary>
    public static MainMenuScene For(GameKind game, int curSithLord) => game == GameKind.TSL
        ? Tsl[curSithLord is >= 1 and <= 4 ? curSithLord : 0] : K1;

    public static readonly MainMenuScene K1 = new("mainmenu", "malakhook",
        Rim: "rims/mainmenu.rim");
    public static readonly IReadOnlyList<MainMenuScene> Tsl = [
        new("mainmenu01", "DarthSionHook"),
        new("mainmenu02", "DarthTrayaHook"),
        new("mainmenu03", "DarthNihilusHook"),
        new("mainmenu04", "KreiaHook"),
        new("mainmenu05", null, PlayerFigure: true),
    ];

    /// <summary>The player figure's position: the dummy node's, composed with the
    /// transforms of its parents up to the root, so the camera points at the
    /// player wherever the animation put them.</summary>
    public static Vector3 PlayerPosition(MdlModel scene)
    {
        MdlNode? dummy = scene.FindNode(PlayerNode);
        // A missing dummy, or one that is the root itself, gives the origin.
        if (dummy == null || ReferenceEquals(dummy, scene.Root)) return Vector3.Zero;
        Vector3 pivot = dummy.Position;
        // The walk stops before the root, so the root's own transform is left out. Each parent
        // rotates the point and then adds its own offset, working from the innermost parent
        // outward.
        for (MdlNode? parent = dummy.Parent; parent != null && !ReferenceEquals(parent, scene.Root);
            parent = parent.Parent)
            pivot = Vector3.Transform(pivot, parent.Orientation) + parent.Position;
        return pivot;
    }

    /// <summary>The direction the player figure faces on the main menu.</summary>
    public static readonly Vector3 PlayerFacing = new(0, -1, 0);
}
