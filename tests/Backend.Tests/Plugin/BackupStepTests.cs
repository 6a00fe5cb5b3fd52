/*
 * Drives the VSS backup command handlers from WriterHost against the StandIn DBM server. Each test
 * checks the resulting IVssBackupSession and the commands the stub recorded. A test starts its own
 * StandIn and builds a container, optionally after writing a settings file. It then sends commands
 * through WriterHost.Handle in backup order: PrepareBackupCommand first, then log, start, finish
 * or cancel commands that find the prepared session by the shared Id. The class joins the StandIn
 * collection so its tests never run in parallel, because every StandIn listens on the same fixed
 * port.
 */
using Garrodex.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;
using SimpleInjector;

using static WriterHost;

namespace Backend.Tests.Plugin;

[Collection(StandIn.Collection)]
public class BackupStepTests
{
    /// <summary>
    /// Prepare and every later command in a test use this id to reach the same session.
    /// </summary>
    private static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// Sends PrepareBackupCommand and returns the session the manager now holds for Id.
    /// componentMode sets ComponentsSelected, and the given components become the writer's selected
    /// ones. Exceptions from the handler propagate, so callers can assert on them.
    /// </summary>
    private static async Task<IVssBackupSession> Prepare(Container container, bool componentMode,
        VssBackupType type = VssBackupType.Full, params VssComponent[] components)
    {
        await Handle(container, new PrepareBackupCommand
        {
            SessionId = Id, Writer = new VssWriter { ComponentsSelected = componentMode, BackupType = type },
            WriterComponents = new VssWriterComponents { Components = components }
        });
        return container.GetInstance<IVssBackupSessionManager>().GetRequiredSession(Id);
    }

    private static string[] Messages(IVssBackupSession session) => session.Log.Entries.Select(e => e.Message).ToArray();

    [Fact]
    public async Task PrepareBackupInComponentModeReadsTheDbmAndDropsLogMediaOfLogComponents()
    {
        using var standIn = new StandIn();

        // Selecting the database's _LOG2 component drops LOG2 from the log media, leaving LOG1,
        // the AUTO medium, which is why it reports Autolog. No data component is selected, so no
        // data volume backup is planned.
        var session = await Prepare(standIn.Container(), true,
            components: new VssComponent { ComponentName = standIn.Database + "_LOG2", LogicalPath = "db_log" });

        Assert.Equal(VssBackupSessionState.Prepared, session.State);
        Assert.Equal(standIn.State.RunDirectory, session.RunDirectory);
        Assert.Equal(standIn.State.Volumes.Select(v => v.Path), session.DataVolumes.Select(v => v.Path));
        Assert.Equal(["LOG1"], session.LogMedia.Select(m => m.Media));
        Assert.True(session.LogMedia[0].Autolog);
        Assert.False(session.DataVolumeBackup);
        Assert.IsType<DatabaseBackupSession>(session.ExternalBackupController);
        Assert.Contains("Use component mode backup", Messages(session));
    }

    [Fact]
    public async Task PrepareBackupInComponentModeWithoutAComponentsObjectIsPrepared()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();

        // WriterComponents stays null here; prepare must still succeed and plan no data volume
        // backup.
        await Handle(container, new PrepareBackupCommand { SessionId = Id, Writer = new VssWriter { ComponentsSelected = true } });

        var session = container.GetInstance<IVssBackupSessionManager>().GetRequiredSession(Id);
        Assert.Equal(VssBackupSessionState.Prepared, session.State);
        Assert.False(session.DataVolumeBackup);
    }

    [Fact]
    public async Task PrepareBackupFiltersMediaByNameAndACopyBackupOmitsData()
    {
        using var standIn = new StandIn();
        // MediaName LOG2 keeps only that medium, and DisableBackup under CopyDataVolumeBehaviour
        // makes a Copy backup skip the data volumes.
        var container = standIn.Container("""{"CopyDataVolumeBehaviour":"DisableBackup","LogSettings":{"MediaName":"LOG2"}}""");

        var session = await Prepare(container, false, VssBackupType.Copy);

        Assert.Equal(VssBackupSessionState.Prepared, session.State);
        Assert.Equal(["LOG2"], session.LogMedia.Select(m => m.Media));
        Assert.False(session.DataVolumeBackup);
        Assert.Contains("No data volume backup", Messages(session));
    }

    [Fact]
    public async Task PrepareBackupOfADataComponentAsksTheDbmWhetherABackupIsActive()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();

        // The state query is one of the hidden strings: the stand-in answers its marker as an unknown command.
        var error = await Assert.ThrowsAsync<DbmException>(() =>
            Prepare(container, true, components: new VssComponent { ComponentName = standIn.Database + "_data" }));

        // The DBM error surfaces from prepare. The session is nonetheless already marked for a
        // data volume backup and in BackupStarted, so the state changes happen before the failing
        // query.
        Assert.Equal("ERR_COMMAND", error.ErrorId);
        var session = container.GetInstance<IVssBackupSessionManager>().GetRequiredSession(Id);
        Assert.True(session.DataVolumeBackup);
        Assert.Equal(VssBackupSessionState.BackupStarted, session.State);
    }

    [Fact]
    public async Task BackupLogVolumesConfiguresAutologAndIgnoresAMediumInUse()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();
        var session = await Prepare(container, true);

        // StandIn's database starts ONLINE. The handler takes it to standby to configure autolog
        // and brings it back online, ending with LOG1 as the autolog medium.
        await Handle(container, new BackupLogVolumesCommand { SessionId = Id });

        Assert.Equal("ONLINE", standIn.State.State);
        Assert.Equal("LOG1", standIn.State.AutologMedium);
        // the media are configured while the database is in standby
        var sent = standIn.SentCommands();
        // autolog_config for LOG1 must appear after db_standby and before db_online in the
        // recorded command order.
        Assert.InRange(sent.IndexOf("command autolog_config MEDIA LOG1"), sent.IndexOf("command db_standby") + 1, sent.IndexOf("command db_online") - 1);
        Assert.Contains("DB needs to be paused for autolog configuration", Messages(session));
        Assert.Equal(SessionResult.Incomplete, session.Log.Result);
    }

    [Theory]
    [InlineData(true, SessionResult.CompletedWithWarnings)]
    [InlineData(false, SessionResult.Incomplete)]
    public async Task AnExistingAutologConfigWarnsAfterADataBackupAndOldVersionsWithLockedPidsPause(bool afterData, SessionResult result)
    {
        using var standIn = new StandIn();
        (standIn.State.Version, standIn.State.PidFilesLocked, standIn.State.Media[0].AutologConfigured) = ("7.9.03.00", true, true);
        // The settings pick LOG1, already configured for autolog, on an old version with locked
        // pid files. That combination makes the handler send pause_off and set the medium's MYKEY
        // USE parameter to 0.
        var container = standIn.Container("""{"LogSettings":{"MediaName":"LOG1"}}""");
        var session = await Prepare(container, true);

        // RunsAfterDataBackup decides how the existing configuration counts: after a data backup
        // the log ends CompletedWithWarnings, otherwise it stays Incomplete.
        await Handle(container, new BackupLogVolumesCommand { SessionId = Id, RunsAfterDataBackup = afterData });

        Assert.Equal(result, session.Log.Result);
        Assert.Equal("0", standIn.State.MediumParameters["MYKEY USE"]);
        Assert.Contains("command pause_off", standIn.SentCommands());
    }

    [Fact]
    public async Task StartSnapshotBackupSendsTheStateQueryThroughTheController()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();
        var session = await Prepare(container, true);

        // The start's first command is the hidden state query, which the stand-in answers as an unknown command.
        var error = await Assert.ThrowsAsync<DbmException>(() =>
            Handle(container, new StartSnapshotBackupCommand { SessionId = Id }));

        Assert.Equal("ERR_COMMAND", error.ErrorId);
        // The expected text is built from ResourceStrings.dp with the same argument, so the
        // assertion matches whatever the controller sent.
        Assert.Contains("command " + ResourceStrings.dp(-953498544), standIn.SentCommands());
        Assert.Contains("Starting snapshot backup", Messages(session));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FinishSnapshotBackupNeedsABackupStartedThroughTheController(bool completed)
    {
        using var standIn = new StandIn();
        var container = standIn.Container();
        var session = await Prepare(container, true);

        // Finish after only a prepare throws InvalidBackupStateException whether or not the data
        // backup completed. The log still records the abort attempt.
        await Assert.ThrowsAsync<InvalidBackupStateException>(() =>
            Handle(container, new FinishSnapshotBackupCommand { SessionId = Id, DatabaseBackupCompleted = completed }));
        Assert.Contains("AbortExternalBackup", Messages(session));
    }

    [Fact]
    public async Task CancelSnapshotBackupNeedsABackupStartedThroughTheController()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();
        var session = await Prepare(container, true);

        // Cancel without a started backup throws too, after the log notes that cancelling began.
        await Assert.ThrowsAsync<InvalidBackupStateException>(() =>
            Handle(container, new CancelSnapshotBackupCommand { SessionId = Id }));
        Assert.Contains("Cancelling snapshot backup", Messages(session));
    }
}
