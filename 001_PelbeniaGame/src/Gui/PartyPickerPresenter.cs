using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The Party Selection dialogue's data behind its view control: each slot's portrait, the focused
/// companion's model in the preview, and the focused companion's details panel.
/// </summary>
internal sealed class PartyPickerPresenter
{
    /// <summary>The alpha at which a dimmed slot is drawn.</summary>
    public const float DimmedAlpha = 0.25f;

    /// <summary>The alpha factor on every slot while the picker is disabled.</summary>
    private const float DisabledAlpha = 0.4f;

    private readonly GameWorld _world;
    private readonly GuiResources _gui;
    private readonly UiPartyPicker _view;
    private readonly Func<CreatureObject, Creature> _createCreature;
    private readonly Func<string, StaticModel> _buildModel;

    /// <summary>One model per companion, built once and kept until <see cref="Release"/>.</summary>
    private readonly Dictionary<int, Creature> _models = new();
    /// <summary>
    /// Fixed at 32 slots; slots past this are neither filled nor painted.
    /// </summary>
    private readonly PartySelectionNpc?[] _npcs = new PartySelectionNpc?[32];
    /// <summary>
    /// -2 means nothing shown. It differs from every focus index, -1 included, so the next
    /// ShowFocused always updates the preview.
    /// </summary>
    private int _shownModel = -2;

    public PartyPickerPresenter(GameWorld world, GuiResources gui, UiPartyPicker view,
        Func<CreatureObject, Creature> createCreature, Func<string, StaticModel> buildModel)
    {
        _world = world;
        _gui = gui;
        _view = view;
        _createCreature = createCreature;
        _buildModel = buildModel;
    }

    /// <summary>The dialogue's layout: partyselection, else partyselect_p.</summary>
    public static GuiFile? Layout(GuiResources gui) => gui.Layout("partyselection") ?? gui.Layout("partyselect_p");

    public UiPartyPicker View => _view;

    public bool Disabled { set; get; }

    /// <summary>The companion in <paramref name="slot"/>, or null for an empty or unlit slot.</summary>
    public PartySelectionNpc? Npc(int slot) => slot < 0 || slot >= _npcs.Length ? null : _npcs[slot];

    /// <summary>Open the dialogue on <paramref name="selection"/>.</summary>
    public void Fill(PartySelection selection)
    {
        // Arranged for every slot before any is painted, so ShowSlot lands on existing slots.
        _view.SetArrangement(PartyArrangement.For(_world.Data.Install.Game, selection.SlotCount, selection.IsAvailable));
        _view.AttachPreview(() => _buildModel("charrec_light"));
        GuiFile? layout = Layout(_gui);
        for (int slot = 0; slot < selection.SlotCount && slot < _npcs.Length; slot++)
        {
            var available = selection.IsAvailable(slot);
            // Unavailable slots are cleared, so Npc returns null for them.
            _npcs[slot] = available ? _world.PartySelectionInfo(slot) : null;

            // An unavailable slot shows its layout's backing panel.
            if (!available)
            {
                // The panel comes from the fill of the layout's LBL_NA<slot> border; with no fill
                // the slot shows no texture.
                var fill = layout?.Find($"LBL_NA{slot}")?.Border?.Fill;
                _view.ShowSlot(slot, fill is { Length: > 0 } ? _gui.Texture(fill) : null, 1f, UiPartySlotLook.Unavailable);
            }
        }

        // Forces the preview to reload, so a reopened dialogue shows its model again.
        _shownModel = -2;
        Refresh(selection);
    }

    /// <summary>Paint the slots after an interaction.</summary>
    public void Refresh(PartySelection selection)
    {
        for (int slot = 0; slot < selection.SlotCount && slot < _npcs.Length; slot++)
        {
            if (!selection.IsAvailable(slot))
            {
                // Unavailable slots keep the panel Fill gave them.
                continue;
            }

            // A dimmed slot and a disabled picker each fade the portrait.
            float alpha = (selection.IsDimmed(slot) ? DimmedAlpha : 1f) * (Disabled ? DisabledAlpha : 1f);
            var look = selection.IsChosen(slot) ? UiPartySlotLook.Chosen : UiPartySlotLook.Normal;
            _view.ShowSlot(slot, _gui.Texture(_npcs[slot]?.Portrait ?? ""), alpha, look);
        }

        ShowFocused(selection);
    }

    /// <summary>The details panel and preview model of the focused companion.</summary>
    public void ShowFocused(PartySelection selection)
    {
        int index = selection.Focused;
        _view.SetFocused(index);
        PartySelectionNpc? npc = Npc(index);
        _view.ShowDetails(npc?.Name ?? "", npc == null ? "" : LevelLine(_world, _gui, npc));

        // The preview changes only when the focus moves to another companion.
        if (index != _shownModel && _view.Preview is { } preview)
        {
            // Set before the null check, so an empty focus is also remembered and not blanked
            // again each call.
            _shownModel = index;
            CreatureObject? companion = index >= 0 ? _world.PartySelectionCreature(index) : null;

            _view.ShowBarrel(companion != null);
            if (companion == null)
            {
                preview.Show(null, "good", null, "camerahook");
                return;
            }

            if (!_models.TryGetValue(index, out Creature? model))
            {
                // Built on first focus and reused after that, until Release frees it.
                _models[index] = model = _createCreature(companion);
            }

            preview.Show(model, CharacterScreen.PoseFor(companion), CharacterScreen.SceneAnimationFor(companion.GoodEvil), CharacterScreen.CameraHookFor(companion));
        }
    }

    /// <summary>Free the models and blank the preview, for closing the dialogue.</summary>
    public void Release()
    {
        _view.Preview?.Show(null, "good", null, "camerahook");
        foreach (Creature model in _models.Values)
        {
            if (model?.Visual is { } visual && Godot.GodotObject.IsInstanceValid(visual))
            {
                visual.QueueFree();
            }
        }

        _models.Clear();
        // Resets the shown index, so a preview that is reused builds its models again.
        _shownModel = -2;
    }

    /// <summary>The details panel's level line: the level abbreviation, the level and the last class.</summary>
    public static string LevelLine(GameWorld world, GuiResources gui, PartySelectionNpc npc)
    {
        string cls = npc.LastClass >= 0 ? AbilityText.ClassName(world.Data, npc.LastClass) : "";
        // String reference 32154 supplies the level abbreviation; with no last class the line ends
        // in a space.
        return $"{gui.String(CommonStrRefs.Level)} {npc.Level} {cls}";
    }

    /// <summary>One-line summary for the proof hook's party_selection probe.</summary>
    public string Describe()
    {
        string text = _view.DescribeDetails();
        // -2 prints as -1, so "nothing shown" and "empty focus" read the same.
        return $"{text} model={(_shownModel >= 0 ? _shownModel : -1)} cached={_models.Count}" + _view.DescribeSlots();
    }
}
