/*
 * Pairs a DBM command string with a result holder that records text, binary data or an exception.
 */
using System;


namespace Garrodex.MaxDb.Dbm;

public class DbmCommand
{
    public string Command { get; }

    public DbmCommand(string command)
    {
        Command = command;
    }

    public DbmCommand(DbmCommand otherCommand, string command = null)
    {
        // The copy shares the other command's result object.
        Result = otherCommand.Result;
        // A null command keeps the other command's text.
        Command = command ?? otherCommand.Command;
    }
    public DbmCommandResult Result { get; } = new();
}
    
public class DbmCommandResult
{
    public string Text { set; get; }
    public byte[] Binary { set; get; }
    public Exception Exception { get; set; }

    /// <summary>
    /// Converts to an empty string when no text is set.
    /// </summary>
    public static implicit operator string(DbmCommandResult result)
    {
        return result.Text ?? "";
    }
}
