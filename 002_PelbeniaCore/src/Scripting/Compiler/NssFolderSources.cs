/*
 * Reads script sources from disk. An include name is turned into a path inside the configured
 * folder by PathUtil.ResolveCaseInsensitive, and nwscript.nss is read from its configured path. A
 * null path or a missing file yields null.
 */
using System.IO;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>On-disk resolver: includes resolved case-insensitively inside a folder,
/// nwscript.nss from an explicit path.</summary>
public sealed class NssFolderSources : INssSources
{
    private readonly string? _includeFolder;
    private readonly string? _nwscriptPath;

    public NssFolderSources(string? includeFolder, string? nwscriptPath)
    {
        _includeFolder = includeFolder;
        _nwscriptPath = nwscriptPath;
    }

    public byte[]? ReadInclude(string fileName)
    {
        string? path = PathUtil.ResolveCaseInsensitive(_includeFolder, fileName);
        return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public byte[]? ReadNwScript() => _nwscriptPath != null && File.Exists(_nwscriptPath) ? File.ReadAllBytes(_nwscriptPath) : null;
}
