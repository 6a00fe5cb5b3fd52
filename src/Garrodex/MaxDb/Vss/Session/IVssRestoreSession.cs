/*
 * Restore-side session state: component mode, data volume metadata, logging, writer settings and
 * identity. Unlike the backup session, DatabaseName and SessionId here are read-only.
 */
using System;

using Garrodex.MaxDb.Vss.Session.Logging;

namespace Garrodex.MaxDb.Vss.Session
{
    public interface IVssRestoreSession
    {
        bool ComponentMode { get; set; }

        DataVolumesBackupMetaData? DataVolumesMetadata { get; set; }

        bool DataVolumeBackup { get; set; }
        ISessionLog Log { get; }
        ISessionLogOperation? ExternalOperation { get; set; }
        WriterSettings WriterSettings { get; }
        string DatabaseName { get; }
        Guid SessionId { get; }
    }
}
