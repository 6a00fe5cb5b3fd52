/*
 * Lists the reply compression modes that client settings can choose.
 */
namespace Garrodex.MaxDb.Dbm.Compression;

public enum DbAdminCompression
{
    Auto,
    Off,
    Zlib
}
