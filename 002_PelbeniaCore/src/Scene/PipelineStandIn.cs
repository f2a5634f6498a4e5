namespace Pelbenia.Core.Scene;

// A pipeline described by its shader, vertex format, primitive, instancing, pass and
// sample count.
public readonly record struct PipelineStandIn(
    string Shader,
    ulong Format,
    int Primitive,
    bool Skinned,
    bool MultiMesh,
    bool Faded,
    int Samples);
