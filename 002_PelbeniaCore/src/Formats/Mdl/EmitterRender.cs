/*
 * Emitter render modes, numbered 0 to 6 from Normal to MotionBlur.
 */
namespace Pelbenia.Core.Formats.Mdl
{
    public enum EmitterRender
    {
        Normal,
        Linked,
        BillboardToLocalZ,
        BillboardToWorldZ,
        AlignedToWorldZ,
        AlignedToParticleDir,
        MotionBlur
    }
}
