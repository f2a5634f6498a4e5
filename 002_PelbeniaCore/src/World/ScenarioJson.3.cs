using System.Numerics;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.World;

[JsonSerializable(typeof(Scenario))]
internal sealed partial class ScenarioJson
   : JsonSerializerContext
{ }
