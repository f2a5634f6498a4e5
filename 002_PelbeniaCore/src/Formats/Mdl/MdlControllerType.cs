namespace Pelbenia.Core.Formats.Mdl
{
    public enum MdlControllerType : uint
    {
        Position = 8,
        Orientation = 20,
        Scale = 36,
        LightColor = 76,
        LightRadius = 88,
        LightShadowRadius = 96,
        LightVerticalDisplacement = 100,
        LightMultiplier = 140,
        /// <summary>
        /// Alias of <see cref="LightVerticalDisplacement"/> for mesh nodes.
        /// </summary>
        MeshSelfIllumColor = 100,
        MeshAlpha = 132
    }
}
