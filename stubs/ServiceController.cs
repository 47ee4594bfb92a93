// Stand-in for the Windows service manager (System.ServiceProcess), compiled in its place where
// Windows is absent. The service table is the registry, as on Windows: one key a service under
// HKLM\SYSTEM\CurrentControlSet\Services, with Start (2 Auto, 3 Manual, 4 Disabled) and the
// running state, which Windows keeps in memory, as the string value State.
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        /// <summary>
        /// Only Running or Stopped is ever reported here; the real class also reports pending and
        /// paused states.
        /// </summary>
        public ServiceControllerStatus Status =>
            ServiceTable.IsRunning(serviceName) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        // Status reads the table on every call, so there is nothing cached to refresh.
        public void Refresh() { }

        /// <summary>
        /// Start only writes the stored state and launches nothing, so Status reads Running at
        /// once, whereas the real call can return while the service is still StartPending.
        /// </summary>
        public void Start()
        {
            uint code = ServiceTable.Start(serviceName);
            if (code != 0)
                throw new InvalidOperationException($"Cannot start service {serviceName} on computer '.': " +
                    (code == ServiceTable.Disabled ? "the service is disabled." : "an instance of the service is already running."));
        }

        /// <summary>
        /// Dependent services are left alone here, while the real Stop first stops the services
        /// that depend on this one.
        /// </summary>
        public void Stop()
        {
            if (ServiceTable.Stop(serviceName) != 0)
                throw new InvalidOperationException($"Cannot stop {serviceName} service on computer '.': the service has not been started.");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The registry-backed service table that both stand-ins (this one and System.Management's)
    /// read and change. Control codes are those of Win32_Service.
    /// </summary>
    internal static class ServiceTable
    {
        public const uint Disabled = 14;
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };

        /// <summary>
        /// Every subkey is listed here, drivers included, while Win32_Service lists services only.
        /// </summary>
        public static string[] Names()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
                return key?.GetSubKeyNames() ?? new string[0];
        }

        public static Dictionary<string, object> Properties(string name)
        {
            using (RegistryKey key = Open(name, false))
            {
                int start = Convert.ToInt32(key.GetValue("Start", 3));
                bool running = IsRunning(key);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = name,
                    ["DisplayName"] = key.GetValue("DisplayName", name).ToString(),
                    ["StartMode"] = start >= 0 && start < StartModes.Length ? StartModes[start] : "Unknown",
                    ["State"] = running ? "Running" : "Stopped",
                    ["Started"] = running
                };
            }
        }

        public static bool IsRunning(string name)
        {
            using (RegistryKey key = Open(name, false))
                return IsRunning(key);
        }

        /// <summary>Mode is a Win32_Service.ChangeStartMode argument: "Automatic" for Auto.</summary>
        public static uint ChangeStartMode(string name, string mode)
        {
            int start = Array.IndexOf(new[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, mode);
            if (start < 0)
                return 21; // Invalid parameter
            using (RegistryKey key = Open(name, true))
                key.SetValue("Start", start, RegistryValueKind.DWord);
            return 0;
        }

        public static uint Start(string name)
        {
            using (RegistryKey key = Open(name, true))
            {
                if (Convert.ToInt32(key.GetValue("Start", 3)) == 4)
                    return Disabled;
                if (IsRunning(key))
                    return 10; // Service already running
                key.SetValue("State", "Running");
                return 0;
            }
        }

        public static uint Stop(string name)
        {
            using (RegistryKey key = Open(name, true))
            {
                if (!IsRunning(key))
                    return 5; // Service cannot accept control
                key.SetValue("State", "Stopped");
                return 0;
            }
        }

        private static bool IsRunning(RegistryKey key) => key.GetValue("State") as string == "Running";

        private static RegistryKey Open(string name, bool writable)
        {
            RegistryKey key = string.IsNullOrEmpty(name) ? null : Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name, writable);
            return key ?? throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
        }
    }
}
