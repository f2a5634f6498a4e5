/*
 * Arrival output steps: hide the load screen, go black, release sound mode, start audio, and fade.
 */
namespace Pelbenia.Core.Game;

public interface IArrivalOutput
{
    void HideLoadScreen();
    void Black();
    void ReleaseLoadSoundMode();
    void StartAreaAudio();
    void FadeIn();
    void HoldFade();
}
