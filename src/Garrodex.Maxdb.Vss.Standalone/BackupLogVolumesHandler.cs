/*
 * Configures the database's AUTOLOG backup media for one backup session. The handler looks up the
 * session by id and reads its log media. Over a single DBM admin session it checks whether the
 * instance is ONLINE and switches it to standby if so. It then runs autolog_config for each medium
 * and finally sends db_online. Each medium gets its own logged operation; known DbmException
 * messages are logged and skipped, and any other error ends the loop and propagates after
 * db_online is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

internal sealed class BackupLogVolumesHandler : IAsyncCommandHandler<BackupLogVolumesCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    /// <summary>
    /// Despite the name, this is the BackupSettings object that supplies DBM admin sessions through
    /// GetSessionAsync.
    /// </summary>
    private readonly BackupSettings _dbmConnectionHandler;
    private readonly ILog _log;

    public BackupLogVolumesHandler(ILogManager logManager, IVssBackupSessionManager sessionManager,
        BackupSettings dbmConnectionHandler)
    {
        _log = logManager.GetLogger<BackupLogVolumesHandler>();
        _sessionManager = sessionManager;
        _dbmConnectionHandler = dbmConnectionHandler;
    }

    public async Task HandleAsync(BackupLogVolumesCommand command)
    {
        var session = _sessionManager.GetSession(command.SessionId);

        // Copies the media into an array so null and empty can be tested once; a null LogMedia or
        // no entries returns before any DBM connection is opened.
        var media= session.LogMedia?.ToArray();

        if (media == null || media.Length == 0) return;
        
        using (var operation = session.Log.EnterOperation(_log, "Configure AUTOLOG devices"))
        using (var adminSession = await _dbmConnectionHandler.GetSessionAsync().ConfigureAwait(false))
        {
            var info = await adminSession.SendCommandAsync("INFO instance").ConfigureAwait(false);

            // An ONLINE instance is put into standby while the media are configured; every path
            // brings it online afterwards, also when configuring fails.
            if (info.Contains("ONLINE"))
            {
                session.Log.CurrentOperation.AddInformation("DB needs to be paused for autolog configuration", null);

                await adminSession.SendCommandAsync("db_standby").ConfigureAwait(false);
            }

            // The try starts after the standby step, so db_online is also sent when the instance
            // was not ONLINE and no standby was issued.
            try
            {
                foreach (var config in media)
                {
                    using(session.Log.EnterOperation(_log,$"Configure backup media {config.Media}" ,new { config }))
                    {
                        // Only the pid-lock branch below sets this; it makes the finally block
                        // send pause_off for this medium, whether or not autolog_config then
                        // succeeds.
                        bool pausedDb = false;
                        try
                        {
                            if (config.Autolog)
                            {
                                _log.Debug("MEDIA is a AUTOLOG configuration");
                                var xUserSpecVersionResult = await adminSession.SendCommandAsync("x_user_spec_version").ConfigureAwait(false);
                                // Version.Parse throws for a reply that is not a dotted version;
                                // that is not a DbmException, so it bypasses the catch below and
                                // ends the whole loop.
                                var xUserSpecVersion=Version.Parse(xUserSpecVersionResult);

                                if (xUserSpecVersion < new Version(7, 9, 04, 03))
                                {
                                    _log.Debug(string.Format("CAUTION: Older DBM versions might have problems with data AND autolog combined.Your version: {0}",xUserSpecVersion));
                                
                                    _log.Debug("Check if pid files are locked by other processes");
                                    var msgResult = await adminSession.SendCommandAsync("msg userdiag").ConfigureAwait(false);
                                    if (msgResult.Contains("locked by other processes"))
                                    {
                                        _log.Debug("found pid locking, AUTOLOG must be disabled");
                                        await adminSession.SendCommandAsync("MEDIar_put MYKEY USE 0").ConfigureAwait(false);
                                        pausedDb = true;
                                    }
                                    else
                                    {
                                        _log.Debug("No pid locked. Can use AUTOLOG");
                                    }
                                }
                                else
                                {
                                    _log.Debug(string.Format("NOTE: DBM version is too new to check for autolog configuration issues. Your version: {0}",xUserSpecVersion));
                                }
                           
                            }

                            // Runs for every medium, autolog or not, once any pre-checks are done;
                            // OVERWRITE is part of the command text.
                            await adminSession.SendCommandAsync(
                                    $"autolog_config MEDIA {config.Media} OVERWRITE")
                                .ConfigureAwait(false);

                        }
                        catch(DbmException ex)
                        {
                            _log.Debug(string.Format("autolog_config failed (ex.ErrorId:{0}; ex.ErrorCode:{1}): ",ex.ErrorId , ex.ErrorCode));

                            // Errors are told apart by text in the exception message; the two
                            // matched cases are recorded and the loop moves on, so one medium
                            // already in use does not stop the others.
                            if (ex.Message.Contains("ERR_AUTOLOGINUSE"))
                            {
                                _log.Info("target volume is in use by a running autolog operation - OLD snapshot detected? ignoring");
                            }
                            else if (ex.Message.Contains("AUTOLOG config already exists for at least one of the volumes"))
                            {
                                // The same DBM error is a warning when this call follows a data
                                // backup, and only information otherwise.
                                if (command.RunsAfterDataBackup)
                                {
                                    session.Log.CurrentOperation.AddWarning("it seems there are multiple Data snapshots in one session. "
                                        +" Might be a configuration issue in ibbackup Agent setup.");
                                
                                }
                                else
                                {
                                    session.Log.CurrentOperation.AddInformation("LogVolume is already in use. "
                                                                                +" Ignore this if you are using differential or incremental mode",null);
                                }

                            }
                            else
                            {
                                // Any other DbmException is rethrown with its stack intact; the
                                // inner finally and the outer db_online still run before it leaves
                                // the method.
                                throw;
                            }
                        }
                        finally
                        {
                            if (pausedDb)
                            {
                                _log.Debug("Resume db");
                                await adminSession.SendCommandAsync("pause_off").ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            finally
            {
                await adminSession.SendCommandAsync("db_online").ConfigureAwait(false);
            }

        }

    }

}
