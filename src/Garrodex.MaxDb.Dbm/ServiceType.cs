/*
 * Lists service types. Default is the only member, with the value 4.
 */
namespace Garrodex.MaxDb.Dbm;

public enum ServiceType
{
    Default = 4,
}
