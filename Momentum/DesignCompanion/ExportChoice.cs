using System;
using System.Collections.Generic;

namespace Momentum.DesignCompanion
{
    // What the user picked in ExportChoiceWindow: scope "view", "selection" or "model",
    // whether loaded links come along, and the discipline ids to send.
    internal sealed class ExportChoice
    {
        // Discipline ids with the labels the window shows, in the window's order.
        internal static readonly KeyValuePair<string, string>[] DisciplineNames =
        {
            new KeyValuePair<string, string>("architecture", "Architecture"),
            new KeyValuePair<string, string>("structure", "Structure"),
            new KeyValuePair<string, string>("mechanical", "Mechanical (HVAC)"),
            new KeyValuePair<string, string>("plumbing", "Plumbing and piping"),
            new KeyValuePair<string, string>("fire", "Fire protection"),
            new KeyValuePair<string, string>("electrical", "Electrical"),
            new KeyValuePair<string, string>("other", "Other model elements")
        };

        internal string Scope { get; set; }
        internal bool Links { get; set; }
        internal HashSet<string> Disciplines { get; set; } = new HashSet<string>(StringComparer.Ordinal);
    }
}
