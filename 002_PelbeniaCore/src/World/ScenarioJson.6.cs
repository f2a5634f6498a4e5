/*
 * Supplies System.Text.Json serialization metadata for the scenario types and for the lists,
 * arrays, dictionaries and primitive values they hold, so that those types can be read and written
 * through this context. The explicit IJsonTypeInfoResolver.GetTypeInfo maps each supported Type to
 * one Create_ method. Each Create_ method first lets a matching converter registered in the
 * options take over, otherwise builds list, array or value metadata, and then marks this context
 * as the originating resolver. Public properties such as ListInt32 resolve their metadata through
 * Options on first read and keep it. The list and array serialize handlers write JSON arrays
 * element by element, calling each other for nested element types.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Pelbenia.Core.World;

internal sealed partial class ScenarioJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// The base class reads this when it has to create options of its own, so these defaults only
    /// apply where no caller options were passed in.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Passing null leaves the base to build its own options from GeneratedSerializerOptions the
    /// first time Options is read.
    /// </summary>
    public ScenarioJson() : base(null)
    {
    }

    /// <summary>
    /// The caller's options become bound to this context, so metadata lookups through those options
    /// come back to the resolver method at the bottom.
    /// </summary>
    public ScenarioJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
    {
    }

    /// <summary>
    /// Builds the metadata for a list of ScenarioItem. A converter registered in the options for
    /// this exact list type takes priority. Without one, the list is described as a collection that
    /// can be created empty and filled element by element.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItem>> Create_ListScenarioItem(global::System.Text.Json.JsonSerializerOptions options)
    {
        // On a hit, the returned info wraps that converter as an opaque value, and the list setup
        // below is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<ScenarioItem>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItem>> jsonTypeInfo))
        {
            // ObjectCreator gives reading an empty list to add into. SerializeHandler gives
            // writing a direct path that bypasses per-element metadata lookups.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<ScenarioItem>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<ScenarioItem>(),
                SerializeHandler = ListScenarioItemSerializeHandler
            };

            // The second type argument tells the library the element type, so each element is read
            // and written with the ScenarioItem metadata from these same options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<ScenarioItem>, ScenarioItem>(
                options,
                collectionInfo);

            // Number handling is cleared only in the list path. A converter-backed info keeps
            // whatever the converter path set.
            jsonTypeInfo.NumberHandling = default;
        }
        // Both branches reach this line, so every info this method returns records this context as
        // its source, including converter-backed ones.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// A null list is written as JSON null and an empty list as []. Otherwise each item is written
    /// in index order, in the form produced by ScenarioItemSerializeHandler.
    /// </summary>
    private void ListScenarioItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<ScenarioItem>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Elements are passed straight to the element handler, which decides how a null
                // entry is written.
                ScenarioItemSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItemProperty>> ListScenarioItemProperty
    { 
        // The first read asks Options, which calls back into the resolver method below, then
        // caches the result in the field. Later reads return the same instance. The cast relies on
        // Options returning an info typed for exactly this list type.
        get => _ListScenarioItemProperty ?? (_ListScenarioItemProperty = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItemProperty>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<ScenarioItemProperty>)));
    }

    /// <summary>
    /// Same pattern as the ScenarioItem list, with ScenarioItemProperty as the element type. A
    /// converter in the options for the whole list type replaces this collection setup.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItemProperty>> Create_ListScenarioItemProperty(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<ScenarioItemProperty>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioItemProperty>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<ScenarioItemProperty>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<ScenarioItemProperty>(),
                SerializeHandler = ListScenarioItemPropertySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<ScenarioItemProperty>, ScenarioItemProperty>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes null for a null list, [] for an empty one, and otherwise one element per entry in
    /// index order.
    /// </summary>
    private void ListScenarioItemPropertySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<ScenarioItemProperty>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each property entry is written by its own element handler, so the list adds only
                // the brackets around them.
                ScenarioItemPropertySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioObject>> ListScenarioObject
    { 
        // Resolved once through Options and then reused from the field, the same way as the other
        // lazy properties.
        get => _ListScenarioObject ?? (_ListScenarioObject = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioObject>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<ScenarioObject>)));
    }

    /// <summary>
    /// Collection metadata for a list of ScenarioObject. An empty list is created when reading, and
    /// the direct handler below is used when writing.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioObject>> Create_ListScenarioObject(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<ScenarioObject>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ScenarioObject>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<ScenarioObject>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<ScenarioObject>(),
                SerializeHandler = ListScenarioObjectSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<ScenarioObject>, ScenarioObject>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Null becomes JSON null; otherwise the output is a JSON array with one entry per
    /// ScenarioObject, in list order.
    /// </summary>
    private void ListScenarioObjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<ScenarioObject>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // The array's contents are entirely whatever ScenarioObjectSerializeHandler writes
                // for each element.
                ScenarioObjectSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int[]>> ListInt32Array
    { 
        // The first access stores the options-resolved metadata; a second access does not consult
        // Options again.
        get => _ListInt32Array ?? (_ListInt32Array = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int[]>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<int[]>)));
    }

    /// <summary>
    /// A list whose elements are int arrays. Elements use the int[] metadata from the same options,
    /// so a converter registered for int[] also changes how each element of this list is read.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int[]>> Create_ListInt32Array(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<int[]>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int[]>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<int[]>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<int[]>(),
                SerializeHandler = ListInt32ArraySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<int[]>, int[]>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Produces nested arrays, for example a list holding {1,2} and {3} is written as [[1,2],[3]].
    /// A null list is written as null.
    /// </summary>
    private void ListInt32ArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<int[]>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // A null inner array is written as JSON null inside the outer array, because the
                // inner handler checks for null itself. For example, {1,2} and null give
                // [[1,2],null].
                Int32ArraySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{T}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>> ListInt32
    { 
        // Lazily resolved and cached like the other properties. The field stays null until the
        // first read.
        get => _ListInt32 ?? (_ListInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<int>)));
    }

    /// <summary>
    /// Flat list of int. Without a converter registered for List&lt;int&gt;, it is read into a new
    /// empty list and written with the handler below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>> Create_ListInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<int>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<int>(),
                SerializeHandler = ListInt32SerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<int>, int>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// For example, a list holding 3 and 7 is written as [3,7], an empty list as [], and a null
    /// list as null.
    /// </summary>
    private void ListInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<int>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each int is written as a plain JSON number with no per-element converter lookup,
                // so any number handling on the element metadata is not applied on this write
                // path.
                writer.WriteNumberValue(value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Text.Json.JsonElement"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
    { 
        // Cached metadata for JsonElement, letting raw JSON fragments pass through the scenario
        // types unchanged.
        get => _JsonElement ?? (_JsonElement = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement)));
    }

    /// <summary>
    /// Uses the library's built-in JsonElement converter unless a registered converter claims
    /// JsonElement first.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
        {
            // Value info means the converter handles the whole element, with no property or
            // collection metadata.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Int32"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    { 
        // Read once through Options and kept. Every list and dictionary of int resolved through
        // the same options relies on this element metadata.
        get => _Int32 ?? (_Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
    }

    /// <summary>
    /// Plain int metadata, backed by the library's Int32 converter unless the options hold a
    /// converter for int.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="int?"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
    { 
        // Cached metadata for int?. The first read goes through Options, and later reads reuse the
        // stored instance.
        get => _NullableInt32 ?? (_NullableInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?)));
    }

    /// <summary>
    /// Nullable int metadata. JSON null maps to a null value, and any number is read with the int
    /// converter.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
        {
            // The nullable wrapper is built around whichever int converter the options resolve, so
            // a converter registered for int also shapes int? values.
            global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Int32"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Int32Array
    { 
        // Cached int[] metadata. Its summary names Int32, but the type described is the array.
        get => _Int32Array ?? (_Int32Array = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]>)Options.GetTypeInfo(typeof(int[])));
    }

    /// <summary>
    /// Array metadata for int. A registered converter for int[] replaces it. Otherwise elements are
    /// read and written through the int metadata.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Create_Int32Array(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> jsonTypeInfo))
        {
            // Arrays have no parameterless constructor, so no creator is given. CreateArrayInfo is
            // left to build the array from the elements it has read.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<int[]> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = Int32ArraySerializeHandler
            };

            // The type argument is the element type; the info produced is for int[] itself.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<int>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes null for a null array, [] for an empty array, and otherwise the numbers in index
    /// order, for example {4,0,-2} as [4,0,-2].
    /// </summary>
    private void Int32ArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, int[]? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Values go straight to the writer as numbers, the same way as in the List<int>
                // handler.
                writer.WriteNumberValue(value[i]);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.String"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    { 
        // Cached string metadata, used for string values and string dictionary keys or values
        // resolved through these options.
        get => _String ?? (_String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
    }

    /// <summary>
    /// Uses the library's string converter unless the options register one for string.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.UInt32"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
    { 
        // Cached metadata for uint, resolved once through Options.
        get => _UInt32 ?? (_UInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint)));
    }

    /// <summary>
    /// Unsigned int metadata backed by the library's UInt32 converter when no registered converter
    /// claims uint.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.UInt32"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint[]> UInt32Array
    { 
        // Cached uint[] metadata; its summary names UInt32, but the type described is the array.
        get => _UInt32Array ?? (_UInt32Array = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint[]>)Options.GetTypeInfo(typeof(uint[])));
    }

    /// <summary>
    /// Array metadata for uint, built the same way as the int[] case, with no creator and a direct
    /// write handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint[]> Create_UInt32Array(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<uint[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint[]> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<uint[]> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = UInt32ArraySerializeHandler
            };

            // The element type uint ties reading each entry to the uint metadata in these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<uint>(
                options,
                collectionInfo);

            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// A null array is written as null; otherwise each uint is written as a JSON number in order,
    /// for example {1,4000000000} as [1,4000000000].
    /// </summary>
    private void UInt32ArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, uint[]? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        else
        {
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteNumberValue(value[i]);
            }
            writer.WriteEndArray();
        }
    }

    ///<inheritdoc/>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        // TryGetTypeInfo does not throw for unsupported types, so this returns null when the
        // resolver below has no match. The bool result is discarded because the out value already
        // carries that outcome.
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? jsonTypeInfo);
        return jsonTypeInfo;
    }

    /// <summary>
    /// Shared first step of every Create_ method. It returns true with a value info when a
    /// registered converter handles the type; otherwise it returns false with jsonTypeInfo null,
    /// and the caller builds its own metadata.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        // Only converters in options.Converters are consulted here, so a converter attribute on a
        // type does not affect this check.
        global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        // The out parameter must be assigned on every path. Callers only read it after a false
        // result has been replaced with real metadata.
        jsonTypeInfo = null;
        return false;
    }

    /// <summary>
    /// Returns the first converter in registration order whose CanConvert accepts the type, so when
    /// two converters both accept it, the earlier one wins. Null entries in the list are skipped.
    /// Null is returned when none match.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
            if (converter != null && converter.CanConvert(type))
            {
                // CanConvert has just been checked on this converter, so the expansion step is
                // told not to repeat it.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a converter into one bound to a concrete type. A plain converter is returned as it is;
    /// a factory is asked to create the real converter for the type.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        // This check runs only when validateCanConvert is true; the caller above always passes
        // false.
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            // The null-forgiving operator only quiets the compiler; the check on the next line is
            // what handles a null result.
            converter = factory.CreateConverter(type, options)!;
            // A factory must produce a usable converter. Null, or another factory that would need
            // expanding again, ends with an exception naming the factory's type.
            if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        // At this point the converter is concrete and can be wrapped directly by CreateValueInfo.
        return converter;
    }

    ///<inheritdoc/>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        // Matching uses exact type equality, so derived types, other collection interfaces and
        // unlisted generic arguments fall through to null. Each branch builds a fresh info;
        // caching is left to the options.
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        if (type == typeof(bool?))
        {
            return Create_NullableBoolean(options);
        }

        if (type == typeof(float))
        {
            return Create_Single(options);
        }

        if (type == typeof(float[]))
        {
            return Create_SingleArray(options);
        }

        // Ability and Ability? are checked separately because a nullable value type is a distinct
        // Type from its underlying type.
        if (type == typeof(global::Pelbenia.Core.World.Ability))
        {
            return Create_Ability(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.Ability?))
        {
            return Create_NullableAbility(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.LevelRecord))
        {
            return Create_LevelRecord(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.Scenario))
        {
            return Create_Scenario(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioClass))
        {
            return Create_ScenarioClass(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioItem))
        {
            return Create_ScenarioItem(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioItemProperty))
        {
            return Create_ScenarioItemProperty(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioNpc))
        {
            return Create_ScenarioNpc(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioObject))
        {
            return Create_ScenarioObject(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioParty))
        {
            return Create_ScenarioParty(options);
        }

        if (type == typeof(global::Pelbenia.Core.World.ScenarioPlayer))
        {
            return Create_ScenarioPlayer(options);
        }

        // Dictionary types are matched by both key and value type, so Dictionary<int, bool> and
        // Dictionary<int, int> each need their own branch.
        if (type == typeof(global::System.Collections.Generic.Dictionary<int, bool>))
        {
            return Create_DictionaryInt32Boolean(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<int, ScenarioNpc>))
        {
            return Create_DictionaryInt32ScenarioNpc(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<int, int>))
        {
            return Create_DictionaryInt32Int32(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<int, string>))
        {
            return Create_DictionaryInt32String(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, ScenarioItem>))
        {
            return Create_DictionaryStringScenarioItem(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>))
        {
            return Create_DictionaryStringJsonElement(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, int>))
        {
            return Create_DictionaryStringInt32(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
        {
            return Create_DictionaryStringString(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, uint[]>))
        {
            return Create_DictionaryStringUInt32Array(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::Pelbenia.Core.World.LevelRecord>))
        {
            return Create_ListLevelRecord(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::Pelbenia.Core.World.ScenarioClass>))
        {
            return Create_ListScenarioClass(options);
        }

        // From here on the branches cover the types whose Create_ methods appear above, in the
        // same order as the public properties.
        if (type == typeof(global::System.Collections.Generic.List<ScenarioItem>))
        {
            return Create_ListScenarioItem(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<ScenarioItemProperty>))
        {
            return Create_ListScenarioItemProperty(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<ScenarioObject>))
        {
            return Create_ListScenarioObject(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<int[]>))
        {
            return Create_ListInt32Array(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<int>))
        {
            return Create_ListInt32(options);
        }

        // JsonElement lets dictionary values such as those in Dictionary<string, JsonElement> hold
        // arbitrary JSON.
        if (type == typeof(global::System.Text.Json.JsonElement))
        {
            return Create_JsonElement(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(int?))
        {
            return Create_NullableInt32(options);
        }

        if (type == typeof(int[]))
        {
            return Create_Int32Array(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        if (type == typeof(uint))
        {
            return Create_UInt32(options);
        }

        if (type == typeof(uint[]))
        {
            return Create_UInt32Array(options);
        }

        // Returning null tells the options that this context has no metadata for the type, so the
        // public GetTypeInfo above returns null instead of throwing.
        return null;
    }
}
