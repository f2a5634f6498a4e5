/*
 * Drives Autosave's script request through TryRunPending and checks the outcome each call gives.
 * Each call passes whether the world is eligible, the party members, and optionally whether a
 * module is running. A request is saved once and then spent, and it waits while the world is
 * ineligible. It is dropped when no member has more than one hit point, and it falls back when no
 * module is running, which also clears ScriptPending.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>A script's autosave request as the frame boundary spends it (Main.UpdateScriptAutosave).</summary>
public class ScriptAutosaveTests
{
    private static CreatureObject Member(int hitPoints) => new(1, "member") { CurrentHitPoints = hitPoints };

    [Fact]
    public void APendingRequest_InARunningModule_IsSaved_Once()
    {
        var autosave = new Autosave(() => 0);
        autosave.RequestScriptAutosave();

        Assert.Equal(ScriptAutosaveOutcome.Save, autosave.TryRunPending(true, [Member(10)]));
        Assert.Equal(ScriptAutosaveOutcome.None, autosave.TryRunPending(true, [Member(10)]));
    }

    [Fact]
    public void ARequest_WaitsWhileTheWorldIsNotEligible()
    {
        var autosave = new Autosave(() => 0);
        autosave.RequestScriptAutosave();

        Assert.Equal(ScriptAutosaveOutcome.Waiting, autosave.TryRunPending(false, [Member(10)]));
        Assert.Equal(ScriptAutosaveOutcome.Save, autosave.TryRunPending(true, [Member(10)]));
    }

    [Fact]
    public void ARequest_IsDropped_WithNoMemberAboveOneHitPoint_AndFallsBack_WithNoModuleRunning()
    {
        var dropped = new Autosave(() => 0);
        dropped.RequestScriptAutosave();
        var fallback = new Autosave(() => 0);
        fallback.RequestScriptAutosave();

        // Members at 1 and 0 hit points: none is above one, so the request is dropped rather than
        // saved.
        Assert.Equal(ScriptAutosaveOutcome.Dropped, dropped.TryRunPending(true, [Member(1), Member(0)]));
        Assert.Equal(ScriptAutosaveOutcome.Fallback, fallback.TryRunPending(true, [Member(5)], moduleRunning: false));
        Assert.False(fallback.ScriptPending);
    }
}
