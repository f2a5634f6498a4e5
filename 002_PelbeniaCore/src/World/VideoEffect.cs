using System.Numerics;

using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// The screen treatment a <c>video.2da</c> row asks for while the effect is up, typed from the
/// table's columns rather than carried as the raw row.
/// </summary>
/// <param name="Row">The <c>video.2da</c> row this treatment was read from — the effect's id.</param>
/// <param name="ScanNoise">The row's <c>EnableScanNoise</c>: the scan-noise pass.</param>
/// <param name="ColorPass">The row's <c>EnableSaturation</c>: the color pass, which carries the
/// modulation and saturation columns.</param>
/// <param name="Modulation">The row's <c>ModulationRed/Green/Blue</c> tint.</param>
/// <param name="Saturation">The row's <c>Saturation</c>; <c>1</c> is unchanged, <c>0</c> drops every
/// texel to its luminance.</param>
public sealed record VideoEffect(
    int Row,
    bool ScanNoise,
    bool ColorPass,
    Vector3 Modulation,
    float Saturation)
{
    /// <summary>
    /// The effect id that stands for no video effect.
    /// </summary>
    public const int None = -2;

    /// <summary>
    /// The row's <c>enableclairvoyance</c> or <c>enableclairvoyancefull</c>: adds the
    /// <c>fx_Clair01</c> overlay.
    /// </summary>
    public bool Clairvoyance { get; init; }

    /// <summary>
    /// The row's <c>enableforcesight</c>.
    /// </summary>
    public bool ForceSight { get; init; }

    /// <summary>
    /// The row's <c>enablefury</c> level, clamped to three levels; <c>0</c> is off.
    /// </summary>
    public int Fury { get; init; }

    /// <summary>
    /// Whether the row draws anything — a pass or an overlay.
    /// </summary>
    public bool Any => ScanNoise || ColorPass || Clairvoyance || ForceSight || Fury > 0;

    /// <summary>
    /// The overlay textures drawn over the screen — Clairvoyance's first, then Fury's for its level.
    /// </summary>
    public IReadOnlyList<string> Overlays
    {
        get
        {
            // Overlays are always listed with Clairvoyance before Fury; Fury 2 with Clairvoyance
            // gives fx_Clair01 then fx_Fury02.
            return (Clairvoyance, Fury) switch
            {
                (false, 0) => Array.Empty<string>(),
                (true, 0) => new[] { "fx_Clair01" },
                (false, _) => new[] { $"fx_Fury0{Fury}" },
                _ => new[] { "fx_Clair01", $"fx_Fury0{Fury}" }
            };
        }
    }

    /// <summary>
    /// The 2DA column a game's row stores <paramref name="name"/> under: TSL's duplicate columns
    /// carry the same meanings under a <c>_PC</c> suffix.
    /// </summary>
    public static string Column(string name, GameKind game)
        => game == GameKind.TSL ? name + "_PC" : name;

    /// <summary>
    /// Type <paramref name="row"/> of a <c>video.2da</c> table as its effect, or <c>null</c> when
    /// the row is out of range.
    /// </summary>
    /// <param name="game">Whose columns were authored: TSL keeps a parallel <c>_PC</c> copy only for
    /// the four color columns; the flags are read from the shared columns either way.</param>
    public static VideoEffect? Read(TwoDATable table, int row, GameKind game = GameKind.K1)
    {
        // Rows outside the table give null; a missing flag value reads as off.
        if (row < 0 || row >= table.RowCount)
            return null;
        bool scanNoise = (table.GetInt(row, "EnableScanNoise") ?? 0) != 0;
        bool saturation = (table.GetInt(row, "EnableSaturation") ?? 0) != 0;
        Vector3 modulation = Vector3.One;
        float sat = 1;
        // The color pass only turns on when all four color columns hold values; one missing value
        // disables it and keeps the identity tint and saturation 1.
        if (saturation
            && table.GetFloat(row, Column("ModulationRed", game)) is float red
            && table.GetFloat(row, Column("ModulationGreen", game)) is float green
            && table.GetFloat(row, Column("ModulationBlue", game)) is float blue
            && table.GetFloat(row, Column("Saturation", game)) is float s)
        {
            modulation = new Vector3(red, green, blue);
            sat = s;
        }
        else
        {
            saturation = false;
        }
        // Either clairvoyance column turns on the same overlay.
        bool clairvoyance = (table.GetInt(row, "enableclairvoyance") ?? 0) != 0
            || (table.GetInt(row, "enableclairvoyancefull") ?? 0) != 0;
        bool forceSight = (table.GetInt(row, "enableforcesight") ?? 0) != 0;
        // Clamped to 0..3, so the overlay name stays fx_Fury01 to fx_Fury03.
        int fury = Math.Clamp(table.GetInt(row, "enablefury") ?? 0, 0, 3);
        return new VideoEffect(row, scanNoise, saturation, modulation, sat)
        {
            Clairvoyance = clairvoyance,
            ForceSight = forceSight,
            Fury = fury
        };
    }

    /// <summary>
    /// The luminance weights the color pass desaturates toward.
    /// </summary>
    public static readonly Vector3 LuminanceWeights = new(
        0.3086f, 0.6094f, 0.082f);

    /// <summary>
    /// The row's color pass as a matrix: each channel mixes toward the luminance by the saturation,
    /// is tinted by the modulation and capped at one; alpha passes through unchanged.
    /// </summary>
    public Matrix4x4 ColorMatrix => BuildColorMatrix(Saturation, Modulation);

    /// <summary>
    /// The color-pass matrix for any saturation and modulation, not just the row's.
    /// </summary>
    public static Matrix4x4 BuildColorMatrix(float saturation, Vector3 modulation)
    {
        // Each output channel keeps saturation of itself plus (1 - saturation) of the weighted
        // luminance; at saturation 0 every row equals the weights, giving grey.
        float inverse = 1 - saturation;
        var luminance = new[] { LuminanceWeights.X, LuminanceWeights.Y, LuminanceWeights.Z };
        var tint = new[] { modulation.X, modulation.Y, modulation.Z };
        var term = new float[3, 3];
        for (int output = 0; output < 3; output++)
        {
            for (int input = 0; input < 3; input++)
            {
                float direct = output == input ? saturation : 0;
                // Each term is capped at 1 before it is summed, so a strong tint is limited per
                // input channel, not per output.
                term[output, input] = MathF.Min(1, tint[output] * (direct + luminance[input] * inverse));
            }
        }
        // Rows hold output channels, which is why Apply multiplies along each row instead of using
        // Vector3.Transform.
        return new(
            term[0, 0], term[0, 1], term[0, 2], 0,
            term[1, 0], term[1, 1], term[1, 2], 0,
            term[2, 0], term[2, 1], term[2, 2], 0,
            0, 0, 0, 1);
    }

    /// <summary>
    /// The color pass applied to one RGB sample, per <see cref="ColorMatrix"/>, clamped to the unit range.
    /// </summary>
    public Vector3 Apply(Vector3 rgb)
    {
        // The matrix is rebuilt on every call.
        Matrix4x4 m = ColorMatrix;
        // Uncapped terms can still add up to more than 1 across channels, so the result is
        // clamped.
        return Vector3.Clamp(
            new Vector3(
                m.M11 * rgb.X + m.M12 * rgb.Y + m.M13 * rgb.Z,
                m.M21 * rgb.X + m.M22 * rgb.Y + m.M23 * rgb.Z,
                m.M31 * rgb.X + m.M32 * rgb.Y + m.M33 * rgb.Z),
            Vector3.Zero,
            Vector3.One);
    }
}
