/*
 * Two fixed unsigned object ids: Self is zero, and Invalid is a separate constant.
 */
namespace Pelbenia.Core.Scripting;

public static class ScriptObjects {
    public const uint Invalid = 0x7F000000u;
    public const uint Self = 0u;
}
