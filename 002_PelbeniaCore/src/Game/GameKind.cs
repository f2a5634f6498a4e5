/*
 * Which of the two games is running; RoomLayers branches on TSL.
 */
namespace Pelbenia.Core.Game
{
    public enum GameKind
    {
        K1,
        TSL
    }
}
