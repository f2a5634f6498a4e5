using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The "xp-sources" hook's enum of experience sources.</summary>
public static class XpSources
{
    /// <summary>The hook enum built from <see cref="XpSource"/>.</summary>
    public static readonly HookEnum Enum = HookEnum.Of<XpSource>("xp-sources", "XP sources", true);
}
