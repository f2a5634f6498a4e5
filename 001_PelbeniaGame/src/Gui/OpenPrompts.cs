/*
 * Keeps a shared static registry of open prompts, one entry per owner object, each with an
 * optional dismiss callback. Opened replaces any earlier entry of the same owner and logs the
 * opening; Closed removes it and logs the close. List, AnyOpen and DismissTop first prune entries
 * whose owner is a freed GodotObject. DismissTop lets a caller close the newest matching prompt by
 * kind, with Yes turning its answer text into a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Automation;
using Godot;

namespace Pelbenia.Game.Gui;

public static class OpenPrompts
{
    private sealed record Entry(object Owner, OpenPrompt Prompt, Dismiss Close);

    /// <summary>
    /// Ordered oldest first, so the newest prompt is at the end.
    /// </summary>
    private static readonly List<Entry> Open = new();

    public static void Opened(object owner, string kind, string text, string close, Dismiss dismiss)
    {
        // Defensive: an owner may reopen without its own Closed hook.
        Closed(owner);
        var prompt = new OpenPrompt(kind, PromptText.Short(text), close);
        Open.Add(new Entry(owner, prompt, dismiss));
        ConsoleLog.Print(PromptText.OpenedLine(prompt));
    }

    public static void Closed(object owner)
    {
        // Owners are matched by reference.
        var index = Open.FindIndex(e => e.Owner == owner);
        if (index < 0) return;
        var kind = Open[index].Prompt.Kind;
        Open.RemoveAt(index);
        ConsoleLog.Print(PromptText.ClosedLine(kind));
    }

    public static IReadOnlyList<OpenPrompt> List()
    {
        Prune();
        return Open.Select(e => e.Prompt).ToList();
    }

    public static bool AnyOpen
    {
        get
        {
            Prune();
            return Open.Count > 0;
        }
    }

    /// <summary>Drops entries whose panel was freed without its hook running; announces it once.</summary>
    private static void Prune()
    {
        // Walks backwards so RemoveAt does not skip entries. Owners that are not GodotObjects are
        // never pruned.
        for (var i = Open.Count - 1; i >= 0; i--)
        {
            if (Open[i].Owner is not GodotObject godot || GodotObject.IsInstanceValid(godot)) continue;
            var kind = Open[i].Prompt.Kind;
            Open.RemoveAt(i);
            ConsoleLog.Print(PromptText.ClosedLine(kind) + " (freed)");
        }
    }

    /// <returns>The kind that was handled.</returns>
    /// <exception cref="FormatException">Bad answer.</exception>
    /// <exception cref="InvalidOperationException">No dismissable prompt, or its command refused.</exception>
    public static string DismissTop(string? kind, string? arg)
    {
        Prune();
        // Checks the newest entry first, and a null kind matches any entry. The first match
        // decides: if it has no callback, this throws instead of trying older prompts.
        for (var i = Open.Count - 1; i >= 0; i--)
        {
            var entry = Open[i];
            if (kind is not null && entry.Prompt.Kind != kind) continue;
            if (entry.Close is null)
                throw new InvalidOperationException(entry.Prompt.Kind + " can't be dismissed: " + entry.Prompt.Close);
            var error = entry.Close(arg);
            if (error is not null) throw new InvalidOperationException("dismiss " + entry.Prompt.Kind + ": " + error);
            return entry.Prompt.Kind;
        }
        var open = Open.Count == 0 ? "none" : string.Join(",", Open.Select(e => e.Prompt.Kind));
        throw new InvalidOperationException(kind is null ? "no prompt open" : $"no {kind} open (prompts={open})");
    }

    /// <summary>
    /// Case-insensitive: null, "", "YES" and "Ok" give true, "Cancel" gives false, and "maybe"
    /// throws.
    /// </summary>
    public static bool Yes(string? arg) => arg?.ToLowerInvariant() switch
    {
        null or "" or "yes" or "ok" or "accept" => true,
        "no" or "cancel" => false,
        _ => throw new FormatException("dismiss: answer must be yes|ok or no|cancel, got '" + arg + "'"),
    };

    /// <summary>
    /// Returns null on success or an error message, which DismissTop turns into an exception.
    /// </summary>
    public delegate string? Dismiss(string? arg);
}
