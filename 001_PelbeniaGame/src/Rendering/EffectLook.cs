using Godot;

using System.Collections.Frozen;
using System.Collections.Generic;

namespace Pelbenia.Game.Rendering;

/// <summary>A burn effect's look and the model parts it keeps.</summary>
public sealed record EffectLook(EffectLookNode Node, IReadOnlySet<string>? Keep);
