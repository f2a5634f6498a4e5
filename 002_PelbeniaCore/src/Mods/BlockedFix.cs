namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Describes why a fix was not applied. `ModId`/`FixId` identify the mod
    /// whose fix was quarantined. `By` identifies *who* blocked it — a fix
    /// file's scope name, or a specific updated mod. When set, the Mods grid
    /// offers a "Select" action to jump straight to the blocker. `ByFolder`
    /// / `ByFile` refine that — the exact folder entry and YAML file the
    /// blocker counter-patched from — so Select can land on the precise
    /// fix. All empty for slot-conflict blocks.
    /// </summary>
    public sealed record BlockedFix(
        string ModId,
        string FixId,
        string By,
        string Reason)
    {
        /// <summary>
        /// Says what kind of block this is; the value comes from the unshown BlockedBy enum and is
        /// left at its default unless an initializer sets it.
        /// </summary>
        public BlockedBy Kind { get; init; }
        /// <summary>
        /// These are init-only and not constructor parameters, so they stay null unless set in an
        /// initializer.
        /// </summary>
        public string ByFolder { get; init; }
        public string ByFile { get; init; }
    }
}
