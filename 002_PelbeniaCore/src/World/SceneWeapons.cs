using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Which nodes of a <see cref="DialogFile"/> involve a weapon during delivery: by
/// gesture or because their scripts throw a lightsaber's power switch.
/// </summary>
public static class SceneWeapons
{
    /// <summary>
    /// <c>ExecuteScript</c>.
    /// </summary>
    private const int ExecuteScript = 8;

    /// <summary>
    /// <c>SetLightsaberPowered</c>.
    /// </summary>
    private const int SetLightsaberPowered = 421;

    /// <summary>
    /// Scans every entry and reply for a weapon gesture among its animations, or a script
    /// (<see cref="DialogNode.Script"/>, <see cref="DialogNode.Script2"/>) that powers a
    /// lightsaber, directly or through a script it executes.
    /// </summary>
    /// <param name="weaponGesture">
    /// Whether a gesture's animation id is a weapon gesture.
    /// </param>
    /// <param name="script">
    /// The program for a script name, <c>null</c> when absent.
    /// </param>
    public static WeaponNodes Scan(DialogFile dialog, Func<string, NcsProgram> script, Func<int, bool> weaponGesture)
    {
        // Per scan, remembers each script's answer; null marks a script still being searched.
        var powers = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        var entries = WeaponGestures(dialog.Entries);
        var replies = WeaponGestures(dialog.Replies);
        // An empty result returns the shared None rather than a new instance.
        return entries.Count + replies.Count > 0 ? new WeaponNodes(entries, replies) : WeaponNodes.None;

        HashSet<int> WeaponGestures(IReadOnlyList<DialogNode> nodes)
        {
            var found = new HashSet<int>();
            for (int i = 0; i < nodes.Count; i++)
            {
                DialogNode node = nodes[i];
                // The gesture test runs first, so scripts are loaded only for nodes without a
                // weapon gesture.
                if (GestureDrawnWeapon(node) || Powers(node.Script.ResRef) || Powers(node.Script2.ResRef))
                {
                    found.Add(i);
                }
            }
            return found;
        }

        bool GestureDrawnWeapon(DialogNode node)
        {
            foreach (DialogAnimation animation in node.Animations)
            {
                if (animation.Animation >= 10000 && weaponGesture(animation.Animation))
                {
                    return true;
                }
            }
            return false;
        }

        bool Powers(string name)
        {
            // An empty name means no script is attached.
            if (name.Length == 0)
            {
                return false;
            }
            if (powers.TryGetValue(name, out bool? known))
            {
                // A script reached again while still in progress reads as false, which ends
                // recursive cycles.
                return known == true;
            }
            powers[name] = null; // this script cannot be entered twice, however mutually the chains wind
            NcsProgram program = script(name);
            // A missing program powers nothing and is cached as false.
            bool powersASaber = program is not null && PowersASaber(program, Powers);
            powers[name] = powersASaber;
            return powersASaber;
        }
    }

    /// <summary>
    /// Whether executing a program can reach the power switch — its own switch, or a
    /// script it starts. The code is searched from start to end rather than walked along
    /// its jumps.
    /// </summary>
    private static bool PowersASaber(NcsProgram program, Func<string, bool> executes)
    {
        IReadOnlyList<NcsInstruction> instructions = program.Instructions;
        // Every constant script name handed to ExecuteScript, searched after this
        // program's own code.
        var called = new List<string>();
        for (int i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].Opcode != NcsOpcode.Action)
            {
                continue;
            }

            // A switch found anywhere in the code counts, reachable or not.
            if (instructions[i].Operand1 == SetLightsaberPowered)
            {
                return true;
            }

            // Only a constant name pushed right before the call is followed; computed names are
            // missed.
            if (instructions[i].Operand1 == ExecuteScript && i > 0
                && instructions[i - 1] is { Opcode: NcsOpcode.Constant, StringValue: { } target })
            {
                called.Add(target);
            }
        }

        // Own code is fully searched before following called scripts, so a direct switch returns
        // without loading others.
        foreach (string target in called)
        {
            if (executes(target))
            {
                return true;
            }
        }
        return false;
    }
}
