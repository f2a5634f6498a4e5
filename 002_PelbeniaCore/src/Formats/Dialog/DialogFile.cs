/*
 * Turns a dialog GFF into a DialogFile: Read pulls the root fields, then builds entry and reply
 * nodes through Nodes and the starting and child links through Links, and each of those builds its
 * scripts through Script with fixed parameter label arrays. A VoiceRule made once per read carries
 * the game, the optional alien tables and the owner race into every Nodes call. One field lookup
 * for node structs and one for link structs are created in Read and handed to every Nodes and
 * Links call.
 */
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Dialog;

/// <summary>A K1 or K2 dialog, its starting points and the nodes it is read into.</summary>
/// <remarks>
/// The .dlg is a GFF whose root carries three lists, EntryList of NPC lines, ReplyList of PC choices and
/// StartingList of where to begin. There is one file type and the two games differ inside it rather than
/// by being two readers.
/// </remarks>
public sealed class DialogFile
{
    /// <summary>
    /// Nodes reads each entry's links from RepliesList and each reply's from EntriesList, so an
    /// entry link's Index points into Replies and a reply link's Index points into Entries.
    /// </summary>
    public required IReadOnlyList<DialogNode> Entries { get; init; }

    public required IReadOnlyList<DialogNode> Replies { get; init; }

    public required IReadOnlyList<DialogLink> Starting { get; init; }

    public required string EndConversation { get; init; }

    /// <summary>
    /// Read fills this from the GFF label EndConverAbort.
    /// </summary>
    public required string EndConversationAbort { get; init; }

    /// <summary>
    /// When the Skippable field is missing, Read passes a default of 1, so the dialog counts as
    /// skippable.
    /// </summary>
    public required bool Skippable { get; init; }

    public required int ConversationType { get; init; }

    /// <summary>The conversation type of a one-liner its owner speaks as a bark.</summary>
    public const int TypeOwnerVO = 3;

    public required int ComputerType { get; init; }

    public required string CameraModel { get; init; }

    /// <summary>
    /// Read always sets this from AmbientTrack, so the empty default only applies to a DialogFile
    /// built by hand.
    /// </summary>
    public string AmbientTrack { get; init; } = "";

    public required bool AnimatedCut { get; init; }

    public bool OldHitCheck { get; init; }

    public bool UnequipItems { get; init; }

    public bool UnequipHeadItem { get; init; }

    /// <summary>
    /// Read stores the integer DelayEntry and DelayReply fields as floats, so these never hold a
    /// fraction.
    /// </summary>
    public required float DelayEntry { get; init; }

    public required float DelayReply { get; init; }

    /// <summary>
    /// The dialog's alien race for the alienvo table, 0 when unset or on K1.
    /// </summary>
    public int AlienRaceOwner { get; init; }

    /// <summary>
    /// The stunt model per participant, read from StuntList.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Stunts { get; init; }

    /// <summary>
    /// Reads the file as K1 with no alien tables, so the K2 fields, the second link gate and the
    /// voice substitution are all skipped.
    /// </summary>
    public static DialogFile Read(GffFile gff)
    {
        return Read(gff, GameKind.K1, null);
    }

    /// <summary>
    /// Reads a dialog, and on K2 resolves which voice each line plays.
    /// </summary>
    /// <remarks>
    /// On K2 a node with an alien race, its own or the dialog owner's when it has no speaker, takes its
    /// voice from the alienvo table and is forced to show its text.
    /// </remarks>
    public static DialogFile Read(GffFile gff, GameKind game, AlienVoiceTables? alien)
    {
        GffStruct root = gff.Root;

        // The node lookup is used for every entry and reply struct, and the link lookup for every
        // link struct, including the starting list.
        GffFieldLookup node = new();
        GffFieldLookup link = new();
        bool tsl = game == GameKind.TSL;
        // The owner race is read only on TSL. On K1 it stays 0, so the owner fallback in Nodes can
        // never fire.
        VoiceRule rule = new(
            tsl,
            alien,
            tsl ? root.GetInt("AlienRaceOwner") : 0);

        return new DialogFile
        {
            AlienRaceOwner = rule.Owner,
            Entries = Nodes(root.GetList("EntryList"), "RepliesList", node, link, rule),
            Replies = Nodes(root.GetList("ReplyList"), "EntriesList", node, link, rule),
            Starting = Links(root.GetList("StartingList"), link, tsl),
            EndConversation = root.GetString("EndConversation"),
            EndConversationAbort = root.GetString("EndConverAbort"),
            Skippable = root.GetInt("Skippable", 1) != 0,
            ConversationType = root.GetInt("ConversationType"),
            ComputerType = root.GetInt("ComputerType"),
            CameraModel = root.GetString("CameraModel"),
            AmbientTrack = root.GetString("AmbientTrack"),
            AnimatedCut = root.GetBool("AnimatedCut"),
            OldHitCheck = root.GetBool("OldHitCheck"),
            UnequipItems = root.GetInt("UnequipItems") != 0,
            UnequipHeadItem = root.GetInt("UnequipHItem") != 0,
            DelayEntry = root.GetInt("DelayEntry"),
            DelayReply = root.GetInt("DelayReply"),
            Stunts = root.GetList("StuntList")
                .GroupBy(s => s.GetString("Participant"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().GetString("StuntModel"),
                    StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// linksLabel names the child list to read, so one routine serves both entries and replies.
    /// </summary>
    private static List<DialogNode> Nodes(
        GffList list, string linksLabel, GffFieldLookup node, GffFieldLookup link, VoiceRule rule)
    {
        List<DialogNode> nodes = new(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            GffFieldLookup source = node.Of(list[i]);

            // A missing Delay yields uint.MaxValue, which becomes a null Delay below instead of a
            // real wait.
            uint rawDelay = (uint)source.GetInteger("Delay", uint.MaxValue);

            string speaker = source.GetString("Speaker");
            string voResRef = source.GetString("VO_ResRef");
            string sound = source.GetString("Sound");
            int soundExists = source.GetInt("SoundExists");
            int alienRaceNode = 0;
            int emotion = 0;

            string voiceResRef;
            bool alien = false;
            bool forcesText;
            if (rule.Tsl)
            {
                alienRaceNode = source.GetInt("AlienRaceNode");
                emotion = source.GetInt("Emotion");

                // A node's own race wins. The owner race is used only when the node has no
                // speaker. For example, with AlienRaceNode 0, an empty Speaker and Owner 5, race
                // is 5; with Speaker "x" it is 0.
                int race = alienRaceNode > 0
                    ? alienRaceNode
                    : speaker.Length == 0 && rule.Owner > 0
                        ? rule.Owner
                        : 0;
                // Cell returns null when the race or emotion row is out of range or the label
                // names no column, and the node then falls back to VO_ResRef.
                string? pick = race > 0 && rule.Alien is { } tables
                    ? tables.Cell(race, emotion)
                    : null;
                if (pick is { } cell)
                {
                    voiceResRef = ResourceId.ResRefOf(cell);
                    // Both low bits are set, so the ForcesText check below always passes for an
                    // alien voice.
                    soundExists |= 1 | 2;
                    alien = true;
                }
                else
                {
                    voiceResRef = voResRef;
                    if (voiceResRef.Length == 0)
                    {
                        // With no voice to play, SoundExists is cleared, so ForcesText comes out
                        // true.
                        soundExists = 0;
                    }
                }

                forcesText = alien || voiceResRef.Length == 0;
            }
            else
            {
                // On K1 Sound takes precedence over VO_ResRef, and any Sound forces the text on,
                // even when a voice exists.
                voiceResRef = sound.Length > 0 ? sound : voResRef;
                forcesText = voiceResRef.Length == 0 || sound.Length > 0;
                if (voiceResRef.Length == 0)
                {
                    soundExists = 0;
                }
            }

            nodes.Add(new DialogNode
            {
                VoiceResRef = voiceResRef,
                IsAlienVoice = alien,
                SoundExists = soundExists,
                AlienRaceNode = alienRaceNode,
                Emotion = emotion,
                ForcesText = ((soundExists & 2) != 0 || (soundExists & 1) == 0) | forcesText,
                ShowTextFlag = forcesText,
                Index = i,
                Text = source.GetLocString("Text") ?? new LocString(),
                Speaker = speaker,
                Listener = source.GetString("Listener"),
                Script = Script(source, "Script", ActionParamA, "ActionParamStrA"),
                Script2 = Script(source, "Script2", ActionParamB, "ActionParamStrB"),
                VoResRef = voResRef,
                Sound = sound,
                Delay = rawDelay == uint.MaxValue ? null : rawDelay,
                CameraAngle = source.GetInt("CameraAngle"),
                CameraId = source.GetInt("CameraID", -1),
                CameraAnimation = source.GetInt("CameraAnimation"),
                CameraFieldOfView = source.Contains("CamFieldOfView")
                    ? source.GetFloat("CamFieldOfView")
                    : null,
                CameraVideoEffect = source.GetInt("CamVidEffect", -1),
                WaitFlags = source.GetInt("WaitFlags"),
                Fade = DialogFade.Load(
                    source.GetInt("FadeType"),
                    source.GetVector("FadeColor"),
                    source.GetFloat("FadeDelay"),
                    source.GetFloat("FadeLength")),
                CamHeightOffset = source.GetFloat("CamHeightOffset"),
                TarHeightOffset = source.GetFloat("TarHeightOffset"),
                Animations = source.GetList("AnimList")
                    .Select(a => new DialogAnimation(a.GetString("Participant"), a.GetInt("Animation")))
                    .ToList(),
                Quest = source.GetString("Quest"),
                QuestEntry = source.GetInt("QuestEntry"),
                PlotIndex = source.GetInt("PlotIndex"),
                PlotXPPercentage = source.GetFloat("PlotXPPercentage"),
                Unskippable = source.GetInt("NodeUnskippable") != 0,
                Links = Links(source.GetList(linksLabel), link, rule.Tsl)
            });
        }

        return nodes;
    }

    /// <summary>
    /// On K1 the second gate is DialogScript.None and Not, Not2 and Logic are forced false, so
    /// Passes evaluates only the Active gate.
    /// </summary>
    private static List<DialogLink> Links(GffList list, GffFieldLookup link, bool tsl)
    {
        List<DialogLink> links = new(list.Count);
        foreach (GffStruct source in list)
        {
            GffFieldLookup lookup = link.Of(source);

            links.Add(new DialogLink(
                lookup.GetInt("Index"),
                Script(lookup, "Active", ParamA, "ParamStrA"),
                tsl && lookup.GetBool("Not"),
                tsl ? Script(lookup, "Active2", ParamB, "ParamStrB") : DialogScript.None,
                tsl && lookup.GetBool("Not2"),
                tsl && lookup.GetInt("Logic") != 0,
                lookup.GetBool("IsChild"),
                lookup.GetBool("DisplayInactive")));
        }

        return links;
    }

    /// <summary>
    /// These produce ActionParam1 to ActionParam5, ActionParam1b to ActionParam5b, Param1 to Param5
    /// and Param1b to Param5b.
    /// </summary>
    private static readonly string[] ActionParamA = ParamLabels("ActionParam");
    private static readonly string[] ActionParamB = ParamLabels("ActionParam", "b");
    private static readonly string[] ParamA = ParamLabels("Param");
    private static readonly string[] ParamB = ParamLabels("Param", "b");

    /// <summary>
    /// Every script gets exactly five integer parameters, read in the order of parameterLabels,
    /// plus the single string parameter under stringLabel.
    /// </summary>
    private static DialogScript Script(
        GffFieldLookup source, string label, string[] parameterLabels, string stringLabel)
    {
        string resref = source.GetString(label);
        int[] parameters = new int[5];
        for (int i = 0; i < 5; i++)
        {
            parameters[i] = source.GetInt(parameterLabels[i]);
        }

        return new DialogScript(resref, parameters, source.GetString(stringLabel));
    }

    /// <summary>
    /// The suffix goes after the digit, so ("Param", "b") gives Param1b to Param5b.
    /// </summary>
    private static string[] ParamLabels(string prefix, string suffix = "")
    {
        return
        [
            prefix + "1" + suffix,
            prefix + "2" + suffix,
            prefix + "3" + suffix,
            prefix + "4" + suffix,
            prefix + "5" + suffix
        ];
    }

    /// <summary>What the K2 voice substitution needs, the game, the tables and the dialog's owner race.</summary>
    private readonly record struct VoiceRule(bool Tsl, AlienVoiceTables? Alien, int Owner);
}
