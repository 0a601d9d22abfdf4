/*
 * Signals that an export passed a geometry budget, carrying a readable message plus the counts and
 * limits in Data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Momentum.DesignCompanion
{
    internal sealed class GeometryCapacityException : Exception
    {
        internal GeometryCapacityException(string exceeded, string context,
            IDictionary<string, int> counts, IDictionary<string, int> limits)
            : base(MessageFor(exceeded, context, counts, limits))
        {
            // Data keys take the mepdc. prefix: the exceeded metric name, each count under its own
            // name, and each limit under limit. plus its name.
            Data["mepdc.exceeded"] = exceeded;
            foreach (var item in counts) Data["mepdc." + item.Key] = item.Value;
            foreach (var item in limits) Data["mepdc.limit." + item.Key] = item.Value;
        }

        static string MessageFor(string exceeded, string context,
            IDictionary<string, int> counts, IDictionary<string, int> limits)
        {
            // Both counts and limits must contain exceeded, or the lookup throws; numbers use
            // invariant group separators, so 1234567 reads 1,234,567.
            string metric = exceeded == "vertices" ? "mesh vertices"
                : exceeded == "points" ? "line points" : exceeded;
            return "This export exceeds the Design Companion geometry budget: "
                + metric + " " + counts[exceeded].ToString("N0", CultureInfo.InvariantCulture)
                + " / " + limits[exceeded].ToString("N0", CultureInfo.InvariantCulture)
                + ".\n\nWhile exporting " + context + ".\n\nNo partial file was sent. "
                + "Use a clipped 3D view or a smaller selection. Geometry was not "
                + "simplified or discarded to fit.";
        }
    }
}
