using System;

namespace ZenvoFen.Companion.Shared
{
    // The Beta works from 27 September to 28 October 2026 (UTC), as setup and the About dialog say.
    public static class PilotBuild
    {
        private static readonly DateTime Starts = new DateTime(2026, 9, 27, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Ends = new DateTime(2026, 10, 28, 23, 59, 59, DateTimeKind.Utc);

        public static void EnsureValid()
        {
            if (DateTime.UtcNow < Starts || DateTime.UtcNow > Ends)
                throw new InvalidOperationException("Beta pilot expired or system date incorrect.");
        }
    }
}
