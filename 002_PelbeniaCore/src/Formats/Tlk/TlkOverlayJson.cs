namespace Pelbenia.Core.Formats.Tlk
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelbenia.Core.Formats.Tlk.TlkOverlay))]
    internal sealed partial class TlkOverlayJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
