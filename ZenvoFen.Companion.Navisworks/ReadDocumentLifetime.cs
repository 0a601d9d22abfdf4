namespace ZenvoFen.Companion.Navisworks
{
    // A number that moves on whenever the open document is another one, or the same one gains or loses
    // its file (Navisworks keeps one document object and loads each file into it).
    sealed class ReadDocumentLifetime
    {
        object document;
        bool identity;

        public long Value { get; private set; }

        // identity: the document is open with a file; null when that could not be told.
        public void Observe(object current, bool? identity)
        {
            if (identity == null) return;
            if (ReferenceEquals(document, current) && this.identity == identity.Value) return;
            document = current;
            this.identity = identity.Value;
            Value++;
        }
    }
}
