/*
 * Holds the values parsed from the command line. These are a database name, an optional session id
 * that stays Guid.Empty when absent, and a log type limited to backup or restore that defaults to
 * backup.
 */
using System;
using CommandLineParser.Arguments;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    public class CommandLineArguments
    {
        [ValueArgument(typeof(string), 'd', "dbname", Description = "DatabaseName")]
        public string DatabaseName { get; set; }

        [ValueArgument(typeof(Guid), 's', "session--id", Optional = true, Description = "SessionId")]
        public Guid SessionId { get; set; }

        [EnumeratedValueArgument(typeof(string), 't', "log--type", Description = "Session Log Type", AllowedValues = "backup;restore")]
        public string LogType { get; set; } = "backup";

    }
}
