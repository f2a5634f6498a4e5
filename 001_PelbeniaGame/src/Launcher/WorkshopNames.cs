using System.Net.Http;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// What the game's parts are called on the Steam Workshop.
///
/// Items the record cannot name are asked of Steam once per session and version. The titles that
/// come back are kept in the record. A check run does not ask unless told to.
/// </summary>
public sealed class WorkshopNames
{
    /// <summary>The work so far. The wait screen and the standing forms read it.</summary>
    public WorkshopRecord Record { get; }

    public WorkshopNames(WorkshopRecord record, bool offline)
    {
        Record = record;
        _offline = offline;
        _asked = new HashSet<string>(StringComparer.Ordinal);
    }

    private readonly bool _offline;

    /// <summary>Items asked for this session, by id and version: none is asked for twice.</summary>
    private readonly HashSet<string> _asked;

    private bool _running;

    /// <summary>Something found a title: the standing forms fill the names in.</summary>
    public event Action Updated;

    /// <summary>
    /// Asks Steam for what the record left unnamed.
    /// </summary>
    public void Ask(IEnumerable<WorkshopItem> items)
    {
        // The set is filled as the filter runs, so an item counts as asked even on a check run or
        // when the request later fails: it is not asked again this session.
        var ask = items.Where(i => Record.NeedsAsking(i) && _asked.Add(i.Id + "@" + WorkshopRecord.VersionOf(i)))
            .ToList();
        if (ask.Count is 0)
            return;
        if (_offline)
        {
            ConsoleLog.Print(
                "launcher: workshop: titles of " + string.Join(", ", ask.Select(i => i.Id)) +
                " not asked (a check run: --network asks)");
            return;
        }
        // Not awaited: failures are caught and logged inside, and names arrive through Updated.
        _ = AskAsync(ask);
    }

    private async Task AskAsync(IReadOnlyList<WorkshopItem> ask)
    {
        // One request at a time; a second batch polls every 100 ms until the first finishes.
        while (_running)
            await Task.Delay(100);
        _running = true;
        try
        {
            // The fetch, merge and save run off the calling thread; only the count and Updated
            // come back after the await.
            var named = await Task.Run(async () =>
            {
                var details = await WorkshopWebApi
                    .FetchAsync(Http.Value, ask.Select(i => i.Id).ToList(), CancellationToken.None)
                    .ConfigureAwait(false);
                var kept = WorkshopWebApi.Keep(Record, ask, details);
                Record.Save();
                return kept;
            });
            ConsoleLog.Print($"launcher: workshop: Steam named {named} of {ask.Count} items");
            // Raised only when the fetch and save succeeded, even if Steam named none.
            Updated?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or InvalidDataException or IOException)
        {
            // Without a title a part is still named by its id.
            ConsoleLog.Print("launcher: workshop: titles not fetched: " + e.Message);
        }
        finally
        {
            // Cleared on every path, or later batches would wait forever.
            _running = false;
        }
    }

    /// <summary>
    /// One per process, with a timeout and the program's own agent.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        // A stalled request ends after 20 seconds as a TaskCanceledException, which is caught and
        // logged.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Pelbenia");
        return client;
    });
}
