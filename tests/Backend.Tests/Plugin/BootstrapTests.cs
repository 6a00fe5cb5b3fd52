/*
 * Checks WriterHost.BuildContainer in normal and sandbox mode. The container must resolve an async
 * handler for every command type listed, and sandbox mode must swap in the sandbox session manager
 * and identify handler. The sandbox identify handler reports fixed test metadata, which the second
 * test reads from the command after HandleAsync.
 */
using Garrodex.Maxdb.Vss.Standalone.Sandbox;
using Garrodex.MaxDb.Vss;

namespace Backend.Tests.Plugin;

public class BootstrapTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BootstrapGivesAVerifiedContainerWithAHandlerForEachCommand(bool sandboxMode)
    {
        var container = WriterHost.BuildContainer("DB1", sandboxMode);

        // MakeGenericType builds IAsyncCommandHandler<T> for each command so one loop covers them
        // all. SimpleInjector's GetInstance throws if a registration is missing.
        foreach (var command in new[]
                 {
                     typeof(PrepareBackupCommand), typeof(BackupLogVolumesCommand), typeof(FinishSnapshotBackupCommand),
                     typeof(CancelSnapshotBackupCommand), typeof(VerifyHistoryCommand), typeof(PreRestoreCommand),
                     typeof(PostRestoreCommand), typeof(UnmanagedRestoreCommand), typeof(IdentifyCommand)
                 })
            Assert.NotNull(container.GetInstance(typeof(IAsyncCommandHandler<>).MakeGenericType(command)));
        Assert.Equal(sandboxMode, container.GetInstance<BackupSettings>() is SandboxDbmSessionManager);
        Assert.Equal(sandboxMode, container.GetInstance<IAsyncCommandHandler<IdentifyCommand>>() is VssIdentifyCommandHandler);
    }

    [Fact]
    public async Task SandboxIdentifyDescribesTheTestComponentsAndFiles()
    {
        var command = new IdentifyCommand();

        await WriterHost.BuildContainer("DB1", true).GetInstance<IAsyncCommandHandler<IdentifyCommand>>().HandleAsync(command);

        Assert.Contains(command.Metadata.Entries, e => e.StartsWith("Component Database") && e.Contains("testdb"));
        Assert.Contains(command.Metadata.Entries, e => e.StartsWith("DatabaseFiles testdb") && e.Contains("DATA_000001"));
        Assert.Contains(command.Metadata.Entries, e => e.StartsWith("FileGroupFiles MILESTONE"));
    }
}
