namespace Pelbenia.Core.Formats.Dialog;

/// <summary>
///   A script a dialog node or link runs, with its integer parameters and
///   its string parameter.
/// </summary>
public sealed record DialogScript(string ResRef, int[] Parameters, string StringParameter) {
    /// <summary>
    ///   No script: an empty ResRef, five zero parameters and an empty
    ///   string parameter.
    /// </summary>
    public static readonly DialogScript None = new("", new int[5], "");

    /// <summary>The integer parameters.</summary>
    public int[] Parameters { get; init; } = Parameters;

    /// <summary>The string parameter.</summary>
    public string StringParameter { get; init; } = StringParameter;

    /// <summary>Whether anything is here.</summary>
    public bool IsSet => ResRef.Length > 0;
}
