using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.MaxDb.Vss;

/// <summary>
/// Reads the database's data volumes and log backup media from the DBM.
/// </summary>
internal static class PathResolver
{
    /// <summary>
    /// The data volumes from <c>param_getvolsall</c>, one line per volume: kind, number, type, size, path. Relative
    /// paths resolve against rootPath.
    /// </summary>
    public static async Task<DataVolumeInfo[]> GetDataVolumesAsync(IDbAdminSession session, string rootPath, ILog log)
    {
        var volumes = new List<DataVolumeInfo>();
        foreach (var fields in await GetLinesAsync(session, "param_getvolsall").ConfigureAwait(false))
        {
            if (fields.Length < 5 || fields[0] != "DATA")
                continue;

            var path = Path.IsPathRooted(fields[4]) ? fields[4] : Path.Combine(rootPath, fields[4]);
            LinuxCheck(ref path, log);
            volumes.Add(new DataVolumeInfo
                { Number = int.Parse(fields[1]), Type = fields[2], Size = long.Parse(fields[3]), Path = path });
        }

        log.Debug($"Found {volumes.Count} data volumes");
        return volumes.ToArray();
    }

    /// <summary>
    /// The log backup media from <c>medium_getall</c>, one line per medium: name, path, device type, backup type;
    /// backup type LOG is a log medium, AUTO an AUTOLOG medium.
    /// </summary>
    public static async Task<FileLogInfo[]> GetLogVolumesAsync(IDbAdminSession session, string rootPath, ILog log)
    {
        var media = (await GetLinesAsync(session, "medium_getall").ConfigureAwait(false))
            .Where(fields => fields.Length >= 4 && fields[3] is "LOG" or "AUTO")
            .Select(fields => new FileLogInfo { Media = fields[0], Autolog = fields[3] == "AUTO" })
            .ToArray();

        log.Debug($"Found {media.Length} log media");
        return media;
    }

    /// <summary>
    /// Off Windows, a path the DBM gives in Windows form gets forward slashes.
    /// </summary>
    public static void LinuxCheck(ref string path, ILog? log)
    {
        if (OperatingSystem.IsWindows() || !path.Contains('\\'))
            return;

        log?.Debug($"Path {path} is read as a Linux path");
        path = path.Replace('\\', '/');
    }

    private static async Task<string[][]> GetLinesAsync(IDbAdminSession session, string command)
    {
        var reply = await session.SendCommandAsync(command).ConfigureAwait(false);
        return reply.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\t')).ToArray();
    }
}
