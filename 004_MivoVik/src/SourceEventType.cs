namespace MivoVik
{
    /// <summary>
    /// Names the event source that EventLogWriter writes to: "SR-" + value.
    /// </summary>
    public enum SourceEventType
    {
        General
    }
}
