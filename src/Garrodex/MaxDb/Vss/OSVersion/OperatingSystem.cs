/*
 * Names Windows client and server releases with explicit integer values. Unknown is zero, so a
 * default-initialized value reads as Unknown.
 */
namespace Garrodex.MaxDb.Vss.OSVersion
{
    public enum OperatingSystem
    {
        Unknown = 0,
        Windows2000 = 1,
        WindowsXp = 2,
        WindowsXpProX64 = 3,
        WindowsHomeServer = 4,
        WindowsServer2003 = 5,
        WindowsServer2003R2 = 6,
        WindowsVista = 7,
        WindowsServer2008 = 8,
        WindowsServer2008R2 = 9,
        Windows7 = 10,
        WindowsServer2012 = 11,
        Windows8 = 12,
        Windows81 = 13,
        WindowsServer2012R2 = 14,
        WindowsServer2016 = 15,
        WindowsServer2019 = 16,
        WindowsServer2022 = 17,
        WindowsServer2025 = 18,
        /// <summary>
        /// Windows10 and Windows11 are numbered after the server releases, so numeric order does
        /// not follow release order.
        /// </summary>
        Windows10 = 19,
        Windows11 = 20,
    }
}
