using System;
using System.Linq;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>An emitter's decisive controller values, the first row of each — zero when a controller is absent.</summary>
public readonly record struct HazeFields(
    float BirthRate,
    float Life,
    float Size,
    float Velocity,
    float RandomVelocity,
    float XSize,
    float YSize) {
    /// <summary>
    /// Only the first controller of a type and its first row are read; missing values become zero.
    /// </summary>
    public static HazeFields Of(MdlNode node) {
        float Rest(uint type) {
            MdlController? c = node.Controllers.FirstOrDefault(c => (uint)c.Type == type);
            return c is not null && c.RowCount > 0 ? c.Values[0] : 0;
        }

        // The largest of the three size controllers.
        float size = Math.Max(Rest(144), Math.Max(Rest(232), Rest(148)));
        // Order follows the record's parameters: birth rate, life, size, velocity, random
        // velocity, x size, y size.
        return new HazeFields(
            Rest(88),
            Rest(120),
            size,
            Rest(168),
            Rest(140),
            Rest(172),
            Rest(176));
    }
}
