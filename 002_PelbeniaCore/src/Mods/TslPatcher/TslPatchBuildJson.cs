using System.Text.Json.Serialization;

namespace Pelbenia.Core.Mods.TslPatcher
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::Pelbenia.Core.Mods.TslPatcher.TslPatchBuild))]
    internal sealed partial class TslPatchBuildJson : JsonSerializerContext
    {
    }
}
