using System.Numerics;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// One shot in flight.
/// </summary>
public sealed class MiniBolt
{
    internal bool SphereUpdated;

    /// <summary>
    /// The bank's damage, lifespan, target and collision sound are copied at firing, so changing
    /// the bank later leaves bolts already in flight as they were.
    /// </summary>
    internal MiniBolt(MiniGunBank bank, MiniModel model, float speed)
    {
        this.Bank = bank;
        this.Owner = bank.Owner;
        this.Model = model;
        this.Damage = bank.Damage;
        this.Speed = speed;
        this.LifeLeft = bank.Lifespan;
        this.TargetType = bank.Target;
        this.CollisionSound = bank.Data.CollisionSound;
    }

    /// <summary>The gun bank that fired it.</summary>
    public MiniGunBank Bank { get; }

    /// <summary>The object that fired it.</summary>
    public TrackFollower Owner { get; }

    /// <summary>The model it is drawn with.</summary>
    public MiniModel Model { get; }

    /// <summary>Shot damage matches the bank damage.</summary>
    public int Damage { get; }

    /// <summary>How fast it travels.</summary>
    public float Speed { get; }

    /// <summary>Counts down each frame; the bolt is deleted at zero.</summary>
    public float LifeLeft { get; internal set; }

    /// <summary>The faction it can hurt.</summary>
    public int TargetType { get; }

    /// <summary>
    /// The sound played where it stops; taken from the bank that fired it.
    /// </summary>
    public string CollisionSound { get; }


    /// <summary>What another frame means for it.</summary>
    public MiniBoltState State { get; internal set; }

    /// <summary>Where it had got to last frame.</summary>
    public Vector3 LastDrawn => this.Model.PreviousPosition;

    /// <summary>Whether it has been drawn at all.</summary>
    public bool Seen { get; internal set; }

    /// <summary>The bolt's matrix.</summary>
    public Matrix4x4 World => this.Model.World;

    /// <summary>Where it is.</summary>
    public Vector3 Position => this.Model.Position;

    /// <summary>Where the shot hit something, if it has.</summary>
    public Vector3 HitPoint { get; internal set; }

    /// <summary>The normal of what it hit.</summary>
    public Vector3 HitNormal { get; internal set; }

    /// <summary>The number of the object it hit.</summary>
    public uint HitObject { get; internal set; } = GameWorld.Invalid;

    /// <summary>
    /// The rotation that turns the Z axis onto the given heading.
    /// </summary>
    public static Matrix4x4 Swing(Vector3 d)
    {
        // A zero heading gives a zero direction, which then takes the straight-up branch and
        // returns the identity.
        float length = d.Length();
        Vector3 dir = length > 0F ? d / length : Vector3.Zero;
        // Z cross the direction, so it lies flat in the XY plane, and its length is the sine of
        // the angle between Z and the heading.
        Vector3 axis = new(-dir.Y, dir.X, 0F);
        float sine = axis.Length();

        // Heading straight up or down: there is no axis to turn about.
        if (sine == 0F)
            return dir.Z > 0F ? Matrix4x4.Identity : Matrix4x4.CreateRotationX(MathF.PI);

        // Asin only covers 0 to 90 degrees, so a heading with negative Z is folded over to 180
        // minus that. For example, sine 0.6 with Z -0.8 gives about 143 degrees rather than 37.
        float angle = MathF.Asin(MathF.Min(1F, sine));
        if (dir.Z < 0F)
            angle = MathF.PI - angle;

        return Matrix4x4.CreateFromAxisAngle(axis / sine, angle);
    }

    /// <summary>What a shot's own model is given.</summary>
    public static Matrix4x4 BoltFacing(Vector3 d, Vector3 position)
    {
        // The quarter turn about X is applied before the swing, so the model's own Y axis is what
        // ends up along the heading.
        Matrix4x4 m = Matrix4x4.CreateRotationX(MathF.PI / 2F) * Swing(d);
        m.Translation = position;
        return m;
    }

    /// <summary>What an explosion's model is given: swung to the surface it hit and placed at the given point.</summary>
    public static Matrix4x4 ExplosionFacing(Vector3 normal, Vector3 position)
    {
        // Here the order is reversed: the swing comes first and the quarter turn about X comes
        // after it.
        Matrix4x4 m = Swing(normal) * Matrix4x4.CreateRotationX(MathF.PI / 2F);
        m.Translation = position;
        return m;
    }
}
