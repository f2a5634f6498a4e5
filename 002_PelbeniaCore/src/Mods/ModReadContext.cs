namespace Pelbenia.Core.Mods;

/// What reading a mod file needs beyond the file itself: the game's resources, how to read a vanilla
/// resource and the talk table, and which language the text is in.
public sealed record ModReadContext(
    Pelbenia.Core.Resources.TslLayer Tsl,
    System.Func<Pelbenia.Core.Resources.ResourceId, byte[]> ReadVanilla,
    System.Func<Pelbenia.Core.Formats.Tlk.TlkFile> TalkTable,
    int? Language = null,
    Pelbenia.Core.IO.TextCodePage Page = null)
{
    /// <summary>
    /// Null Language or Page is passed straight through to ModPatcher.EditLanguage.
    /// </summary>
    public int? EditLanguage => Pelbenia.Core.Mods.ModPatcher.EditLanguage(Language, Page);
}
