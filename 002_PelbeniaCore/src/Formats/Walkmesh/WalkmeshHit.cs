/*
 * Mutable walkmesh hit record: Found value, contact kind, point, normal and face normal.
 */
using System.Numerics;

namespace Pelbenia.Core.Formats.Walkmesh;

public struct WalkmeshHit
{
    public int Found;

    public ContactKind Kind;

    public Vector3 Contact;

    public Vector3 Normal;

    public Vector3 FaceNormal;
}
