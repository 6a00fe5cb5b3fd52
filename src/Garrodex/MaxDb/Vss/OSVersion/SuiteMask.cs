/*
 * Bit flags for the native suite mask, typed ushort to match its 16-bit field in OSVERSIONINFOEX.
 * Several bits can be set at once, so test with a bitwise AND or HasFlag rather than equality.
 */
using System;

namespace Garrodex.MaxDb.Vss.OSVersion
{
    [Flags]
    public enum SuiteMask : ushort
    {
        VerSuiteBackoffice = 4,
        VerSuiteBlade = 1024,
        VerSuiteComputeServer = 16384,
        VerSuiteDatacenter = 128,
        VerSuiteEnterprise = 2,
        VerSuiteEmbeddednt = 64,
        VerSuitePersonal = 512,
        VerSuiteSingleuserts = 256,
        VerSuiteSmallbusiness = 1,
        VerSuiteSmallbusinessRestricted = 32,
        VerSuiteStorageServer = 8192,
        VerSuiteTerminal = 16,
        VerSuiteWhServer = 32768,
    }
}
