using System.Numerics;
using Godot;
namespace Pelbenia.Game.Rendering;

/// <summary>Conversions between the engine's Z-up right-handed space and Godot's Y-up right-handed one.</summary>
public static class GameSpace
{
    /// <summary>A rotation of about -90 degrees around X, for building scene roots.</summary>
    public static readonly Basis RootRotation = new(Godot.Vector3.Right, -Mathf.Pi / 2f);

    /// <summary>A game direction as a Godot direction.</summary>
    public static Godot.Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Z, -v.Y);

    /// <summary>A Godot direction as a game direction.</summary>
    public static System.Numerics.Vector3 ToGame(Godot.Vector3 v) => new(v.X, -v.Z, v.Y);

    /// <summary>Godot's <see cref="Godot.Vector3" /> as the shared library's one.</summary>
    public static System.Numerics.Vector3 N(Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>Godot's <see cref="Godot.Quaternion" /> as the shared library's one.</summary>
    public static System.Numerics.Quaternion N(Godot.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>The shared library's vector as Godot's.</summary>
    public static Godot.Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>The shared library's 2D vector as Godot's.</summary>
    public static Godot.Vector2 V(System.Numerics.Vector2 v) => new(v.X, v.Y);

    /// <summary>The shared library's <see cref="System.Numerics.Quaternion" /> as Godot's.</summary>
    public static Godot.Quaternion Q(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>The shared library's affine matrix as Godot's <see cref="Transform3D" />.</summary>
    public static Godot.Transform3D T(Matrix4x4 m) => new(
        new Basis(new Godot.Vector3(m.M11, m.M12, m.M13), new Godot.Vector3(m.M21, m.M22, m.M23), new Godot.Vector3(m.M31, m.M32, m.M33)),
        new Godot.Vector3(m.M41, m.M42, m.M43));

    /// <summary>Godot's <see cref="Transform3D" /> as the shared library's affine matrix.</summary>
    public static Matrix4x4 M(Godot.Transform3D t)
    {
        // Godot's basis columns become the matrix rows, which is the inverse of T. For example,
        // the origin (1, 2, 3) ends up in M41, M42 and M43.
        var c0 = t.Basis.Column0;
        var c1 = t.Basis.Column1;
        var c2 = t.Basis.Column2;
        var o = t.Origin;
        return new Matrix4x4(
            c0.X, c0.Y, c0.Z, 0f,
            c1.X, c1.Y, c1.Z, 0f,
            c2.X, c2.Y, c2.Z, 0f,
            o.X, o.Y, o.Z, 1f);
    }

    /// <summary>A game matrix as a Godot transform: the root rotation applied after it.</summary>
    public static Transform3D ToGodot(Matrix4x4 m) => new Transform3D(RootRotation, Godot.Vector3.Zero) * T(m);
}
