using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Game;

/// <summary>
/// One placed object of a GIT list: its kind, blueprint, tag, where it stands, its heading in
/// radians, and its own struct with every field of it.
/// </summary>
public sealed record GitObject(GitObjectKind Kind, string TemplateResRef, string Tag, Vector3 Position, float Facing, GffStruct Data);
