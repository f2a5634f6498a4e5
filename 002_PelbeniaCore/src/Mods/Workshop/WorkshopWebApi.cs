using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
///     The title, size and update time of a workshop item as Steam's web API reports them.
/// </summary>
public sealed record WorkshopDetails(string Id, string? Title, long? FileSize, long? TimeUpdated);

/// <summary>Asks Steam's web API for the details of workshop items.</summary>
public static class WorkshopWebApi
{
    public const string Url =
        "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";

    /// <summary>How many items one <c>GetPublishedFileDetails</c> request asks about.</summary>
    public const int BatchSize = 50;

    /// <summary>Build the form body of a request: <c>itemcount</c> and <c>publishedfileids[i]</c>.</summary>
    public static FormUrlEncodedContent Body(IReadOnlyList<string> ids) {
        // itemcount equals the number of publishedfileids pairs that follow, indexed from 0.
        var pairs = new List<KeyValuePair<string, string>> {
            new("itemcount", ids.Count.ToString(CultureInfo.InvariantCulture)),
        };
        for (var i = 0; i < ids.Count; i++)
            pairs.Add(new KeyValuePair<string, string>(
                "publishedfileids[" + i.ToString(CultureInfo.InvariantCulture) + "]", ids[i]));
        return new FormUrlEncodedContent(pairs);
    }

    /// <summary>Read a <c>GetPublishedFileDetails</c> reply.</summary>
    public static IReadOnlyList<WorkshopDetails> Parse(string json) {
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            // A reply without response is malformed. A reply that has response but no details
            // array yields an empty result.
            if (!document.RootElement.TryGetProperty("response", out JsonElement response))
                throw new InvalidDataException("GetPublishedFileDetails: no response.");

            var result = new List<WorkshopDetails>();
            if (!response.TryGetProperty("publishedfiledetails", out JsonElement items)
                || items.ValueKind != JsonValueKind.Array)
                return result;

            foreach (JsonElement item in items.EnumerateArray()) {
                string? fileId = Text(item, "publishedfileid");
                // Items with a missing or invalid id are dropped, so the result can be shorter
                // than the request.
                if (fileId == null || !WorkshopAcf.IsItemId(fileId)) continue;

                // Details are taken only when the item's result is 1; otherwise the row has none.
                bool known = Number(item, "result") is 1;
                result.Add(new WorkshopDetails(
                    fileId,
                    known ? Text(item, "title") : null,
                    known ? Number(item, "file_size") : null,
                    known ? Number(item, "time_updated") : null));
            }

            return result;
        } catch (JsonException ex) {
            // JSON errors are rethrown as InvalidDataException, so callers handle one type for a
            // bad reply.
            throw new InvalidDataException("GetPublishedFileDetails: " + ex.Message, ex);
        }
    }

    /// <summary>Fetch the details in batches, in the order of the ids.</summary>
    public static async Task<IReadOnlyList<WorkshopDetails>> FetchAsync(HttpClient http,
        IReadOnlyList<string> ids, CancellationToken cancel) {
        var all = new List<WorkshopDetails>();
        // Example: 120 ids go out as three requests of 50, 50 and 20.
        for (int start = 0; start < ids.Count; start += BatchSize) {
            var batch = ids.Skip(start).Take(BatchSize).ToList();
            using FormUrlEncodedContent body = Body(batch);
            using HttpResponseMessage reply = await http.PostAsync(Url, body, cancel).ConfigureAwait(false);
            // A failed status throws, and the batches already fetched are lost with it. No partial
            // list is returned.
            reply.EnsureSuccessStatusCode();
            all.AddRange(Parse(await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)));
        }

        return all;
    }

    /// <summary>
    ///     Store the title, size and update time of the items that were asked about. Returns how
    ///     many answers were stored.
    /// </summary>
    public static int Keep(WorkshopRecord record, IReadOnlyList<WorkshopItem> asked,
        IReadOnlyList<WorkshopDetails> answers) {
        var kept = 0;
        foreach (WorkshopDetails answer in answers) {
            // Answers for ids that were not asked about are ignored. A repeated answer is stored
            // again and counted twice.
            WorkshopItem? item = asked.FirstOrDefault(i => i.Id == answer.Id);
            if (item == null) continue;

            // Missing details are stored as an empty title, size 0 and time 0.
            record.SetTitle(item, answer.Title ?? "", answer.FileSize ?? 0, answer.TimeUpdated ?? 0);
            kept++;
        }

        return kept;
    }

    /// <summary>One field as text, whether Steam wrote it as a string or a number.</summary>
    private static string? Text(JsonElement item, string name)
        => item.TryGetProperty(name, out JsonElement value) ? value.ValueKind switch {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        } : null;

    /// <summary>The same field as a number, from either form.</summary>
    private static long? Number(JsonElement item, string name)
        => Text(item, name) is { } text
           && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long value)
            ? value
            : null;
}
