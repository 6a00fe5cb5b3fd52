using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace Garrodex.MaxDb.Vss.OSVersion
{
    [SupportedOSPlatform("windows")]
    [SecurityCritical]
    public static class OSVersion
    {
        /// <summary>
        /// Set only by InitOsVersionInfo; if RtlGetVersion fails they keep their defaults, so
        /// IsServer and IsWorkstation both read false.
        /// </summary>
        private static ProductType productType;
        private static SuiteMask suiteMask;

        /// <summary>
        /// Provides access to methods and fields for unmanaged Win32-APIs
        /// </summary>
        private static readonly IWin32Api WinApis;
        /// <summary>
        /// Provides access to methods and fields for managed sources 
        /// </summary>
        private static readonly IEnvironment EnvMethods;

        /// <summary>
        /// OSVersion initializing method
        /// </summary>
        [SecurityCritical]
        static OSVersion()
        {
            // The providers must be assigned before InitOsVersionInfo runs, because it reads
            // WinApis.
            WinApis = new Win32ApiProvider();
            EnvMethods = new EnvironmentProvider();
            InitOsVersionInfo();
        }

        /// <summary>
        /// static field that holds the OS major version number
        /// </summary>
        private static int _majorVersion;
        /// <summary>
        /// Returns the Operating System's major version (i.e. 6 from 6.1.2600)
        /// </summary>
        public static int MajorVersion { get { return _majorVersion; } }
        private static void SetMajorVersion(int val) { _majorVersion = val; }

        /// <summary>
        /// static field that holds the OS minor version number
        /// </summary>
        private static int _minorVersion;
        /// <summary>
        /// Returns the Operating System's minor version (i.e. 1 from 6.1.2600)
        /// </summary>
        public static int MinorVersion { get { return _minorVersion; } }
        private static void SetMinorVersion(int val) { _minorVersion = val; }

        /// <summary>
        /// static field that holds the OS build number
        /// </summary>
        private static int _buildNumber;
        /// <summary>
        /// Returns the Operating System's build number (i.e. 2600 from 6.1.2600)
        /// </summary>
        public static int BuildNumber { get { return _buildNumber; } }
        private static void SetBuildNumber(int val) { _buildNumber = val; }

        /// <summary>
        /// Returns whether the current OS is a Workstation OS
        /// </summary>
        public static bool IsWorkstation { get { return GetIsWorkstation(); } }

        /// <summary>
        /// Returns whether the current OS is a Server OS
        /// </summary>
        public static bool IsServer { get { return GetIsServer(); } }

        /// <summary>
        /// Returns whether the current OS is x64-based
        /// </summary>
        public static bool Is64BitOperatingSystem { get { return Get64BitOperatingSystem(); } }

        /// <summary>
        /// Returns whether the current OS is running on a virtual machine
        /// </summary>
        public static bool IsVirtualMachine { get { return GetIsVirtualMachine(); } }

        /// <summary>
        /// Returns the <see cref="VirtualMachineType">VirtualMachineType</see> of the current Virtual Machine
        /// <para/>Returns <see cref="VirtualMachineType">VirtualMachineType.NotDetected</see> when VM is not detected.
        /// </summary>
        public static VirtualMachineType VirtualMachineType { get { return GetVirtualMachineType(); } }

        /// <summary>
        /// Attempts to Get the current Operarting System's version
        /// </summary>
        /// <returns>The OS version</returns>
        public static VersionInfo GetOSVersion()
        {
            return new VersionInfo(MajorVersion, MinorVersion, BuildNumber);
        }

        /// <summary>
        /// Returns the current operating system's family based on it's version
        /// </summary>
        /// <returns>The current operating system's family</returns>
        public static OperatingSystem GetOperatingSystem()
        {
            OperatingSystem retVal;

            // Windows 10 and 11 both report version 10.0; only the build number tells them apart,
            // with 22000 as the first Windows 11 build.
            if (MajorVersion == 10 && MinorVersion == 0 && IsWorkstation)
            {
                if (BuildNumber < 22000)
                    return OperatingSystem.Windows10;
                else
                    return OperatingSystem.Windows11;
            }
            else if (MajorVersion == 10 && MinorVersion == 0 && IsServer)
            {
                // Server builds from 19041 to 20347 match no case and fall through to Unknown.
                switch (BuildNumber)
                {
                    // Ranges are half-open, so a boundary build such as 17763 belongs to the later
                    // release only.
                    case >= 14393 and < 17763: return OperatingSystem.WindowsServer2016;
                    case >= 17763 and < 19041: return OperatingSystem.WindowsServer2019;
                    case >= 20348 and < 26100: return OperatingSystem.WindowsServer2022;
                    case >= 26100: return OperatingSystem.WindowsServer2025;
                }
                retVal = OperatingSystem.Unknown;
            }
            else if (MajorVersion == 6 && MinorVersion == 3 && IsServer)
            {
                retVal = OperatingSystem.WindowsServer2012R2;
            }
            else if (MajorVersion == 6 && MinorVersion == 3 && IsWorkstation)
            {
                retVal = OperatingSystem.Windows81;
            }
            else if (MajorVersion == 6 && MinorVersion == 2 && IsWorkstation)
            {
                retVal = OperatingSystem.Windows8;
            }
            else if (MajorVersion == 6 && MinorVersion == 2 && IsServer)
            {
                retVal = OperatingSystem.WindowsServer2012;
            }
            else if (MajorVersion == 6 && MinorVersion == 1 && IsWorkstation)
            {
                retVal = OperatingSystem.Windows7;
            }
            else if (MajorVersion == 6 && MinorVersion == 1 && IsServer)
            {
                retVal = OperatingSystem.WindowsServer2008R2;
            }
            else if (MajorVersion == 6 && MinorVersion == 0 && IsServer)
            {
                retVal = OperatingSystem.WindowsServer2008;
            }
            else if (MajorVersion == 6 && MinorVersion == 0 && IsWorkstation)
            {
                retVal = OperatingSystem.WindowsVista;
            }
            else if (MajorVersion == 5 && MinorVersion == 2 && IsServer && (GetSystemMetrics(SystemMetric.SmServerr2) != 0))
            {
                retVal = OperatingSystem.WindowsServer2003R2;
            }
            else if (MajorVersion == 5 && MinorVersion == 2 && IsServer && (GetSystemMetrics(SystemMetric.SmServerr2) == 0) && ((suiteMask & SuiteMask.VerSuiteWhServer) != SuiteMask.VerSuiteWhServer))
            {
                retVal = OperatingSystem.WindowsServer2003;
            }
            else if (MajorVersion == 5 && MinorVersion == 2 && (suiteMask & SuiteMask.VerSuiteWhServer) == SuiteMask.VerSuiteWhServer)
            {
                retVal = OperatingSystem.WindowsHomeServer;
            }
            else if (MajorVersion == 5 && MinorVersion == 2 && IsWorkstation && Is64BitOperatingSystem)
            {
                retVal = OperatingSystem.WindowsXpProX64;
            }
            else
            {
                // Any other 5.x minor version, and any unmatched major version, ends as Unknown.
                if (MajorVersion == 5)
                {
                    retVal = MinorVersion == 1 ? OperatingSystem.WindowsXp : (MinorVersion == 0 ? OperatingSystem.Windows2000 : OperatingSystem.Unknown);
                } else
                {
                    retVal = OperatingSystem.Unknown;
                }
                
            }

            return retVal;
        }
        
        /// <summary>
        /// Initializes the class 
        /// </summary>
        private static void InitOsVersionInfo()
        {
            InitOsVersionInfo(WinApis);
        }

        /// <summary>
        /// Initializes the class using P/Invoke method for RtlGetVersion function
        /// </summary>
        /// <param name="api">The Win32APIs provider</param>
        private static void InitOsVersionInfo(IWin32Api api)
        {
            // RtlGetVersion reads the size field to know which structure layout to fill, so it
            // must be set before the call.
            OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX{OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))};
            // On failure the version fields stay zero, and GetOperatingSystem then returns
            // Unknown.
            if (api.RtlGetVersion(ref osVersionInfo) != NtStatus.StatusSuccess)
            {
                return;
            }

            SetMajorVersion(osVersionInfo.MajorVersion);
            SetMinorVersion(osVersionInfo.MinorVersion);
            SetBuildNumber(osVersionInfo.BuildNumber);
            productType = osVersionInfo.ProductType;
            suiteMask = osVersionInfo.SuiteMask;
        }
        
        
        /// <summary>
        /// Tests and returns a value indicating whether this operating system is a server
        /// </summary>
        /// <returns>true if this operating system is a server; otherwise, false</returns>
        private static bool GetIsServer()
        {
            // Domain controllers count as servers, so IsServer and IsWorkstation are never both
            // true.
            return productType == ProductType.Server || productType == ProductType.DomainController;
        }

        /// <summary>
        /// Returns whether the current OS is running on a virtual machine
        /// <para/>You can alternatively also check like this: <see cref="VirtualMachineType">VirtualMachineType != VirtualMachineType.NotDetected</see>
        /// </summary>
        /// <returns>true if the current operating system is running a virtual machine; otherwise, false</returns>
        private static bool GetIsVirtualMachine()
        {
            return GetVirtualMachineType() != VirtualMachineType.NotDetected;
        }

        /// <summary>
        /// Gets the VM's type based on their vendor specific identifiers using WMI
        /// </summary>
        /// <returns>The VM's type flag</returns>
        private static VirtualMachineType GetVirtualMachineType()
        {
            VirtualMachineType retVal = VirtualMachineType.NotDetected;
            using var searcher = new ManagementObjectSearcher("Select * From Win32_ComputerSystem");
            using ManagementObjectCollection managementObjectCollection = searcher.Get();
            if (managementObjectCollection.Count == 0)
            {
                return VirtualMachineType.NotDetected;
            }
            foreach (ManagementBaseObject managementBaseObject in managementObjectCollection)
            {
                // Either property may be missing or not a string; the null-conditional checks make
                // that case count as no match.
                string model = managementBaseObject["Model"] as string;
                string manufacturer = managementBaseObject["Manufacturer"] as string;
                if (model?.IndexOf("Virtual", StringComparison.InvariantCultureIgnoreCase) > -1 &&
                    manufacturer?.IndexOf("Microsoft", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    retVal = VirtualMachineType.HyperV;
                    break;
                }

                // Only the first returned object is checked; every path through the loop body ends
                // it.
                if (!(model?.IndexOf("VMware", StringComparison.InvariantCultureIgnoreCase) > -1))
                {
                    break;
                }

                retVal = VirtualMachineType.VMWare;
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Tests and returns a value indicating whether this operating system is a workstation or not.
        /// </summary>
        /// <returns>true if the current operating system is a workstation; otherwise, false</returns>
        private static bool GetIsWorkstation()
        {
            return productType == ProductType.Workstation;
        }

        /// <summary>
        /// Returns whether the current OS is x64-based
        /// </summary>
        /// <returns>true if the current OS is x64-based; otherwise, false</returns>
        private static bool Get64BitOperatingSystem()
        {
            return EnvMethods.Is64BitOperatingSystem();
        }

        /// <summary>
        /// Returns the system metrics values specific to the current OS
        /// </summary>
        /// <param name="smIndex">The metric index to retrieve from the win api</param>
        /// <returns>The value of the specified system metric</returns>
        private static int GetSystemMetrics(SystemMetric smIndex)
        {
            return WinApis.GetSystemMetrics(smIndex);
        }
    }
}
