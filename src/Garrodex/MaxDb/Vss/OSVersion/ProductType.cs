/*
 * Product type byte values, sized to match the native one-byte ProductType field.
 */
namespace Garrodex.MaxDb.Vss.OSVersion
{
    public enum ProductType : byte
    {
        Workstation = 1,
        DomainController = 2,
        Server = 3,
    }
}
