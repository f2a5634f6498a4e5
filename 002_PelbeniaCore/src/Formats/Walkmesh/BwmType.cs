/*
 * Walkmesh kind stored as a uint: Object is 0 and Area is 1.
 */
namespace Pelbenia.Core.Formats.Walkmesh;

public enum BwmType : uint
{
    Object = 0,
    Area = 1
}
