using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Install;

/// <summary>Reads and writes <see cref="InstallFingerprint"/> as one nested struct inside a
/// save's own GFF. A save written without it has no record at all, same as a save that simply
/// predates this type.</summary>
public static class InstallSaveRecord
{
    /// <summary>The nested struct's label — what <see cref="GffStruct.GetStruct"/> looks it
    /// back up by.</summary>
    private const string Label = "GameFolder";

    /// <summary>Writes (or overwrites) <paramref name="fingerprint"/> into <paramref name="pelbenia"/>
    /// as a nested struct under <see cref="Label"/> — a null <paramref name="fingerprint"/>
    /// writes nothing at all.</summary>
    public static void Write(GffStruct pelbenia, InstallFingerprint? fingerprint)
    {
        if (fingerprint is null)
        {
            return;
        }
        // Set replaces any existing struct under the label, so writing twice leaves one record.
        pelbenia.Set(Label, GffFieldType.Struct, new GffStruct(0)
            .Set("Release", GffFieldType.String, fingerprint.Release ?? "")
            .Set("Changed", GffFieldType.Int, fingerprint.Changed)
            .Set("Added", GffFieldType.Int, fingerprint.Added)
            .Set("Hash", GffFieldType.String, fingerprint.Hash)
            .Set("Patches", GffFieldType.String, string.Join(',', fingerprint.Patches)));
    }

    /// <summary>The inverse of <see cref="Write"/> — null when the save carries no such struct
    /// rather than an exception, same stance as <see cref="InstallFingerprint.Parse"/>.</summary>
    public static InstallFingerprint? Read(GffStruct? pelbenia)
    {
        GffStruct? fingerprint = pelbenia?.GetStruct(Label);
        if (fingerprint is null)
        {
            return null;
        }
        // Missing fields fall back to defaults, so a partial struct still reads as a fingerprint.
        string release = fingerprint.GetString("Release", "");
        return new InstallFingerprint
        {
            Release = release.Length == 0 ? null : release,
            Changed = fingerprint.GetInt("Changed", 0),
            Added = fingerprint.GetInt("Added", 0),
            Hash = fingerprint.GetString("Hash", ""),
            Patches = fingerprint.GetString("Patches", "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries),
        };
    }

    /// <summary>A one-line note when the fingerprint a save was made with differs from
    /// <paramref name="now"/> (this game folder, right now) — null when they agree, or when
    /// either side is missing.</summary>
    public static string? Note(InstallFingerprint? saved, InstallFingerprint? now)
    {
        // Patches are not part of SameAs, so saves differing only in recognised patches get no
        // note.
        if (saved is null || now is null || saved.SameAs(now))
        {
            return null;
        }
        return $"save: game folder differs: made with {saved.Describe()}, now {now.Describe()}";
    }
}
