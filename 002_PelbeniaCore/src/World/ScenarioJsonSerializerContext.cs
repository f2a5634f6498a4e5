namespace Pelbenia.Core.World;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(Scenario))]
internal sealed partial class ScenarioJson : JsonSerializerContext;
