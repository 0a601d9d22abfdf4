/*
 * Holds a coordination package beside a string-to-string operations map that starts out empty.
 */
using System.Collections.Generic;

namespace ZenvoFen.Companion
{
    public sealed class PackageRecord
    {
        public ZenvoFen.Companion.Shared.CoordinationPackage Package { get; set; }
        public Dictionary<string, string> Operations { get; set; } = new Dictionary<string, string>();
    }
}
