/*
 * Caps a batch at 250 issues and 4 MiB (4,194,304 bytes).
 */
namespace ZenvoFen.Companion.Shared
{
    public static class BatchLimits
    {
        public const int MaxIssues = 250;
        public const int MaxBytes = 4194304;
    }
}
