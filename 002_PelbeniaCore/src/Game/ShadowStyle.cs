/*
 * Shadow style: original or Pelbenia, numbered 0 and 1.
 */
namespace Pelbenia.Core.Game
{
    public enum ShadowStyle
    {
        Original,
        Pelbenia
    }
}
