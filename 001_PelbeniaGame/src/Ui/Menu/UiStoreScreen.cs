/*
 * Wraps the store scene. Create instantiates the packed scene, and _Ready looks up the mode and
 * filter switches, the item list, the description and the stat table by node path. _Ready then
 * adds four stat rows (credits, cost, amount, on hand), of which the last starts hidden. Callers
 * push glyphs, stats and prompts in, and StatsText and PromptsText read them back as flat strings.
 * The public properties stay null until _Ready has run, so the setters are usable only after the
 * node enters the tree.
 */
using System.Collections.Generic;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>StoreScreen.gui as a Godot composite: the store list, a details panel with the
/// description and stat rows, and the prompt bar under the window.</summary>
public partial class UiStoreScreen : Control
{
    public const string ScenePath = "res://Ui/Menu/StoreScreen.tscn";

    private UiPromptBar _prompts;
    private UiStatRow _credits;
    private UiStatRow _cost;
    private UiStatRow _amount;
    private UiStatRow _onHand;

    public UiViewSwitch Modes { get; private set; }

    public UiViewSwitch Filter { get; private set; }

    public UiItemList List { get; private set; }

    public UiDescriptionPanel Description { get; private set; }

    public UiPromptBar Prompts => _prompts;

    /// <summary>
    /// Instantiate&lt;UiStoreScreen&gt; throws if the scene's root node isn't a UiStoreScreen.
    /// </summary>
    public static UiStoreScreen Create() => GD.Load<PackedScene>(ScenePath).Instantiate<UiStoreScreen>();

    public override void _Ready()
    {
        Modes = GetNode<UiViewSwitch>("Window/Modes");
        Filter = GetNode<UiViewSwitch>("Window/Filter");
        List = GetNode<UiItemList>("Window/List");
        Description = GetNode<UiDescriptionPanel>("Window/Details/Description");
        var stats = GetNode<UiStatTable>("Window/Details/Stats");
        // The rows start with empty labels, which SetStats and SetOnHand fill in later.
        _credits = stats.Add("", false);
        _cost = stats.Add("", false);
        _amount = stats.Add("", false);
        _onHand = stats.Add("", false);
        // The on-hand row stays hidden until SetOnHand receives a non-null label.
        _onHand.Visible = false;
        _prompts = GetNode<UiPromptBar>("Window/PromptsBox/Prompts");
        UiHintsFooter.Attach(GetNode<Control>("Window"), GetNode<Control>("Window/PromptsBox"), _prompts);
        _prompts.Clickable = true;
        List.ScreenFocus = true;
        List.Interactive = true;
    }

    public override void _ExitTree()
    {
        // Clears glyphs on the same four controls that the Glyphs setter fills.
        _prompts.Glyphs = null;
        Modes.Glyphs = null;
        Filter.Glyphs = null;
        Description.Glyphs = null;
    }

    internal Pelbenia.Game.Gui.Prompts.PromptGlyphs Glyphs
    {
        set
        {
            _prompts.Glyphs = value;
            Modes.Glyphs = value;
            Filter.Glyphs = value;
            Description.Glyphs = value;
        }
    }

    /// `tooDear` paints the cost in the error colour.
    internal void SetStats(string creditsLabel, string credits, string costLabel, string cost,
        string amountLabel, string amount, bool tooDear = false)
    {
        _credits.Label = creditsLabel;
        _credits.Value = credits;
        _cost.Label = costLabel;
        _cost.Value = cost;
        // An unaffordable cost takes the Combat colour role, and any other cost uses body text.
        _cost.ValueRole = tooDear ? UiColorRole.Combat : UiColorRole.BodyText;
        _amount.Label = amountLabel;
        _amount.Value = amount;
    }

    internal void SetOnHand(string label, string value)
    {
        // A null label hides the row and blanks its label, but the value is still assigned.
        _onHand.Visible = label != null;
        _onHand.Label = label ?? "";
        _onHand.Value = value;
    }

    /// <summary>
    /// Spaces in the cost label become underscores so that the key is one token: a label "Buy
    /// Price" with value 50 gives "Buy_Price=50".
    /// </summary>
    internal string StatsText => $"credits={_credits.Value} {_cost.Label.Replace(' ', '_')}={_cost.Value} amount={_amount.Value}"
        + (_onHand.Visible ? $" ininventory={_onHand.Value}" : "");

    internal void SetPrompts(IReadOnlyList<Pelbenia.Core.Input.Prompt> prompts)
    {
        // Copies the prompts into _shown so that PromptsText reports exactly what was last passed,
        // regardless of later changes to the caller's list.
        _shown.Clear();
        _shown.AddRange(prompts);
        _prompts.SetPrompts(_shown);
    }

    private readonly List<Pelbenia.Core.Input.Prompt> _shown = new(3);

    internal string PromptsText
    {
        get
        {
            var text = new System.Text.StringBuilder();
            foreach (var prompt in _shown)
            {
                // Joins the labels with ", " and appends "(greyed)" to disabled ones, for example
                // "Buy, Back(greyed)".
                text.Append(text.Length > 0 ? ", " : "").Append(prompt.Label).Append(prompt.Disabled ? "(greyed)" : "");
            }

            return text.ToString();
        }
    }
}
