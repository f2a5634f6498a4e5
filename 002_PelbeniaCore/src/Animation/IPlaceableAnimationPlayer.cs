/*
 * Lets callers check for a named clip, play it in a loop or once at a given speed, and see whether
 * a one-shot clip is still running.
 */
namespace Pelbenia.Core.Animation
{
    public interface IPlaceableAnimationPlayer
    {
        bool HasClip(string name);
        bool OneShotRunning { get; }
        void PlayLoop(string name, float speed);
        void PlayOnce(string name, float speed);
    }
}
