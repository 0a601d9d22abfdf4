using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    // Everything the board draws, decided before the thread hand-off. Nothing in here holds a Navisworks,
    // Revit, or pipe object: a view-model is a value. That is what keeps the control thread (which the
    // host pumps, and which must answer every message) away from any of their calling contexts, and it
    // is also what lets the tests prove the decisions without a host running.

    internal sealed class BoardInput
    {
        public string ConnectionMessage;        // server connectivity, found on the pipe's own thread
        /// <summary>
        /// Stays "Waiting" until connectivity is known.
        /// </summary>
        public string Connection = "Waiting";

        public bool HasDocument;
        public string DocumentTitle;
        public string DocumentKind;
        /// <summary>
        /// Defaults to -1, so a count that was never set differs from a real count of zero.
        /// </summary>
        public int ClashCount = -1;

        public string Eligibility;              // ReadingEligibility, as name()
        public string EligibilityMessage;

        public string AutoState;                // AutoImport.State
        public string AutoMessage;              // exactly what the Transfer tab would say
        public int AutoCount;
        public int AutoTotal;
        public double AutoFraction;

        public bool RevitConnected;
        public string RevitTitle;
        public bool CompanionMissing;
    }

    // One line the operator reads. The tone is the one distinction the tests and the styling both
    // rely on, so a second reading of the same state can never disagree about how serious it is.
    internal sealed class BoardStatus
    {
        public string FileName;
        public string Text;
        public BoardTone Tone;
        public BoardAction Action;
        public string ActionLabel;
        public bool ShowProgress;
        public double Fraction;
        public string EmptyHint;
    }

    internal sealed class DetailLine
    {
        public const string Title = "Title";
        public const string Heading = "Heading";
        public const string Body = "Body";
        public const string Muted = "Muted";

        public string Kind;
        public string Text;

        /// <summary>
        /// Any string is accepted. Nothing here limits Kind to the four constants above.
        /// </summary>
        public DetailLine(string kind, string text)
        {
            Kind = kind;
            Text = text;
        }
    }

    /// <summary>
    /// One flat entry in the list. IsHeader separates a group heading, with its Header and Count,
    /// from an entry carrying an Issue.
    /// </summary>
    internal sealed class BoardRow
    {
        public bool IsHeader;
        public string Header;
        public int Count;
        public CoordinationIssue Issue;
    }
}
