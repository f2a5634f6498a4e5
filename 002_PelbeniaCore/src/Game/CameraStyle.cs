using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>
/// One row of <c>camerastyle.2da</c>, the camera tuning for one camera style. <see cref="Default"/> supplies the
/// value of any column the table lacks.
/// </summary>
public sealed record CameraStyle(float Distance, float Pitch, float Height, float ViewAngle, float MaxTurnRate, float MinTurnRate)
{
    /// <summary>The camera style row used in combat.</summary>
    public const int CombatRow = 8;

    /// <summary>The row used for columns that cannot be read.</summary>
    public static readonly CameraStyle Default = new(3.2f, 83f, 0.45f, 55f, 1500f, 150f);

    /// <summary>Camera nudge (<c>TiltUp</c>/<c>TiltDown</c>) and free-look (<c>FreeLook*</c>) tuning for the active camera
    /// style. The free-look speeds fall back to their <c>fl_pc_</c> columns before their defaults.</summary>
    public float TiltUp { get; init; }
    public float TiltDown { get; init; }
    public float FreeLookTiltSpeed { get; init; } = 60f;
    public float FreeLookRotateSpeed { get; init; } = 60f;
    public float FreeLookUp { get; init; } = 30f;
    public float FreeLookDown { get; init; } = 30f;

    /// <summary>
    /// Reads row <paramref name="row"/> of <c>camerastyle.2da</c>. Out-of-range rows read row 0, and a column that is
    /// absent falls back to <see cref="Default"/>'s value for it; a view angle that is not positive does too.
    /// </summary>
    public static CameraStyle Load(GameData data, int row)
    {
        TwoDATable table = data.Get2DA("camerastyle");

        // The local functions read the variable row, so the clamp below applies to every column
        // even though they are declared before it.
        float Get(string column, float fallback)
        {
            float? value = table.GetFloat(row, column);
            return value ?? fallback;
        }

        // Tries column first, then alias, and only then the fallback.
        float Typoed(string column, string alias, float fallback)
        {
            float? value = table.GetFloat(row, column);
            return value ?? Get(alias, fallback);
        }

        // This must run before any column is read, because an out-of-range row is replaced by row
        // 0 rather than rejected.
        if (row < 0 || row >= table.RowCount)
        {
            row = 0;
        }

        // Read on its own so that a zero or negative angle can be swapped for the default, which
        // Get alone would pass through.
        float viewAngle = Get("viewangle", Default.ViewAngle);

        // TiltUp and TiltDown fall back to 0 because Default carries no tilt values.
        return new CameraStyle(
            Get("distance", Default.Distance), Get("pitch", Default.Pitch), Get("height", Default.Height),
            viewAngle > 0f ? viewAngle : Default.ViewAngle, Get("maxturnrate", Default.MaxTurnRate), Get("minturnrate", Default.MinTurnRate))
        {
            TiltUp = Get("tiltup", 0f),
            TiltDown = Get("tiltdown", 0f),
            FreeLookTiltSpeed = Typoed("fl_tiltspeed", "fl_pc_tiltspeed", Default.FreeLookTiltSpeed),
            FreeLookRotateSpeed = Typoed("fl_rotatespeed", "fl_pc_rotatespeed", Default.FreeLookRotateSpeed),
            FreeLookUp = Get("fl_lookup", Default.FreeLookUp),
            FreeLookDown = Get("fl_lookdown", Default.FreeLookDown),
        };
    }
}
