/*
 * Decides which host transactions should mark the model as changing: only the outermost begin and
 * end count, and a transaction started inside an owned scope is ignored unless it outlives that
 * scope or content changes are pending.
 */
namespace ZenvoFen.Companion.Navisworks
{
    sealed class LiveTransactionPolicy
    {
        int depth;
        bool owned;

        public void Reset()
        {
            depth = 0;
            owned = false;
        }

        public bool Begin(bool insideOwnedScope)
        {
            if (depth++ != 0) return false;
            owned = insideOwnedScope;
            return !owned;
        }

        public bool End(bool insideOwnedScope, bool contentChangePending)
        {
            // An End with no open transaction still falls through, reports a change and resets.
            if (depth > 0 && --depth > 0) return false;
            bool change = !owned || !insideOwnedScope || contentChangePending;
            Reset();
            return change;
        }

        public bool LeaveOwnedScope(bool stillInside)
        {
            if (stillInside || depth == 0 || !owned) return false;
            owned = false;
            return true;
        }
    }
}
