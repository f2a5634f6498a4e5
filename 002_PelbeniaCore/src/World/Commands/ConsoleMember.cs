namespace Pelbenia.Core.World.Commands
{

    /// <summary>
    /// One argument a console member takes: its name, its help text
    /// and, where it has one, its default.
    /// </summary>
    public sealed record ConsoleArgument(string Name, string Help, string? Default = null);

    /// <summary>
    /// One member of a root object, or a bare object kind's member,
    /// in the console's <c>OBJECT.MEMBER</c> form.
    ///
    /// One member is either called (<see cref="Run"/> does its own
    /// work) or read (<see cref="Read"/> answers what it currently
    /// is).
    /// </summary>
    public sealed class ConsoleMember
    {

        /// <summary>
        /// Looked up without regard to case within its root's Members.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// The root this member hangs off directly (<c>party</c> for
        /// <c>party.xp</c>), or null when it is a bare kind's member
        /// and runs against whatever handle the line named.
        /// </summary>
        public string? Root { get; init; }

        /// <summary>
        /// For a bare kind's member, this gives the object kinds it applies to.
        /// </summary>
        public ObjectKinds Kinds { get; init; }

        /// <summary>
        /// Does the member's own work and answers a message.
        /// </summary>
        public System.Func<ConsoleCall, string>? Run { get; set; }

        /// <summary>
        /// Property read: answers what the member currently is.
        /// </summary>
        public System.Func<ConsoleCall, string>? Read { get; set; }

        public System.Func<ConsoleCall, string>? ReadKeyed { get; set; }

        /// <summary>
        /// A member counts as a property exactly when Read is set, whether or not Run is set too.
        /// </summary>
        public bool IsProperty => Read != null;

        /// <summary>
        /// For example, Root "party" and Name "xp" give "party.xp". A bare kind's member gives just
        /// its name.
        /// </summary>
        public string Path => Root != null ? $"{Root}.{Name}" : Name;

        public string Usage { get; set; } = "";
        public string Help { get; set; } = "";

        /// <summary>
        /// The arguments this member takes, in order.
        /// <see cref="Usage"/> stays the human-written phrasing; this
        /// is the structured record.
        /// </summary>
        public System.Collections.Generic.List<ConsoleArgument> Arguments { get; } = new();

        public string Answers { get; set; } = "";
        public string Cites { get; set; } = "";

        /// <summary>
        /// Members need a loaded world unless this is cleared.
        /// </summary>
        public bool NeedsWorld { get; set; } = true;
        public ConsoleCheat? Cheat { get; set; }
        public System.Func<ConsoleCall, bool>? CheatWhen { get; set; }
        public bool AfterClose { get; set; }
        public System.Func<ConsoleCall, bool>? AfterCloseWhen { get; set; }

        /// <summary>
        /// How this member is shown: its root, or <paramref
        /// name="target"/> quoted where it must be, then its name and
        /// its usage.
        /// </summary>
        public string Display(string target = "TAG") =>
            (Root ?? ConsoleMigration.Quote(target)) + "." + Name + (Usage.Length > 0 ? " " + Usage : "");
    }

    /// <summary>
    /// A root object of the console (<c>party</c>, <c>global</c>),
    /// with the members that hang off it.
    /// </summary>
    public sealed class ConsoleRoot
    {

        /// <summary>
        /// Roots are matched against typed names without regard to case.
        /// </summary>
        public required string Name { get; init; }
        /// <summary>
        /// Answers the root typed on its own, with no member.
        /// </summary>
        public System.Func<ConsoleCall, string>? Alone { get; set; }

        /// <summary>
        /// Writes a <c>NAME = VALUE</c> line typed on this root; null
        /// when the root can't be assigned.
        /// </summary>
        public System.Func<ConsoleCall, string>? Assign { get; set; }

        /// <summary>
        /// Handles a member name this root has no member of its own
        /// for; null when the root takes only its own members.
        /// </summary>
        public System.Func<ConsoleCall, string>? Dynamic { get; set; }
        /// <summary>
        /// Tests per call whether a dynamic member counts as a cheat.
        /// </summary>
        public System.Func<ConsoleCall, bool>? DynamicCheats { get; set; }

        /// <summary>
        /// When set, every own member of this root counts as a cheat.
        /// </summary>
        public bool MembersCheat { get; set; }
        /// <summary>
        /// Keyed by member name, ignoring case, so a second member of the same name replaces the
        /// first.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, ConsoleMember> Members { get; } =
            new(System.StringComparer.OrdinalIgnoreCase);

        public string Help { get; set; } = "";
        public string Cites { get; set; } = "";
        /// <summary>
        /// Usage and help shown for names handled by Dynamic.
        /// </summary>
        public string DynamicUsage { get; set; } = "";
        public string DynamicHelp { get; set; } = "";
        public bool NeedsWorld { get; set; } = true;
    }
}
