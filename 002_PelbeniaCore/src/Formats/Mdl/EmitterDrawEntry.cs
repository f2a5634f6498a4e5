/*
 * Mutable per-emitter draw record: scene, owner and id keys, render order, distance, mode, and
 * texture and particle flags.
 */
namespace Pelbenia.Core.Formats.Mdl
{
    public struct EmitterDrawEntry
    {
        public ulong Scene;

        public ulong Owner;

        public ulong Id;

        public int RenderOrder;

        public bool Lighten;

        public float Distance;

        public EmitterRender Mode;

        public bool TwoSidedTexture;

        public bool HasParticles;

        public bool Chunk;
    }
}
