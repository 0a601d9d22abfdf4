/*
 * Counts nested entries into a scope tied to one document object: the outermost Enter records the
 * document, each handle's Dispose lowers the count, and the record is cleared when the count
 * returns to zero.
 */
using System;

namespace ZenvoFen.Companion.Navisworks
{
    sealed class LiveNavigationScope
    {
        int depth;
        object document;

        public bool IsActiveFor(object current) { return depth > 0 && object.ReferenceEquals(document, current); }
        public IDisposable Enter(object current)
        {
            if (depth++ == 0) document = current;
            return new Scope(this);
        }

        sealed class Scope : IDisposable
        {
            LiveNavigationScope owner;
            public Scope(LiveNavigationScope owner) { this.owner = owner; }
            public void Dispose()
            {
                // Disposing the same handle again does nothing.
                if (owner == null) return;
                if (--owner.depth == 0) owner.document = null;
                owner = null;
            }
        }
    }
}
