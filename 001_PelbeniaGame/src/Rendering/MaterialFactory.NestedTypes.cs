/*
 * Holds the nested types that MaterialFactory uses. A record-struct key, compared by value,
 * identifies cached materials. Another record pairs a shader material with scroll direction and
 * jitter values. A room wrapper reads blending and glass flags from its shader's render state, and
 * an object record keeps the original shader key beside an optional field key.
 */
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Godot;
using CoreVec2 = System.Numerics.Vector2;
using CoreVec3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Converts core mesh materials into cached Godot materials.
/// </summary>
public sealed partial class MaterialFactory
{
    private readonly partial record struct MaterialKey
    {
        /// <summary>
        /// Record-struct equality compares all eight properties, so two keys match only when every
        /// value is equal, including a null or non-null Tint.
        /// </summary>
        public string MaterialTxi { get; init; } = MaterialTxi;
        public TextureWrap UvWrap { get; init; } = UvWrap;
        public bool IslandHold { get; init; } = IslandHold;
        public ObjectShadingScope Shading { get; init; } = Shading;
        public CoreVec3? Tint { get; init; } = Tint;
        public ObjectFieldKind Field { get; init; } = Field;
        public ObjectFieldClass FieldClass { get; init; } = FieldClass;
        public bool SolidFootprint { get; init; } = SolidFootprint;
    }

    private readonly record struct UvScroll(ShaderMaterial Material, CoreVec2 Direction, float Jitter, float JitterSpeed);

    private sealed class RoomMaterial
    {
        public RoomMaterial(ShaderMaterial material, ShaderKey shader, long key)
        {
            Material = material;
            Shader = shader;
            Key = key;
        }

        public ShaderMaterial Material { get; }

        public ShaderKey Shader { get; }

        public long Key { get; }

        public bool Blended => Shader.State.Blend != MeshBlendMode.Opaque;

        public bool Glass
        {
            get
            {
                MeshRenderState state = Shader.State;
                // Glass means alpha blending without depth writes, so a blended material that
                // still writes depth is not glass.
                return state.Blend == MeshBlendMode.Blend && !state.DepthWrite;
            }
        }

        public int? Priority { get; set; }
    }

    private readonly record struct ObjectMaterial(ShaderMaterial Material, ShaderKey Original, ShaderKey? Field, bool RoomPart);
}
