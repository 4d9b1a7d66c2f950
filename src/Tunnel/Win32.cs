/*
 * Declares the advapi32 service control manager calls, and the numeric constants they take, that
 * the tunnel service uses to be created, configured, started, queried, stopped and deleted. The
 * expected order is to open the manager, then open or create the service, use that service handle,
 * and close both handles. A failed open or create returns IntPtr.Zero. SetLastError lets a
 * Win32Exception built right after a failed call report that call's error code.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel
{
    /// <summary>Pozivi Windows menadžera servisa (advapi32) koje koristi servis tunela.</summary>
    public static class Win32
    {
        /// <summary>
        /// The values follow the dwCurrentState codes of SERVICE_STATUS, so QueryServiceStatus
        /// fills CurrentState directly with one of these members.
        /// </summary>
        public enum ServiceState : uint
        {
            Stopped = 1,
            StartPending = 2,
            StopPending = 3,
            Running = 4,
            ContinuePending = 5,
            PausePending = 6,
            Paused = 7,
        }

        /// <summary>
        /// Access rights for the manager handle: connect is needed to open services, and create is
        /// needed for CreateService.
        /// </summary>
        public const uint ScManagerConnect = 0x0001;
        public const uint ScManagerCreateService = 0x0002;

        /// <summary>
        /// Access rights for a service handle. ServiceChangeConfig equals ScManagerCreateService
        /// (0x0002) because each object type defines its own rights. Delete is the standard DELETE
        /// right.
        /// </summary>
        public const uint ServiceQueryStatus = 0x0004;
        public const uint ServiceStart = 0x0010;
        public const uint ServiceStop = 0x0020;
        public const uint ServiceChangeConfig = 0x0002;
        public const uint Delete = 0x10000;

        /// <summary>
        /// CreateService arguments: a process of its own, started only on demand by StartService,
        /// and normal error handling if startup fails.
        /// </summary>
        public const uint ServiceWin32OwnProcess = 0x10;
        public const uint ServiceDemandStart = 3;
        public const uint ServiceErrorNormal = 1;
        public const uint ServiceControlStop = 1;
        /// <summary>
        /// Info level 5 selects the service SID setting, and ServiceSidInfo is the structure that
        /// level expects.
        /// </summary>
        public const uint ServiceConfigServiceSidInfo = 5;
        public const uint ServiceSidTypeUnrestricted = 1;

        /// <summary>
        /// Must match SERVICE_STATUS field for field: seven 32-bit values in this order, so that
        /// CurrentState lands in the second slot.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public uint ServiceType;
            public ServiceState CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceSidInfo
        {
            public uint ServiceSidType;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        /// <summary>dependencies su imena razdvojena i završena znakom \0 (marshaling dodaje poslednji).</summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
            uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
            string? loadOrderGroup, IntPtr tagId, string dependencies, string? serviceStartName, string? password);

        /// <summary>
        /// No CharSet is set because the structure passed here holds no strings. The ref
        /// ServiceSidInfo signature fits only info level 5.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceSidInfo info);

        /// <summary>
        /// Servis passes zero arguments and IntPtr.Zero, so the service gets only the command line
        /// stored at creation.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)]
        public static extern bool StartService(IntPtr service, uint numServiceArgs, IntPtr serviceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ControlService(IntPtr service, uint control, ref ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DeleteService(IntPtr service);

        /// <summary>
        /// Each handle from OpenSCManager, OpenService or CreateService has to be released with
        /// this call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr handle);
    }
}
