namespace Garrodex.MaxDb.Configuration
{
    /// <summary>
    /// How the writer reaches the database manager: standalone sessions or online mode.
    /// </summary>
    public enum VssWriterMode
    {
        Standalone,
        Online
    }
}
