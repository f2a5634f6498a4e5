/*
 * Maps the current room to an ambient scale, with 1 for rooms not in the table, and eases toward
 * it through the ramp, which Scale reads.
 */
using System.Collections.Generic;
namespace Pelbenia.Core.Audio
{
    public sealed class RoomAmbience
    {
        private IReadOnlyDictionary<string, float> scales;
        private readonly AmbientScaleRamp _ramp;
        public RoomAmbience(IReadOnlyDictionary<string, float> scales, AmbientScaleRamp ramp = null)
        {
            this.scales = scales;
            _ramp = ramp ?? new AmbientScaleRamp();
        }
        public float Scale => _ramp.Current;
        public string Room { get; private set; }
        public float ScaleOf(string room) => scales.TryGetValue(room, out var s) ? s : 1f;
        public float Update(string room, float dt)
        {
            // A null room keeps the last room and target, and the ramp goes on moving toward it.
            if (room != null) { Room = room; _ramp.Target = ScaleOf(room); }
            return _ramp.Update(dt);
        }
    }
}
