/*
 * Defines the board's actions and display tones, plus string constants naming automatic-read
 * states, from Off through Done, NothingToRead, NeedsChoice and Failed.
 */
namespace ZenvoFen.Companion.Navisworks
{
    internal enum BoardAction { None, Stop, TryAgain, Choose, ReadNow, ReadClashes, OpenCompanion }
    internal enum BoardTone { Muted, Accent, Success, Warn }

    internal static class AutoState
    {
        public const string Off = "Off", Waiting = "Waiting", Reading = "Reading", Done = "Done";
        public const string NothingToRead = "NothingToRead", NeedsChoice = "NeedsChoice", Failed = "Failed";
    }
}
