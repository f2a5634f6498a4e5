/*
 * What a walkmesh contact touched: nothing, an edge or a vertex.
 */
namespace Pelbenia.Core.Formats.Walkmesh;

public enum ContactKind
{
    None = 0,

    Edge = 1,

    Vertex = 2
}
