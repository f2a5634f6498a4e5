using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>
/// The outfit step of a placeable's appearance, read from <c>pelbenia_outfitrows.2da</c>: one entry
/// per placeable family that wears an outfit. Shipped with the mod; the game's own file replaces
/// it through the normal 2DA path search. Only TSL's.
/// </summary>
public static class OutfitRows
{
    /// <summary>The 2DA's name.</summary>
    public const string TableName = "pelbenia_outfitrows";

    // The table as Pelbenia ships it, an embedded resource: the game's own file replaces it.
    private const string ShippedResource = "data/pelbenia_outfitrows.2da";

    /// <summary>
    /// Lazy reads the embedded resource on first use only, and caches the result, null included,
    /// for every later call.
    /// </summary>
    private static readonly Lazy<TwoDATable?> Shipped = new(ReadShipped);

    /// <summary>The table to read: the game's own, else the one shipped. Null on K1.</summary>
    public static TwoDATable? For(GameData data)
    {
        if (!data.IsTsl)
        {
            return null;
        }

        // The game's own file is tried first, so it wins over the shipped table whenever both
        // exist.
        TwoDATable? file = data.TryGet2DA(TableName);
        if (file != null)
        {
            return file;
        }

        TwoDATable? shipped = Shipped.Value;
        if (shipped != null)
        {
            return shipped;
        }

        // Reached only on TSL when neither the game's file nor the embedded resource gave a table.
        data.LogOnce($"{TableName}.2da: not found, no outfit rows (the Handmaiden's appearance step does nothing)");
        return null;
    }

    /// <summary>The table Pelbenia ships with, read once.</summary>
    public static TwoDATable? ShippedTable => Shipped.Value;

    private static TwoDATable? ReadShipped()
    {
        try
        {
            using Stream? stream = typeof(OutfitRows).Assembly.GetManifestResourceStream(ShippedResource);
            if (stream == null)
            {
                return null;
            }

            using MemoryStream memory = new();
            stream.CopyTo(memory);
            // The shipped table is always parsed as TSL's format, matching the TSL-only guard in
            // For.
            return TwoDATable.Read(memory.ToArray(), GameKind.TSL, null);
        }
        catch (InvalidDataException)
        {
            // A malformed resource gives no table instead of an exception; other exception types
            // still propagate.
            return null;
        }
    }

    /// <summary>
    /// The step an edited placeable's outfit gives its appearance, and which branch of it. The
    /// rows are searched from the last, and the first row of the placeable's tag decides. When
    /// the row's <c>outfitvar</c> is the body variation, its row is <c>darkrow</c> with
    /// <paramref name="goodEvil"/> at or under the row's <c>darkmax</c>, else <c>lightrow</c>;
    /// any other row gives <c>otherrow</c>.
    /// The step's row is null when it names the appearance already in effect.
    /// No matching row is null.
    /// </summary>
    public static OutfitStep? Step(TwoDATable? outfits, string? tag, bool armoured,
        int bodyVariation, int goodEvil, int currentRow)
    {
        if (outfits == null || !armoured || string.IsNullOrEmpty(tag))
        {
            return null;
        }

        // Walking from the last row means a later row for the same tag overrides an earlier one.
        for (int i = outfits.RowCount - 1; i >= 0; i--)
        {
            if (!string.Equals(outfits.GetString(i, "tag"), tag, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A row with no outfitvar never matches the body variation, so it takes otherrow.
            bool god = outfits.GetInt(i, "outfitvar") is { } variation
                && variation == bodyVariation;
            // A missing darkmax reads as -1, so any goodEvil of 0 or more takes lightrow. With
            // darkmax 30, goodEvil 30 gives darkrow and 31 gives lightrow.
            int? wanted = god
                ? (goodEvil <= (outfits.GetInt(i, "darkmax") ?? -1)
                    ? outfits.GetInt(i, "darkrow")
                    : outfits.GetInt(i, "lightrow"))
                : outfits.GetInt(i, "otherrow");
            // A missing row column leaves wanted null too, so the step carries no row either way.
            return new OutfitStep(wanted == currentRow ? null : wanted, god);
        }

        return null;
    }
}
