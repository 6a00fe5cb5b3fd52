/*
 * Hypervisor kinds, where NotDetected is zero and therefore the default.
 */
namespace Garrodex.MaxDb.Vss.OSVersion
{
    public enum VirtualMachineType
    {
        NotDetected = 0,
        HyperV = 1,
        VMWare = 2,
    }
}
