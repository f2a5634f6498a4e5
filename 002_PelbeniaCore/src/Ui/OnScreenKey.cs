namespace Pelbenia.Core.Ui;

/// <summary>
/// One cell on the on-screen keyboard: its kind and, for a character key, the
/// <see cref="Character"/> it types.
/// </summary>
public readonly record struct OnScreenKey(OnScreenKeyKind Kind, char Character = '\0');

/// <summary>
/// One on-screen key and the span it covers: <see cref="X"/> and <see cref="Width"/>
/// across, <see cref="Y"/> and <see cref="Height"/> in rows. <see cref="Centre"/> is the
/// span's horizontal midpoint.
/// </summary>
public readonly record struct OnScreenKeySlot(OnScreenKey Key, float X, float Width, int Y = 0, int Height = 1)
{
	/// <summary>
	/// Horizontal midpoint only; rows are counted separately through Y and Height.
	/// </summary>
	public float Centre => X + Width / 2f;

	/// <summary>True when <paramref name="row"/> falls inside the slot's vertical span.</summary>
	public bool Covers(int row) => row >= Y && row < Y + Height;
}
