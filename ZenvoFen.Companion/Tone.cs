namespace ZenvoFen.Companion
{
    // The colour of a status: nothing to do, ready, needs attention, or busy reading.
    public enum Tone { Idle, Good, Warn, Reading }
}
