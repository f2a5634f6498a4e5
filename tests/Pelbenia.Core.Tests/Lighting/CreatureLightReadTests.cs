/*
 * Checks CreatureLighting.Evaluate, which lights a creature from its ambient and lights alone, or
 * weighs a light-field value against that result. The field is held within a band around the plain
 * result. A baked light and an effect light both sit one unit above the creature, at the origin
 * facing UnitZ.
 */
using System.Numerics;
using Pelbenia.Core.Lighting;
using Xunit;

namespace Pelbenia.Core.Tests.Lighting;

/// <summary>A creature's light as the console's view read evaluates it (DevHost.ViewCreatureLight).</summary>
public class CreatureLightReadTests
{
    private static readonly CreatureLighting.Light Baked = new(new Vector3(0, 0, 1), 5f, new Vector3(0.5f), false, CreatureLighting.LightClass.Baked);
    private static readonly CreatureLighting.Light Effect = new(new Vector3(0, 0, 1), 5f, new Vector3(0.2f, 0, 0), false, CreatureLighting.LightClass.Effect);

    /// <summary>
    /// Only the field switch, the field light and the blend vary. 0.1 is the ambient, and 1.25 is
    /// the top of the band the field ratio is held to.
    /// </summary>
    private static CreatureLighting.Result Evaluate(bool field, Vector3 fieldLight, float blend = 0f)
        => CreatureLighting.Evaluate(Vector3.Zero, Vector3.UnitZ, field, fieldLight, fieldLight, new Vector3(0.1f),
            Vector3.One, Vector3.One, [Baked, Effect], 0.25f, 0.9f, 1.25f, 0f, 1f, blend);

    [Fact]
    public void WithoutTheField_TheOriginalsRule_AmbientPlusTheLights()
    {
        var r = Evaluate(false, Vector3.Zero);
        var term = CreatureLighting.Term(Baked, Vector3.Zero, Vector3.UnitZ, Vector3.One, Vector3.One);
        var effect = CreatureLighting.Term(Effect, Vector3.Zero, Vector3.UnitZ, Vector3.One, Vector3.One);

        // Without the field, Lit is the ambient plus each light's Term, and EffectLights holds the
        // effect light's part alone.
        Assert.Equal(new Vector3(0.1f) + term + effect, r.Lit);
        Assert.Equal(effect, r.EffectLights);
        // With blend 1, even a bright field leaves Lit the same as without one.
        Assert.Equal(r.Lit, Evaluate(true, new Vector3(3f), blend: 1f).Lit);
    }

    [Fact]
    public void AFieldFarBrighterThanTheOriginal_IsHeldAtTheBandsTop()
    {
        var r = Evaluate(true, new Vector3(3f));

        // A field of 3 puts the ratio above 1.25, and Scale brings it back down to the top, so
        // Scale × Ratio = 1.25.
        Assert.True(r.Ratio > 1.25f);
        Assert.Equal(1.25f / r.Ratio, r.Scale, 5);
    }
}
