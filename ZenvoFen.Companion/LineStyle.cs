namespace ZenvoFen.Companion
{
    // How one line of a clash's details is drawn.
    public enum LineStyle { Text, Title, Heading, Muted, Indented, Link }
}
