// Stands in for the Revit API (RevitAPI.dll): the set collections commands and the application hand on.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet
    {
    }

    public partial class CategorySet
    {
    }

    public partial class DocumentSet : IEnumerable
    {
        internal readonly List<Document> Items = new List<Document>();
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
