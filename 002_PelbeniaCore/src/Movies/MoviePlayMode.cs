/*
 * Names the two ways a movie can play: Blocking and Transition.
 */
namespace Pelbenia.Core.Movies;

public enum MoviePlayMode {
    Blocking,
    Transition,
}
