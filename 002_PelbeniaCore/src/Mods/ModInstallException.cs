using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

/// <summary>
/// An install or apply step said why it could not be done. <see cref="Text"/> is the message in the
/// localization catalogue; the thrower's English is what a log or a thrown-exception report shows.
/// </summary>
public sealed class ModInstallException : Exception
{
    /// <summary>
    /// The message function is called twice: once for the English base message and once for the
    /// catalogue text, so it has to give the same message both times.
    /// </summary>
    public ModInstallException(Func<string> text, bool whole = false) : base(Strings.InEnglish(text))
    {
        Text = text();
        // Whole defaults to false, so a caller has to opt in to say nothing was changed.
        Whole = whole;
    }

    /// <summary>The message in the language the settings choose.</summary>
    public string Text { get; }

    /// <summary>Ran before anything was changed, so nothing is left half done.</summary>
    public bool Whole { get; }

    /// <summary>For a message neither catalogue has, like one a mod author wrote about their own error.</summary>
    public ModInstallException(string english, string text) : base(english) => Text = text;
}
