namespace Garrodex.Maxdb.Vss.LogViewer.Model
{
    public enum SessionChangeType
    {
        Added,
        Updated,
        Removed,
    }

    /// <summary>
    /// A session file that was added, changed or removed.
    /// </summary>
    public class SessionChangeEvent
    {
        public SessionChangeType ChangeType { get; set; }
        public SessionKey SessionKey { get; set; }
    }
}
