using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Which emitter behaviours a shader variant supports.
/// </summary>
public readonly record struct EmitterShaderVariant(
    bool Mask, bool Strip, bool TwoSided, bool Lighten, bool Punch, bool Soft, bool Lit,
    bool Haze = false)
{
    /// <summary>
    /// Blend is matched by prefix and case-insensitively, so any blend name that starts with
    /// "Lighten" or "Punch" selects that branch.
    /// </summary>
    public static EmitterShaderVariant For(MdlEmitter emitter, bool twoSided, bool strip, bool mask, bool lit,
                                           bool haze = false)
    {
        bool lighten = emitter.Blend.StartsWith("Lighten", StringComparison.OrdinalIgnoreCase);
        bool punch = emitter.Blend.StartsWith("Punch", StringComparison.OrdinalIgnoreCase);

        // Animated translucency masks: never lightened, soft or lit.
        if (mask)
            return new EmitterShaderVariant(Mask: true, Strip: strip, TwoSided: twoSided, Lighten: false,
                Punch: punch, Soft: false, Lit: false);

        // Haze draws as its own variant, except on strips.
        if (haze && !strip)
            return new EmitterShaderVariant(Mask: false, Strip: false, TwoSided: false, Lighten: false,
                Punch: false, Soft: false, Lit: lit, Haze: true);

        // Which render primitive this emitter uses.
        var quadMode = EmitterQuad.Parse(emitter.Render);

        // Soft-fade branch in the shader, for plain camera-facing sprites. Never crossed with a
        // strip or a punch blend.
        bool soft = !strip && !punch && quadMode == EmitterRender.Normal;

        // Strips are never lit, and a soft variant never comes with a strip or a punch blend,
        // whatever the caller passes.
        return new EmitterShaderVariant(false, strip, twoSided, lighten, punch, soft, lit && !strip);
    }
}
