namespace Pelbenia.Game.Rendering;

/// <summary>Directs one burst of fire: its reach along the view, how far its dome
/// climbs from where it is fed, how soon it ignites, how long it lives, how far it
/// swells, how it cools, and the warm light it casts on what it touches.
///
/// A burst marked as a blast mushrooms, its dome centred higher and its span halved;
/// one that is not stays a puff. An explosive charge is <see cref="Grenade"/>.
/// </summary>
public sealed record FireForm(
    string Name,
    float Radius, float Stretch, float Rise, float Lift,   // its size, its size along the barrel, where it lies in it, and its lift above the point it is fed from
    float Ignite, float Life, float Bloom,                  // when it lights, how long it burns, how far it swells
    float CoolStart, float CoolEnd, bool Blast,             // when it turns rusty and dark, for good; whether it mushrooms
    float LightRadius, float LightStrength, float LightFall)// the warm light it casts, and how far that light reaches
{
    /// <summary>The impact of a hit or a shot gone wild — a modest puff with no haste to
    /// it, sited just below the surface it struck.</summary>
    public static readonly FireForm Impact = new(
        Name: "impact",
        Radius: 0.55f, Stretch: 1.45f, Rise: 0.45f, Lift: -0.12f,
        Ignite: 0.43f, Life: 2.15f, Bloom: 0.35f,
        CoolStart: 0.18f, CoolEnd: 0.85f, Blast: false,
        LightRadius: 6f, LightStrength: 1.0f, LightFall: 0.8f);
    /// <summary>An explosive charge going off in the air: the fire rises off it and
    /// mushrooms, its dome wider than it runs along the barrel, and it cools and goes
    /// dark well before it dies out, casting a warm light around it.</summary>
    public static readonly FireForm Grenade = new(
        Name: "blast",
        Radius: 1.6f, Stretch: 0.9f, Rise: 2.0f, Lift: 0.0f,
        Ignite: 0.0f, Life: 3.4f, Bloom: 0.07f,
        CoolStart: 0.15f, CoolEnd: 0.55f, Blast: true,
        LightRadius: 10f, LightStrength: 1.8f, LightFall: 0.45f);

    /// <summary>
    /// Only code in this assembly can set this. Impact and Grenade are single shared instances, so
    /// any value set on them is seen by every caller of that preset. Record equality compares this
    /// property as well as the constructor values, so two forms with identical shapes but different
    /// counts compare unequal and hash differently. A copy made with a "with" expression carries
    /// this value across.
    /// </summary>
    public int Started { get; internal set; }
    /// <summary>
    /// Settable only inside this assembly. Like Started, it is mutable state on an otherwise
    /// value-like record: it takes part in equality and hashing, so a form whose Live changes while
    /// it is a dictionary key or set member can no longer be found there.
    /// </summary>
    public int Live { get; internal set; }

    // The dome's centre above its seed at full growth.
    private float TopCentre => Rise + (Blast ? 0.25f * Radius : 0);
    // The bottom-to-top span of a burst once it is full grown.
    private float Span => Blast ? 0.5f * TopCentre : TopCentre;

    /// <summary>The height of this one's own centre above where it is fed once it is
    /// full grown, not its seed height.</summary>
    internal float ProxyLift => Lift + 0.5f * Span;

    /// <summary>The spread a proxy shape stands in for, reaching just past the burst's
    /// full growth.</summary>
    internal float ProxyRadius =>
        (Radius * 1.1f * (Blast ? 1.75f : MathF.Max(1, Stretch) * 1.45f)
            + (Blast ? 0.5f * TopCentre : 0)
            + 0.5f * Span + 0.1f) * 1.06f;  // just past its full growth's far edge
}
