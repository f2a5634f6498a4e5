/*
 * Works out how doors, placeables and creatures look and move from 2DA tables (appearance,
 * creaturespeed, heads, baseitems, genericdoors, placeables, portraits) and GFF templates. The
 * movement, head-look, tilt and alignment readers catch missing or unreadable tables and fall back
 * to fixed defaults, while the collision, model and portrait lookups let table errors propagate.
 * Each ForCreature overload reduces its input to an appearance row, a texture variation, an
 * optional armor pair and head settings. The shared overload then builds either a single race
 * model or a body-plus-head model through BodyAndHead and HeadRow. The alignment helpers map a
 * goodEvil score to tiered column names for head, body and portrait textures.
 */
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

public static class ObjectAppearance
{
    /// <summary>
    /// Fallback used when no creaturespeed row can be resolved: walk 1.7, run 5.4, not immobile,
    /// zero loop distances, stealth rate 2. Callers overwrite the loop distances and stealth rate
    /// with `with`.
    /// </summary>
    public static readonly CreatureMovement DefaultMovement = new(1.7f, 5.4f, false, 0, 0, 2);

    /// <summary>
    /// Struct type that marks the body armor entry in a GFF Equip_ItemList.
    /// </summary>
    private const int BodyArmorSlot = 2;

    public const string HeadHookNode = "headhook";

    /// <summary>
    /// A rate of 7 means the row is looked up by the appearance row's moverate name; any other rate
    /// is used directly as a creaturespeed row.
    /// </summary>
    public const int DefaultMovementRate = 7;

    /// <summary>
    /// Creaturespeed row 1 is the one reported as immobile.
    /// </summary>
    public const int ImmobileMovementRate = 1;

    public const float DefaultStealthWalkRate = 2f;

    /// <summary>
    /// Returned when no creaturespeed row name matches. Outside TSL, row 0 also takes its walk rate
    /// from the NORM row.
    /// </summary>
    public const int PlayerMovementRate = 0;

    private const string NormRowName = "NORM";

    public const float DefaultHeadArc = 40f;

    /// <summary>
    /// Sentinel head override meaning the appearance row's own head column decides.
    /// </summary>
    public const int NoDuplicatingHead = 255;

    /// <summary>
    /// Body variation that HandmaidenDisguise treats as clothed rather than armoured.
    /// </summary>
    public const int ClothedBodyVariation = 2;

    public const int HandmaidenEvilClothingRow = 669;
    public const int HandmaidenRow = 454;
    public const int HandmaidenHeadRow = 638;

    /// <summary>
    /// Prefers the MovementRate field when present, otherwise WalkRate. With neither field the
    /// result is 7, so the row comes from the appearance table.
    /// </summary>
    public static int MovementRate(GffStruct utc)
    {
        return utc.Contains("MovementRate") ? utc.GetInt("MovementRate", PlayerMovementRate) : utc.GetInt("WalkRate", DefaultMovementRate);
    }

    /// <summary>
    /// Explicit rates pass straight through. For rate 7, a missing table or cell returns 7
    /// unchanged, while an unmatched moverate name yields row 0.
    /// </summary>
    public static int MovementRow(GameData data, int appearanceRow, int movementRate)
    {
        if (movementRate != DefaultMovementRate)
        {
            return movementRate;
        }
        try
        {
            return ResolveMovementRow(data.Get2DA("creaturespeed"), data.Get2DA("appearance").GetString(appearanceRow, "moverate"), movementRate);
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return movementRate;
        }
    }

    /// <summary>
    /// Repeats the rate-7 guard so that Movement can pass any rate. A null moveRate never matches,
    /// so it always ends in row 0. Example: moverate "FAST" matching row 4 returns 4.
    /// </summary>
    private static int ResolveMovementRow(TwoDATable speeds, string moveRate, int movementRate)
    {
        if (movementRate != DefaultMovementRate)
        {
            return movementRate;
        }
        for (var i = 0; i < speeds.RowCount; i++)
        {
            if (moveRate != null && string.Equals(speeds.GetString(i, "2daname"), moveRate, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return PlayerMovementRate;
    }

    /// <summary>
    /// Null when no row's 2daname matches, unlike ResolveMovementRow which falls back to row 0.
    /// </summary>
    private static int? NamedRow(TwoDATable speeds, string name)
    {
        for (var i = 0; i < speeds.RowCount; i++)
        {
            if (string.Equals(speeds.GetString(i, "2daname"), name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// Works in two phases. Appearance columns are read first; if that table fails, the loop
    /// distances stay 0 and the stealth rate stays 2. The speed row is then resolved and read, and
    /// any failure keeps the appearance-derived values on top of DefaultMovement.
    /// </summary>
    public static CreatureMovement Movement(GameData data, int appearanceRow, int movementRate = DefaultMovementRate)
    {
        var walkLoop = 0f;
        var runLoop = 0f;
        var stealthWalk = DefaultStealthWalkRate;
        string moveRate = null;
        try
        {
            var appearance = data.Get2DA("appearance");
            walkLoop = appearance.GetFloat(appearanceRow, "walkdist") ?? 0f;
            runLoop = appearance.GetFloat(appearanceRow, "rundist") ?? 0f;
            var driven = appearance.GetFloat(appearanceRow, "driveanimwalk") ?? 0f;
            // A zero or negative driveanimwalk value keeps the default stealth rate of 2.
            if (driven > 0f)
            {
                stealthWalk = driven;
            }
            moveRate = appearance.GetString(appearanceRow, "moverate");
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException) { }

        try
        {
            var speeds = data.Get2DA("creaturespeed");
            var row = ResolveMovementRow(speeds, moveRate, movementRate);
            // Explicit rates are never range-checked earlier. For example, rate 20 against a
            // 10-row table lands here.
            if (row < 0 || row >= speeds.RowCount)
            {
                return DefaultMovement with { WalkLoopDistance = walkLoop, RunLoopDistance = runLoop, StealthWalkRate = stealthWalk };
            }
            var walkRate = speeds.GetFloat(row, "walkrate") ?? 0f;
            // Outside TSL, row 0 borrows the NORM row's walk rate when that row exists and has a
            // value; the run rate still comes from row 0.
            if (row == PlayerMovementRate && !data.IsTsl && NamedRow(speeds, NormRowName) is { } norm)
            {
                walkRate = speeds.GetFloat(norm, "walkrate") ?? walkRate;
            }
            return new CreatureMovement(walkRate, speeds.GetFloat(row, "runrate") ?? 0f, row == ImmobileMovementRate, walkLoop, runLoop, stealthWalk);
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return DefaultMovement with { WalkLoopDistance = walkLoop, RunLoopDistance = runLoop, StealthWalkRate = stealthWalk };
        }
    }

    /// <summary>
    /// Missing cell or unreadable table both give 40.
    /// </summary>
    public static float HeadArc(GameData data, int appearanceRow)
    {
        try
        {
            return data.Get2DA("appearance").GetFloat(appearanceRow, "head_arc_h") ?? DefaultHeadArc;
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return DefaultHeadArc;
        }
    }

    public static bool GroundTilt(GameData data, int appearanceRow)
    {
        try
        {
            // An empty cell counts as 0, so it means no tilt.
            return (data.Get2DA("appearance").GetInt(appearanceRow, "groundtilt") ?? 0) != 0;
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cell-level fallbacks are 40 and 30 degrees and the "hturn_g" bone for a null or empty
    /// headbone. A failure on the table itself returns the whole Default record, with tracking off.
    /// </summary>
    public static HeadLookColumns HeadLook(GameData data, int appearanceRow)
    {
        try
        {
            var appearance = data.Get2DA("appearance");
            var bone = appearance.GetString(appearanceRow, "headbone");
            return new HeadLookColumns(
                (appearance.GetInt(appearanceRow, "headtrack") ?? 0) != 0,
                appearance.GetFloat(appearanceRow, "head_arc_h") ?? DefaultHeadArc,
                appearance.GetFloat(appearanceRow, "head_arc_v") ?? 30f,
                string.IsNullOrEmpty(bone) ? "hturn_g" : bone);
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return HeadLookColumns.Default;
        }
    }

    /// <summary>
    /// Nothing is caught here. creperspace falls back to the row's own perspace value rather than
    /// the default, and cameraspace is passed through even when absent.
    /// </summary>
    public static CollisionSize Collision(GameData data, int appearanceRow)
    {
        var appearance = data.Get2DA("appearance");
        var personal = appearance.GetFloat(appearanceRow, "perspace") ?? CollisionSize.Default.PersonalSpace;
        return new CollisionSize(
            personal,
            appearance.GetFloat(appearanceRow, "creperspace") ?? personal,
            appearance.GetFloat(appearanceRow, "height") ?? CollisionSize.Default.Height,
            appearance.GetFloat(appearanceRow, "cameraspace"));
    }

    /// <summary>
    /// Minimal creature template. The appearance row is cast to a 16-bit word and the texture
    /// variation to a byte, so values outside those ranges wrap.
    /// </summary>
    public static GffStruct CreatureTemplate(int appearanceRow, int textureVariation = 1)
    {
        return new GffStruct().Set("Appearance_Type", GffFieldType.Word, (ushort)appearanceRow)
            .Set("TextureVar", GffFieldType.Byte, (byte)textureVariation)
            .Set("Equip_ItemList", GffFieldType.List, new GffList());
    }

    /// <summary>
    /// A missing GenericType uses row 0. A null modelname gives no model; otherwise the model has
    /// no skin, head or envmap, row indexes of -1, no armor and body variation 1.
    /// </summary>
    public static ObjectModel ForDoor(GameData data, GffStruct utd)
    {
        var model = data.Get2DA("genericdoors").GetString(utd.GetInt("GenericType", 0), "modelname");
        return model == null ? null : new ObjectModel(model, null, null, null, null, -1, -1, false, 1);
    }

    public static ObjectModel ForPlaceable(GameData data, GffStruct utp)
    {
        var model = data.Get2DA("placeables").GetString(utp.GetInt("Appearance", 0), "modelname");
        return model == null ? null : new ObjectModel(model, null, null, null, null, -1, -1, false, 1);
    }

    /// <summary>
    /// Takes the first equipped item whose struct type is the body slot and loads its UTI by
    /// EquippedRes. If the UTI cannot be read, the creature is treated as unarmoured.
    /// </summary>
    public static ObjectModel ForCreature(GameData data, GffStruct utc)
    {
        (int BaseItem, int TextureVariation)? armor = null;
        var body = utc.GetList("Equip_ItemList").FirstOrDefault(s => s.StructType == BodyArmorSlot);
        if (body != null && data.TryReadGff(body.GetString("EquippedRes", ""), ResourceType.Uti) is { } uti)
        {
            armor = (uti.Root.GetInt("BaseItem", 0), uti.Root.GetInt("TextureVar", 1));
        }
        return ForCreature(data,
            utc.GetInt("Appearance_Type", 0),
            utc.GetInt("TextureVar", 1),
            armor,
            utc.GetInt("DuplicatingHead", NoDuplicatingHead),
            utc.GetInt("UseBackupHead", 0) != 0);
    }

    public static ObjectModel ForCreature(GameData data, CreatureObject creature)
    {
        (int BaseItem, int TextureVariation)? armor = creature.Equipment.TryGetValue(1, out var body) ? (body.BaseItem, body.TextureVariation) : null;
        return ForCreature(data, creature.AppearanceType, creature.TextureVariation, armor, creature.DuplicatingHead, creature.UseBackupHead);
    }

    /// <summary>
    /// Armor replaces the creature's texture variation and sets the body letter from baseitems
    /// bodyvar, but only when that value is a single character. Rows whose modeltype is not "B" use
    /// one race model, with racetex kept only if that texture exists and a head row of -1.
    /// </summary>
    public static ObjectModel ForCreature(GameData data, int row, int defaultTextureVariation, (int BaseItem, int TextureVariation)? armor, int duplicatingHead = NoDuplicatingHead, bool useBackupHead = false)
    {
        var appearance = data.Get2DA("appearance");
        var modelType = appearance.GetString(row, "modeltype");
        var bodyLetter = "a";
        var textureVariation = defaultTextureVariation;
        if (armor is { } pair)
        {
            var letter = data.Get2DA("baseitems").GetString(pair.BaseItem, "bodyvar");
            if (letter is { Length: 1 })
            {
                bodyLetter = letter.ToLowerInvariant();
            }
            textureVariation = pair.TextureVariation;
        }
        if (!string.Equals(modelType, "B", StringComparison.OrdinalIgnoreCase))
        {
            var pcModel = appearance.GetString(row, "race");
            var pcTexture = appearance.GetString(row, "racetex");
            string pcSkin = null;
            if (pcTexture != null && data.TextureExists(pcTexture))
            {
                pcSkin = pcTexture;
            }
            // The body variation number is derived from the letter, so "c" becomes 3.
            return pcModel == null ? null : new ObjectModel(pcModel, pcSkin, null, appearance.GetString(row, "envmap"), null, row, -1, armor is not null, bodyLetter[0] - 'a' + 1);
        }
        return BodyAndHead(data, appearance, row, bodyLetter, textureVariation, armor is not null, duplicatingHead, useBackupHead);
    }

    /// <summary>
    /// Clamps the variation to 1..14 in TSL or 1..10 otherwise; for example, 12 outside TSL becomes
    /// 10, letter "j". Any letter other than "a" is reported as armoured.
    /// </summary>
    public static ObjectModel ForCreatureBody(GameData data, int row, int bodyVariation, int textureVariation)
    {
        var appearance = data.Get2DA("appearance");
        if (!string.Equals(appearance.GetString(row, "modeltype"), "B", StringComparison.OrdinalIgnoreCase))
        {
            return ForCreature(data, row, textureVariation, null);
        }
        var last = data.IsTsl ? 14 : 10;
        var letter = (char)('a' + Math.Clamp(bodyVariation, 1, last) - 1);
        return BodyAndHead(data, appearance, row, letter.ToString(), textureVariation, letter != 'a');
    }

    /// <summary>
    /// Uses the model column for the letter, falling back to modela. Returns null only when both
    /// are absent.
    /// </summary>
    private static ObjectModel BodyAndHead(GameData data, TwoDATable appearance, int row, string letter, int textureVariation, bool armoured, int duplicatingHead = NoDuplicatingHead, bool useBackupHead = false)
    {
        var model = appearance.GetString(row, "model" + letter) ?? appearance.GetString(row, "modela");
        if (model == null)
        {
            return null;
        }
        // Variations below 1 are raised to 1 so the two-digit suffix stays valid.
        textureVariation = Math.Max(1, textureVariation);
        var skin = appearance.GetString(row, "tex" + letter);
        if (skin != null)
        {
            // Tries the skin with the variation suffix, then "01", then bare. For tex "pmbj" and
            // variation 3, the candidates are pmbj03, pmbj01 and pmbj. If none exist, skin becomes
            // null.
            skin = new[] { $"{skin}{textureVariation:D2}", skin + "01", skin }.FirstOrDefault(data.TextureExists);
        }
        string head = null;
        var headRow = HeadRow(appearance, row, useBackupHead, duplicatingHead) ?? -1;
        if (headRow >= 0)
        {
            var heads = data.Get2DA("heads");
            head = heads.GetString(headRow, "head");
            // A row past the end is logged once. The cell read above may still have returned the
            // table's default head.
            if (headRow >= heads.RowCount)
            {
                data.LogOnce($"appearance.2da row {row}: head row {headRow} is past the end of heads.2da ({heads.RowCount} rows)" +
                             (head == null ? ", no head drawn" : ", the table's default '" + head + "' used"));
            }
        }
        // The head row is reported as -1 whenever no head name was found.
        return new ObjectModel(model, skin, head, appearance.GetString(row, "envmap"), null, row, head == null ? -1 : headRow, armoured, letter[0] - 'a' + 1);
    }

    /// <summary>
    /// Any override other than 255 wins, even a negative one. Returns null when the selected head
    /// column does not exist.
    /// </summary>
    public static int? HeadRow(TwoDATable appearance, int row, bool useBackupHead = false, int headOverride = NoDuplicatingHead)
    {
        if (headOverride != NoDuplicatingHead)
        {
            return headOverride;
        }
        var headColumn = appearance.ColumnIndex(useBackupHead ? "backuphead" : "normalhead");
        return headColumn < 0 ? null : appearance.GetInt(row, headColumn);
    }

    /// <summary>
    /// Lower goodEvil means darker tiers: 25 gives "headtexve", and anything above 40 gives null,
    /// meaning no alignment head.
    /// </summary>
    public static string HeadTierColumn(int goodEvil)
    {
        return goodEvil <= 10
            ? "headtexvvve"
            : goodEvil <= 20 ? "headtexvve" : goodEvil <= 30 ? "headtexve" : goodEvil <= 40 ? "headtexe" : null;
    }

    /// <summary>
    /// Body textures go evil at or below 40 in TSL and 30 otherwise.
    /// </summary>
    public static int EvilBodyThreshold(GameKind kind)
    {
        return kind == GameKind.TSL ? 40 : 30;
    }

    /// <summary>
    /// Only these four TSL armor body variations have an evil texture column.
    /// </summary>
    public static string TslArmouredEvilColumn(int bodyVariation)
    {
        return bodyVariation switch
        {
            2 => "texbevil",
            9 => "texievil",
            12 => "texlevil",
            14 => "texmevil",
            _ => null
        };
    }

    /// <summary>
    /// Both slots start as Restore. A tier head texture becomes Replace if it exists, otherwise
    /// Keep. In TSL, when no tier cell exists, alttexture is applied without an existence check.
    /// The body texture uses the cell plus "01": in K1 at goodEvil 25 unarmoured, texaevil "x"
    /// becomes "x01". Armoured bodies outside TSL are never changed.
    /// </summary>
    public static AlignmentTextureSet AlignmentTextures(GameData data, GameKind kind, int appearanceRow, int headRow, bool armoured, int bodyVariation, int goodEvil)
    {
        var heads = TryTable(data, "heads");
        var appearance = TryTable(data, "appearance");

        var head = AlignmentTexture.Restore;
        var headColumn = HeadTierColumn(goodEvil);
        var headTexture = headColumn == null || heads == null ? null : Cell(heads, headRow, headColumn);
        if (headTexture != null)
        {
            head = data.TextureExists(headTexture) ? AlignmentTexture.Replace(headTexture) : AlignmentTexture.Keep;
        }
        else if (kind == GameKind.TSL && heads != null)
        {
            var altTexture = Cell(heads, headRow, "alttexture");
            if (altTexture != null)
            {
                head = AlignmentTexture.Replace(altTexture);
            }
        }

        var body = AlignmentTexture.Restore;
        var bodyColumn = goodEvil > EvilBodyThreshold(kind)
            ? null
            : !armoured ? "texaevil" : kind == GameKind.TSL ? TslArmouredEvilColumn(bodyVariation) : null;
        if (bodyColumn != null && appearance != null && Cell(appearance, appearanceRow, bodyColumn) is { } bodyTexture)
        {
            var variation = bodyTexture + "01";
            body = data.TextureExists(variation) ? AlignmentTexture.Replace(variation) : AlignmentTexture.Keep;
        }
        return new AlignmentTextureSet(head, body);
    }

    /// <summary>
    /// Returns null on the same three exceptions so that callers can skip a missing table.
    /// </summary>
    private static TwoDATable TryTable(GameData data, string name)
    {
        try
        {
            return data.Get2DA(name);
        }
        catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null for a negative or past-end row or an unknown column, so no table default is read.
    /// </summary>
    private static string Cell(TwoDATable table, int row, string column)
    {
        var index = table.ColumnIndex(column);
        return row < 0 || row >= table.RowCount || index < 0 ? null : table.GetString(row, index);
    }

    /// <summary>
    /// Applies only in TSL to an armoured creature tagged "handmaiden". Clothed at goodEvil 40 or
    /// below maps to row 669, clothed above 40 to 454, and not clothed to 638. Row is null when the
    /// creature already uses the target row.
    /// </summary>
    public static HandmaidenStep? HandmaidenDisguise(GameKind kind, string tag, bool armoured, int bodyVariation, int goodEvil, int currentRow)
    {
        if (kind != GameKind.TSL || !armoured || !string.Equals(tag, "handmaiden", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var clothed = bodyVariation == ClothedBodyVariation;
        var row = clothed ? goodEvil <= 40 ? HandmaidenEvilClothingRow : HandmaidenRow : HandmaidenHeadRow;
        return new HandmaidenStep(row != currentRow ? row : null, clothed);
    }

    public static string EnvMapOverride(string column, string areaDefault)
    {
        // A blank column or "DEFAULT" defers to the area's cube map.
        var cube = string.IsNullOrWhiteSpace(column) || column.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) ? areaDefault : column;
        return string.IsNullOrWhiteSpace(cube) ? null : cube.Trim();
    }

    /// <summary>
    /// Negative ids and empty baseresref cells both give null.
    /// </summary>
    public static string PortraitTexture(GameData data, int portraitId)
    {
        if (portraitId < 0)
        {
            return null;
        }
        var portraits = data.Get2DA("portraits");
        var texture = portraits.GetString(portraitId, "baseresref");
        return string.IsNullOrEmpty(texture) ? null : texture;
    }

    /// <summary>
    /// Uses the same tiers as HeadTierColumn, but above 40 it returns the base column instead of
    /// null.
    /// </summary>
    public static string PortraitTierColumn(int goodEvil)
    {
        return goodEvil <= 10
            ? "baseresrefvvve"
            : goodEvil <= 20 ? "baseresrefvve" : goodEvil <= 30 ? "baseresrefve" : goodEvil <= 40 ? "baseresrefe" : "baseresref";
    }

    /// <summary>
    /// An empty tier cell falls back to the base portrait.
    /// </summary>
    public static string PortraitTexture(GameData data, int portraitId, int goodEvil)
    {
        if (portraitId < 0)
        {
            return null;
        }
        var column = PortraitTierColumn(goodEvil);
        if (column != "baseresref")
        {
            var tier = data.Get2DA("portraits").GetString(portraitId, column);
            if (!string.IsNullOrEmpty(tier))
            {
                return tier;
            }
        }
        return PortraitTexture(data, portraitId);
    }

    public static string PortraitTexture(GameData data, CreatureObject creature)
    {
        return PortraitTexture(data, creature.PortraitId, creature.GoodEvil);
    }

    /// <summary>
    /// Returns the first row marked forpc = 1 whose plain, small or large appearance matches, or -1
    /// if none does.
    /// </summary>
    public static int PlayerPortrait(GameData data, int appearance)
    {
        var portraits = data.Get2DA("portraits");
        for (var row = 0; row < portraits.RowCount; row++)
        {
            if (portraits.GetInt(row, "forpc") != 1)
            {
                continue;
            }
            if (portraits.GetInt(row, "appearancenumber") == appearance ||
                portraits.GetInt(row, "appearance_s") == appearance ||
                portraits.GetInt(row, "appearance_l") == appearance)
            {
                return row;
            }
        }
        return -1;
    }

    public static int PlayerAppearance(GameData data, int portrait, int classId)
    {
        var portraits = data.Get2DA("portraits");
        // Class ids map to the large or small appearance column differently in TSL and K1.
        var column = data.IsTsl
            ? classId switch { 3 => "appearance_l", 4 => "appearance_s", _ => "appearancenumber" }
            : classId switch { 0 => "appearance_l", 2 => "appearance_s", _ => "appearancenumber" };
        // A missing class-specific cell falls back to appearancenumber, then to -1.
        return portraits.GetInt(portrait, column) ?? portraits.GetInt(portrait, "appearancenumber") ?? -1;
    }
}

/// <summary>
/// Holds head-look settings; Default mirrors the fallbacks in HeadLook.
/// </summary>
public sealed record HeadLookColumns(bool Track, float ArcH, float ArcV, string Bone)
{
    public static readonly HeadLookColumns Default = new(false, ObjectAppearance.DefaultHeadArc, 30f, "hturn_g");
}
