/*
 * Holds backup-monitor options: an on/off switch plus schedules, each giving a backup type, cron
 * text and an hour window.
 */
namespace Garrodex.MaxDb.Vss;

public class BackupMonitorSettings
{
    [Option]
    public bool Enabled { get; set; }

    public BackupSchedule[] Schedules { get; set; } = System.Array.Empty<BackupSchedule>();
}

public class BackupSchedule
{
    public string BackupType { get; set; } = "Any";
    public string Cron { get; set; } = "";
    public int WindowHours { get; set; } = 24;
}
