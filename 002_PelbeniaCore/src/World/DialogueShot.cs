/*
 * Places a dialogue camera for a speaker and listener pair. Compute decides whether a new node
 * re-picks the shot, SetShot chooses a side and tests obstruction through caller-supplied ray
 * casts, and Shot turns an angle, a side and two points into an eye and an aim. The chosen side is
 * remembered per pair of object ids in a small list, so a repeated pair reuses its side; it is
 * flipped when the roles swap, unless the old hit check is on. Angles 2 and 3 frame the pair,
 * while any other angle, or an obstructed shot, falls back to a close-up.
 */
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

public sealed class DialogueShot
{
    /// <summary>
    /// Remembered sides, keyed by speaker id and listener id. StoreSide caps the list at four
    /// entries and, once it is full, overwrites the first entry instead of growing.
    /// </summary>
    private readonly List<(uint a, uint b, int side)> _sides = new();
    /// <summary>
    /// The pair the current shot was set for. Compute frames this pair, not its own arguments,
    /// until SetShot runs again.
    /// </summary>
    private (GameObject speaker, GameObject listener)? _pair;
    /// <summary>
    /// Starts at 1 and is only replaced by SetShot; the value 2 mirrors every rotation in Shot.
    /// </summary>
    private int _side = 1;
    /// <summary>
    /// Angle of the last new node, used to keep an existing wide shot across consecutive angle-3
    /// nodes.
    /// </summary>
    private int _lastAngle;
    private bool _obstructed;

    public bool Obstructed => _obstructed;

    public int Side => _side;

    /// <summary>
    /// Hit totals from the last fresh side pick, or null when SetShot reused a stored side.
    /// </summary>
    public (int speaker, int listener)? PickedTotals { get; private set; }

    /// <summary>
    /// Forgets the remembered sides and the pair, so the next Compute runs SetShot; PickedTotals is
    /// left as it was.
    /// </summary>
    public void Reset()
    {
        _sides.Clear();
        _pair = null;
        _lastAngle = 0;
        _side = 1;
        _obstructed = false;
    }

    public (Vector3 eye, Vector3 aim) Compute(
        int angle,
        GameObject speaker,
        GameObject listener,
        bool newNode,
        bool oldHitCheck,
        Func<GameObject, ShotParticipant> participant,
        Func<GameObject, GameObject, Cast> castFor,
        float camHeightOffset,
        float tarHeightOffset,
        float closeUpRange)
    {
        if (newNode || _pair is null)
        {
            // Two angle-3 nodes in a row keep the current pair, side and obstruction instead of
            // re-picking them.
            if (angle != 3 || _lastAngle != 3 || _pair is null)
            {
                SetShot(angle, speaker, listener, oldHitCheck, participant, castFor,
                    camHeightOffset, tarHeightOffset, closeUpRange);
            }
            _lastAngle = angle;
        }

        (GameObject shotSpeaker, GameObject shotListener) = _pair!.Value;
        // The points are recomputed on every call from the stored pair, so moving participants are
        // followed while the side stays fixed.
        var (a, b) = ShotPoints(participant(shotSpeaker), participant(shotListener), oldHitCheck);
        // Without the old hit check, an obstructed shot becomes the close-up. With it, the shot
        // stays as chosen and only the eye is pulled in below.
        var (eye, aim) = Shot(angle, _side, a, b, _obstructed && !oldHitCheck,
            camHeightOffset, tarHeightOffset, closeUpRange);
        if (oldHitCheck && _obstructed)
            eye = PullIn(castFor(shotSpeaker, shotListener), aim, eye);
        return (eye, aim);
    }

    /// <summary>
    /// Pull the blocked close-up's camera in from the blocker.
    /// </summary>
    public static Vector3 PullIn(Cast cast, Vector3 aim, Vector3 eye)
    {
        const float standOff = 0.1f;
        // The cast runs from the aim out to the eye, and Fraction is used as how far along that
        // segment the hit lies.
        ShotCastResult hit = cast(aim, eye);
        if (hit.Hit == ShotHit.None)
            return eye;

        Vector3 pulled = aim + (eye - aim) * hit.Fraction;
        Vector3 shortfall = pulled - aim;
        float reach = shortfall.Length();
        // This is written as not-greater, so a NaN reach also returns the aim. Example: aim
        // (0,0,0), eye (10,0,0) and Fraction 0.5 give pulled (5,0,0), reach 5, and an eye of
        // (4.9,0,0), 0.1 short of the hit.
        if (!(reach > standOff))
            return aim;
        return pulled - shortfall / reach * standOff;
    }

    private void SetShot(
        int angle,
        GameObject speaker,
        GameObject listener,
        bool old,
        Func<GameObject, ShotParticipant> participant,
        Func<GameObject, GameObject, Cast> castFor,
        float cam,
        float tar,
        float range)
    {
        _pair = (speaker, listener);
        _obstructed = false;

        ShotParticipant sp = participant(speaker), lp = participant(listener);
        Cast cast = castFor(speaker, listener);
        // Cleared here, so it only reports totals when this call computed them.
        PickedTotals = null;

        if (StoredSide(speaker, listener, old) is int stored)
        {
            _side = stored;
        }
        else
        {
            var totals = SideTotals(sp, lp, old, cast, cam, tar, range);
            PickedTotals = totals;
            // Ties go to side 2, and the chosen side is stored for the pair before it is used.
            _side = StoreSide(speaker, listener, totals.side2 <= totals.side1 ? 2 : 1);
        }

        // Obstruction is checked for the requested angle even when the side came from the store.
        _obstructed = IsObstructed(angle, _side, sp, lp, old, cast, cam, tar, range);
    }

    /// <summary>
    /// True when the <paramref name="angle"/> shot for <paramref name="side"/> is blocked.
    /// </summary>
    public static bool IsObstructed(
        int angle,
        int side,
        ShotParticipant speaker,
        ShotParticipant listener,
        bool oldHitCheck,
        Cast cast,
        float cam,
        float tar,
        float range)
    {
        var (a, b) = ShotPoints(speaker, listener, oldHitCheck);
        // Coincident points give no direction to frame, so the shot counts as blocked.
        if (Vector3.DistanceSquared(a, b) < 1e-6f)
            return true;

        Vector3 eye = Shot(angle, side, a, b, false, cam, tar, range).eye;
        (Vector3 ca, Vector3 cb) = CastStarts(speaker, listener, oldHitCheck);

        // The wide shot is blocked if the cast from the middle hits, or, without the old hit
        // check, if a cast from either start hits. Close-ups only test the speaker start.
        if (angle == 3)
        {
            return Hits(cast, Middle(speaker, listener), eye)
                || (!oldHitCheck && (Hits(cast, ca, eye) || Hits(cast, cb, eye)));
        }

        return Hits(cast, ca, eye);
    }

    private static bool Hits(Cast cast, Vector3 from, Vector3 to)
        => cast(from, to).Hit != ShotHit.None;

    /// <summary>
    /// Pick the side whose shots are blocked less: 1 when side 2 has more hits, otherwise 2.
    /// </summary>
    public static int PickSide(ShotParticipant speaker, ShotParticipant listener, bool oldHitCheck, Cast cast, float cam, float tar, float range)
    {
        var (side1, side2) = SideTotals(speaker, listener, oldHitCheck, cast, cam, tar, range);
        // Equal totals pick side 2, matching the rule in SetShot.
        return side2 > side1 ? 1 : 2;
    }

    /// <summary>
    /// The hit totals of side 1 and side 2: the wide shot cast from the middle (and, without the
    /// old hit check, from both cast starts), plus each close-up cast from its own start.
    /// </summary>
    public static (int side1, int side2) SideTotals(
        ShotParticipant speaker,
        ShotParticipant listener,
        bool oldHitCheck,
        Cast cast,
        float cam,
        float tar,
        float range)
    {
        var (a, b) = ShotPoints(speaker, listener, oldHitCheck);
        (Vector3 sa, Vector3 sb) = CastStarts(speaker, listener, oldHitCheck);
        Vector3 middle = Middle(speaker, listener);

        // Sums the integer values of each cast's Hit: the wide shot from the middle (and from both
        // starts when the old check is off), the speaker close-up for this side, and the listener
        // close-up for the opposite side.
        int Total(int side)
        {
            Vector3 eye = Shot(3, side, a, b, false, cam, tar, range).eye;
            int s = (int)cast(middle, eye).Hit;
            if (!oldHitCheck)
                s += (int)cast(sa, eye).Hit + (int)cast(sb, eye).Hit;
            Vector3 speakerEye = Shot(2, side, a, b, false, cam, tar, range).eye;
            s += (int)cast(sa, speakerEye).Hit;
            Vector3 listenerEye = Shot(2, 3 - side, a, b, false, cam, tar, range).eye;
            s += (int)cast(sb, listenerEye).Hit;
            return s;
        }

        int side2 = Total(2);
        int side1 = Total(1);
        return (side1, side2);
    }

    private int? StoredSide(GameObject speaker, GameObject listener, bool oldHitCheck)
    {
        // A match in either order counts. The reversed order flips the side unless the old hit
        // check is on; for example, a stored 1 for (A,B) gives 2 for (B,A).
        foreach (var (a, b, side) in _sides)
        {
            if (a == speaker.Id && b == listener.Id)
                return side;
            if (a == listener.Id && b == speaker.Id)
                return oldHitCheck ? side : 3 - side;
        }
        return null;
    }

    private int StoreSide(GameObject speaker, GameObject listener, int side)
    {
        const int capacity = 4;
        // When four entries exist the newest replaces index 0, so only the first slot turns over
        // and entries 1 to 3 stay.
        if (_sides.Count >= capacity)
            _sides[0] = (speaker.Id, listener.Id, side);
        else
            _sides.Add((speaker.Id, listener.Id, side));
        return side;
    }

    public static Vector3 Middle(ShotParticipant speaker, ShotParticipant listener)
    {
        Vector3 a = speaker.Position, b = listener.Position;
        // Each foot Z is raised by 0.1, then the speaker's height plus half the height gap is
        // added. Both at Z 0 with heights 1.8 and 1.6 give 0.1 + 1.8 + 0.1 = 2.0.
        float z = (a.Z + 0.1f + (b.Z + 0.1f)) / 2 + speaker.Height + (speaker.Height - listener.Height) / 2;
        return new(
            (a.X + b.X) / 2,
            (a.Y + b.Y) / 2,
            z);
    }

    /// <summary>
    /// The close-up shot points: the hook points, or the positions raised by their heights under
    /// the old hit check.
    /// </summary>
    public static (Vector3 speaker, Vector3 listener) ShotPoints(
        ShotParticipant speaker,
        ShotParticipant listener,
        bool oldHitCheck)
    {
        if (!oldHitCheck)
            return (speaker.HookPoint, listener.HookPoint);

        return (
            speaker.Position + new Vector3(0, 0, speaker.Height),
            listener.Position + new Vector3(0, 0, listener.Height));
    }

    /// <summary>
    /// The cast starts: the hook points, or the unraised positions under the old hit check.
    /// </summary>
    public static (Vector3 from, Vector3 to) CastStarts(
        ShotParticipant speaker,
        ShotParticipant listener,
        bool oldHitCheck)
    {
        return oldHitCheck
            ? (speaker.Position, listener.Position)
            : (speaker.HookPoint, listener.HookPoint);
    }

    /// <summary>
    /// Rotates counter-clockwise about the Z axis by the given degrees, leaving Z unchanged.
    /// </summary>
    private static Vector3 RotateZ(Vector3 v, float degrees)
    {
        float rad = degrees * MathF.PI / 180;
        float cos = MathF.Cos(rad), sin = MathF.Sin(rad);
        return new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos, v.Z);
    }

    /// <summary>
    /// One camera placement. Angles 2 and 3 swing around the pair, mirrored for side 2; any other
    /// angle, or an <paramref name="obstructed"/> shot, frames a close-up on <paramref name="a"/>.
    /// </summary>
    public static (Vector3 eye, Vector3 aim) Shot(
        int angle,
        int side,
        Vector3 a,
        Vector3 b,
        bool obstructed,
        float cam,
        float tar,
        float range)
    {
        // Coincident points force the close-up and move b by (1.5, 1.5, 0.1), so the direction
        // computed below is defined.
        if (Vector3.DistanceSquared(a, b) < 1e-6f)
        {
            obstructed = true;
            b = a + new Vector3(1.5f, 1.5f, 0.1f);
        }

        // Side 2 negates every rotation, mirroring the camera to the other side of the line
        // between the points.
        float sign = side == 2 ? -1 : 1;

        if (angle is 2 or 3 && !obstructed)
        {
            float d = Vector3.Distance(a, b);
            if (angle == 2)
            {
                // The angle-2 shot lowers both points in proportion to their distance, the speaker
                // twice as much as the listener.
                a.Z -= 0.1f * d;
                b.Z -= 0.05f * d;
            }

            Vector3 diff = a - b;
            // Example, angle 3, side 1, cam and tar 0, a (2,0,0), b at the origin: d is 2, aim is
            // (1,0,-0.4), ortho is (0,2,0), and eye is (1,-3,-0.4), then raised by 0.6 to
            // (1,-3,0.2).
            Vector3 aim = b + diff * (angle == 2 ? 0.3f : 0.5f);
            aim.Z += tar + (angle == 3 ? -0.2f * d : 0);
            Vector3 ortho = RotateZ(diff, (angle == 2 ? 30f : 90f) * sign);
            Vector3 eye = angle == 2
                ? aim - (ortho * 0.8f + Vector3.Normalize(ortho) * 0.15f)
                : aim - ortho * 1.5f;
            eye.Z += cam + (angle == 3 ? 0.3f * d : 0);
            return (eye, aim);
        }

        // The close-up uses range for its pull-back and height shift only when not obstructed; an
        // obstructed close-up sits at the minimum distance of 0.5.
        float off = obstructed ? 0 : range;
        var horizontal = new Vector3(a.X - b.X, a.Y - b.Y, 0);
        // A purely vertical offset has no horizontal direction, so the close-up falls back to
        // facing along Y.
        Vector3 n = horizontal.LengthSquared() > 1e-8f
            ? Vector3.Normalize(horizontal)
            : Vector3.UnitY;
        Vector3 aimPoint = a - n * 0.2f;
        aimPoint.Z = a.Z - 0.04f + tar - off * 0.2f;
        Vector3 ortho2 = Vector3.Normalize(RotateZ(n, 30f * sign));
        Vector3 eye2 = aimPoint - ortho2 * (off + 0.5f);
        // The eye height is set from the aim, not taken from the rotation. Range lowers the aim by
        // 0.2 times range and raises the eye by the same amount.
        eye2.Z = aimPoint.Z + cam + off * 0.2f;
        return (eye2, aimPoint);
    }

    /// <summary>
    /// Caller-supplied ray cast between two points; Compute gets one for each pair through castFor.
    /// </summary>
    public delegate ShotCastResult Cast(Vector3 from, Vector3 to);
}
