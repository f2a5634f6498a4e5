/*
 * Contract through which patching hands over results: files as bytes or as a source to copy,
 * TlkChanges, and a closing report given to Finish.
 */
namespace Pelbenia.Core.Mods.TslPatcher;

public interface ITslPatchOutput {
    void WriteFile(string folder, string name, byte[] data, string replaces);
    void CopyFile(string folder, string name, string source, string replaces);
    void WriteTlk(TlkChanges changes, string replaces);
    void Finish(TslPatchReport report);
}
