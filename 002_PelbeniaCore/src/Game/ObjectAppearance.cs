using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>Resolves a static object's model: a blueprint's appearance row in <c>baseitems.2da</c>, <c>placeables.2da</c> or <c>genericdoors.2da</c> gives its MDL, its armour variant and its modelvariation swaps.</summary>
public static class ObjectAppearance
{
    private const int BodyArmorSlot = 2;
    public const string HeadHookNode = "headhook";

    /// <summary>The Move Rate fallback when a creature omits both it and the legacy Walk Rate.</summary>
    public const int DefaultMovementRate = 7;
    /// <summary>The creaturespeed row that names an immobile creature.</summary>
    public const int ImmobileMovementRate = 1;
    /// <summary>The stealth walk rate a humanoid's default row steps at; appearance.2da's <c>driveanimwalk</c> overrides it where set.</summary>
    public const float DefaultStealthWalkRate = 2.0f;
    /// <summary>The creaturespeed row a creature's default movement resolves to.</summary>
    public const int PlayerMovementRate = 0;
    /// <summary>appearance.2da's <c>head_arc_h</c> fallback: the horizontal half-arc the head may turn within.</summary>
    public const float DefaultHeadArc = 40.0f;
    /// <summary>The head override value that names no head of its own.</summary>
    public const int NoDuplicatingHead = 255;
    public const int ClothedBodyVariation = 2;

    /// <summary>
    /// A blueprint's stored Move Rate: the MovementRate key where the blueprint carries it, else the legacy WalkRate key,
    /// the default movement rate where both are missing.
    /// </summary>
    public static int MovementRate(GffStruct utc) => utc.Contains("MovementRate") ? utc.GetInt("MovementRate", PlayerMovementRate) : utc.GetInt("WalkRate", DefaultMovementRate);

    /// <summary>
    /// Resolves a fallback Move Rate to a creaturespeed row: the default rate looks up the row appearance.2da's
    /// <c>moverate</c> column names, and any other rate names its row directly.
    /// </summary>
    public static int MovementRow(GameData data, int appearanceRow, int movementRate)
    {
        // An explicit rate is returned before any table is loaded, so it needs neither
        // appearance.2da nor creaturespeed.2da.
        if (movementRate != DefaultMovementRate)
        {
            return movementRate;
        }

        try
        {
            return ResolveMovementRow(data.Get2DA("creaturespeed"), data.Get2DA("appearance").GetString(appearanceRow, "moverate"), movementRate);
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return movementRate;
        }
    }

    private static int ResolveMovementRow(TwoDATable speeds, string? moveRate, int movementRate)
    {
        if (movementRate != DefaultMovementRate)
        {
            return movementRate;
        }

        for (int row = 0; row < speeds.RowCount; row++)
        {
            // The first row whose 2daname matches, ignoring case, wins. A name that matches no row
            // gives row 0 rather than an error.
            if (moveRate != null && string.Equals(speeds.GetString(row, "2daname"), moveRate, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        return PlayerMovementRate;
    }

    private static int? NamedRow(TwoDATable speeds, string name)
    {
        for (int row = 0; row < speeds.RowCount; row++)
        {
            if (string.Equals(speeds.GetString(row, "2daname"), name, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// <c>creaturespeed.2da</c>'s walk and run rate columns for a creature's creaturespeed row, 0 where a column is missing,
    /// with appearance.2da's loop distances and stealth walk rate; a missing table or row gives the default movement.
    /// </summary>
    public static CreatureMovement Movement(GameData data, int appearanceRow, int movementRate = DefaultMovementRate)
    {
        // These defaults are set before the try, so a missing or unreadable appearance table still
        // gives zero loop distances and the 2.0 stealth rate.
        float walkLoopDistance = 0.0f;
        float runLoopDistance = 0.0f;
        float stealthWalkRate = DefaultStealthWalkRate;
        string? moveRate = null;
        try
        {
            TwoDATable appearance = data.Get2DA("appearance");
            walkLoopDistance = appearance.GetFloat(appearanceRow, "walkdist") ?? 0.0f;
            runLoopDistance = appearance.GetFloat(appearanceRow, "rundist") ?? 0.0f;
            // Only a positive driveanimwalk replaces the stealth rate; zero, negative or empty
            // keeps 2.0.
            if (appearance.GetFloat(appearanceRow, "driveanimwalk") is { } driveAnimWalk and > 0.0f)
            {
                stealthWalkRate = driveAnimWalk;
            }

            // A null moverate matches no creaturespeed name, so the default rate then resolves to
            // row 0.
            moveRate = appearance.GetString(appearanceRow, "moverate");
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
        }

        try
        {
            TwoDATable speeds = data.Get2DA("creaturespeed");
            int row = ResolveMovementRow(speeds, moveRate, movementRate);
            // A stored rate other than 7 is used directly as the row number, so an out-of-range
            // value such as 50 lands here and keeps the appearance values read above.
            if (row < 0 || row >= speeds.RowCount)
            {
                return DefaultMovement with { WalkLoopDistance = walkLoopDistance, RunLoopDistance = runLoopDistance, StealthWalkRate = stealthWalkRate };
            }

            float walkRate = speeds.GetFloat(row, "walkrate") ?? 0.0f;
            // Only row 0 borrows NORM's walk rate. Its run rate still comes from row 0, and a NORM
            // row with an empty walkrate cell leaves row 0's value.
            if (row == PlayerMovementRate)
            {
                // Row 0 reads NORM's walk rate instead where the table names that row
                int? normRow = NamedRow(speeds, NormRowName);
                if (normRow is { } normRowIndex)
                {
                    walkRate = speeds.GetFloat(normRowIndex, "walkrate") ?? walkRate;
                }
            }

            // Immobile is decided purely by the resolved row being 1, not by the rates read from
            // it.
            return new CreatureMovement(walkRate, speeds.GetFloat(row, "runrate") ?? 0.0f, row.Equals(ImmobileMovementRate), walkLoopDistance, runLoopDistance, stealthWalkRate);
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return DefaultMovement with { WalkLoopDistance = walkLoopDistance, RunLoopDistance = runLoopDistance, StealthWalkRate = stealthWalkRate };
        }
    }

    // creaturespeed.2da's row whose walk rate a row-0 creature takes.
    private const string NormRowName = "NORM";

    // The creature movement fallback: a 1.7f walk rate and 5.4f run rate over 0f loop distances.
    public static readonly CreatureMovement DefaultMovement = new(1.7f, 5.4f, false, 0.0f, 0.0f, DefaultStealthWalkRate);

    /// <summary>appearance.2da's <c>head_arc_h</c>, the horizontal half-arc the head may turn within, 40f where the column is
    /// empty or the table is missing.</summary>
    public static float HeadArc(GameData data, int appearanceRow)
    {
        try
        {
            return data.Get2DA("appearance").GetFloat(appearanceRow, "head_arc_h") ?? 40.0f;
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return 40.0f;
        }
    }

    /// <summary>
    /// appearance.2da's <c>groundtilt</c>: whether the creature's model aligns onto the ground it stands on.
    /// </summary>
    public static bool GroundTilt(GameData data, int appearanceRow)
    {
        try
        {
            // An empty groundtilt cell reads as 0, so the model does not tilt.
            return data.Get2DA("appearance").GetInt(appearanceRow, "groundtilt").GetValueOrDefault() != 0;
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// appearance.2da's head-look columns: whether the head tracks, the arcs the look clamps to, and the bone it turns on;
    /// a missing table or empty cell gives the creature defaults.
    /// </summary>
    public static HeadLookColumns HeadLook(GameData data, int appearanceRow)
    {
        try
        {
            TwoDATable appearance = data.Get2DA("appearance");
            // Each cell falls back on its own, so a row can set one arc and take the default for
            // the other. An empty bone turns on hturn_g.
            string? bone = appearance.GetString(appearanceRow, "headbone");
            return new HeadLookColumns(
                appearance.GetInt(appearanceRow, "headtrack").GetValueOrDefault() != 0,
                appearance.GetFloat(appearanceRow, "head_arc_h") ?? 40.0f,
                appearance.GetFloat(appearanceRow, "head_arc_v") ?? 30.0f,
                string.IsNullOrEmpty(bone) ? "hturn_g" : bone);
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return HeadLookColumns.Default;
        }
    }

    /// <summary>
    /// One appearance.2da row's collision footprint: personal space around the bounding box, the creature radius the
    /// perception and stealth checks read, the height, and the camera space.
    /// </summary>
    public static CollisionSize Collision(GameData data, int appearanceRow)
    {
        // Unlike the lookups above, a failure to load the table here is not caught.
        TwoDATable appearance = data.Get2DA("appearance");
        // creperspace falls back to this row's own perspace, not to the 0.6 default. Camera space
        // stays null when empty rather than taking 120.
        float personalSpace = appearance.GetFloat(appearanceRow, "perspace") ?? CollisionSize.Default.PersonalSpace;
        return new CollisionSize(
            personalSpace,
            appearance.GetFloat(appearanceRow, "creperspace") ?? personalSpace,
            appearance.GetFloat(appearanceRow, "height") ?? CollisionSize.Default.Height,
            appearance.GetFloat(appearanceRow, "cameraspace"));
    }

    /// <summary>Builds a throwaway creature blueprint from an appearance row and texture variation: spawned creatures carry no blueprint of their own.</summary>
    public static GffStruct CreatureTemplate(int appearanceRow, int textureVariation = 1) => new GffStruct()
        .Set("Appearance_Type", GffFieldType.Word, (ushort)appearanceRow)
        .Set("TextureVar", GffFieldType.Byte, (byte)textureVariation)
        .Set("Equip_ItemList", GffFieldType.List, new GffList());

    /// <summary>The door a UTD's generic type resolves to.</summary>
    public static ObjectModel? ForDoor(GameData data, GffStruct utd)
    {
        // A door type with no modelname cell resolves to no model at all.
        string? modelName = data.Get2DA("genericdoors").GetString(utd.GetInt("GenericType"), "modelname");
        return modelName != null ? new ObjectModel(modelName) : null;
    }

    /// <summary>The placeable a UTP's appearance resolves to.</summary>
    public static ObjectModel? ForPlaceable(GameData data, GffStruct utp)
    {
        string? modelName = data.Get2DA("placeables").GetString(utp.GetInt("Appearance"), "modelname");
        return modelName != null ? new ObjectModel(modelName) : null;
    }

    /// <summary>
    /// The creature a UTC's appearance resolves to: a body letter off the armour it wears, else modeltype B's body
    /// letters off its own texture; head and texture variation from the UTC.
    /// </summary>
    public static ObjectModel? ForCreature(GameData data, GffStruct utc)
    {
        (int BaseItem, int Variation)? armor = null;
        // Equip_ItemList marks each entry's slot by its struct type. Only the first entry of type
        // 2 is read, and an item file that fails to read leaves the creature unarmoured.
        GffStruct? slot = utc.GetList("Equip_ItemList").FirstOrDefault(static s => s.StructType == BodyArmorSlot);
        if (slot != null && data.TryReadGff(slot.GetString("EquippedRes", ""), ResourceType.Uti) is { } uti)
        {
            armor = (uti.Root.GetInt("BaseItem"), uti.Root.GetInt("TextureVar", 1));
        }

        return ForCreature(data, utc.GetInt("Appearance_Type"), utc.GetInt("TextureVar", 1), armor, utc.GetInt("DuplicatingHead", NoDuplicatingHead), utc.GetInt("UseBackupHead") != 0);
    }

    /// <summary>
    /// The creature a live instance's appearance resolves to: its body letter off the worn armour's <c>bodyvar</c> column, or its
    /// own race's civilian body when a model switch left it bare; head and texture variation off the instance.
    /// </summary>
    public static ObjectModel? ForCreature(GameData data, CreatureObject creature)
    {
        (int BaseItem, int Variation)? armor = creature.Equipment.TryGetValue(InventorySlots.Body, out ItemObject? body)
            ? (body.BaseItem, body.TextureVariation)
            : null;
        return ForCreature(data, creature.AppearanceType, creature.TextureVariation, armor, creature.DuplicatingHead, creature.UseBackupHead);
    }

    /// <summary>
    /// The model an appearance row and texture variation resolve to: bioware header tail, the armoured variant when an armour
    /// names a body (<c>a</c> bare level to <c>l</c> heaviest) or column A when it names none, the variation's body texture
    /// (falling back to 1), the (possibly overridden) head, and the envmap column.
    /// </summary>
    /// <param name="armor">The BaseItem.2da row and texture variation to which an armour was added, or <c>null</c> for new default equipment.</param>
    public static ObjectModel? ForCreature(GameData data, int row, int defaultTextureVariation, (int BaseItem, int Variation)? armor,
        int duplicatingHead = NoDuplicatingHead, bool useBackupHead = false)
    {
        TwoDATable appearance = data.Get2DA("appearance");
        string? modelType = appearance.GetString(row, "modeltype");
        string letter = "a";
        int textureVariation = defaultTextureVariation;
        if (armor != null)
        {
            var (baseItem, variation) = armor.Value;
            string? armorVariation = data.Get2DA("baseitems").GetString(baseItem, "bodyvar");
            // Only a single-character bodyvar picks a letter; an empty or longer cell leaves
            // letter a.
            if (armorVariation != null && armorVariation.Length == 1)
            {
                letter = armorVariation.ToLowerInvariant();
            }

            // The armour's variation replaces the creature's own even when bodyvar named no
            // letter.
            textureVariation = variation;
        }

        // Rows off modeltype B take their model from the race column. The body letter then only
        // feeds the body-variation index passed on.
        if (!string.Equals(modelType, "B", StringComparison.OrdinalIgnoreCase))
        {
            string? creatureModelName = appearance.GetString(row, "race");
            // The race texture is used only where the texture exists
            string? creatureHeadTexture = appearance.GetString(row, "racetex") is { } headTexture && data.TextureExists(headTexture) ? headTexture : null;
            return creatureModelName != null
                ? new ObjectModel(creatureModelName, creatureHeadTexture, null, appearance.GetString(row, "envmap"), null, row, -1, armor != null, letter[0] - 'a' + 1)
                : null;
        }

        return BodyAndHead(data, appearance, row, letter, textureVariation, armored: armor != null, duplicatingHead, useBackupHead);
    }

    /// <summary>
    /// A modeltype-B row's body and head at an explicit letter and variation, for the model scan that enumerates
    /// a body slot's models and the previews that render one: a missing letter falls back to <c>modela</c>,
    /// a missing variation falls back like the live resolution does, and the head carries the (possibly
    /// overridden) head column. Rows off modeltype B ignore the letter and the variation: no body slot varies on them.
    /// </summary>
    public static ObjectModel? ForCreatureBody(GameData data, int row, int bodyVariation, int textureVariation)
    {
        TwoDATable appearance = data.Get2DA("appearance");
        if (!string.Equals(appearance.GetString(row, "modeltype"), "B", StringComparison.OrdinalIgnoreCase))
        {
            return ForCreature(data, row, textureVariation, null);
        }

        // bodyVariation is clamped into a..n for TSL and a..j otherwise: 0 gives a, and 20 gives n
        // or j.
        int maxLetter = data.IsTsl ? 14 : 10;
        char letter = (char)('a' + Math.Clamp(bodyVariation, 1, maxLetter) - 1);
        return BodyAndHead(data, appearance, row, letter.ToString(), textureVariation, armored: letter != 'a', duplicatingHead: NoDuplicatingHead, useBackupHead: false);
    }

    /// <summary>
    /// A body letter's texture for one variation, <c>{cell}01</c> filling in where the row's own variation texture is not in
    /// the stream: the name is built from the letter's <c>tex</c> cell by appending the two-digit variation number.
    /// </summary>
    public static string BodyTextureName(string cell, int textureVariation, Func<string, bool> textureExists)
    {
        // D2 pads to at least two digits. Cell abc with variation 3 gives abc03, variation 0 or
        // less gives abc01, and 120 gives abc120.
        string variation = $"{cell}{Math.Max(1, textureVariation):D2}";
        return textureExists(variation) ? variation : cell + "01";
    }

    private static ObjectModel? BodyAndHead(GameData data, TwoDATable appearance, int row, string letter, int textureVariation, bool armored,
        int duplicatingHead = NoDuplicatingHead, bool useBackupHead = false)
    {
        // A letter with no model cell uses modela, while the body texture still reads that
        // letter's own tex cell.
        string? modelName = appearance.GetString(row, "model" + letter) ?? appearance.GetString(row, "modela");
        if (modelName == null)
        {
            return null;
        }

        // The variation is floored at 1 here too, so a 0 from the blueprint reads the 01 texture.
        textureVariation = Math.Max(1, textureVariation);
        string? bodyTexture = appearance.GetString(row, "tex" + letter) is { } cell ? BodyTextureName(cell, textureVariation, data.TextureExists) : null;

        // -1 stands for no head. A negative override from HeadRow also lands here and draws no
        // head.
        int headRowIndex = HeadRow(appearance, row, useBackupHead, duplicatingHead) ?? -1;
        string? head = null;
        if (headRowIndex >= 0)
        {
            TwoDATable heads = data.Get2DA("heads");
            head = heads.GetString(headRowIndex, "head");
            // The head is read before the row-count check so the log line can report what the
            // out-of-range read produced.
            if (headRowIndex >= heads.RowCount)
            {
                data.LogOnce($"appearance.2da row {row}: head row {headRowIndex} is past the end of heads.2da ({heads.RowCount} rows)"
                    + (head == null ? ", no head drawn" : $", the table's default '{head}' used"));
            }
        }

        return new ObjectModel(modelName, bodyTexture, head, appearance.GetString(row, "envmap"), null, row,
            head == null ? -1 : headRowIndex, armored, letter[0] - 'a' + 1);
    }

    /// <summary>
    /// The heads.2da row a head reads: an explicit override (whatever it holds) wins, else useBackupHead reads
    /// <c>backuphead</c> over <c>normalhead</c>; a missing column gives none.
    /// </summary>
    public static int? HeadRow(TwoDATable appearance, int row, bool useBackupHead = false, int headOverride = NoDuplicatingHead)
    {
        // Only 255 defers: an explicit 0 names heads.2da's row 0
        if (headOverride != NoDuplicatingHead)
        {
            // The override is returned unchecked: a negative value or one past heads.2da's end is
            // passed through as it stands.
            return headOverride;
        }

        // ColumnIndex gives -1 for a missing column, so a table without the head column yields
        // null rather than throwing.
        int column = appearance.ColumnIndex(useBackupHead ? "backuphead" : "normalhead");
        return column >= 0 ? appearance.GetInt(row, column) : null;
    }

    /// <summary>
    /// The heads.2da column a goodEvil alignment's head texture tier reads, <c>null</c> above 40.
    /// </summary>
    public static string HeadTierColumn(int goodEvil) => goodEvil switch
    {
        <= 10 => "headtexvvve",
        <= 20 => "headtexvve",
        <= 30 => "headtexve",
        <= 40 => "headtexe",
        _ => null
    };

    /// <summary>
    /// The goodEvil value at or below which the evil body textures apply: 40 for TSL, 30 otherwise.
    /// </summary>
    public static int EvilBodyThreshold(GameKind kind) => kind == GameKind.TSL ? 40 : 30;

    /// <summary>
    /// The appearance column holding the evil-tier armoured body texture: <c>texbevil</c>, <c>texievil</c>,
    /// <c>texlevil</c> and <c>texmevil</c> by variety, <c>null</c> where the game appends nothing.
    /// </summary>
    public static string? TslArmouredEvilColumn(int bodyVariation) => bodyVariation switch
    {
        2 => "texbevil",
        9 => "texievil",
        12 => "texlevil",
        14 => "texmevil",
        _ => null
    };

    /// <summary>
    /// The alignment textures of a creature model: the head swaps for its goodEvil tier's texture from the head's heads.2da
    /// row (TSL falling back to its <c>alttexture</c>), and the body, at or below the evil threshold, swaps for the evil
    /// column's <c>01</c> texture (<c>texaevil</c> unarmoured, the TSL's per-variety columns armoured). Missing textures
    /// keep their shipped one.
    /// </summary>
    public static AlignmentTextureSet AlignmentTextures(GameData data, GameKind kind, int appearanceRow, int headRow, bool armoured, int bodyVariation, int goodEvil)
    {
        TwoDATable? heads = TryTable(data, "heads");
        TwoDATable? appearance = TryTable(data, "appearance");

        AlignmentTexture head = AlignmentTexture.Restore;
        // goodEvil 25 reads headtexve. Above 40, or with no heads table, the head stays Restore
        // unless the TSL alttexture branch applies.
        string? headColumn = HeadTierColumn(goodEvil) is { } tier && heads != null ? Cell(heads, headRow, tier) : null;
        if (headColumn != null)
        {
            // A tier cell naming a texture that does not exist gives Keep; no tier cell at all
            // leaves Restore.
            head = data.TextureExists(headColumn) ? AlignmentTexture.Replace(headColumn) : AlignmentTexture.Keep;
        }
        else if (kind == GameKind.TSL && heads != null && Cell(heads, headRow, "alttexture") is { } tslAlt)
        {
            // A TSL head with no matching tier takes its flat alttexture where it has one
            head = AlignmentTexture.Replace(tslAlt);
        }

        AlignmentTexture body = AlignmentTexture.Restore;
        // Armour outside TSL never swaps the body. At goodEvil 35 the TSL threshold of 40 swaps it
        // while the other game's 30 does not.
        string? armouredColumn = goodEvil > EvilBodyThreshold(kind)
            ? null
            : armoured
                ? kind == GameKind.TSL ? TslArmouredEvilColumn(bodyVariation) : null
                : "texaevil";
        if (armouredColumn != null && appearance != null && Cell(appearance, appearanceRow, armouredColumn) is { } cell)
        {
            // The evil body always reads variation 01, whatever texture variation the creature
            // wears.
            string variation = cell + "01";
            body = data.TextureExists(variation) ? AlignmentTexture.Replace(variation) : AlignmentTexture.Keep;
        }

        return new AlignmentTextureSet(head, body);
    }

    private static TwoDATable? TryTable(GameData data, string name)
    {
        try
        {
            return data.Get2DA(name);
        }
        catch (Exception exc) when (exc is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return null;
        }
    }

    private static string? Cell(TwoDATable table, int row, string column)
    {
        int index = table.ColumnIndex(column);
        // Out-of-range rows and missing columns give null here instead of an exception, which the
        // alignment and switch lookups rely on.
        return row >= 0 && row < table.RowCount && index >= 0 ? table.GetString(row, index) : null;
    }

    /// <summary>
    /// baseitems.2da's <c>bodyvar</c> cell parsed to a 1-based variety (A = 1 .. N = 14), zero where the item names none
    /// or its <c>modeltype</c> is not <c>1</c>.
    /// </summary>
    public static int ItemBodyVariation(TwoDATable baseItems, int baseItem)
    {
        // modeltype must be exactly 1 after trimming. A bodyvar of c gives 3, and a cell starting
        // with a non-letter gives 0.
        return Cell(baseItems, baseItem, "modeltype") is not { } modelType || modelType.Trim() != "1"
            || Cell(baseItems, baseItem, "bodyvar") is not { Length: > 0 } bodyVar
            || !char.IsAsciiLetter(bodyVar[0])
            ? 0
            : char.ToUpperInvariant(bodyVar[0]) - 'A' + 1;
    }

    /// <summary>
    /// The appearance row a body letter's model cell switches to when an item is equipped: a cell of the form <c>&amp;row</c>
    /// names the target; a cell naming no row, the row itself, or no switch at all gives none. The letter is capped at
    /// <see cref="BodySwitchLetterCap"/>.
    /// </summary>
    public static int? BodyEquipSwitch(TwoDATable appearance, int row, int bodyVariation)
    {
        // bodyVariation 0 or below searches modela, and anything above 12 searches modell.
        return AppearanceSwitch(appearance, row, (char)('a' + Math.Min(Math.Max(bodyVariation, 1), BodySwitchLetterCap) - 1));
    }

    /// <summary>The letter-A switch the game queues when a byte-03 model slot is cleared: the body back to civilian garb and bare skin.</summary>
    public static int? BodyUnequipSwitch(TwoDATable appearance, int row)
    {
        return AppearanceSwitch(appearance, row, 'a');
    }

    // The last body letter a switch searches
    public const int BodySwitchLetterCap = 12;

    private static int? AppearanceSwitch(TwoDATable appearance, int row, char letter)
    {
        string? model = Cell(appearance, row, "model" + letter);
        // Only cells starting with an ampersand are switches; a plain model name gives none.
        if (model == null || model.Length <= 0 || model[0] != '&')
        {
            return null;
        }

        int target = AtoL(model.AsSpan(1));
        // A cell with no digits parses to 0, so both that and a switch back to the same row give
        // none.
        return target != 0 && target != row ? target : null;
    }

    // ATOL: a leading-whitespace-skipping, sign-honoring run of digits, saturating at int.MaxValue
    private static int AtoL(ReadOnlySpan<char> text)
    {
        int index = 0;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }

        bool negative = false;
        if (index < text.Length && (text[index] == '-' || text[index] == '+'))
        {
            // A plus sign is consumed but leaves the value positive.
            negative = text[index++] == '-';
        }

        long value = 0;
        while (index < text.Length && char.IsAsciiDigit(text[index]))
        {
            // Clamping on every digit keeps value at or below int.MaxValue, so the next multiply
            // by 10 stays well inside a long.
            value = Math.Min(value * 10 + (text[index] - '0'), int.MaxValue);
            index++;
        }

        // Negating the saturated value gives -2147483647, which still fits an int.
        return (int)(negative ? -value : value);
    }

    /// <summary>A row's envmap column where it names one data/Maps stem; the column is empty on most rows and DEFAULT names the area's envmap.</summary>
    public static string? EnvMapOverride(string? column, string? areaDefault)
    {
        // An empty column or DEFAULT in any case takes the area's value. The result is trimmed
        // afterwards, so padded names still resolve.
        string? resolved = string.IsNullOrWhiteSpace(column) || column.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) ? areaDefault : column;
        return string.IsNullOrWhiteSpace(resolved) ? null : resolved.Trim();
    }

    /// <summary>portraits.2da's base reference for a live portrait ID, null where the table names none or the ID is the sentinel.</summary>
    public static string? PortraitTexture(GameData data, int portraitId)
    {
        // Any negative ID counts as the sentinel and never touches the table. An empty cell also
        // gives null.
        return portraitId >= 0 && data.Get2DA("portraits").GetString(portraitId, "baseresref") is { Length: > 0 } texture
            ? texture
            : null;
    }

    /// <summary>
    /// The goodEvil-banded reference column for a portrait's row: <c>baseresrefvvve</c> up to 10, <c>baseresrefvve</c> up to 20,
    /// <c>baseresrefve</c> up to 30, <c>baseresrefe</c> up to 40, and the plain <c>baseresref</c> above.
    /// </summary>
    public static string PortraitTierColumn(int goodEvil)
    {
        // Bands are inclusive at the top: 10 reads baseresrefvvve, 11 reads baseresrefvve, 40
        // reads baseresrefe and 41 the plain column.
        return goodEvil <= 30 ? (goodEvil <= 10 ? "baseresrefvvve" : goodEvil <= 20 ? "baseresrefvve" : "baseresrefve")
            : goodEvil <= 40 ? "baseresrefe" : "baseresref";
    }

    /// <summary>
    /// portraits.2da's banded base reference: the goodEvil column, falling back to the plain reference where the cell or column is missing.
    /// </summary>
    public static string? PortraitTexture(GameData data, int portraitId, int goodEvil)
    {
        if (portraitId < 0)
        {
            return null;
        }

        string column = PortraitTierColumn(goodEvil);
        // The plain band skips the banded read and goes straight to baseresref.
        if (column != "baseresref")
        {
            if (data.Get2DA("portraits").GetString(portraitId, column) is { Length: > 0 } texture)
            {
                return texture;
            }
        }

        return PortraitTexture(data, portraitId);
    }

    /// <summary>The live creature's banded reference, its own goodEvil picking the band.</summary>
    public static string? PortraitTexture(GameData data, CreatureObject creature) => PortraitTexture(data, creature.PortraitId, creature.GoodEvil);

    /// <summary>The first player-selectable portraits.2da row whose appearance columns name the given appearance, -1 where none does.</summary>
    public static int PlayerPortrait(GameData data, int appearance)
    {
        TwoDATable portraits = data.Get2DA("portraits");
        for (int row = 0; row < portraits.RowCount; row++)
        {
            // A missing forpc cell reads as 0, so such rows are skipped.
            if (portraits.GetInt(row, "forpc").GetValueOrDefault() != 1)
            {
                continue;
            }

            // An empty appearance cell compares unequal, so a row matches if any one of its three
            // columns names the appearance.
            if (portraits.GetInt(row, "appearancenumber") != appearance && portraits.GetInt(row, "appearance_s") != appearance && portraits.GetInt(row, "appearance_l") != appearance)
            {
                continue;
            }

            return row;
        }

        return -1;
    }

    /// <summary>
    /// The portraits.2da appearance a portrait and class resolve to: the proportion column is picked off the class,
    /// falling back to <c>appearancenumber</c>, and -1 where that is empty too.
    /// </summary>
    public static int PlayerAppearance(GameData data, int portrait, int classId)
    {
        TwoDATable portraits = data.Get2DA("portraits");
        // The class IDs that pick the large and small columns differ between TSL and the other
        // game.
        string metric = data.IsTsl
            ? classId switch { 3 => "appearance_l", 4 => "appearance_s", _ => "appearancenumber" }
            : classId switch { 0 => "appearance_l", 2 => "appearance_s", _ => "appearancenumber" };
        // An empty proportion cell falls back to appearancenumber before giving -1.
        return portraits.GetInt(portrait, metric) is { } appearance
            ? appearance
            : portraits.GetInt(portrait, "appearancenumber") ?? -1;
    }
}
