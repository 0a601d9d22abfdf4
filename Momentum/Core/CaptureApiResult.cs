/*
 * Pairs an HTTP status code with its parsed JSON body; Ok covers 200–299.
 */
using System.Collections.Generic;

namespace Momentum.Core
{
    internal sealed class CaptureApiResult
    {
        internal int Status;
        internal Dictionary<string, object> Body;
        internal bool Ok { get { return Status >= 200 && Status < 300; } }
    }
}
