/*
 * Keeps a revision string for each live document object, made of a random token and a change count
 * joined as "token:count". State is the shared lookup: it rejects an invalid value, prunes entries
 * whose values went invalid, matches by the supplied sameness delegate, and creates an entry on
 * first sight. Closed drops the entry, so a later Revision starts with a new token.
 */
using System.Globalization;

namespace ZenvoFen.Companion.Revit;

internal sealed class DocumentLifetime<T> where T : class
{
    private readonly Func<T, bool> _valid;
    private readonly Func<T, T, bool> _same;
    private readonly List<Entry> _entries = new();
    internal DocumentLifetime(Func<T, bool> valid, Func<T, T, bool> same)
    {
        _valid = valid;
        _same = same;
    }
    private bool Valid(T value)
    {
        // A throwing validity delegate counts as invalid instead of escaping.
        try { return value is not null && _valid(value); }
        catch { return false; }
    }
    private bool Same(T a, T b)
    {
        try { return Valid(a) && Valid(b) && _same(a, b); }
        catch { return false; }
    }
    private Entry State(T value)
    {
        if (!Valid(value)) throw new InvalidOperationException("The Revit document is no longer valid.");
        _entries.RemoveAll(e => !Valid(e.Value));
        var entry = _entries.FirstOrDefault(e => Same(e.Value, value));
        if (entry is null)
        {
            entry = new Entry { Value = value };
            _entries.Add(entry);
        }
        // Stores the newest reference, so later comparisons use the current object.
        entry.Value = value;
        return entry;
    }
    internal string Revision(T value)
    {
        var entry = State(value);
        // For example, after three Changed calls this yields the token, a colon and "3".
        return entry.Token + ":" + entry.Changes.ToString(CultureInfo.InvariantCulture);
    }
    internal void Changed(T value) => State(value).Changes++;
    internal void Closed(T value) => _entries.RemoveAll(e => Same(e.Value, value) || !Valid(e.Value));
    private sealed class Entry
    {
        internal T Value = null!;
        internal string Token = Guid.NewGuid().ToString("N");
        internal long Changes;
    }
}
