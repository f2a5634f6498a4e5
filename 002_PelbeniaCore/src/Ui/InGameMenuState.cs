using Pelbenia.Core.World;

namespace Pelbenia.Core.Ui;

/// <summary>
/// In-game menu state that must survive closing and reopening it — which tab was last
/// opened, the party browsers of the character and equip tabs, and which equip slot was
/// last edited.
/// </summary>
public sealed class InGameMenuState
{
	/// <summary>Which tab was last opened; null until the first one opens.</summary>
	public MenuTabId? LastTab { get; set; }

	public HubPartyBrowser CharacterHub { get; } = new();

	public HubPartyBrowser EquipHub { get; } = new();

	// Which slot the Equip tab last edited — one for the whole pane, not per member.
	private int _equipSlot = EquipRules.BodySlotIndex;

	/// <summary>Which EquipRules.Slots index is being edited.</summary>
	public int EquipSlotIndex
	{
		get => _equipSlot;
		set
		{
			// Rejecting bad values here rather than clamping keeps a wrong index from silently
			// selecting another slot.
			if (value < 0 || value >= EquipRules.Slots.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(value));
			}
			_equipSlot = value;
		}
	}

	public EquipSlot EquipSlot => EquipRules.Slots[_equipSlot];
}
