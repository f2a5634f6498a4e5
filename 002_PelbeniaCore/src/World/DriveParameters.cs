/*
 * Builds a creature's forward-drive values from its appearance-table row, putting fixed defaults
 * in place of any value that is zero or negative. It then derives per-frame variants from them.
 * ForFrame applies turbo first, which overrides everything else. Otherwise it applies stealth,
 * then scales the top speed by the modifier.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The forward-drive properties of a creature. Resolved from the
/// creature's 2DA appearance row, or pinned to the literal defaults when
/// the row leaves a value unset.
/// </summary>
public readonly record struct DriveParameters(
    float MaxSpeed,
    float Acceleration,
    float AnimWalk,
    float AnimRun)
{
    public const float TurboSpeed = 15f;

    public const float StealthAcceleration = 15f;

    public static DriveParameters From(
        float driveMaxSpeed,
        float driveAccl,
        float driveAnimWalk,
        float driveAnimRun,
        float factor = 1f)
    {
        float maxSpeed = (driveMaxSpeed > 0f ? driveMaxSpeed : 6f) * factor;
        float baseAcceleration = driveAccl > 0f ? driveAccl : 25f;
        float acceleration = baseAcceleration;
        // Slow drivers get proportionally less acceleration. For example, a max speed of 0.9 with
        // the default 25 gives 25 * 0.9 / 1.8 = 12.5.
        if (maxSpeed <= 1.8f)
        {
            acceleration *= maxSpeed / 1.8f;
        }

        // BaseAcceleration keeps the unscaled value so that turbo can restore it.
        return new DriveParameters(
            maxSpeed,
            acceleration,
            driveAnimWalk > 0f ? driveAnimWalk : 2f,
            driveAnimRun > 0f ? driveAnimRun : 4f)
        {
            BaseAcceleration = baseAcceleration,
        };
    }

    /// <summary>
    /// The row's acceleration before any slow-speed scaling.
    /// </summary>
    public float BaseAcceleration { get; init; }

    /// <summary>
    /// A value built through the constructor rather than From has a BaseAcceleration of zero, so
    /// the scaled Acceleration is used instead.
    /// </summary>
    public DriveParameters ForTurbo(bool stealth) => this with
    {
        MaxSpeed = TurboSpeed,
        Acceleration = stealth
            ? StealthAcceleration
            : BaseAcceleration > 0f ? BaseAcceleration : Acceleration,
    };

    public DriveParameters ForFrame(bool stealth, float modScale, bool turbo)
    {
        if (turbo)
        {
            return ForTurbo(stealth);
        }

        DriveParameters drive = stealth ? ForStealth() : this;
        // A scale of exactly one returns the drive unchanged.
        if (modScale == 1f)
        {
            return drive;
        }

        return drive with { MaxSpeed = drive.MaxSpeed * modScale };
    }

    public static DriveParameters Load(GameData data, int appearanceRow, float factor = 1f)
    {
        TwoDATable appearance = data.Get2DA("appearance");
        // A missing cell becomes 0, which From treats as unset and replaces with its default.
        return From(
            appearance.GetFloat(appearanceRow, "drivemaxspeed").GetValueOrDefault(),
            appearance.GetFloat(appearanceRow, "driveaccl").GetValueOrDefault(),
            appearance.GetFloat(appearanceRow, "driveanimwalk").GetValueOrDefault(),
            appearance.GetFloat(appearanceRow, AnimRunColumn(data.Install.Game)).GetValueOrDefault(),
            factor);
    }

    public static string AnimRunColumn(GameKind game) =>
        game != GameKind.TSL ? "driveanimrun" : "driveanimrun_pc";

    public DriveParameters ForStealth()
    {
        float acceleration = StealthAcceleration;
        // Stealth moves at the walk-animation speed. For example, AnimWalk 0.9 gives an
        // acceleration of 15 * 0.5 = 7.5.
        if (AnimWalk <= 1.8f)
        {
            acceleration *= AnimWalk / 1.8f;
        }

        return this with { MaxSpeed = AnimWalk, Acceleration = acceleration };
    }

    /// <summary>
    /// With a max speed of 5.4, above 1.8, the acceleration stays at 50.
    /// </summary>
    public static readonly DriveParameters Default = From(5.4f, 50f, 1.7f, 5.4f);
}

/// <summary>
/// One update's result: the shown facing, the distance covered, the
/// carried speed and the facing of the displacement.
/// </summary>
public readonly record struct DriveStep(
    float Facing,
    float Distance,
    float Speed,
    float MoveFacing);
