using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>A patch we refuse to half-apply.</summary>
public sealed class TslPatchException : Exception
{
    /// <summary>
    /// With a plain string, that one text serves as both the exception message and Text.
    /// </summary>
    public TslPatchException(string message)
        : base(message) => Text = message;

    // The exception's message is the English text; Text holds the text in the current language.
    public TslPatchException(Func<string> text) : base(Strings.InEnglish(text))
        => Text = text();

    public string Text { get; }
}
