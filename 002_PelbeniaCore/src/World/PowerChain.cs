/*
 * Three ordered power ids. Slot 0 gives First, 1 gives Second, and anything else gives Third.
 */
namespace Pelbenia.Core.World;

public sealed record PowerChain(int First, int Second, int Third)
{
    public IEnumerable<int> Powers => new[] { First, Second, Third };

    public int this[int slot] => slot switch
    {
        0 => First,
        1 => Second,
        _ => Third
    };
}
