using System.Collections.Generic;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui;

/// <summary>
/// What the upgrade page flow (<see cref="UpgradePages"/>) reads from and asks of the screen that
/// lends it its panes: the upgrade state, its texts and labels, and the log lines.
/// </summary>
internal interface IUpgradeModel
{
    string LogTag { get; }

    UpgradeLevel Level { get; }
    bool Direct { get; }
    bool ListMode { get; }
    ItemObject? SessionItem { get; }
    bool ConfirmPending { get; }

    IReadOnlyList<UpgradeSource> Rows { get; }
    int SelectedRow { get; }
    UpgradeSource? SelectedSource { get; }
    bool SelectRow(int index);

    UpgradeCategory CategoryOf(ItemObject? item);
    int[] SlotOrder(UpgradeCategory category);
    SlotArrangement Arrangement(UpgradeCategory category);
    int SelectedSlot { get; }
    int ListSlot { get; }
    bool SelectSlot(int slot);

    UpgradeSlotPreview[]? BrowseSlots(ItemObject item, UpgradeCategory category);
    float[] BrowseAlpha(ItemObject item, UpgradeCategory category);
    string? EmptyIcon(UpgradeCategory category, int slot);
    string? EmptyArt(UpgradeCategory category, int slot);

    /// <summary>A session slot's picture, its alpha, and whether it holds no item.</summary>
    (string Icon, float Alpha, bool Empty) SessionSlot(int slot);

    (string Title, string Detail) SlotLine();
    (string Title, string Detail) SlotLineFor(int index);

    string ItemName(ItemObject? item);
    string EquippedText { get; }
    bool SessionEquipped { get; }
    string ListDescription();
    string SessionDescription();
    string RowDescription();

    int CandidateCount { get; }
    UpgradeCandidateRow Candidate(int index);
    int SelectedCandidate { get; }
    bool SelectCandidate(int index);

    UpgradeRowOpen OpenRow(int index);
    void LogPanel();
    UpgradeSlotAct Act(int slot);
    void LogList();
    void Pick(int index, bool viaOk);
    void CloseList();
    bool? Assemble();
    void LogReturned(string how);
    string UpgradesKey(ItemObject item);

    string OkLabel { get; }
    string CancelLabel { get; }
    string AssembleLabel { get; }
    string UpgradeItemLabel { get; }
    string CloseLabel { get; }

    /// <summary>The act button's label, and whether it can be used now.</summary>
    (string Label, bool Active) ActHint();

    string? HookSuffix(ItemObject item, bool tall);
    PreviewCentring Centring(UpgradeCategory category, bool tall);
}
