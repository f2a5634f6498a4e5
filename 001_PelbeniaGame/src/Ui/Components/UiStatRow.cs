namespace Pelbenia.Game.Ui.Components;

using System.Collections.Generic;
using Pelbenia.Core.World;
using Godot;

/// <summary>
/// One row of a <see cref="UiStatTable"/>; any change notifies the owning table.
/// </summary>
public sealed class UiStatRow
{
	/// <summary>
	/// Set only by the owning table; a row with no owner still stores changes but notifies no one.
	/// </summary>
	internal UiStatTable Owner { get; set; }
	private string _label = "";
	public string Label
	{
		get => _label;
		set => Set(ref _label, value ?? "");
	}
	private string _value = "";
	public string Value
	{
		get => _value;
		set => Set(ref _value, value ?? "");
	}
	private string _detail = "";
	public string Detail
	{
		get => _detail;
		set => Set(ref _detail, value ?? "");
	}
	private UiColorRole _valueRole = UiColorRole.BodyText;
	public UiColorRole ValueRole
	{
		get => _valueRole;
		set => Set(ref _valueRole, value);
	}
	private UiColorRole _detailRole = UiColorRole.BodyText;
	public UiColorRole DetailRole
	{
		get => _detailRole;
		set => Set(ref _detailRole, value);
	}
	/// <summary>Label tint; the title role by default.</summary>
	private UiColorRole _labelRole = UiColorRole.TitleText;
	public UiColorRole LabelRole
	{
		get => _labelRole;
		set => Set(ref _labelRole, value);
	}
	private bool _visible = true;
	public bool Visible
	{
		get => _visible;
		set => Set(ref _visible, value);
	}
	/// <summary>Marks the first row of a stat group.</summary>
	private bool _groupStart;
	public bool GroupStart
	{
		get => _groupStart;
		set => Set(ref _groupStart, value);
	}

	/// <summary>
	/// An optional icon for the row.
	/// </summary>
	private Texture2D _icon;
	public Texture2D Icon
	{
		get => _icon;
		set => Set(ref _icon, value);
	}

	/// <summary>Tint role for the <see cref="Icon"/>.</summary>
	private UiColorRole _iconTint;
	public UiColorRole IconTint
	{
		get => _iconTint;
		set => Set(ref _iconTint, value);
	}

	/// <summary>Shows the row as disabled.</summary>
	private bool _disabled;
	public bool Disabled
	{
		get => _disabled;
		set => Set(ref _disabled, value);
	}

	/// <summary>Pairs a stat's text and color slot onto the row.</summary>
	public void SetStat(StatText stat)
	{
		Value = stat.Text ?? "";
		// Uses the panel's mapping so tables and panels tint the same stat colour alike.
		ValueRole = UiStatPanel.RoleOf(stat.Color);
	}

	private void Set<T>(ref T field, T value)
	{
		// Equal values return early, so reassigning the same text or role never notifies the
		// table.
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return;
		}
		field = value;
		// Notification comes after the field is stored, so the table reads the new value when it
		// reacts.
		Owner?.RowChanged();
	}
}
