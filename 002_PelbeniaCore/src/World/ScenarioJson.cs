using System.Text.Json.Serialization;

namespace Pelbenia.Core.World;

/// <summary>JSON serializer context for scenario snapshots.</summary>
[JsonSerializable(typeof(Scenario))]
internal sealed partial class ScenarioJson : JsonSerializerContext;
