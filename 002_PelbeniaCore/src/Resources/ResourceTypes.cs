namespace Pelbenia.Core.Resources;

/// <summary>
/// Conversion between <see cref="ResourceType"/> and the lower-case extension the game
/// user directory uses for loose files.
/// </summary>
public static class ResourceTypes
{
    private static readonly Dictionary<ResourceType, string> _extensions = new();
    private static readonly Dictionary<string, ResourceType> _byExtension = new(StringComparer.OrdinalIgnoreCase);

    static ResourceTypes()
    {
        foreach (var type in Enum.GetValues<ResourceType>())
        {
            if (type == ResourceType.Invalid)
                continue;

            // These two extensions cannot be produced by lowercasing the enum names, because those
            // names can't begin with a digit.
            var extension = type switch
            {
                ResourceType.TwoDA => "2da",
                ResourceType.FourPC => "4pc",
                _ => type.ToString().ToLowerInvariant()
            };
            _extensions[type] = extension;
            // Lookups ignore case, so ".UTC" and "utc" both resolve.
            _byExtension[extension] = type;
        }
    }

    /// <summary>The file extension (without a leading dot), e.g. <c>"utc"</c>.</summary>
    public static string GetExtension(this ResourceType type) =>
        _extensions.TryGetValue(type, out var extension) ? extension : ((ushort)type).ToString();

    /// <summary>Resolve an extension to a type; unknown extensions give <see cref="ResourceType.Invalid"/>.</summary>
    public static ResourceType FromExtension(string extension) =>
        _byExtension.TryGetValue(extension.TrimStart('.'), out var type) ? type : ResourceType.Invalid;

    /// <summary>Whether resources of this type are GFF containers (and so handled by
    /// <see cref="Formats.Gff.GffReader"/>).</summary>
    public static bool IsGff(this ResourceType type) => type switch
    {
        ResourceType.Are or ResourceType.Ifo or ResourceType.Bic or ResourceType.Git or
        ResourceType.Uti or ResourceType.Btc or ResourceType.Utc or ResourceType.Dlg or
        ResourceType.Itp or ResourceType.Utt or ResourceType.Uts or ResourceType.Gff or
        ResourceType.Fac or ResourceType.Ute or ResourceType.Utd or ResourceType.Utp or
        ResourceType.Gic or ResourceType.Gui or ResourceType.Utm or ResourceType.Jrl or
        ResourceType.Utw or ResourceType.Pth => true,
        _ => false
    };
}
