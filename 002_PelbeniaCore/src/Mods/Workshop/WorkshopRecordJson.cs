using System.Text.Json.Serialization;

namespace Pelbenia.Core.Mods.Workshop
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(WorkshopRecord.Stored))]
    internal sealed partial class WorkshopRecordJson : JsonSerializerContext
    {
    }
}
