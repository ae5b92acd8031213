namespace TED
{
    /// <summary>
    /// Download state of a talk, stored as an int in the Status column.
    /// </summary>
    public enum TalkStatus
    {
        New = 0,
        Downloaded = 10,
    }
}
