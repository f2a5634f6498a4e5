/*
 * Supplies System.Text.Json metadata and direct writers for scenario objects, parties and players
 * inside a JsonSerializerContext. Each type gets a public JsonTypeInfo property that is resolved
 * through Options on first use and then cached. A Create_ method builds the object info unless a
 * custom converter registered at runtime takes over, and a property initializer describes each
 * property's getter and setter. A SerializeHandler writes instances straight to a Utf8JsonWriter,
 * handing nested values to other handlers or to JsonSerializer with the matching cached type info,
 * so names and formats stay consistent across types.
 */
namespace Pelbenia.Core.World
{
    #nullable enable annotations

    internal sealed partial class ScenarioJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one ScenarioObject as a JSON object with its properties in a fixed order.
        /// Nullable ints and bools go through JsonSerializer with their nullable type info, so a
        /// missing value is written as an explicit null rather than skipped.
        /// </summary>
        private void ScenarioObjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelbenia.Core.World.ScenarioObject? value)
        {
            // A null object becomes the JSON literal null, so a null entry nested in a list or
            // dictionary still produces valid JSON.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString emits JSON null when Tag or Kind is null, so a reader sees the key in
            // either case.
            writer.WriteString(PropName_Tag, value.Tag);
            writer.WriteNumber(PropName_Nth, value.Nth);
            writer.WriteString(PropName_Kind, value.Kind);
            writer.WritePropertyName(PropName_HitPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HitPoints, NullableInt32);
            // HitPointsRelative is the only property in this handler that is omitted at its
            // default. False writes no key, and true writes "HitPointsRelative": true. A reader
            // must therefore treat a missing key as false.
            bool __value_HitPointsRelative = value.HitPointsRelative;
            if (!global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.Equals(false, __value_HitPointsRelative))
            {
                writer.WriteBoolean(PropName_HitPointsRelative, __value_HitPointsRelative);
            }

            writer.WritePropertyName(PropName_Faction);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Faction, NullableInt32);
            writer.WritePropertyName(PropName_DetectMode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DetectMode, NullableInt32);
            writer.WritePropertyName(PropName_MinOneHP);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MinOneHP, NullableBoolean);
            writer.WritePropertyName(PropName_Plot);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Plot, NullableBoolean);
            writer.WritePropertyName(PropName_Inventory);
            // Inventory uses the context's list handler directly instead of going through
            // JsonSerializer.
            ListScenarioItemSerializeHandler(writer, value.Inventory);
            writer.WritePropertyName(PropName_Locked);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Locked, NullableBoolean);
            writer.WritePropertyName(PropName_Open);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Open, NullableBoolean);
            // Destroy is a plain bool and is written every time, even when false, unlike
            // HitPointsRelative above.
            writer.WriteBoolean(PropName_Destroy, value.Destroy);
            writer.WritePropertyName(PropName_Position);
            // Position is written by the float array handler in this context.
            SingleArraySerializeHandler(writer, value.Position);
            writer.WritePropertyName(PropName_LocalBooleans);
            // Int-keyed dictionaries are written with their keys as JSON property-name strings.
            // For example, a map of 3 to true becomes {"3":true}.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LocalBooleans, DictionaryInt32Boolean);
            writer.WritePropertyName(PropName_LocalNumbers);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LocalNumbers, DictionaryInt32Int32);
            writer.WriteString(PropName_RunScript, value.RunScript);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first access calls Options.GetTypeInfo and stores the result in _ScenarioParty, and
        /// later accesses return the cached instance. The cast is needed because GetTypeInfo
        /// returns the non-generic JsonTypeInfo.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioParty> ScenarioParty => _ScenarioParty ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioParty>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.World.ScenarioParty));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioParty> Create_ScenarioParty(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a custom converter for ScenarioParty, this call returns type
            // info built around that converter. In that case the object metadata below is never
            // created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.World.ScenarioParty>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioParty> jsonTypeInfo))
            {
                // Instances are built with the parameterless constructor. The property list is
                // only produced when the serializer first asks for it. SerializeHandler lets
                // writes bypass per-property metadata.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelbenia.Core.World.ScenarioParty> objectInfo = new()
                {
                    ObjectCreator = () => new global::Pelbenia.Core.World.ScenarioParty(),
                    PropertyMetadataInitializer = _ => ScenarioPartyPropInit(options),
                    SerializeHandler = ScenarioPartySerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelbenia.Core.World.ScenarioParty>(options, objectInfo);
                // A null NumberHandling leaves the type to follow whatever number handling the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches record this context as the resolver that produced the info before
            // returning it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ScenarioPartyPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length of 4 must match the number of property entries filled below,
            // indexes 0 to 3.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // With JsonPropertyName null, the JSON key comes from the CLR name "Available", after
            // any naming policy in the options is applied. The getter and setter cast the boxed
            // object back to ScenarioParty.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<int, string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioParty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioParty)obj).Available,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioParty)obj).Available = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Available",
                JsonPropertyName = null,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Members is described as a List of int. Its setter replaces the whole list rather
            // than adding to the existing one.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioParty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioParty)obj).Members,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioParty)obj).Members = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Members",
                JsonPropertyName = null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Leader is a non-nullable int, so its metadata uses int directly rather than a
            // nullable wrapper.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioParty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioParty)obj).Leader,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioParty)obj).Leader = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Leader",
                JsonPropertyName = null,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Npcs maps int keys to ScenarioNpc values. Each value is handled through that type's
            // own metadata in this context.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioParty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioParty)obj).Npcs,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioParty)obj).Npcs = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Npcs",
                JsonPropertyName = null,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes a ScenarioParty with all four of its properties every time, none of them
        /// conditional. The dictionaries go through JsonSerializer with their cached type info, and
        /// Members goes through the context's int list handler.
        /// </summary>
        private void ScenarioPartySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelbenia.Core.World.ScenarioParty? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Available);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Available, DictionaryInt32String);
            writer.WritePropertyName(PropName_Members);
            ListInt32SerializeHandler(writer, value.Members);
            // Leader is written as a raw number, so a value of 0 is still emitted as "Leader": 0.
            writer.WriteNumber(PropName_Leader, value.Leader);
            writer.WritePropertyName(PropName_Npcs);
            // Npcs is serialized using DictionaryInt32ScenarioNpc, which covers both the int keys
            // and the nested ScenarioNpc values.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Npcs, DictionaryInt32ScenarioNpc);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Follows the same lazy caching pattern as ScenarioParty, using the _ScenarioPlayer field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioPlayer> ScenarioPlayer => _ScenarioPlayer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioPlayer>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.World.ScenarioPlayer));

        /// <summary>
        /// Mirrors Create_ScenarioParty for ScenarioPlayer. It wires ScenarioPlayerPropInit and
        /// ScenarioPlayerSerializeHandler into the object info when no runtime custom converter
        /// applies.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioPlayer> Create_ScenarioPlayer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.World.ScenarioPlayer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.World.ScenarioPlayer> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelbenia.Core.World.ScenarioPlayer> objectInfo = new()
                {
                    ObjectCreator = () => new global::Pelbenia.Core.World.ScenarioPlayer(),
                    PropertyMetadataInitializer = _ => ScenarioPlayerPropInit(options),
                    SerializeHandler = ScenarioPlayerSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelbenia.Core.World.ScenarioPlayer>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The resolver is set on both branches, matching Create_ScenarioParty.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
