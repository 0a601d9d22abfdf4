using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Momentum.Core
{
    public sealed partial class ElementTouchLog
    {
        /// <summary>Counts a touch for each element id of a DocumentChanged event.</summary>
        public void Record(Document doc, ICollection<ElementId> ids)
        {
            if (ids == null) return;
            var now = DateTime.UtcNow;
            foreach (var id in ids)
            {
                if (id == null) continue;
                Element element = doc?.GetElement(id);
                Add(id.Value, element?.Category?.Name, element?.Name, now);
            }
        }
    }
}
