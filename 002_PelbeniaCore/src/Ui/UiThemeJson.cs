using System.Text.Json.Serialization;

namespace Pelbenia.Core.Ui;

/// <summary>
/// Source-generated System.Text.Json metadata for <see cref="UiTheme"/> and its
/// <see cref="UiColor"/> values. Use this context instead of reflection-based
/// serialisation.
/// </summary>
[JsonSerializable(typeof(UiTheme))]
internal sealed partial class UiThemeJson : JsonSerializerContext { }
