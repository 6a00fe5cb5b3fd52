namespace Garrodex.MaxDb.Dbm;

public static class SocketDbAdminClientFactory
{
    /// <summary>
    /// A client, not yet connected, for database dbName on serverNode: a host name, "" for this
    /// machine, optionally followed by ":port" (default DbAdminClientSettings.DefaultPort).
    /// </summary>
    public static IDbAdminClient CreateDbConnection(string serverNode, string dbName)
    {
        var settings = new DbAdminClientSettings { Hostname = serverNode ?? "", DbName = dbName };
        var colon = settings.Hostname.LastIndexOf(':');
        if (colon >= 0 && int.TryParse(settings.Hostname.AsSpan(colon + 1), out var port))
        {
            settings.ServicePort = port;
            settings.Hostname = settings.Hostname.Substring(0, colon);
        }

        return new SocketDbAdminClient(settings);
    }
}
