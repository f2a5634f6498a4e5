namespace Pelbenia.Core.Install
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::GameSourceRecord>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GameSources.SourcesFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LauncherSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pelbenia.Core.Mods.ModSettings))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.13.10607")]
    internal sealed class LauncherJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Game.GameKind>? _GameKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>>? _NullableGameKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSourceRecord>? _GameSourceRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSources.SourcesFile>? _SourcesFile;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallFingerprint>? _InstallFingerprint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallSource>? _InstallSource;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LauncherSettings>? _LauncherSettings;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Mods.ModSettings>? _ModSettings;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Updates.UpdateChannel>? _UpdateChannel;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>>? _NullableUpdateChannel;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>>? _IReadOnlyDictionaryStringIReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GameSourceRecord>>? _ListGameSourceRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true };

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerContext"/> associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions"/> instance.
        /// </summary>
        public static global::Pelbenia.Core.Install.LauncherJson Default { get; } = new global::Pelbenia.Core.Install.LauncherJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="LauncherJson"/> class.
        /// </summary>
        public LauncherJson() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LauncherJson"/> class.
        /// </summary>
        public LauncherJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::Pelbenia.Core.Game.GameKind))
            {
                return Create_GameKind(options);
            }

            if (type == typeof(global::System.Nullable<global::Pelbenia.Core.Game.GameKind>))
            {
                return Create_NullableGameKind(options);
            }

            if (type == typeof(global::GameSourceRecord))
            {
                return Create_GameSourceRecord(options);
            }

            if (type == typeof(global::GameSources.SourcesFile))
            {
                return Create_SourcesFile(options);
            }

            if (type == typeof(global::InstallFingerprint))
            {
                return Create_InstallFingerprint(options);
            }

            if (type == typeof(global::InstallSource))
            {
                return Create_InstallSource(options);
            }

            if (type == typeof(global::LauncherSettings))
            {
                return Create_LauncherSettings(options);
            }

            if (type == typeof(global::Pelbenia.Core.Mods.ModSettings))
            {
                return Create_ModSettings(options);
            }

            if (type == typeof(global::Pelbenia.Core.Updates.UpdateChannel))
            {
                return Create_UpdateChannel(options);
            }

            if (type == typeof(global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>))
            {
                return Create_NullableUpdateChannel(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>))
            {
                return Create_IReadOnlyDictionaryStringIReadOnlyListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::GameSourceRecord>))
            {
                return Create_ListGameSourceRecord(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }

        #region Bool

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Boolean"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region GameKind

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::Pelbenia.Core.Game.GameKind"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Game.GameKind> GameKind => _GameKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Game.GameKind>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.Game.GameKind));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Game.GameKind> Create_GameKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.Game.GameKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Game.GameKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelbenia.Core.Game.GameKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelbenia.Core.Game.GameKind>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelbenia.Core.Game.GameKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region Nullable<GameKind>

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Nullable&lt;global::Pelbenia.Core.Game.GameKind&gt;"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>> NullableGameKind => _NullableGameKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Pelbenia.Core.Game.GameKind>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>> Create_NullableGameKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Pelbenia.Core.Game.GameKind>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region GameSourceRecord

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::GameSourceRecord"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSourceRecord> GameSourceRecord => _GameSourceRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSourceRecord>)Options.GetTypeInfo(typeof(global::GameSourceRecord));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSourceRecord> Create_GameSourceRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GameSourceRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSourceRecord> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GameSourceRecord> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GameSourceRecord() { Game = (global::Pelbenia.Core.Game.GameKind)args[0], Path = (string)args[1], SourceKind = (global::InstallSource)args[2], ReleaseId = (string)args[3], Verified = (bool)args[4], Added = (int)args[5], Fingerprint = (global::InstallFingerprint)args[6], HashCachePath = (string)args[7], Date = (global::System.DateTimeOffset)args[8], PelbeniaVersion = (string)args[9] },
                    PropertyMetadataInitializer = _ => GameSourceRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = GameSourceRecordCtorParamInit,
                    SerializeHandler = GameSourceRecordSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GameSourceRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GameSourceRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[16];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelbenia.Core.Game.GameKind> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Game,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Game",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::InstallSource> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).SourceKind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceKind",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).ReleaseId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReleaseId",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Verified,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Verified",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Differing,
                Setter = static (obj, value) => ((global::GameSourceRecord)obj).Differing = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Differing",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Missing,
                Setter = static (obj, value) => ((global::GameSourceRecord)obj).Missing = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Missing",
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Added,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Added",
                JsonPropertyName = null
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::InstallFingerprint> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Fingerprint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fingerprint",
                JsonPropertyName = null
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelbenia.Core.Mods.ModSettings> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Mods,
                Setter = static (obj, value) => ((global::GameSourceRecord)obj).Mods = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mods",
                JsonPropertyName = null
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).HashCachePath,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HashCachePath",
                JsonPropertyName = null
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset> info11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).Date,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Date",
                JsonPropertyName = null
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info12 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = static obj => ((global::GameSourceRecord)obj).PelbeniaVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PelbeniaVersion",
                JsonPropertyName = null
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info13 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Unrecognised",
                JsonPropertyName = null
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info14 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Changed",
                JsonPropertyName = null
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info15 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSourceRecord),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Modified",
                JsonPropertyName = null
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);

            return properties;
        }

        private void GameSourceRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GameSourceRecord? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_game);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Game, GameKind);
            writer.WriteString(PropName_path, value.Path);
            writer.WritePropertyName(PropName_sourceKind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SourceKind, InstallSource);
            writer.WriteString(PropName_releaseId, value.ReleaseId);
            writer.WriteBoolean(PropName_verified, value.Verified);
            writer.WritePropertyName(PropName_differing);
            IReadOnlyListStringSerializeHandler(writer, value.Differing);
            writer.WritePropertyName(PropName_missing);
            IReadOnlyListStringSerializeHandler(writer, value.Missing);
            writer.WriteNumber(PropName_added, value.Added);
            writer.WritePropertyName(PropName_fingerprint);
            InstallFingerprintSerializeHandler(writer, value.Fingerprint);
            writer.WritePropertyName(PropName_mods);
            ModSettingsSerializeHandler(writer, value.Mods);
            writer.WriteString(PropName_hashCachePath, value.HashCachePath);
            writer.WriteString(PropName_date, value.Date);
            writer.WriteString(PropName_pelbeniaVersion, value.PelbeniaVersion);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] GameSourceRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Game",
                ParameterType = typeof(global::Pelbenia.Core.Game.GameKind),
                Position = 0,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 1,
            },
            new()
            {
                Name = "SourceKind",
                ParameterType = typeof(global::InstallSource),
                Position = 2,
            },
            new()
            {
                Name = "ReleaseId",
                ParameterType = typeof(string),
                Position = 3,
            },
            new()
            {
                Name = "Verified",
                ParameterType = typeof(bool),
                Position = 4,
            },
            new()
            {
                Name = "Added",
                ParameterType = typeof(int),
                Position = 5,
            },
            new()
            {
                Name = "Fingerprint",
                ParameterType = typeof(global::InstallFingerprint),
                Position = 6,
            },
            new()
            {
                Name = "HashCachePath",
                ParameterType = typeof(string),
                Position = 7,
            },
            new()
            {
                Name = "Date",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 8,
            },
            new()
            {
                Name = "PelbeniaVersion",
                ParameterType = typeof(string),
                Position = 9,
            },
        };
        #endregion

        #region SourcesFile

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::GameSources.SourcesFile"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSources.SourcesFile> SourcesFile => _SourcesFile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSources.SourcesFile>)Options.GetTypeInfo(typeof(global::GameSources.SourcesFile));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSources.SourcesFile> Create_SourcesFile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GameSources.SourcesFile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GameSources.SourcesFile> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GameSources.SourcesFile> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GameSources.SourcesFile() { Format = (int)args[0] },
                    PropertyMetadataInitializer = _ => SourcesFilePropInit(options),
                    ConstructorParameterMetadataInitializer = SourcesFileCtorParamInit,
                    SerializeHandler = SourcesFileSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GameSources.SourcesFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SourcesFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSources.SourcesFile),
                Converter = null,
                Getter = static obj => ((global::GameSources.SourcesFile)obj).Format,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Format",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::GameSourceRecord>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GameSources.SourcesFile),
                Converter = null,
                Getter = static obj => ((global::GameSources.SourcesFile)obj).Installations,
                Setter = static (obj, value) => ((global::GameSources.SourcesFile)obj).Installations = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Installations",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void SourcesFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GameSources.SourcesFile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_format, value.Format);
            writer.WritePropertyName(PropName_installations);
            ListGameSourceRecordSerializeHandler(writer, value.Installations);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SourcesFileCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Format",
                ParameterType = typeof(int),
                Position = 0,
            },
        };
        #endregion

        #region InstallFingerprint

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::InstallFingerprint"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallFingerprint> InstallFingerprint => _InstallFingerprint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallFingerprint>)Options.GetTypeInfo(typeof(global::InstallFingerprint));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallFingerprint> Create_InstallFingerprint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::InstallFingerprint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallFingerprint> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::InstallFingerprint> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::InstallFingerprint() { Release = (string)args[0], Changed = (int)args[1], Added = (int)args[2] },
                    PropertyMetadataInitializer = _ => InstallFingerprintPropInit(options),
                    ConstructorParameterMetadataInitializer = InstallFingerprintCtorParamInit,
                    SerializeHandler = InstallFingerprintSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::InstallFingerprint>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] InstallFingerprintPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Release,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Release",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Changed,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Changed",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Added,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Added",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Hash,
                Setter = static (obj, value) => ((global::InstallFingerprint)obj).Hash = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hash",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Patches,
                Setter = static (obj, value) => ((global::InstallFingerprint)obj).Patches = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Patches",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Count,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Count",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::InstallFingerprint),
                Converter = null,
                Getter = static obj => ((global::InstallFingerprint)obj).Vanilla,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Vanilla",
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        private void InstallFingerprintSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::InstallFingerprint? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_release, value.Release);
            writer.WriteNumber(PropName_changed, value.Changed);
            writer.WriteNumber(PropName_added, value.Added);
            writer.WriteString(PropName_hash, value.Hash);
            writer.WritePropertyName(PropName_patches);
            IReadOnlyListStringSerializeHandler(writer, value.Patches);
            writer.WriteNumber(PropName_count, value.Count);
            writer.WriteBoolean(PropName_vanilla, value.Vanilla);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] InstallFingerprintCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Release",
                ParameterType = typeof(string),
                Position = 0,
            },
            new()
            {
                Name = "Changed",
                ParameterType = typeof(int),
                Position = 1,
            },
            new()
            {
                Name = "Added",
                ParameterType = typeof(int),
                Position = 2,
            },
        };
        #endregion

        #region InstallSource

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::InstallSource"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallSource> InstallSource => _InstallSource ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallSource>)Options.GetTypeInfo(typeof(global::InstallSource));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallSource> Create_InstallSource(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::InstallSource>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::InstallSource> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::InstallSource), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::InstallSource>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::InstallSource>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region LauncherSettings

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::LauncherSettings"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LauncherSettings> LauncherSettings => _LauncherSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LauncherSettings>)Options.GetTypeInfo(typeof(global::LauncherSettings));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LauncherSettings> Create_LauncherSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LauncherSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LauncherSettings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LauncherSettings> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LauncherSettings() { LastGame = (global::System.Nullable<global::Pelbenia.Core.Game.GameKind>)args[0], Channel = (global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>)args[1], Language = (string)args[2] },
                    PropertyMetadataInitializer = _ => LauncherSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = LauncherSettingsCtorParamInit,
                    SerializeHandler = LauncherSettingsSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LauncherSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LauncherSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::Pelbenia.Core.Game.GameKind>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LauncherSettings),
                Converter = null,
                Getter = static obj => ((global::LauncherSettings)obj).LastGame,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastGame",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LauncherSettings),
                Converter = null,
                Getter = static obj => ((global::LauncherSettings)obj).Channel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Channel",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LauncherSettings),
                Converter = null,
                Getter = static obj => ((global::LauncherSettings)obj).Language,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Language",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelbenia.Core.Updates.UpdateChannel> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LauncherSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EffectiveChannel",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LauncherSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChannelPicked",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void LauncherSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LauncherSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_lastGame);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastGame, NullableGameKind);
            writer.WritePropertyName(PropName_channel);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Channel, NullableUpdateChannel);
            writer.WriteString(PropName_language, value.Language);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LauncherSettingsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "LastGame",
                ParameterType = typeof(global::System.Nullable<global::Pelbenia.Core.Game.GameKind>),
                Position = 0,
            },
            new()
            {
                Name = "Channel",
                ParameterType = typeof(global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>),
                Position = 1,
            },
            new()
            {
                Name = "Language",
                ParameterType = typeof(string),
                Position = 2,
            },
        };
        #endregion

        #region ModSettings

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::Pelbenia.Core.Mods.ModSettings"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Mods.ModSettings> ModSettings => _ModSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Mods.ModSettings>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.Mods.ModSettings));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Mods.ModSettings> Create_ModSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.Mods.ModSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Mods.ModSettings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelbenia.Core.Mods.ModSettings> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Pelbenia.Core.Mods.ModSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ModSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ModSettingsSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelbenia.Core.Mods.ModSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ModSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.Mods.ModSettings),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.Mods.ModSettings)obj).PelbeniaMods,
                Setter = static (obj, value) => ((global::Pelbenia.Core.Mods.ModSettings)obj).PelbeniaMods = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PelbeniaMods",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.Mods.ModSettings),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.Mods.ModSettings)obj).LoadOrder,
                Setter = static (obj, value) => ((global::Pelbenia.Core.Mods.ModSettings)obj).LoadOrder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LoadOrder",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.Mods.ModSettings),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.Mods.ModSettings)obj).Offered,
                Setter = static (obj, value) => ((global::Pelbenia.Core.Mods.ModSettings)obj).Offered = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Offered",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.Mods.ModSettings),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.Mods.ModSettings)obj).Submods,
                Setter = static (obj, value) => ((global::Pelbenia.Core.Mods.ModSettings)obj).Submods = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Submods",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelbenia.Core.Mods.ModSettings),
                Converter = null,
                Getter = static obj => ((global::Pelbenia.Core.Mods.ModSettings)obj).MultipleOptions,
                Setter = static (obj, value) => ((global::Pelbenia.Core.Mods.ModSettings)obj).MultipleOptions = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MultipleOptions",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void ModSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelbenia.Core.Mods.ModSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_pelbeniaMods);
            IReadOnlyListStringSerializeHandler(writer, value.PelbeniaMods);
            writer.WritePropertyName(PropName_loadOrder);
            IReadOnlyListStringSerializeHandler(writer, value.LoadOrder);
            writer.WritePropertyName(PropName_offered);
            IReadOnlyListStringSerializeHandler(writer, value.Offered);
            writer.WritePropertyName(PropName_submods);
            IReadOnlyDictionaryStringIReadOnlyListStringSerializeHandler(writer, value.Submods);
            writer.WritePropertyName(PropName_multipleOptions);
            IReadOnlyListStringSerializeHandler(writer, value.MultipleOptions);
            writer.WriteEndObject();
        }
        #endregion

        #region UpdateChannel

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::Pelbenia.Core.Updates.UpdateChannel"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Updates.UpdateChannel> UpdateChannel => _UpdateChannel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Updates.UpdateChannel>)Options.GetTypeInfo(typeof(global::Pelbenia.Core.Updates.UpdateChannel));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Updates.UpdateChannel> Create_UpdateChannel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelbenia.Core.Updates.UpdateChannel>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelbenia.Core.Updates.UpdateChannel> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelbenia.Core.Updates.UpdateChannel), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelbenia.Core.Updates.UpdateChannel>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelbenia.Core.Updates.UpdateChannel>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region Nullable<UpdateChannel>

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Nullable&lt;global::Pelbenia.Core.Updates.UpdateChannel&gt;"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>> NullableUpdateChannel => _NullableUpdateChannel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>> Create_NullableUpdateChannel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Pelbenia.Core.Updates.UpdateChannel>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Pelbenia.Core.Updates.UpdateChannel>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion

        #region IReadOnlyDictionary<String, IReadOnlyList<String>>

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Collections.Generic.IReadOnlyDictionary&lt;string, global::System.Collections.Generic.IReadOnlyList&lt;string&gt;&gt;"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>> IReadOnlyDictionaryStringIReadOnlyListString => _IReadOnlyDictionaryStringIReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>> Create_IReadOnlyDictionaryStringIReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>(),
                    SerializeHandler = IReadOnlyDictionaryStringIReadOnlyListStringSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>, string, global::System.Collections.Generic.IReadOnlyList<string>>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyDictionaryStringIReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Collections.Generic.IReadOnlyList<string>> entry in value)
            {
                writer.WritePropertyName(entry.Key);
                IReadOnlyListStringSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }
        #endregion

        #region IReadOnlyList<String>

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Collections.Generic.IReadOnlyList&lt;string&gt;"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString => _IReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (string element in value)
            {
                writer.WriteStringValue(element);
            }

            writer.WriteEndArray();
        }
        #endregion

        #region List<GameSourceRecord>

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Collections.Generic.List&lt;global::GameSourceRecord&gt;"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GameSourceRecord>> ListGameSourceRecord => _ListGameSourceRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GameSourceRecord>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::GameSourceRecord>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GameSourceRecord>> Create_ListGameSourceRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::GameSourceRecord>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GameSourceRecord>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::GameSourceRecord>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::GameSourceRecord>(),
                    SerializeHandler = ListGameSourceRecordSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::GameSourceRecord>, global::GameSourceRecord>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListGameSourceRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::GameSourceRecord>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GameSourceRecordSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        #endregion

        #region DateTimeOffset

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.DateTimeOffset"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset => _DateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion

        #region Int32

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.Int32"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion

        #region String

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::System.String"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion

        private static readonly global::System.Text.Json.JsonEncodedText PropName_game = global::System.Text.Json.JsonEncodedText.Encode("game");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_path = global::System.Text.Json.JsonEncodedText.Encode("path");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sourceKind = global::System.Text.Json.JsonEncodedText.Encode("sourceKind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_releaseId = global::System.Text.Json.JsonEncodedText.Encode("releaseId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_verified = global::System.Text.Json.JsonEncodedText.Encode("verified");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_differing = global::System.Text.Json.JsonEncodedText.Encode("differing");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_missing = global::System.Text.Json.JsonEncodedText.Encode("missing");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_added = global::System.Text.Json.JsonEncodedText.Encode("added");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_fingerprint = global::System.Text.Json.JsonEncodedText.Encode("fingerprint");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_mods = global::System.Text.Json.JsonEncodedText.Encode("mods");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hashCachePath = global::System.Text.Json.JsonEncodedText.Encode("hashCachePath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_date = global::System.Text.Json.JsonEncodedText.Encode("date");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_pelbeniaVersion = global::System.Text.Json.JsonEncodedText.Encode("pelbeniaVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_format = global::System.Text.Json.JsonEncodedText.Encode("format");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_installations = global::System.Text.Json.JsonEncodedText.Encode("installations");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_release = global::System.Text.Json.JsonEncodedText.Encode("release");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_changed = global::System.Text.Json.JsonEncodedText.Encode("changed");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hash = global::System.Text.Json.JsonEncodedText.Encode("hash");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_patches = global::System.Text.Json.JsonEncodedText.Encode("patches");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_count = global::System.Text.Json.JsonEncodedText.Encode("count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_vanilla = global::System.Text.Json.JsonEncodedText.Encode("vanilla");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_lastGame = global::System.Text.Json.JsonEncodedText.Encode("lastGame");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_channel = global::System.Text.Json.JsonEncodedText.Encode("channel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_language = global::System.Text.Json.JsonEncodedText.Encode("language");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_pelbeniaMods = global::System.Text.Json.JsonEncodedText.Encode("pelbeniaMods");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_loadOrder = global::System.Text.Json.JsonEncodedText.Encode("loadOrder");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_offered = global::System.Text.Json.JsonEncodedText.Encode("offered");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_submods = global::System.Text.Json.JsonEncodedText.Encode("submods");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_multipleOptions = global::System.Text.Json.JsonEncodedText.Encode("multipleOptions");
    }
}
