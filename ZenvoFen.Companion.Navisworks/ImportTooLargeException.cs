using System;

namespace ZenvoFen.Companion.Navisworks
{
    // The chosen clashes would make a reading larger than the Companion accepts in one go.
    internal sealed class ImportTooLargeException : InvalidOperationException
    {
        public ImportTooLargeException() : base("The chosen clashes are more than Momentum can read in one go. Choose fewer tests, groups or viewpoints.")
        {
        }
    }
}
