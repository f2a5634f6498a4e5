/*
 * Supplies System.Text.Json with hand-built metadata for ScenarioItem and ScenarioItemProperty, so
 * both types can be read and written through explicit constructors, getters and setters. Both
 * Create_ methods first defer to a converter registered at runtime in the options. Otherwise they
 * build object info whose property list is produced on demand by the matching PropInit method.
 * ScenarioItem also gets a direct writer, ScenarioItemSerializeHandler, which emits its twelve
 * members in the same order and with the same omission rules as its metadata. That writer hands
 * nullable values, the int array and the property list to other members of this context. The
 * ScenarioItemProperty accessor caches its type info after the first lookup through Options.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Pelbenia.Core.World
{
    // source-generated JSON type info object.
    // https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/source-generation
    internal sealed partial class ScenarioJson : JsonSerializerContext
    {
        // ScenarioItem Creator.
        private JsonTypeInfo<Pelbenia.Core.World.ScenarioItem> Create_ScenarioItem(JsonSerializerOptions options)
        {
            // When the options already carry a custom converter for ScenarioItem, the type info
            // for that converter is used as is and none of the object metadata below is built; the
            // out value is only filled with something usable when this call returns true.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.World.ScenarioItem>(options, out JsonTypeInfo<global::Pelbenia.Core.World.ScenarioItem> jsonTypeInfo))
            {
                // Objects are made through the parameterless constructor and then filled by
                // property setters, since no parameterized constructor or constructor parameter
                // metadata is given; on reading, any member missing from the JSON keeps whatever
                // value that constructor leaves. The property array is only built when the
                // serializer asks for it through the initializer lambda, and writing can go
                // straight through ScenarioItemSerializeHandler.
                JsonObjectInfoValues<global::Pelbenia.Core.World.ScenarioItem> objectInfo = new()
                {
                    ObjectCreator = () => new global::Pelbenia.Core.World.ScenarioItem(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ScenarioItemPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ScenarioItemSerializeHandler
                };

                // Wraps the values above into a type info bound to these particular options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelbenia.Core.World.ScenarioItem>(options, objectInfo);
                // Leaves number handling unset at type level, so the setting in the options
                // applies to the numeric members.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, so the returned info, whether it came from a custom converter or
            // was built here, reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // ScenarioItem PropInit
        private static JsonPropertyInfo[] ScenarioItemPropInit(JsonSerializerOptions options)
        {
            // Twelve slots, filled by index in the same order ScenarioItemSerializeHandler writes
            // the members; the size must match the number of assignments below, or trailing slots
            // stay null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[12];

            // Each entry binds one public, non-virtual property to typed getter and setter lambdas
            // that cast the boxed object back to ScenarioItem. A null JsonPropertyName means the
            // JSON name comes from PropertyName, subject to any naming policy in the options. A
            // null Converter means the default converter for the property type is used.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Template,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Template = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Template",
                JsonPropertyName = null
            };

            // Turns the description into a property info under these options; the same call
            // follows every entry below.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Stack is a non-nullable int with no ignore condition, so it is always written, as 0
            // when never set, and a JSON object without it leaves the constructor's value.
            JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Stack,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Stack = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Stack",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Dropable is the only member of ScenarioItem marked WhenWritingDefault: false is left
            // out of the output and only true is written, so reading JSON that lacks it yields
            // whatever the constructor sets.
            JsonPropertyInfoValues<bool> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Dropable,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Dropable = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dropable",
                JsonPropertyName = null
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Stolen uses WhenWritingNull, so a null value is dropped entirely, unlike Identified
            // and Plot, which have no condition and are written as JSON null. For example Stolen =
            // null and Identified = null produce only "Identified":null.
            JsonPropertyInfoValues<bool?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Stolen,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Stolen = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Stolen",
                JsonPropertyName = null
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Module is a string with no ignore condition, so its name always appears in the
            // output.
            JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Module,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Module = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Module",
                JsonPropertyName = null
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Identified and Plot are nullable bools with no ignore condition; null, false and
            // true are three distinct states and all of them survive a write and read.
            JsonPropertyInfoValues<bool?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Identified,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Identified = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Identified",
                JsonPropertyName = null
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            JsonPropertyInfoValues<bool?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Plot,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Plot = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Plot",
                JsonPropertyName = null
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Charges, Upgrades and UpgradeLevel are nullable ints that are always written, null
            // included, so an absent count stays distinguishable from 0.
            JsonPropertyInfoValues<int?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Charges,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Charges = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Charges",
                JsonPropertyName = null
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            JsonPropertyInfoValues<int?> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Upgrades,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Upgrades = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Upgrades",
                JsonPropertyName = null
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            JsonPropertyInfoValues<int?> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).UpgradeLevel,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).UpgradeLevel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UpgradeLevel",
                JsonPropertyName = null
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            // UpgradeSlots is an int array; on the direct write path its value is produced by
            // Int32ArraySerializeHandler rather than by this entry.
            JsonPropertyInfoValues<int[]> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).UpgradeSlots,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).UpgradeSlots = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UpgradeSlots",
                JsonPropertyName = null
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            // Properties holds ScenarioItemProperty elements, whose own member metadata comes from
            // Create_ScenarioItemProperty further down.
            JsonPropertyInfoValues<List<global::Pelbenia.Core.World.ScenarioItemProperty>> info11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItem),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItem)obj).Properties,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItem)obj).Properties = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Properties",
                JsonPropertyName = null
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);

            // Handed back to the serializer, which uses it when it first needs the member list of
            // ScenarioItem.
            return properties;
        }

        // ScenarioItem Serializer.
        private void ScenarioItemSerializeHandler(Utf8JsonWriter writer, global::Pelbenia.Core.World.ScenarioItem? value)
        {
            // A null item becomes the JSON literal null rather than an empty object, and nothing
            // else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The write order below matches the index order in ScenarioItemPropInit; adding,
            // removing or renaming a member means changing both places, or the two ways of writing
            // an item will disagree.
            writer.WriteStartObject();

            // Template, Stack and Module are written unconditionally; for WriteString a null
            // string produces a JSON null under the name.
            writer.WriteString(PropName_Template, value.Template);
            writer.WriteNumber(PropName_Stack, value.Stack);

            {
                bool __value = value.Dropable;
                // Mirrors WhenWritingDefault for Dropable by comparing with false, the default
                // bool: false writes nothing at all, true writes "Dropable":true.
                if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value))
                {
                    writer.WriteBoolean(PropName_Dropable, __value);
                }
            }

            {
                bool? __value = value.Stolen;
                // Mirrors WhenWritingNull for Stolen: the name is only written together with a
                // value, so no property name is left without a value in the object.
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_Stolen);
                    // The wrapped bool is written through the NullableBoolean type info of this
                    // context.
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableBoolean);
                }
            }

            writer.WriteString(PropName_Module, value.Module);

            // Identified and Plot have no check, so a null value is still written, through
            // NullableBoolean, as JSON null under its name.
            writer.WritePropertyName(PropName_Identified);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Identified, NullableBoolean);

            writer.WritePropertyName(PropName_Plot);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Plot, NullableBoolean);

            // Charges, Upgrades and UpgradeLevel likewise always appear, each through
            // NullableInt32: Charges = 5 gives "Charges":5 and Charges = null gives
            // "Charges":null.
            writer.WritePropertyName(PropName_Charges);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Charges, NullableInt32);

            writer.WritePropertyName(PropName_Upgrades);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Upgrades, NullableInt32);

            writer.WritePropertyName(PropName_UpgradeLevel);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.UpgradeLevel, NullableInt32);

            writer.WritePropertyName(PropName_UpgradeSlots);
            // Only the name is written here; Int32ArraySerializeHandler must write exactly one
            // JSON value after it, or the object is left malformed.
            Int32ArraySerializeHandler(writer, value.UpgradeSlots);

            writer.WritePropertyName(PropName_Properties);
            // Same split for the list: the name here, the value from
            // ListScenarioItemPropertySerializeHandler.
            ListScenarioItemPropertySerializeHandler(writer, value.Properties);

            // Closes the object opened above; the early return for a null item is the only path
            // that skips both the start and the end.
            writer.WriteEndObject();
        }

        // ScenarioItemProperty Creator.
        public JsonTypeInfo<Pelbenia.Core.World.ScenarioItemProperty> ScenarioItemProperty
        {
            // Resolves the type info through Options on first access and caches it in
            // _ScenarioItemProperty, so later reads return the same instance; the cast relies on
            // Options returning info for exactly this type.
            get => _ScenarioItemProperty ??= (JsonTypeInfo<global::Pelbenia.Core.World.ScenarioItemProperty>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.World.ScenarioItemProperty));
        }

        private JsonTypeInfo<Pelbenia.Core.World.ScenarioItemProperty> Create_ScenarioItemProperty(JsonSerializerOptions options)
        {
            // Same pattern as Create_ScenarioItem: a runtime converter for ScenarioItemProperty in
            // the options takes precedence, and only otherwise is object info built here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.World.ScenarioItemProperty>(options, out JsonTypeInfo<global::Pelbenia.Core.World.ScenarioItemProperty> jsonTypeInfo))
            {
                // Instances come from the parameterless constructor and are filled by setters, the
                // member list is built on demand, and writing can go through
                // ScenarioItemPropertySerializeHandler.
                JsonObjectInfoValues<global::Pelbenia.Core.World.ScenarioItemProperty> objectInfo = new()
                {
                    ObjectCreator = () => new global::Pelbenia.Core.World.ScenarioItemProperty(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ScenarioItemPropertyPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ScenarioItemPropertySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Pelbenia.Core.World.ScenarioItemProperty>(options, objectInfo);
                // As for ScenarioItem, number handling is left unset so the options decide it.
                jsonTypeInfo.NumberHandling = default;
            }

            // Ties the returned info to this context on both the converter path and the built
            // path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // ScenarioItemProperty PropInit
        private static JsonPropertyInfo[] ScenarioItemPropertyPropInit(JsonSerializerOptions options)
        {
            // Nine slots, one per member below, filled by index; the size and the assignments must
            // stay in step.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            // Property, Subtype, CostTable, CostValue, Param1 and Param1Value are plain ints with
            // no ignore condition: each is always written, and one missing from the JSON keeps the
            // value the constructor gives it.
            JsonPropertyInfoValues<int> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Property,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Property = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Property",
                JsonPropertyName = null
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Subtype,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Subtype = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Subtype",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            JsonPropertyInfoValues<int> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).CostTable,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).CostTable = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CostTable",
                JsonPropertyName = null
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).CostValue,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).CostValue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CostValue",
                JsonPropertyName = null
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            JsonPropertyInfoValues<int> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Param1,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Param1 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Param1",
                JsonPropertyName = null
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            JsonPropertyInfoValues<int> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Param1Value,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Param1Value = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Param1Value",
                JsonPropertyName = null
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Useable is the only nullable bool in ScenarioItemProperty; with no ignore condition,
            // null is written as JSON null rather than skipped.
            JsonPropertyInfoValues<bool?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Useable,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).Useable = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Useable",
                JsonPropertyName = null
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // UpgradeType and PropUpgrade are nullable ints, likewise always written, so null
            // stays distinct from 0 across a write and read.
            JsonPropertyInfoValues<int?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).UpgradeType,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).UpgradeType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UpgradeType",
                JsonPropertyName = null
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            JsonPropertyInfoValues<int?> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.World.ScenarioItemProperty),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).PropUpgrade,
                Setter = static (obj, value) => ((global::Pelbenia.Core.World.ScenarioItemProperty)obj).PropUpgrade = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PropUpgrade",
                JsonPropertyName = null
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Returned for the serializer to use whenever it needs the member list of
            // ScenarioItemProperty.
            return properties;
        }
    }
}
