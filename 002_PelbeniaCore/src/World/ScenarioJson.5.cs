namespace Pelbenia.Core.World {
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    [System.Text.Json.Serialization.JsonSerializable(typeof(global::Scenario))]
    internal sealed partial class ScenarioJson : global::System.Text.Json.Serialization.JsonSerializerContext {
    }
}
