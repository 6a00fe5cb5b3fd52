/*
 * Holds the connection and reply settings for a DBM client, and turns reply-length text such as
 * "512 kb" into a byte count.
 */
using System;

using System.Text.RegularExpressions;
using Garrodex.MaxDb.Dbm.Compression;

namespace Garrodex.MaxDb.Dbm;

public class DbAdminClientSettings
{
    public const int DefaultPort = 7210;
    public const int DefaultTimeout = 0;

    public string Hostname { get; set; } = "";
    public string DbRoot { get; set; } = "";
    public string DbName { get; set; } = "";
    public int ServicePort { get; set; } = DefaultPort;
    public ServiceType ServiceType { get; set; } = ServiceType.Default;

    /// <summary>
    /// The default is 262144 bytes, which is 256 times 1024.
    /// </summary>
    public int ReplyLength { get; set; } = 1024 * 256;
    public int Timeout { get; set; } = DefaultTimeout;
    public DbAdminCompression ReplyCompression { get; set; } = DbAdminCompression.Auto;

    public void SetReplyLength(string replyLength)
    {
        var (len, unit) = StringToNumberAndUnit(replyLength);

        ReplyLength = len;

        // A missing or unknown unit counts as kb, so "4" and "4 kb" both give 4096, and "2 mb"
        // gives 2097152.
        ReplyLength = unit switch
        {
            "kb" => ReplyLength * 1024,
            "mb" => ReplyLength * 1024 * 1024,
            _ => ReplyLength * 1024
        };
    }

    static (int,string) StringToNumberAndUnit(string content)
    {
        // The first match is at index 0, even if it is empty, so the digits must start the text.
        // Input such as "x" or " 5kb" leaves Numeric empty, and Convert.ToInt32 rejects an empty
        // Numeric with a FormatException.
        var regex = new Regex(@"(?<Numeric>[0-9]*)\s*(?<Alpha>[a-zA-Z]*)");
        var match = regex.Match(content);

        var len = Convert.ToInt32(match.Groups["Numeric"].Value);
        var unit = match.Groups["Alpha"].Value.Trim().ToLowerInvariant();

        return (len, unit);
    }
}
