// Stands in for the Revit API (RevitAPI.dll): the set collections commands and the application hand on.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public void Insert(Element element) { if (!items.Contains(element)) items.Add(element); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<object> items = new List<object>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class DocumentSet : IEnumerable
    {
        internal readonly List<Document> Items = new List<Document>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
