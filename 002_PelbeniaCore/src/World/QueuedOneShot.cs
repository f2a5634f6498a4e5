namespace Pelbenia.Core.World;

// A one-shot a creature's queue is waiting on before it can start.
internal readonly record struct QueuedOneShot(
    string Clip,
    int Id,
    double At,
    bool Overlay = false,
    bool OverOwnLoop = false);
