/*
 * Weather setting: original or enhanced, numbered 0 and 1.
 */
namespace Pelbenia.Core.Game
{
    public enum WeatherMode
    {
        Original,
        Enhanced
    }
}
