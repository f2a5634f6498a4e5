namespace Pelbenia.Core.World
{
    internal sealed partial class ScenarioJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void ScenarioPlayerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelbenia.Core.World.ScenarioPlayer? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_Class, value.Class);
            writer.WritePropertyName(PropName_Appearance);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Appearance, NullableInt32);
            writer.WritePropertyName(PropName_Portrait);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Portrait, NullableInt32);
            writer.WritePropertyName(PropName_Gender);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Gender, NullableInt32);
            writer.WritePropertyName(PropName_Abilities);
            Int32ArraySerializeHandler(writer, value.Abilities);
            writer.WritePropertyName(PropName_Skills);
            Int32ArraySerializeHandler(writer, value.Skills);
            writer.WritePropertyName(PropName_Feats);
            ListInt32SerializeHandler(writer, value.Feats);
            writer.WritePropertyName(PropName_Alignment);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Alignment, NullableInt32);
            writer.WritePropertyName(PropName_SoundSet);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SoundSet, NullableInt32);
            writer.WritePropertyName(PropName_SkillPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SkillPoints, NullableInt32);
            writer.WritePropertyName(PropName_AiStyle);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AiStyle, NullableInt32);
            writer.WritePropertyName(PropName_StealthMode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StealthMode, NullableBoolean);
            writer.WritePropertyName(PropName_MinOneHP);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MinOneHP, NullableBoolean);
            writer.WritePropertyName(PropName_Plot);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Plot, NullableBoolean);
            writer.WritePropertyName(PropName_HitPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HitPoints, NullableInt32);
            writer.WritePropertyName(PropName_MaxHitPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MaxHitPoints, NullableInt32);
            writer.WritePropertyName(PropName_ForcePoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ForcePoints, NullableInt32);
            writer.WriteBoolean(PropName_PointsRelative, value.PointsRelative);
            writer.WritePropertyName(PropName_BaseHitPoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BaseHitPoints, NullableInt32);
            writer.WritePropertyName(PropName_BaseForcePoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BaseForcePoints, NullableInt32);
            writer.WritePropertyName(PropName_BonusForcePoints);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BonusForcePoints, NullableInt32);
            writer.WritePropertyName(PropName_Classes);
            ListScenarioClassSerializeHandler(writer, value.Classes);
            writer.WritePropertyName(PropName_Levels);
            ListLevelRecordSerializeHandler(writer, value.Levels);
            writer.WritePropertyName(PropName_Experience);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Experience, NullableInt32);
            writer.WritePropertyName(PropName_Gold);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Gold, NullableInt32);
            writer.WritePropertyName(PropName_Components);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Components, NullableInt32);
            writer.WritePropertyName(PropName_Chemicals);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Chemicals, NullableInt32);
            writer.WritePropertyName(PropName_Inventory);
            ListScenarioItemSerializeHandler(writer, value.Inventory);
            writer.WritePropertyName(PropName_Equipment);
            DictionaryStringScenarioItemSerializeHandler(writer, value.Equipment);
            writer.WritePropertyName(PropName_Scripts);
            DictionaryStringStringSerializeHandler(writer, value.Scripts);

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, bool>> DictionaryInt32Boolean
        {
            get => _DictionaryInt32Boolean ?? (_DictionaryInt32Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, bool>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, bool>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, bool>> Create_DictionaryInt32Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, bool>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, bool>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, bool>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, bool>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<int, bool>(),
                    SerializeHandler = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, bool>, int, bool>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>> DictionaryInt32ScenarioNpc
        {
            get => _DictionaryInt32ScenarioNpc ?? (_DictionaryInt32ScenarioNpc = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>> Create_DictionaryInt32ScenarioNpc(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>(),
                    SerializeHandler = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, global::Pelbenia.Core.World.ScenarioNpc>, int, global::Pelbenia.Core.World.ScenarioNpc>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, int>> DictionaryInt32Int32
        {
            get => _DictionaryInt32Int32 ?? (_DictionaryInt32Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, int>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, int>> Create_DictionaryInt32Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, int>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, int>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, int>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<int, int>(),
                    SerializeHandler = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, int>, int, int>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>> DictionaryInt32String
        {
            get => _DictionaryInt32String ?? (_DictionaryInt32String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, string>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>> Create_DictionaryInt32String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, string>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<int, string>(),
                    SerializeHandler = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, string>, int, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>> DictionaryStringScenarioItem
        {
            get => _DictionaryStringScenarioItem ?? (_DictionaryStringScenarioItem = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>> Create_DictionaryStringScenarioItem(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>(),
                    SerializeHandler = DictionaryStringScenarioItemSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>, string, global::Pelbenia.Core.World.ScenarioItem>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringScenarioItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::Pelbenia.Core.World.ScenarioItem>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Pelbenia.Core.World.ScenarioItem> pair in value)
            {
                writer.WritePropertyName(pair.Key);
                ScenarioItemSerializeHandler(writer, pair.Value);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> DictionaryStringJsonElement
        {
            get => _DictionaryStringJsonElement ?? (_DictionaryStringJsonElement = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> Create_DictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                    SerializeHandler = DictionaryStringJsonElementSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringJsonElementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.JsonElement> pair in value)
            {
                writer.WritePropertyName(pair.Key);
                global::System.Text.Json.JsonSerializer.Serialize(writer, pair.Value, JsonElement);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> DictionaryStringInt32
        {
            get => _DictionaryStringInt32 ?? (_DictionaryStringInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, int>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> Create_DictionaryStringInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, int>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, int>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, int>(),
                    SerializeHandler = DictionaryStringInt32SerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, int>, string, int>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, int>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, int> pair in value)
            {
                writer.WriteNumber(pair.Key, pair.Value);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            get => _DictionaryStringString ?? (_DictionaryStringString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> pair in value)
            {
                writer.WriteString(pair.Key, pair.Value);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, uint[]>> DictionaryStringUInt32Array
        {
            get => _DictionaryStringUInt32Array ?? (_DictionaryStringUInt32Array = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, uint[]>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, uint[]>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, uint[]>> Create_DictionaryStringUInt32Array(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, uint[]>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, uint[]>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, uint[]>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, uint[]>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, uint[]>(),
                    SerializeHandler = DictionaryStringUInt32ArraySerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, uint[]>, string, uint[]>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringUInt32ArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, uint[]>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, uint[]> pair in value)
            {
                writer.WritePropertyName(pair.Key);
                UInt32ArraySerializeHandler(writer, pair.Value);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>> ListLevelRecord
        {
            get => _ListLevelRecord ?? (_ListLevelRecord = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>> Create_ListLevelRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>(),
                    SerializeHandler = ListLevelRecordSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>, global::Pelbenia.Core.World.LevelRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListLevelRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                LevelRecordSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>> ListScenarioClass
        {
            get => _ListScenarioClass ?? (_ListScenarioClass = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>> Create_ListScenarioClass(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>>()
                {
                    ObjectCreator = () => new global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>(),
                    SerializeHandler = ListScenarioClassSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>, global::Pelbenia.Core.World.ScenarioClass>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListScenarioClassSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ScenarioClassSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioItem>> ListScenarioItem
        {
            get => _ListScenarioItem ?? (_ListScenarioItem = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioItem>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioItem>)));
        }

    }
}
