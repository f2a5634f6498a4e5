/*
 * Shadow quality levels, from High 0 down to Off 3.
 */
namespace Pelbenia.Core.Game
{
    public enum ShadowsLevel
    {
        High,
        Medium,
        Low,
        Off
    }
}
