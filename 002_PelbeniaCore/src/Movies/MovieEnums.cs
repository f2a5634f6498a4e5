/*
 * Value sets for movie menu row kinds and for whether playback blocks or runs as a transition.
 */
namespace Pelbenia.Core.Movies;

public enum MovieMenuRowKind {
    Credits,
    Movie,
}

public enum MoviePlayMode {
    Blocking,
    Transition,
}
