/*
 * Turns the words of a `wait` command into an immutable WaitCondition record, then tests that
 * record against the control state. Parse strips an optional trailing timeout pair and dispatches
 * on the first word, filling only the fields that kind reads. An unknown first word that contains
 * a dot becomes an OBJECT.PROP property test. Evaluate takes elapsed game time and frames from the
 * caller and returns whether the condition holds, plus a trace of the values it judged by. For Log
 * it advances a caller-owned cursor, so repeated calls resume the search where the last one
 * stopped.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>What a <see cref="WaitCondition"/> tests.</summary>
public enum WaitKind { Loaded, Conversation, NoConversation, Replies, Idle, Near, Door, Paused, Unpaused, Time, Frames, Log, Prompt, NoPrompt, Perceived, View, Drawn, Global, MiniGame, Entry, Line, Route, Real, Property }

/// <summary>A `wait` condition: tested until it holds or the timeout runs out.</summary>
public sealed record WaitCondition(WaitKind Kind, string? Name = null,
    Vector2 Point = default, float Radius = 0f, bool Open = false, double Amount = 0,
    double TimeoutSeconds = WaitCondition.DefaultTimeout,
    // For Log and Line: matched against the text. For Property with ~ as OP: the compiled pattern.
    Regex? Pattern = null,
    // For Global and MiniGame (<, <=, =, ==, !=, >=, >) and Property (adds ~).
    string? Op = null,
    // For Property: the comparison value, raw from the command line. With ~, the regex pattern's source.
    string? Text = null)
{
    /// <summary>
    /// Real seconds. Parse applies this when no trailing timeout pair is given, and it is also the
    /// record's default.
    /// </summary>
    public const double DefaultTimeout = 30;

    /// <summary>Every argument <c>wait</c> takes — the single usage string, so the parser's messages
    /// and the help text cannot drift apart.</summary>
    public const string Usage = "wait loaded | conversation | noconversation | replies | idle TAG | near TAG X Y RADIUS | door TAG open|closed | perceived TAG | view TAG | paused | unpaused | time GAMESECONDS | real REALSECONDS | frames N | log REGEX | prompt [KIND] | noprompt [KIND] | global NAME OP N | minigame FIELD OP N | entry E<index> | line REGEX | route | OBJECT.PROP OP VALUE  [timeout REALSECONDS]";

    /// <summary>
    /// The invariant culture makes numbers parse and format with '.' whatever the machine's locale,
    /// so "1.5" always reads as 1.5.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Operators are matched as exact strings, so "=&gt;" or "= " is rejected; "=" and "==" both
    /// mean equality.
    /// </summary>
    public static readonly string[] Ops = ["<", "<=", "=", "==", "!=", ">=", ">"];
    /// <summary><c>~</c> alone adds regular-expression matching; numeric values still compare
    /// numerically.</summary>
    public static readonly string[] PropertyOps = [.. Ops, "~"];

    /// <summary>Compile a regular-expression argument, or name it when it is not one.</summary>
    public static Regex ParsePattern(IEnumerable<string> words, string what)
    {
        // A pattern split over several words is rejoined with single spaces between them; an empty
        // word list gives an empty source, which is rejected.
        var source = string.Join(' ', words);
        if (source.Length == 0) throw new FormatException($"{what}: expected a REGEX");
        try
        {
            // The same options are used by CompareProperty's fallback, so a property pattern
            // matches the same way whether or not it was compiled at parse time.
            return new Regex(source, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (ArgumentException ex)
        {
            // The regex constructor's ArgumentException is rethrown as FormatException, so every
            // parse error reaches the caller as one exception type.
            throw new FormatException($"{what}: bad REGEX '{source}': {ex.Message}");
        }
    }

    /// <summary>Parse the words after the <c>wait</c>; a trailing <c>timeout REALSECONDS</c> pair
    /// bounds the wait.</summary>
    public static WaitCondition Parse(IReadOnlyList<string> args)
    {
        // A copy, so the timeout pair can be removed without touching the caller's list; comparing
        // its count with args later shows whether a pair was stripped.
        var words = args.ToList();
        double timeout = DefaultTimeout;
        // Only the last two words are checked: "near droid 1 2 3 timeout 10" gives a timeout of 10
        // and leaves "near droid 1 2 3".
        if (words.Count >= 2 && words[^2].Equals("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Unsigned, so a negative or NaN timeout is rejected.
            timeout = Number(words[^1], "timeout");
            words.RemoveRange(words.Count - 2, 2);
        }
        // Also catches "timeout 5" on its own, which leaves no words once the pair is stripped.
        if (words.Count == 0) throw new FormatException($"usage: {Usage}");
        var kind = words[0].ToLowerInvariant();
        // Counts the arguments after the kind word: Expect(4) for near requires exactly five words
        // in all.
        void Expect(int count)
        {
            if (words.Count != count + 1)
                throw new FormatException($"wait {kind}: expected {count} argument(s); usage: {Usage}");
        }
        WaitCondition parsed;
        switch (kind)
        {
            case "loaded":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Loaded);
                break;
            case "conversation":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Conversation);
                break;
            case "noconversation":
                Expect(0);
                parsed = new WaitCondition(WaitKind.NoConversation);
                break;
            case "replies":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Replies);
                break;
            case "paused":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Paused);
                break;
            case "route":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Route);
                break;
            case "unpaused":
                Expect(0);
                parsed = new WaitCondition(WaitKind.Unpaused);
                break;
            case "idle":
                Expect(1);
                parsed = new WaitCondition(WaitKind.Idle, words[1]);
                break;
            case "perceived":
                Expect(1);
                parsed = new WaitCondition(WaitKind.Perceived, words[1]);
                break;
            case "view":
                Expect(1);
                parsed = new WaitCondition(WaitKind.View, words[1]);
                break;
            case "drawn":
                Expect(1);
                parsed = new WaitCondition(WaitKind.Drawn, words[1]);
                break;
            case "near":
                Expect(4);
                // X and Y may be negative but RADIUS may not; Evaluate compares only the
                // ground-plane X and Y.
                parsed = new WaitCondition(WaitKind.Near, words[1],
                    new Vector2((float)Number(words[2], "X", true), (float)Number(words[3], "Y", true)), (float)Number(words[4], "RADIUS"));
                break;
            case "door":
                Expect(2);
                // "Open" and "CLOSED" are accepted as well, because the word is lower-cased first.
                parsed = new WaitCondition(WaitKind.Door, words[1], Open: words[2].ToLowerInvariant() switch
                {
                    "open" => true,
                    "closed" => false,
                    _ => throw new FormatException("wait door: expected open or closed")
                });
                break;
            case "time":
                Expect(1);
                parsed = new WaitCondition(WaitKind.Time, Amount: Number(words[1], "SECONDS"));
                break;
            case "real":
                Expect(1);
                // The lists differ only when a timeout pair was stripped. Real returns here and
                // skips the final `with`, so its timeout stays infinite; Evaluate returns false
                // for Real in every case.
                if (words.Count != args.Count)
                    throw new FormatException("wait real: takes no timeout (it always ends after its SECONDS of real time)");
                return new WaitCondition(WaitKind.Real, Amount: Number(words[1], "SECONDS"), TimeoutSeconds: double.PositiveInfinity);
            case "frames":
                Expect(1);
                // N is parsed as a double, so "2.5" is accepted and holds once the frame count
                // reaches 3.
                parsed = new WaitCondition(WaitKind.Frames, Amount: Number(words[1], "N"));
                break;
            case "log":
                // Log and Line skip Expect: every remaining word is part of the pattern, and
                // having none is caught by ParsePattern.
                parsed = new WaitCondition(WaitKind.Log, Pattern: ParsePattern(words.Skip(1), "wait log"));
                break;
            case "line":
                parsed = new WaitCondition(WaitKind.Line, Pattern: ParsePattern(words.Skip(1), "wait line"));
                break;
            case "entry":
                Expect(1);
                // Both "E3" and "3" give index 3. A word that parses as a node reference but is
                // not an entry is rejected without the "E" retry.
                if (!(DialogNodeRef.TryParse(words[1], out var entryRef)
                        ? entryRef.IsEntry : DialogNodeRef.TryParse("E" + words[1], out entryRef)))
                    throw new FormatException("wait entry: expected E<entry index>, got '" + words[1] + "'");
                // The index is carried in Amount and cast back to int by Evaluate.
                parsed = new WaitCondition(WaitKind.Entry, Amount: entryRef.Index);
                break;
            case "prompt":
            case "noprompt":
                // The optional KIND is lower-cased here, and Evaluate matches it exactly against
                // each prompt's Kind.
                if (words.Count > 2)
                    throw new FormatException($"wait {kind}: expected at most a KIND; usage: {Usage}");
                parsed = new WaitCondition(kind == "prompt" ? WaitKind.Prompt : WaitKind.NoPrompt, words.Count == 2 ? words[1].ToLowerInvariant() : null);
                break;
            case "global":
            case "minigame":
                Expect(3);
                if (!Ops.Contains(words[2]))
                    throw new FormatException($"wait {kind}: OP must be one of {string.Join(" ", Ops)}, got '{words[2]}'");
                // N is signed, so "global gold >= -5" parses.
                parsed = new WaitCondition(kind == "global" ? WaitKind.Global : WaitKind.MiniGame, words[1], Op: words[2], Amount: Number(words[3], "N", true));
                break;
            default:
                // Any other word with a dot is taken as a property path, with its original case
                // kept.
                if (!words[0].Contains('.'))
                    throw new FormatException("wait: unknown predicate '" + words[0] + "'; usage: " + Usage);
                parsed = ParseProperty(words);
                break;
        }
        // Every kind except Real gets the stripped or default timeout here.
        return parsed with { TimeoutSeconds = timeout };
    }

    static WaitCondition ParseProperty(List<string> words)
    {
        // Only the operator is required: "obj.hp =" gives an empty Text, while with ~ an empty
        // pattern fails in ParsePattern.
        if (words.Count < 2 || !PropertyOps.Contains(words[1]))
            throw new FormatException($"wait {words[0]}: expected OBJECT.PROP OP VALUE, OP one of {string.Join(" ", PropertyOps)}");
        var raw = words[0];
        // The last dot splits the path, so "a.b.hp" names object "a.b" and property "hp"; a
        // leading or trailing dot is rejected.
        var point = raw.LastIndexOf('.');
        if (point <= 0 || point == raw.Length - 1)
            throw new FormatException($"wait {raw}: expected OBJECT.PROP");
        // An object name holding whitespace is quoted, so the path still splits at its last dot.
        if (raw.Any(char.IsWhiteSpace) && !raw.StartsWith('"'))
            raw = $"\"{raw[..point]}\"{raw[point..]}";
        var op = words[1];
        // Compiled at parse time, so a bad pattern fails on the command rather than on every
        // evaluation.
        var pattern = op == "~" ? ParsePattern(words.Skip(2), "wait " + raw + " ~") : null;
        return new WaitCondition(WaitKind.Property, raw, Op: op, Text: string.Join(' ', words.Skip(2)),
            Pattern: pattern);
    }

    /// <summary>Numeric when both sides parse as a number, text otherwise — so <c>object.tag = droid-01</c>
    /// and <c>stat.hp &gt; 20</c> read the same way.</summary>
    public static bool CompareProperty(string actual, string op, string expected, Regex? pattern = null)
    {
        // Without a precompiled pattern, expected is compiled on every call, and a malformed one
        // throws here.
        if (op == "~")
            return (pattern ?? new Regex(expected, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).IsMatch(actual);
        // Numbers compare only when both sides parse: "20" equals "20.0", but "droid-01" falls
        // through to text.
        if (double.TryParse(actual, NumberStyles.Float, Inv, out var left) &&
            double.TryParse(expected, NumberStyles.Float, Inv, out var right))
            return Compare(left, op, right);
        var same = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        // Ordering operators on text always give false; "name < x" never holds.
        return op switch { "=" or "==" => same, "!=" => !same, _ => false };
    }

    /// <summary>
    /// Any operator that is not listed falls through to greater-than. A NaN value never satisfies
    /// =, &lt;, &lt;=, &gt;= or &gt;.
    /// </summary>
    static bool Compare(double value, string op, double amount) => op switch
    {
        "<" => value < amount, "<=" => value <= amount, "=" or "==" => value == amount,
        "!=" => value != amount, ">=" => value >= amount, _ => value > amount
    };

    static double Number(string word, string what, bool signed = false)
    {
        // !(value >= 0) rejects both negatives and NaN, since NaN fails every comparison; a signed
        // argument admits both.
        if (!double.TryParse(word, NumberStyles.Float, Inv, out var value) || (!signed && !(value >= 0)))
            throw new FormatException($"wait: {what} must be a number, got '{word}'");
        return value;
    }

    /// <summary>Does the condition hold, and the values it was judged by.</summary>
    /// <remarks><paramref name="logCursor"/> is the position up to which <see cref="WaitKind.Log"/>
    /// has already searched the log.</remarks>
    public bool Evaluate(IControlState state, double gameElapsed, long framesElapsed, out string values)
    {
        // A fresh cursor on every call, so a Log condition evaluated through this overload
        // searches from position 0 each time.
        long cursor = 0;
        return Evaluate(state, gameElapsed, framesElapsed, ref cursor, out values);
    }

    public bool Evaluate(IControlState state, double gameElapsed, long framesElapsed, ref long logCursor, out string values)
    {
        switch (Kind)
        {
            case WaitKind.Log:
            {
                // An untapped log never holds and reports that it is untapped instead of
                // searching.
                if (state.Log is not { } tap) { values = "log=untapped"; return false; }
                // Find moves the cursor forward, so the caller must keep the same variable across
                // calls for the search to resume instead of restarting.
                var match = tap.Find(ref logCursor, Pattern!);
                values = match is null ? $"log=no line matching '{Pattern}'" : "line=" + match;
                return match is not null;
            }
            case WaitKind.Entry:
            case WaitKind.Line:
            {
                // With no conversation, or one that has ended, both Entry and Line fail.
                if (state.Talk is not { } t || t.Ended)
                {
                    values = "conversation=none";
                    return false;
                }
                values = $"conversation={t.ResRef} node={DialogNodeRef.Current(t)?.ToString() ?? "-"} line=\"{ReplySelector.OneLine(t.Text)}\"";
                // The pattern is matched against the full text, while the trace shows the one-line
                // form.
                if (Kind != WaitKind.Entry) return Pattern!.IsMatch(t.Text);
                // A null entry compares unequal to every index, so the condition does not hold.
                return t.Entry?.Index == (int)Amount;
            }
            case WaitKind.Property:
            {
                // Name is the path as ParseProperty left it, quotes included; an unreadable
                // property never holds.
                var value = state.ReadProperty(Name!);
                if (value is null) { values = Name + "=missing"; return false; }
                values = Name + "=" + value;
                return CompareProperty(value, Op!, Text ?? "", Pattern);
            }
            case WaitKind.Route:
                values = state.Route?.ToString() ?? "route=none";
                // A null route gives null, which never equals Reached.
                return state.Route?.State == DialogRouteState.Reached;
            case WaitKind.Loaded:
                values = "loaded=" + Bool(state.Loaded) +
                    (state.PendingModule is { } staging ? " module_change=" + staging : "");
                return state.Loaded;
            case WaitKind.Conversation:
            case WaitKind.NoConversation:
                values = "conversation=" + state.ConversationSummary;
                // One comparison serves both kinds: Conversation holds while in a conversation,
                // and NoConversation holds while not in one.
                return state.InConversation == (Kind == WaitKind.Conversation);
            case WaitKind.Replies:
                values = "replies=" + Bool(state.RepliesWaiting) + " conversation=" + state.ConversationSummary;
                return state.RepliesWaiting;
            case WaitKind.Paused:
            case WaitKind.Unpaused:
                values = "paused=" + Bool(state.Paused) + " by=" + state.PauseReason;
                return state.Paused == (Kind == WaitKind.Paused);
            case WaitKind.Time:
                values = "game_elapsed=" + gameElapsed.ToString("0.###", Inv);
                // Amount is in game seconds and gameElapsed comes from the caller; for example,
                // "time 2" holds once 2.0 seconds have passed.
                return gameElapsed >= Amount;
            case WaitKind.Real:
                values = "real_elapsed=unknown";
                return false;
            case WaitKind.Frames:
                values = $"frames_elapsed={framesElapsed}";
                return framesElapsed >= Amount;
            case WaitKind.Prompt:
            case WaitKind.NoPrompt:
            {
                var prompts = state.Prompts;
                // With no KIND any prompt counts; otherwise only prompts whose Kind equals the
                // lower-cased name count.
                bool any = Name is null ? prompts.Count > 0 : prompts.Any(p => p.Kind == Name);
                values = "prompts=" + (prompts.Count == 0 ? "none" : string.Join(",", prompts.Select(p => p.Kind)));
                if (any && Kind == WaitKind.Prompt)
                {
                    // The most recent prompt of the asked-for kind, so the trace carries its text.
                    var prompt = prompts.Last(p => Name is null || p.Kind == Name);
                    values += " text=\"" + prompt.Text + "\" close=" + prompt.Close;
                }
                // For example, noprompt with no matching prompt gives false == false, so it holds.
                return any == (Kind == WaitKind.Prompt);
            }
            case WaitKind.Global:
            case WaitKind.MiniGame:
            {
                // Globals and minigame fields are read through the player's world; with no player
                // the condition fails.
                if (state.Find("player")?.World is not { } world) { values = "world=none"; return false; }
                // A global declared Boolean becomes 1 or 0, so "global flag = 1" works; any other
                // global is read as a number and narrowed to float before comparison.
                double? actual = (Kind == WaitKind.Global
                    ? world.Globals.IsDeclared(Name!, "Boolean") ? (world.Globals.GetBoolean(Name!) ? 1 : 0) : (float)world.Globals.GetNumber(Name!)
                    : ControlQueries.MiniGameValue(world, Name));
                // A null value means either that no minigame is running or that FIELD is not one
                // of the names listed in the trace.
                if (actual is not { } value) { values = world.MiniGame is null ? "minigame=none" : Name + "=unknown (fields: speed | maxspeed | minspeed | accel | x | y | offset | height | jump | bank | invulnerable | started | mode | pitch | yaw | hp | bolts | playerbolts | enemies)"; return false; }
                values = $"{Name}={value.ToString("0.###", Inv)}";
                return Compare(value, Op!, Amount);
            }
            default:
                // Every remaining kind needs the tagged object; if no object has that tag, the
                // condition fails.
                if (state.Find(Name!) is not { } obj)
                {
                    values = Name + "=missing";
                    return false;
                }
                switch (Kind)
                {
                    case WaitKind.Perceived:
                    {
                        var perceived = obj.World.PerceivedByPlayer(obj);
                        values = "perceived=" + Bool(perceived) +
                            " leader=" + (obj.World.Leader is { } leader ? leader.Tag.Length > 0 ? leader.Tag : "player" : "");
                        if (obj.World.Leader is { } reference)
                            values += " distance=" + Vector3.Distance(reference.Position, obj.Position).ToString("0.0", Inv);
                        return perceived;
                    }
                    case WaitKind.View:
                    {
                        var inView = state.HasView(obj);
                        values = "view=" + (inView is { } value ? Bool(value) : "unknown");
                        return inView == true;
                    }
                    case WaitKind.Drawn:
                    {
                        if (state.DrawnFacing(obj) is not { } drawn) { values = "drawn=unknown"; return false; }
                        // Atan2 of the sine and cosine wraps the difference into ±180°, so 359°
                        // and 1° are 2° apart, not 358°; the condition holds within 1°.
                        var miss = MathF.Abs(MathF.Atan2(MathF.Sin(drawn - obj.Facing), MathF.Cos(drawn - obj.Facing)) * 180f / MathF.PI);
                        values = "drawn=" + (drawn * 180f / MathF.PI).ToString("0.0", Inv) +
                            " facing=" + (obj.Facing * 180f / MathF.PI).ToString("0.0", Inv);
                        return miss <= 1f;
                    }
                    case WaitKind.Idle:
                        var idle = state.IsIdle(obj);
                        values = $"idle={Bool(idle)} actions={obj.Actions.Count} action={ControlQueries.ActionName(obj)}";
                        return idle;
                    case WaitKind.Near:
                        // Height is ignored: only X and Y are measured against Point.
                        var distance = Vector2.Distance(new Vector2(obj.Position.X, obj.Position.Y), Point);
                        values = "position=" + ControlQueries.Format(obj.Position) + " distance=" + distance.ToString("0.00", Inv);
                        return distance <= Radius;
                    default:
                        // A door counts only once it has stopped moving and no swing clip is playing.
                        if (obj is DoorObject door)
                        {
                            values = $"open_state={door.OpenState} moving={Bool(door.Moving)}";
                            return !door.Moving && door.SwingClip is null && door.IsOpen == Open;
                        }
                        // Placeables are judged by their open flag alone, with no check for
                        // motion.
                        if (obj is PlaceableObject placeable)
                        {
                            values = "open=" + Bool(placeable.IsOpen);
                            return placeable.IsOpen == Open;
                        }
                        // Objects of any other kind never satisfy a door condition.
                        values = $"{Name} is a {obj.Kind}, not a door or placeable";
                        return false;
                }
        }
    }

    /// <summary>A flag in the trace: "1" or "0".</summary>
    static string Bool(bool value) => value ? "1" : "0";
}
