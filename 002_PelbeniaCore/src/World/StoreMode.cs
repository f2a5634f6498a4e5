/*
 * Two store modes; Buy is zero, so an unset mode means buying.
 */
namespace Pelbenia.Core.World;

public enum StoreMode
{
    Buy,
    Sell,
}
