// Stands in for the Revit API (RevitAPI.dll): a transaction on a document. A model can be changed only
// between Start and Commit; a transaction disposed without Commit rolls back (its new elements go).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public partial class Transaction : IDisposable
    {
        private readonly Document document;
        private HashSet<ElementId> before;
        private TransactionStatus status;
        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (document.IsModifiable) throw new InvalidOperationException("The document already has an open transaction.");
            before = new HashSet<ElementId>(document.Elements.Select(e => e.Id));
            document.IsModifiable = true;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.IsModifiable = false;
            return status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            foreach (var id in document.Elements.Select(e => e.Id).Where(id => !before.Contains(id)).ToList()) document.Remove(id);
            document.IsModifiable = false;
            return status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public partial class Document
    {
        public bool IsModifiable { get; internal set; }
        internal void Remove(ElementId id) => _elements.Remove(id);
        internal ElementId NewElementId() => new ElementId(_elements.Keys.Select(id => id.Value).DefaultIfEmpty(0).Max() + 1);
    }
}
