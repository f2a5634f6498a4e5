/*
 * Holds one use of an item: property index, spell, an optional target object and a point.
 */
using System.Numerics;
using Pelbenia.Core.Formats;
namespace Pelbenia.Core.World;

public sealed record ItemUse(ItemObject Item, int PropertyIndex, int Spell, GameObject? Target, Vector3 Point);
