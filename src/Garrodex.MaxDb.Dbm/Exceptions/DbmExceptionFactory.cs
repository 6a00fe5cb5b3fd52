using System.Text;

namespace Garrodex.MaxDb.Dbm.Exceptions;

/// <summary>
/// Turns an error reply, <c>ERR\n&lt;code&gt;,&lt;ID&gt;: &lt;text&gt;</c>, into a DbmException; the text
/// runs to the end of the reply, further error lines included.
/// </summary>
internal static class DbmExceptionFactory
{
    public static DbmException Create(IByteArrayData reply)
    {
        return Create(Encoding.UTF8.GetString(reply.GetBytes(0, reply.Size())));
    }

    public static DbmException Create(string reply)
    {
        var newLine = reply.IndexOf('\n');
        var error = (newLine < 0 ? reply : reply.Substring(newLine + 1)).Trim();
        var comma = error.IndexOf(',');
        var colon = error.IndexOf(':');
        if (comma > 0 && colon > comma && int.TryParse(error.AsSpan(0, comma), out var code))
        {
            return new DbmException(code, error.Substring(comma + 1, colon - comma - 1).Trim(),
                error.Substring(colon + 1).Trim());
        }

        // Not in the error layout: the whole text is the message.
        return new DbmException(-1, "", error);
    }
}
